/*
 * Reports the progress of a native asynchronous operation: each GetAsyncStatusManaged call copies
 * the native status, together with the stored timeout, into a new managed params object. Explicit
 * disposal only disposes the status handle, and the finalizer path does nothing.
 */
namespace Evvovik.DataProcessing.Tools.FFPAjatWrapper {
    using System;
    using System.Runtime.ExceptionServices;
    using Evvovik;
    using Evvovik.DataProcessing.Tools.FFPAjatWrapper.Interop;
    
    public partial class AjatMonitoringAsyncStatusWrapper : IDisposable {
        
        private readonly AjatAsyncStatusHandle m_AjatAsyncStatus;
        
        private FFPAjatWrapperMonitoringAsyncStatusParams m_FFPAjatWrapperMonitoringParams;
        
        private int m_TimeoutInMillisec;
        
        private void Destruct() {
            ;
        }
        
        private void FinalizeNative() {
            ;
        }
        
        public unsafe FFPAjatWrapperMonitoringAsyncStatusParams GetAsyncStatusManaged() {
            // Because each call creates a new object, snapshots returned earlier do not change
            // when the native status advances.
            this.m_FFPAjatWrapperMonitoringParams = new FFPAjatWrapperMonitoringAsyncStatusParams();
            AjatAsyncStatus* pAjatAsyncStatus = AjatAsyncStatusHandle.MemberSelection(this.m_AjatAsyncStatus);
            // The completion percentage is the float stored at the very start of the native status
            // struct.
            this.m_FFPAjatWrapperMonitoringParams.CompletionPercentage = *((float*)(pAjatAsyncStatus));
            this.m_FFPAjatWrapperMonitoringParams.TimeOutInMillisec = this.m_TimeoutInMillisec;
            return this.m_FFPAjatWrapperMonitoringParams;
        }
        
        internal unsafe AjatAsyncStatus* GetAsyncStatusNative() {
            return ((AjatAsyncStatus*)(this.m_AjatAsyncStatus));
        }
        
        [HandleProcessCorruptedStateExceptions()]
        protected virtual void Dispose(bool disposing) {
            if (disposing) {
                this.m_AjatAsyncStatus.Dispose();
            }
        }
        
        public void Dispose() {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
    }
}
