/*
 * Holds one native masker pointer, which starts out null, passes it to interop calls through an
 * implicit conversion, and releases it with Destroy on every dispose path.
 */
namespace Evvovik {
    using System;
    using System.Runtime.ExceptionServices;
    
    internal partial class AjatMaskerHandle : IDisposable {
        private unsafe AjatMasker* _ptr;
        
        public unsafe AjatMaskerHandle() {
            _ptr = null;
        }
        
        private void Destruct() {
            Destroy();
        }
        
        private void FinalizeNative() {
            Destroy();
        }
        
        /// <summary>
        /// The handle keeps ownership, and the stored pointer is left unchanged.
        /// </summary>
        public static unsafe implicit operator AjatMasker*(AjatMaskerHandle an) {
            return an._ptr;
        }
        
        [HandleProcessCorruptedStateExceptions()]
        protected virtual void Dispose(bool disposing) {
            if (disposing) {
                Destroy();
            }
            else {
                Destroy();
            }
        }
        
        public void Dispose() {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
    }
}
