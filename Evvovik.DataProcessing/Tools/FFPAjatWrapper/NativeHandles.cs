/*
 * Gives each typed handle around a native struct its release methods, and supplies one generic
 * handle for the image, status, reconstruction, parameter and frame-position structs. The wrappers
 * create structs with NativeMethods.New, hand the pointer to a handle, read it back through
 * MemberSelection or the pointer conversion, and release it with Destroy. Nothing here counts
 * references, so each pointer must sit in one handle only. Handles whose struct has extra native
 * memory hanging off it release that memory in Destroy before the struct itself.
 */
using System;
using System.Threading;
using Evvovik.DataProcessing.Tools.DataLibManaged;

namespace Evvovik
{
    // The other halves of the native handles: each owns one native struct. Attach takes a pointer
    // over (destroying the one held before), Detach gives it up, Destroy frees it.

    internal unsafe partial class ReorderInputBufferHandle
    {
        /// <summary>
        /// Comparing first stops a re-attach of the held pointer from freeing the struct just
        /// handed in.
        /// </summary>
        public void Attach(AjatReorderInputBuffer* p) { if (p != _ptr) Destroy(); _ptr = p; }
        public void Destroy() { NativeMethods.Free(ref _ptr); }
    }

    internal unsafe partial class DataSetHandle
    {
        public void Attach(AjatDataSet* p) { if (p != _ptr) Destroy(); _ptr = p; }
        public void Destroy() { NativeMethods.Free(ref _ptr); }
    }

    internal unsafe partial class DataSetFrameBufferHandle
    {
        public void Attach(std.DataSetFrameBuffer* p) { if (p != _ptr) Destroy(); _ptr = p; }

        /// <summary>Frees the frame pixels with the buffer.</summary>
        public void Destroy()
        {
            // The pixel memory is freed while the struct can still be read; the null check skips
            // this for an empty handle.
            if (_ptr != null)
                NativeMethods.FreeMemory((long)_ptr->Pixels);
            NativeMethods.Free(ref _ptr);
        }
    }

    internal unsafe partial class SensorHandle
    {
        public void Attach(AjatSensor* p) { if (p != _ptr) Destroy(); _ptr = p; }
        public void Destroy() { NativeMethods.Free(ref _ptr); }
    }

    internal unsafe partial class FrameHandle
    {
        public void Attach(AjatFrame* p) { if (p != _ptr) Destroy(); _ptr = p; }
        public void Destroy() { NativeMethods.Free(ref _ptr); }
    }

    internal unsafe partial class GCHandleWrapperHandle
    {
        public void Attach(GCHandleWrapper* p) { if (p != _ptr) Destroy(); _ptr = p; }

        /// <summary>Releases the pin, if any, and frees the wrapper.</summary>
        public void Destroy()
        {
            // Unpinning first keeps the managed array from staying pinned after the native wrapper
            // holding its GC handle is gone.
            if (_ptr != null)
                _ptr->Free();
            NativeMethods.Free(ref _ptr);
        }
    }

    internal unsafe partial class XRayParamsArrayHandle
    {
        public void Destroy() { NativeMethods.Free(ref _ptr); }
    }

    internal unsafe partial class ParamSetArrayHandle
    {
        public void Destroy() { NativeMethods.Free(ref _ptr); }
    }

    internal unsafe partial class IntervalHandle
    {
        public void Destroy() { NativeMethods.Free(ref _ptr); }
    }

    internal unsafe partial class AjatConsistencyCheckHandle
    {
        public void Destroy() { NativeMethods.Free(ref _ptr); }
    }

    internal unsafe partial class AjatMaskerHandle
    {
        public void Attach(AjatMasker* p) { if (p != _ptr) Destroy(); _ptr = p; }
        public void Destroy() { NativeMethods.Free(ref _ptr); }
    }

    internal unsafe partial class CalibrationObjectHandle
    {
        public void Attach(AjatCalibrationObject* p) { if (p != _ptr) Destroy(); _ptr = p; }
        public void Destroy() { NativeMethods.Free(ref _ptr); }
    }

