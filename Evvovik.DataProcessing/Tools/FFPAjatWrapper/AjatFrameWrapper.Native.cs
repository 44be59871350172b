/*
 * Shows a managed frame to native code without copying pixels: the native frame's data pointer is
 * the address of the pinned managed array.
 */
using Evvovik.DataProcessing.Base.DataTypes;
using Evvovik.DataProcessing.Tools.DataLibManaged;

namespace Evvovik.DataProcessing.Tools.FFPAjatWrapper
{
  public partial class AjatFrameWrapper
  {
    /// <summary>A native frame on the pinned pixels of the managed frame.</summary>
    public unsafe AjatFrameWrapper(IAjatFrame<ushort> frame)
    {
      m_AjatFrameManaged = frame;
      m_pindataWrapper = new GCHandleWrapperHandle();
      m_pindataWrapper.Attach(NativeMethods.New<GCHandleWrapper>());
      m_AjatFrameNative = new FrameHandle().Assign(NativeMethods.New<AjatFrame>());
      var native = FrameHandle.MemberSelection(m_AjatFrameNative);
      // The pin lives in a native GCHandleWrapper, so the pixels stay in place until that handle
      // is destroyed.
      native->Data = (ushort*)GCHandleWrapperHandle.MemberSelection(m_pindataWrapper)->Pin(frame.Data);
      native->Width = frame.Width;
      native->Height = frame.Height;
      native->Index = frame.Index;
    }
  }
}
