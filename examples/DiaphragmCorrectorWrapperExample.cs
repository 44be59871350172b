using System;
using Evvovik.DataProcessing.Plugins.DenoiserPostFilter;
using Evvovik.DataProcessing.Plugins.Detruncation;
using Evvovik.DataProcessing.Plugins.DiaphragmCorrector;

namespace Examples
{
    /// <summary>
    /// The wrappers of the diaphragm corrector, denoiser post-filter and detruncation: each is made
    /// with its native part and disposed. ARGS: minX maxX minY maxY (default 4 59 10 1499).
    /// </summary>
    public static class DiaphragmCorrectorWrapperExample
    {
        public static int Run(string[] args)
        {
            int[] edges = args.Length == 4 ? Array.ConvertAll(args, int.Parse) : new[] { 4, 59, 10, 1499 };
            var corrector = new DiaphragmCorrectorWrapper();
            Console.WriteLine("DiaphragmCorrectorWrapper made; setting edge values x {0}..{1}, y {2}..{3}", edges[0], edges[1], edges[2], edges[3]);
            corrector.SetEdgeValues(edges[0], edges[1], edges[2], edges[3]);
            corrector.Dispose();
            Console.WriteLine("DiaphragmCorrectorWrapper disposed");

            new DenoiserPostFilterWrapper().Dispose();
            Console.WriteLine("DenoiserPostFilterWrapper made and disposed");
            new DetruncationWrapper().Dispose();
            Console.WriteLine("DetruncationWrapper made and disposed");
            return 0;
        }
    }
}
