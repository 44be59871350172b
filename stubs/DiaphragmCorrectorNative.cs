// Stand-in for the native diaphragm corrector functions behind DiaphragmCorrectorWrapper and
// NativeHandle: a corrector is a zeroed block of sizeof(DiaphragmCorrectorNative) bytes that keeps
// the edge values it is given after its first 8 bytes; it corrects no image.
using System;
using System.Runtime.InteropServices;
using Evvovik.DataProcessing.Tools.Logging;

namespace Evvovik.DataProcessing.Plugins.DiaphragmCorrector
{
    internal static unsafe class NativeMethods
    {
        private static readonly Logger Log = new Logger("DiaphragmCorrectorNative");

        public static DiaphragmCorrectorNative* NewCorrector()
        {
            var corrector = (DiaphragmCorrectorNative*)Marshal.AllocHGlobal(sizeof(DiaphragmCorrectorNative));
            Clear(corrector);
            Log.Debug("corrector created ({0} bytes)", sizeof(DiaphragmCorrectorNative));
            return corrector;
        }

        public static void SetEdgeValues(DiaphragmCorrectorNative* corrector, int minX, int maxX, int minY, int maxY)
        {
            int* edges = Edges(corrector);
            edges[0] = minX;
            edges[1] = maxX;
            edges[2] = minY;
            edges[3] = maxY;
            Log.Debug("edge values x {0}..{1}, y {2}..{3}", minX, maxX, minY, maxY);
        }

        public static void DestructCorrector(DiaphragmCorrectorNative* corrector)
        {
            int* edges = Edges(corrector);
            Log.Debug("corrector destructed (edge values were x {0}..{1}, y {2}..{3})", edges[0], edges[1], edges[2], edges[3]);
            Clear(corrector);
        }

        public static void Delete(void* block, ulong size)
        {
            Marshal.FreeHGlobal((IntPtr)block);
            Log.Debug("corrector freed ({0} bytes)", size);
        }

        private static int* Edges(DiaphragmCorrectorNative* corrector)
        {
            return (int*)((byte*)corrector + sizeof(long));
        }

        private static void Clear(DiaphragmCorrectorNative* corrector)
        {
            for (int i = 0; i < sizeof(DiaphragmCorrectorNative); i++)
            {
                ((byte*)corrector)[i] = 0;
            }
        }
    }
}
