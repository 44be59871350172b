/*
 * Keeps one DetruncationNative instance for the wrapper's lifetime and releases it through the
 * dispose pattern: the constructor creates it, and Dispose passes disposal on to it.
 */
using System;
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices;
using Evvovik.DataProcessing.Algorithms.Interop.Detruncation;
using Evvovik.DataProcessing.Base.DataTypes;
using Evvovik.DataProcessing.Base.Definitions;

namespace Evvovik.DataProcessing.Plugins.Detruncation
{
    #region Detruncation
    /// <summary>
    /// This is a wrapper class for calling native algorithmic library
    /// </summary>
    public class DetruncationWrapper : IDisposable
    {
        #region  "Member Variables"
        /// <summary>
        /// Readonly, so it is assigned only in the constructor, and this wrapper disposes it.
        /// </summary>
        readonly DetruncationNative m_spDetruncationNative;
        #endregion
        public DetruncationWrapper()
        {
            m_spDetruncationNative = new DetruncationNative();
        }
        [HandleProcessCorruptedStateExceptions]
        protected virtual void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
        {
            // When disposing is false, nothing is released here.
            if (disposing)
            {
                ((IDisposable)this.m_spDetruncationNative).Dispose();
            }
        }

        #region "IDisposable Support"
        public void Dispose()
        {
            this.Dispose(true);
            // Runs after disposal so the garbage collector skips finalizing this object.
            GC.SuppressFinalize(this);
        }
        #endregion
    }
    #endregion
}
