/*
 * Holds one native consistency-check pointer, which starts out null, hands it to interop code
 * through MemberSelection or an implicit conversion, and releases it with Destroy on both the
 * disposing and the non-disposing branch of Dispose.
 */
namespace Evvovik {
    using System;
    using System.Runtime.ExceptionServices;
    
    internal partial class AjatConsistencyCheckHandle : IDisposable {
        private unsafe AjatConsistencyCheck* _ptr;
        
        public unsafe AjatConsistencyCheckHandle() {
            _ptr = null;
        }
        
        private void Destruct() {
            Destroy();
        }
        
        private void FinalizeNative() {
            Destroy();
        }
        
        /// <summary>
        /// Returns the same pointer as the implicit conversion below, and the handle keeps
        /// ownership of it.
        /// </summary>
        public static unsafe AjatConsistencyCheck* MemberSelection(AjatConsistencyCheckHandle an) {
            return an._ptr;
        }
        
        public static unsafe implicit operator AjatConsistencyCheck*(AjatConsistencyCheckHandle an) {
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
