/*
 * Builds a reconstructor's native state. The reconstructor struct points at the data set's native
 * struct and, when a status is given, at a native status. The reconstruction parameters are copied
 * from managed values into a native struct. Both frame positions are held in handles, and only the
 * current one receives a struct here.
 */
using System;
using Evvovik.DataProcessing.Tools.FFPAjatWrapper.Interop;

namespace Evvovik.DataProcessing.Tools.FFPAjatWrapper
{
  public partial class AjatReconstructionWrapper
  {
    /// <summary>
    /// A reconstruction of the data set (which it takes over) with the given parameters; the
    /// status, if given, reports its completion.
    /// </summary>
    public unsafe AjatReconstructionWrapper(AjatDataSetWrapper dataSetWrapper, FFPAjatWrapperReconstructionParams recoParams, AjatMonitoringAsyncStatusWrapper status)
    {
      // The null check runs before any native struct is allocated.
      m_DataSetWrapper = dataSetWrapper ?? throw new ArgumentNullException("dataSetWrapper");
      m_ImageWrapper = new AjatImageWrapper();
      m_AjatReconstructor = new AjatReconstructorHandle();
      m_AjatReconstructor.Attach(NativeMethods.New<AjatReconstructor>());
      var reconstructor = AjatReconstructorHandle.MemberSelection(m_AjatReconstructor);
      reconstructor->DataSet = dataSetWrapper.GetDataSetNative();
      // With no status, the native pointer stays null.
      reconstructor->Status = status == null ? null : status.GetAsyncStatusNative();
      m_AjatRecoParams = new AjatRecoParamsHandle();
      // The struct attached here is then overwritten whole, so any field not named in the
      // initializer ends up zero.
      m_AjatRecoParams.Attach(NativeMethods.New<AjatReconstructionParameters>());
      *AjatRecoParamsHandle.MemberSelection(m_AjatRecoParams) = new AjatReconstructionParameters
      {
        ImageRoi = ToNative(recoParams.ImageRoi), FrameRoi = ToNative(recoParams.FrameRoi),
        OriginX = recoParams.Origin.IX, OriginY = recoParams.Origin.IY, UpscalingFactor = recoParams.UpscalingFactor,
        DownScalingMethod = (int)recoParams.DownScalingMethod, DownScalingKernel = recoParams.DownScalingKernel
      };
      m_AjatCurrentPos = new AjatFramePositionHandle();
      m_AjatCurrentPos.Attach(NativeMethods.New<AjatFramePosition>());
      m_AjatPreviousPos = new AjatFramePositionHandle();
    }

    private static AjatRect ToNative(FFPAjatWrapperRectangleParams r)
    {
      return new AjatRect { X0 = r.IX0, X1 = r.IX1, Y0 = r.IY0, Y1 = r.IY1 };
    }
  }
}
