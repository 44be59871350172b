/*
 * Explicit values start at 1; default zero names no mode.
 */
namespace Evvovik.DataProcessing.Plugins.FBPFastRCU
{
    public enum ProcessingMode
    {
        CPU = 1,
        GPU_AMP = 2,
        GPU_OPENCL = 3,
        Baseline = 4
    }
}
