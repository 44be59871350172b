/*
 * Command-line example that loads a DAT volume from one folder argument with DATReader. It prints
 * the voxel counts and voxel sizes, then the minimum, mean and maximum of three slices. It exits
 * with 2 on a wrong argument count, 1 when no volume is loaded and 0 otherwise.
 */
using System;
using System.Linq;
using Evvovik.DataProcessing.Tools.DATHandler;

namespace Examples
{
    /// <summary>
    /// Loads a DAT volume: a folder with a *vol* subfolder holding the .xml (FBPParams/LibParams
    /// VolSize*, VoxelSize*) and the *_NNN.dat slices.
    /// usage: DATReader FOLDER
    /// </summary>
    public static class DATReaderExample
    {
        public static int Run(string[] args)
        {
            if (args.Length != 1)
            {
                Console.Error.WriteLine("usage: DATReader FOLDER");
                return 2;
            }
            string path = args[0];
            // The path is passed by ref, so the next line prints it as the reader left it.
            var reader = new DATReader(ref path);
            Console.WriteLine("Reading slices from {0}", path);
            var volume = reader.Volume;
            if (volume == null)
            {
                Console.WriteLine("No volume loaded");
                return 1;
            }
            Console.WriteLine("Volume: {0} x {1} x {2} voxels of {3} x {4} x {5} mm", volume.VolSizeX, volume.VolSizeY, volume.VolSizeZ,
                volume.VoxelSizeX, volume.VoxelSizeY, volume.VoxelSizeZ);
            // First, middle and last slice: VolSizeZ 5 gives 0, 2, 4, while VolSizeZ 1 prints
            // slice 0 three times.
            foreach (int z in new[] { 0, volume.VolSizeZ / 2, volume.VolSizeZ - 1 })
            {
                var data = volume.GetSlice(z).Data;
                Console.WriteLine("Slice {0}: min {1}, mean {2:F1}, max {3}", z, data.Min(x => x), data.Average(x => x), data.Max(x => x));
            }
            return 0;
        }
    }
}
