/*
 * Drives a native reconstruction engine through handles for the reconstructor, its parameters and
 * two frame positions, plus a data-set wrapper and an image wrapper. Each Recon method forwards to
 * one native call and returns a bool that is true only for ReturnCode_OK. Teardown frees the
 * engine before deleting the reconstructor, deletes the parameters and the current position, and
 * only clears the previous position; it then disposes every owned object.
 */
namespace Evvovik.DataProcessing.Tools.FFPAjatWrapper {
    using System;
    using System.Runtime.ExceptionServices;
    using System.Runtime.InteropServices;
    using Evvovik;
    
    public partial class AjatReconstructionWrapper : IDisposable {
        
        private readonly AjatReconstructorHandle m_AjatReconstructor;
        
        private readonly AjatRecoParamsHandle m_AjatRecoParams;
        
        private readonly AjatFramePositionHandle m_AjatCurrentPos;
        
        private readonly AjatFramePositionHandle m_AjatPreviousPos;
        
        private readonly AjatDataSetWrapper m_DataSetWrapper;
        
        private readonly AjatImageWrapper m_ImageWrapper;
        
        private unsafe void FinalizeNative() {
            // Each pointer is checked and then swapped to 0 as it is released, so a second
            // FinalizeNative call skips whatever was already freed.
            if ((AjatReconstructor*)this.m_AjatReconstructor != null) {
                // The engine is freed while the reconstructor still exists, because
                // ReconFreeEngine passes that pointer to the native call.
                this.ReconFreeEngine();
                NativeMethods.delete((void*)this.m_AjatReconstructor.InterlockedExchange(0), 8);
            }
            if ((AjatReconstructionParameters*)this.m_AjatRecoParams != null) {
                NativeMethods.delete((void*)this.m_AjatRecoParams.InterlockedExchange(0), 76);
            }
            if ((AjatFramePosition*)this.m_AjatCurrentPos != null) {
                NativeMethods.delete((void*)this.m_AjatCurrentPos.InterlockedExchange(0), 20);
            }
            if ((AjatFramePosition*)this.m_AjatPreviousPos != null) {
                // This pointer is set to 0 without any delete call.
                this.m_AjatPreviousPos.InterlockedExchange(0);
            }
        }
        
        private void Destruct() {
            FinalizeNative();
        }

        [return: MarshalAs(UnmanagedType.U1)]
        public unsafe bool ReconPrepareEngine() {
            bool RetVal = true;
            // The initial true is always overwritten, and any return code other than ReturnCode_OK
            // gives false.
            RetVal = (NativeMethods.AJAT_ReconPrepareEngine((AjatReconstructor*)this.m_AjatReconstructor) == TCCS_ReturnCode.ReturnCode_OK);
            return RetVal;
        }
        
        [return: MarshalAs(UnmanagedType.U1)]
        public unsafe bool ReconFreeEngine() {
            bool RetVal = true;
            // With no reconstructor there is nothing to free, so the result stays true.
            if ((AjatReconstructor*)this.m_AjatReconstructor != null) {
                RetVal = (NativeMethods.AJAT_ReconFreeEngine((AjatReconstructor*)this.m_AjatReconstructor) == TCCS_ReturnCode.ReturnCode_OK);
            }
            return RetVal;
        }
        
        [return: MarshalAs(UnmanagedType.U1)]
        public unsafe bool ReconBegin() {
            bool RetVal = true;
            // Passes the parameters struct held by m_AjatRecoParams along with the reconstructor.
            RetVal = (NativeMethods.AJAT_ReconBegin((AjatReconstructor*)this.m_AjatReconstructor, (AjatReconstructionParameters*)this.m_AjatRecoParams) == TCCS_ReturnCode.ReturnCode_OK);
            return RetVal;
        }
        
        [return: MarshalAs(UnmanagedType.U1)]
        public unsafe bool ReconEnd() {
            bool RetVal = true;
            RetVal = (NativeMethods.AJAT_ReconEnd((AjatReconstructor*)this.m_AjatReconstructor) == TCCS_ReturnCode.ReturnCode_OK);
            return RetVal;
        }
        
        [HandleProcessCorruptedStateExceptions()]
        protected virtual void Dispose(bool disposing) {
            // Native teardown runs first, while the handles still hold their pointers. The finally
            // chain then disposes the image wrapper, the data-set wrapper, both positions, the
            // parameters and the reconstructor, each one even if an earlier Dispose throws.
            if (disposing) {
                try {
                    this.FinalizeNative();
                }
                finally {
                    try {
                        this.m_ImageWrapper.Dispose();
                    }
                    finally {
                        try {
                            this.m_DataSetWrapper.Dispose();
                        }
                        finally {
                            try {
                                this.m_AjatPreviousPos.Dispose();
                            }
                            finally {
                                try {
                                    this.m_AjatCurrentPos.Dispose();
                                }
                                finally {
                                    try {
                                        this.m_AjatRecoParams.Dispose();
                                    }
                                    finally {
                                        this.m_AjatReconstructor.Dispose();
                                    }
                                }
                            }
                        }
                    }
                }
            }
            else {
                // Finalization skips the managed wrappers and handles, because they may already
                // have been finalized.
                this.FinalizeNative();
            }
        }
        
        public void Dispose() {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
    }
}
