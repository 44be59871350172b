/*
 * Owns one pointer to a native corrector and frees it by calling DestructCorrector and then Delete
 * with the struct's size. Attach frees the old pointer before replacing it, Destroy frees and
 * clears it, and Dispose calls Destroy.
 */
using System;
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices;
using Evvovik.DataProcessing.Plugins.DiaphragmCorrector;

internal class NativeHandle : IDisposable
{
    private unsafe DiaphragmCorrectorNative* _ptr;

    public unsafe NativeHandle()
    {
        _ptr = null;
    }

    public unsafe NativeHandle Assign(DiaphragmCorrectorNative* t)
    {
        Attach(t);
        return this;
    }

    public static unsafe DiaphragmCorrectorNative* MemberSelection(NativeHandle handle)
    {
        return handle._ptr;
    }

    public unsafe void Attach(DiaphragmCorrectorNative* t)
    {
        // A null argument is ignored, so Attach can't clear the handle; only Destroy resets the
        // pointer to null.
        if (t != null)
        {
            DiaphragmCorrectorNative* previous = _ptr;
            // Attaching the pointer already held does nothing, so the live object is never freed.
            if (previous != t)
            {
                if (previous != null)
                {
                    NativeMethods.DestructCorrector(previous);
                    // The destructor runs before the memory is freed.
                    NativeMethods.Delete(previous, (ulong)sizeof(DiaphragmCorrectorNative));
                }
                _ptr = t;
            }
        }
    }

    public unsafe void Destroy()
    {
        DiaphragmCorrectorNative* current = _ptr;
        if (current != null)
        {
            NativeMethods.DestructCorrector(current);
            // sizeof yields the 120 bytes fixed by the struct's StructLayout.
            NativeMethods.Delete(current, (ulong)sizeof(DiaphragmCorrectorNative));
        }
        // The cleared pointer makes a repeated Destroy or Dispose do nothing.
        _ptr = null;
    }

    [HandleProcessCorruptedStateExceptions]
    protected virtual void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
    {
        Destroy();
    }

    public void Dispose()
    {
        Dispose(true);
        GC.SuppressFinalize(this);
    }
}