    internal unsafe partial class CalibrationPacketHandle
    {
        public void Attach(AjatCalibrationPacket* p) { if (p != _ptr) Destroy(); _ptr = p; }
        /// <summary>
        /// After Detach the caller owns the packet, and a later Destroy or Attach on this handle
        /// leaves it alone.
        /// </summary>
        public AjatCalibrationPacket* Detach() { var p = _ptr; _ptr = null; return p; }
        public void Destroy() { NativeMethods.Free(ref _ptr); }
    }

    internal unsafe partial class CalibrationParametersHandle
    {
        public void Attach(AjatCalibrationParameters* p) { if (p != _ptr) Destroy(); _ptr = p; }
        public void Destroy() { NativeMethods.Free(ref _ptr); }
    }

    internal unsafe partial class CalibratorHandle
    {
        public void Attach(AjatCalibratorObject* p) { if (p != _ptr) Destroy(); _ptr = p; }
        public void Destroy() { NativeMethods.Free(ref _ptr); }
    }

    /// <summary>The masked lines, their limit functions included, are one native block.</summary>
    internal unsafe partial class LineMaskHandle
    {
        public void Attach(std.NativeLineBuffer* p) { if (p != _ptr) Destroy(); _ptr = p; }
        /// <summary>
        /// Same hand-over for the line block; its limits live in the same allocation, so one Free
        /// releases all of it.
        /// </summary>
        public std.NativeLineBuffer* Detach() { var p = _ptr; _ptr = null; return p; }
        public void Destroy() { NativeMethods.Free(ref _ptr); }
    }

    internal unsafe partial class PrepareParametersHandle
    {
        public void Attach(AjatCalibrationPrepareParameters* p) { if (p != _ptr) Destroy(); _ptr = p; }
        public void Destroy() { NativeMethods.Free(ref _ptr); }
    }

    /// <summary>
    /// A handle owning one native T, for the image, status and reconstruction wrappers.
    /// InterlockedExchange swaps the pointer atomically and returns the old one.
    /// </summary>
    internal unsafe class NativeHandle<T> : IDisposable where T : unmanaged
    {
        private T* _ptr;

        /// <summary>
        /// The finalizer frees the struct when Dispose was never called.
        /// </summary>
        ~NativeHandle() { Destroy(); }

        public void Attach(T* p) { if (p != _ptr) Destroy(); _ptr = p; }
        public void Destroy() { NativeMethods.Free(ref _ptr); }

        public long InterlockedExchange(long value)
        {
            // fixed pins this handle so the field's address stays put, and the T* field is read as
            // an IntPtr so Interlocked.Exchange can swap it; the old pointer is returned, not
            // freed.
            fixed (T** field = &_ptr)
                return (long)Interlocked.Exchange(ref *(IntPtr*)field, new IntPtr(value));
        }

        /// <summary>
        /// Both accessors lend the raw pointer without giving up ownership, and the pointer is
        /// invalid after Destroy.
        /// </summary>
        public static T* MemberSelection(NativeHandle<T> an) { return an._ptr; }
        public static implicit operator T*(NativeHandle<T> an) { return an._ptr; }

        public void Dispose()
        {
            Destroy();
            // The struct is already freed, so the finalizer is skipped.
            GC.SuppressFinalize(this);
        }
    }

    /// <summary>
    /// Each closed subclass fixes T to one native struct.
    /// </summary>
    internal sealed class AjatImageNativeHandle : NativeHandle<AjatImage> { }
    internal sealed class AjatAsyncStatusHandle : NativeHandle<AjatAsyncStatus> { }
    internal sealed class AjatReconstructorHandle : NativeHandle<AjatReconstructor> { }
    internal sealed class AjatRecoParamsHandle : NativeHandle<AjatReconstructionParameters> { }
    internal sealed class AjatFramePositionHandle : NativeHandle<AjatFramePosition> { }
}
