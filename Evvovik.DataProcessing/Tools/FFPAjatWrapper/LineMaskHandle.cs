/*
 * Owns one native line buffer pointer, either adopted through the constructor or null, lets that
 * pointer move between handles through Assign, and calls Destroy on every dispose path.
 */
namespace Evvovik {
    using System;
    using System.Runtime.ExceptionServices;
    
    internal partial class LineMaskHandle : IDisposable {
        private unsafe std.NativeLineBuffer* _ptr;
        
        public unsafe LineMaskHandle(std.NativeLineBuffer* t) {
            _ptr = t;
        }
        
        public unsafe LineMaskHandle() {
            _ptr = null;
        }
        
        private void Destruct() {
            Destroy();
        }
        
        private void FinalizeNative() {
            Destroy();
        }
        
        /// <summary>
        /// Takes the pointer that Detach returns from an and passes it to Attach on this handle.
        /// The identity check skips self-assignment so the handle does not detach its own pointer,
        /// and returning this allows chained calls.
        /// </summary>
        public unsafe LineMaskHandle Assign(LineMaskHandle an) {
            if (this != an) {
                Attach(an.Detach());
            }
            return this;
        }
        
        public static unsafe std.NativeLineBuffer* MemberSelection(LineMaskHandle an) {
            return an._ptr;
        }
        
        public static unsafe implicit operator std.NativeLineBuffer*(LineMaskHandle an) {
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
