/*
 * Manages a native denoiser post-filter through a DenoiserPostFilterNativePointer holder using the
 * standard dispose pattern. Both dispose paths swap the held value with zero. Only the explicit
 * path also disposes the holder itself, and public Dispose then suppresses finalization.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Runtime;
using System.Security.Permissions;
using System.Runtime.InteropServices;
using Microsoft.Win32;
using System.Runtime.ExceptionServices;
using System.Runtime.Versioning;
using System.Xml.Serialization;
using Evvovik.DataProcessing.Base.DataTypes;

namespace Evvovik.DataProcessing.Plugins.DenoiserPostFilter
{
    public class DenoiserPostFilterWrapper : System.IDisposable
    {
        /// <summary>
        /// Created in the constructor and never reassigned, so it lives exactly as long as the
        /// wrapper.
        /// </summary>
        private readonly DenoiserPostFilterNativePointer m_spDenoiserPostFilterNative;
        public DenoiserPostFilterWrapper()
        {
            m_spDenoiserPostFilterNative = new DenoiserPostFilterNativePointer();
        }
        private unsafe void ReleaseNativeOnDispose()
        {
            m_spDenoiserPostFilterNative.InterlockedExchange(0L);
        }
        private unsafe void ReleaseNativeOnFinalize()
        {
            m_spDenoiserPostFilterNative.InterlockedExchange(0L);
        }
        [HandleProcessCorruptedStateExceptions]
        protected virtual unsafe void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
        {
            if (disposing)
            {
                try
                {
                    m_spDenoiserPostFilterNative.InterlockedExchange(0L);
                }
                finally
                {
                    // The finally block makes the holder's Dispose run even if the exchange
                    // throws.
                    m_spDenoiserPostFilterNative.Dispose();
                }
            }
            else
            {
                // The finalizer path only zeroes the value and leaves the holder undisposed.
                m_spDenoiserPostFilterNative.InterlockedExchange(0L);
            }
        }
        public void Dispose()
        {
            Dispose(true);
            // The object is already cleaned up here, so finalization is skipped.
            GC.SuppressFinalize(this);
        }
    }
}
