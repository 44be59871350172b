/*
 * Wraps a native diaphragm corrector held by a NativeHandle. SetEdgeValues reads the raw pointer
 * from the handle and forwards four bounds to a native call. Disposal runs cleanUp and then
 * releases the handle.
 */
using System;
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices;
using Evvovik.DataProcessing.Base.DataTypes;
// ReSharper disable InconsistentNaming

namespace Evvovik.DataProcessing.Plugins.DiaphragmCorrector
{
    public partial class DiaphragmCorrectorWrapper : IDisposable {

        private readonly NativeHandle m_spDiaphragmCorrectorNative;
        private System.ValueType m_Profile;

        public unsafe void SetEdgeValues(int minX, int maxX, int minY, int maxY)
        {
            // MemberSelection returns the handle's pointer as is, which is null once the handle
            // has been destroyed.
            NativeMethods.SetEdgeValues(NativeHandle.MemberSelection(m_spDiaphragmCorrectorNative), minX, maxX, minY, maxY);
        }




        #region IDisposable Support

        [HandleProcessCorruptedStateExceptions]
        protected virtual void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
        {
            // A call with disposing false releases nothing.
            if (disposing)
            {
                try
                {
                    cleanUp();
                }
                finally
                {
                    // Placing the release in finally frees the native object even when cleanUp
                    // throws.
                    m_spDiaphragmCorrectorNative.Dispose();
                }
            }
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
        #endregion
    }
}
