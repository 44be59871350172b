/*
 * Moves images between managed arrays and this wrapper's native image struct. Native to managed
 * points the struct at a pinned new managed array, so the native copy writes straight into managed
 * memory. Managed to native allocates native memory, copies into it and records that allocation in
 * m_bMemallocForImageData.
 */
using System;
using Evvovik.DataProcessing.Base.DataTypes;
using Evvovik.DataProcessing.Tools.DataLibManaged;

namespace Evvovik.DataProcessing.Tools.FFPAjatWrapper
{
  public partial class AjatImageWrapper
  {
    public unsafe AjatImageWrapper()
    {
      m_AjatImageNative = new AjatImageNativeHandle();
      m_AjatImageNative.Attach(NativeMethods.New<AjatImage>());
      m_imagehandleWrapper = new GCHandleWrapperHandle();
      m_imagehandleWrapper.Attach(NativeMethods.New<GCHandleWrapper>());
    }

    /// <summary>Copies the native image into a new managed image (GetAjatImageManaged).</summary>
    internal unsafe void SetAjatImageNativeToManaged(AjatImage* source)
    {
      if (source == null)
        throw new InvalidOperationException("No Ajat image to read");
      var image = new BasicAjatImage<uint>(source->Width, source->Height);
      var native = AjatImageNativeHandle.MemberSelection(m_AjatImageNative);
      // With the wrapper's native image pointing at the pinned array, AJAT_ImageCopy fills the
      // managed image directly.
      native->Data = (uint*)GCHandleWrapperHandle.MemberSelection(m_imagehandleWrapper)->Pin(image.Data);
      native->Width = source->Width;
      native->Height = source->Height;
      if (!AjatCalibrationWrapper.CheckAndLogTCCS_ReturnCode(NativeMethods.AJAT_ImageCopy(source, native), "Ajat image could not be read!"))
        throw new InvalidOperationException("Ajat image could not be read");
      m_AjatImageManaged = image;
    }

    /// <summary>Copies the managed image into native memory of this wrapper and returns the native image.</summary>
    internal unsafe AjatImage* SetAjatImageManagedToNative(IImage<uint> image)
    {
      var native = AjatImageNativeHandle.MemberSelection(m_AjatImageNative);
      // Memory allocated by an earlier call is freed before the new allocation replaces it.
      if (m_bMemallocForImageData)
        NativeMethods.FreeMemory((long)native->Data);
      // Four bytes per uint pixel; e.g. 640 by 480 gives 1,228,800 bytes.
      var bytes = image.Width * image.Height * 4L;
      native->Data = (uint*)NativeMethods.AllocMemory(bytes);
      m_bMemallocForImageData = true;
      native->Width = image.Width;
      native->Height = image.Height;
      // fixed pins the managed array only for the duration of the copy.
      fixed (uint* data = image.Data)
        Buffer.MemoryCopy(data, native->Data, bytes, bytes);
      return native;
    }
  }
}
