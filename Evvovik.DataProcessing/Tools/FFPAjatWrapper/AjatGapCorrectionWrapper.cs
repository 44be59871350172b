/*
 * Wraps a native gap-correction setup, which is a masker, a consistency check and a line mask held
 * in handles, plus a native image that can be read out as a managed image or as a byte array.
 * InitializeManagedLimitFunction does not touch the native state; it fills a caller-supplied limit
 * function with a block of constant limits flanked by mirrored ramps. Disposal frees the cached
 * image wrapper and native state first, then each handle in turn.
 */
namespace Evvovik.DataProcessing.Tools.FFPAjatWrapper {
    using System;
    using System.Runtime.CompilerServices;
    using System.Runtime.ExceptionServices;
    using System.Runtime.InteropServices;
    using Evvovik;
    using Evvovik.DataProcessing.Base.DataTypes;
    using Evvovik.DataProcessing.Tools.DataLibManaged;
    using Evvovik.DataProcessing.Tools.FFPAjatWrapper.Interop;
    
    public partial class AjatGapCorrectionWrapper : IDisposable {
        
        private readonly AjatMaskerHandle m_AjatMasker;
        
        private readonly AjatConsistencyCheckHandle m_AjatConsistencyCheck;
        
        private readonly LineMaskHandle m_LinesToBeMasked;
        
        private int m_iNumMaskedLines;
        
        private uint m_minImageWidthForAjatCall;
        
        private unsafe AjatImage* m_AjatImgNative;
        
        private AjatImageWrapper m_AjatImg;
        
        private bool bLimitFunctionInternallyInit;
        
        private void Destruct() {
            FreeAjatImg();
            FinalizeNative();
        }
        
        [return: MarshalAs(UnmanagedType.U1)]
        public bool InitializeManagedLimitFunction(int GapSize, int LineToprocess, float Max_Lim, float Min_Lim, FFPAjatWrapperLimitFunction LimitFunction) {
            if ((LimitFunction == null)) {
                throw new ArgumentNullException("LimitFunction");
            }
            this.bLimitFunctionInternallyInit = false;
            // There is one ramp of LineToprocess entries on each side of the gap. For example,
            // GapSize 2 and LineToprocess 4 give 10 entries: indices 0 to 3 ramp, indices 4 to 5
            // hold the full limits, and indices 6 to 9 mirror the ramp. A negative length makes
            // the array allocation throw.
            LimitFunction.Length = ((LineToprocess * 2) 
                        + GapSize);
            LimitFunction.Max_lim = new float[LimitFunction.Length];
            LimitFunction.Min_lim = new float[LimitFunction.Length];
            // This normalises the ramp distances; when LineToprocess is 0 the ramp loop never
            // runs, so the zero divisor is never used.
            double halfLinesToProcess = ((double)(LineToprocess)
                        / 2);
            int length = LimitFunction.Length;
            for (int shft = 0; (shft < LineToprocess); shft = (shft + 1)) {
                // Weight equals exp(-(L-1-shft)^2/(L/2)^2), which is 1 next to the gap and shrinks
                // outward; with L=4, shft 0, 1, 2 and 3 give about 0.105, 0.368, 0.779 and 1.
                double weight = Math.Exp((((1
                                - LineToprocess)
                                + shft)
                            / halfLinesToProcess
                            * (LineToprocess - 1 - shft)
                            / halfLinesToProcess));
                // Blends from 1 far from the gap toward Max_Lim at weight 1; for example, Max_Lim
                // 3 with weight 0.105 gives about 1.21, and the same value is copied to the
                // mirrored index.
                LimitFunction.Max_lim[shft] = (float)((float)weight * (Max_Lim - 1d) + 1d);
                LimitFunction.Max_lim[length - 1 - shft] = LimitFunction.Max_lim[shft];
                LimitFunction.Min_lim[shft] = (float)((float)weight * (Min_Lim - 1d) + 1d);
                LimitFunction.Min_lim[length - 1 - shft] = LimitFunction.Min_lim[shft];
            }
            // The middle GapSize entries take the unmodified limits, and a GapSize of 0 leaves
            // only the two ramps.
            for (int shft = LineToprocess; (shft 
                        < (GapSize + LineToprocess)); shft = (shft + 1)) {
                LimitFunction.Max_lim[shft] = Max_Lim;
                LimitFunction.Min_lim[shft] = Min_Lim;
            }
            return true;
        }
        
        public byte[] GetImageDataAsByteArray() {
            IGenericImage Image = (IGenericImage)this.GetCorrectedImage();
            return Image.GetDataAsByteArray();
        }
        
        /// <summary>
        /// Routes the native image pointer through a short-lived AjatImageWrapper to get the
        /// managed image, then disposes that wrapper before returning.
        /// </summary>
        public unsafe IAjatImage<uint> GetCorrectedImage() {
            IAjatImage<uint> RetVal;
            AjatImageWrapper imageWrapper = new AjatImageWrapper();
            // succeeded marks success. On an exception the finally disposes the wrapper, otherwise it
            // is disposed after the finally, so it is disposed exactly once either way.
            bool succeeded = false;
            try {
                imageWrapper.SetAjatImageNativeToManaged(this.m_AjatImgNative);
                RetVal = imageWrapper.GetAjatImageManaged();
                succeeded = true;
            }
            finally {
                if (!succeeded) {
                    imageWrapper.Dispose();
                }
            }
            imageWrapper.Dispose();
            return RetVal;
        }
        
        private void FreeAjatImg() {
            if (this.m_AjatImg != null) {
                this.m_AjatImg.Dispose();
                this.m_AjatImg = null;
            }
        }
        
        [HandleProcessCorruptedStateExceptions()]
        protected virtual void Dispose(bool disposing) {
            // Disposes the line mask, then the consistency check, then the masker; the nested
            // finally blocks make each Dispose run even if an earlier step throws.
            if (disposing) {
                try {
                    this.FreeAjatImg();
                    FinalizeNative();
                }
                finally {
                    try {
                        this.m_LinesToBeMasked.Dispose();
                    }
                    finally {
                        try {
                            this.m_AjatConsistencyCheck.Dispose();
                        }
                        finally {
                            this.m_AjatMasker.Dispose();
                        }
                    }
                }
            }
            else {
                // The finalizer path touches only native state, because the managed handle objects
                // may already have been finalized.
                FinalizeNative();
            }
        }
        
        public void Dispose() {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
    }
}
