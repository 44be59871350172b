using System;
namespace Evvovik.DataProcessing.Plugins.FBPFastRCU
{
    public partial class FBPFastRCUWrapper : IDisposable
    {
        /// <summary>
        /// FBPFastRCU Native interface
        /// </summary>
        private readonly Evvovik.IFBPFastRCU _engine;

        /// <summary>
        /// Set rotation origin
        /// </summary>
        /// <param name="origin"></param>
        public void SetOrigin(double[] origin)
        {
            // Needs at least four values; extra elements are ignored, and a shorter array throws
            // before the native engine is called.
            _engine.SetOrigin(origin[0], origin[1], origin[2], origin[3]);

        }
        /// <summary>
        /// Set rotation center
        /// </summary>
        /// <param name="rotCenter"></param>
        public void SetRotCenter(double[] rotCenter)
        {
            // Needs at least three values; extra elements are ignored, and a shorter array throws
            // before reaching the native engine.
            _engine.SetRotCenter(rotCenter[0], rotCenter[1], rotCenter[2]);
        }

        #region IDisposable

        /// <summary>
        /// Dispose the FBPFastRCUWrapper class
        /// </summary>
        /// <param name="disposing">true if called by Dispose()</param>
        [System.Runtime.ExceptionServices.HandleProcessCorruptedStateExceptions]
        protected virtual void Dispose(Boolean disposing)
        {
            //Managed Code before unmanaged!

            if (disposing)
            {
                // The native release sits in a finally block so that a thread abort cannot
                // interrupt it.
                try
                {
                }
                finally
                {
                    //Ensure Dispose is called for native
                    _engine.Dispose();
                }
            }
        }

        /// <summary>
        /// the DisposeMethod with SuppressFinalize
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
        #endregion IDisposable
    }
}
