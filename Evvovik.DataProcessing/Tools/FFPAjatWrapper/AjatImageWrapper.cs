/*
 * Pairs a native image struct with a managed BasicAjatImage<uint> and a GC handle wrapper, and
 * tears them down in a fixed order. FinalizeNative first frees any separately allocated image data
 * whose address sits in the struct's first 8 bytes, then deletes the struct, and then frees the GC
 * handle if it still has a target. Explicit Dispose runs that teardown and then disposes both
 * handle objects, while the finalizer path runs only the native teardown.
 */
namespace Evvovik.DataProcessing.Tools.FFPAjatWrapper {
    using System;
    using System.Runtime.CompilerServices;
    using System.Runtime.ExceptionServices;
    using Evvovik;
    using Evvovik.DataProcessing.Base.DataTypes;
    using Evvovik.DataProcessing.Tools.DataLibManaged;
    
    public partial class AjatImageWrapper : IDisposable {
        
        private readonly AjatImageNativeHandle m_AjatImageNative;
        
        private BasicAjatImage<uint> m_AjatImageManaged;
        
        private bool m_bMemallocForImageData;
        
        private readonly GCHandleWrapperHandle m_imagehandleWrapper;
        
        private void Destruct() {
            FinalizeNative();
        }
        
        private unsafe void FinalizeNative() {
            // The address is read from the struct, so this must happen before the struct is
            // deleted below; clearing the flag keeps a second call from freeing it again.
            if (this.m_bMemallocForImageData) {
                NativeMethods.FreeMemory(*(long*)AjatImageNativeHandle.MemberSelection(this.m_AjatImageNative));
                *(long*)AjatImageNativeHandle.MemberSelection(this.m_AjatImageNative) = 0;
                this.m_bMemallocForImageData = false;
            }
            // InterlockedExchange stores 0 and returns the old pointer, so a repeated call sees 0
            // rather than the already-deleted struct.
            NativeMethods.delete((void*)this.m_AjatImageNative.InterlockedExchange(0), 52);
            if ((GCHandleWrapper*)this.m_imagehandleWrapper != null) {
                if ((NativeMethods.GetHandleTarget(GCHandleWrapperHandle.MemberSelection(this.m_imagehandleWrapper)) != null)) {
                    this.AjatImageWrapperFreeImageData();
                }
            }
        }
        
        public IAjatImage<uint> GetAjatImageManaged() {
            return this.m_AjatImageManaged;
        }
        
        /// <summary>
        /// FinalizeNative still deletes this struct, so callers must not keep the pointer past
        /// Dispose.
        /// </summary>
        internal unsafe AjatImage* GetAjatImageNative() {
            return ((AjatImage*)(this.m_AjatImageNative));
        }
        
        private unsafe void AjatImageWrapperFreeImageData() {
            if ((GCHandleWrapper*)this.m_imagehandleWrapper != null) {
                NativeMethods.FreeHandle(GCHandleWrapperHandle.MemberSelection(this.m_imagehandleWrapper));
                this.m_imagehandleWrapper.Destroy();
            }
        }
        
        [HandleProcessCorruptedStateExceptions()]
        protected virtual void Dispose(bool disposing) {
            if (disposing) {
                try {
                    Destruct();
                }
                finally {
                    try {
                        this.m_imagehandleWrapper.Dispose();
                    }
                    finally {
                        this.m_AjatImageNative.Dispose();
                    }
                }
            }
            else {
                FinalizeNative();
            }
        }
        
        public void Dispose() {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
    }
}
