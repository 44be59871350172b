/*
 * Runs native gap correction on a managed image. CorrectImage copies the image into native memory,
 * turns the masked lines into one native block and hands both to the masker. The native image, the
 * line block and the line count stay in fields until the next call or FinalizeNative. The
 * constructor creates the masker struct, and it is reused across calls.
 */
using System;
using System.Linq;
using Evvovik.DataProcessing.Base.DataTypes;
using Evvovik.DataProcessing.Tools.FFPAjatWrapper.Interop;

namespace Evvovik.DataProcessing.Tools.FFPAjatWrapper
{
  public partial class AjatGapCorrectionWrapper
  {
    public unsafe AjatGapCorrectionWrapper()
    {
      m_AjatMasker = new AjatMaskerHandle();
      m_AjatMasker.Attach(NativeMethods.New<AjatMasker>());
      m_AjatConsistencyCheck = new AjatConsistencyCheckHandle();
      m_LinesToBeMasked = new LineMaskHandle();
    }

    /// <summary>
    /// Corrects a copy of the image: each masked line is filled from its neighbours, within the
    /// limit function the line carries (if any). GetCorrectedImage reads the result.
    /// </summary>
    public unsafe bool CorrectImage(IAjatImage<uint> image, FFPAjatWrapperMaskedLine[] maskedLines)
    {
      if (image == null)
        throw new ArgumentNullException("image");
      if (maskedLines == null)
        throw new ArgumentNullException("maskedLines");
      // The previous native image copy is released before a new wrapper replaces it.
      FreeAjatImg();
      m_AjatImg = new AjatImageWrapper();
      m_AjatImgNative = m_AjatImg.SetAjatImageManagedToNative(image);
      m_LinesToBeMasked.Assign(new LineMaskHandle(ToNative(maskedLines)));
      m_iNumMaskedLines = maskedLines.Length;
      return AjatCalibrationWrapper.CheckAndLogTCCS_ReturnCode(
        NativeMethods.AJAT_MaskerCorrectImage(m_AjatMasker, m_AjatImgNative, m_LinesToBeMasked), "Ajat gap correction failed!");
    }

    /// <summary>One native block: the buffer, its lines, then each line's Max_lim and Min_lim.</summary>
    private static unsafe std.NativeLineBuffer* ToNative(FFPAjatWrapperMaskedLine[] lines)
    {
      // A line gets a limit length only when both limit arrays exist and each holds at least
      // Length values; otherwise it is written with length 0 and no limits.
      var lengths = lines.Select(l => l.LimitFunction != null && l.LimitFunction.Max_lim != null && l.LimitFunction.Min_lim != null &&
        l.LimitFunction.Max_lim.Length >= l.LimitFunction.Length && l.LimitFunction.Min_lim.Length >= l.LimitFunction.Length
        ? l.LimitFunction.Length : 0).ToArray();
      // Each unit of limit length costs 8 bytes, one float for Max_lim and one for Min_lim; e.g.
      // lines with lengths 3 and 0 add 24 bytes after the line array.
      var buffer = (std.NativeLineBuffer*)NativeMethods.AllocMemory(sizeof(std.NativeLineBuffer) +
        lines.Length * sizeof(AjatMaskedLine) + lengths.Sum() * 8L);
      buffer->Lines = (AjatMaskedLine*)(buffer + 1);
      buffer->Count = lines.Length;
      var limits = (float*)(buffer->Lines + lines.Length);
      for (var i = 0; i < lines.Length; i++)
      {
        var r = lines[i].MaskedLinePixelCoordinates;
        var n = lengths[i];
        buffer->Lines[i] = new AjatMaskedLine
        {
          Type = (int)lines[i].MaskedLineType, X0 = r.IX0, X1 = r.IX1, Y0 = r.IY0, Y1 = r.IY1,
          LimitLength = n, MaxLim = limits, MinLim = limits + n
        };
        for (var k = 0; k < n; k++)
        {
          limits[k] = lines[i].LimitFunction.Max_lim[k];
          limits[n + k] = lines[i].LimitFunction.Min_lim[k];
        }
        // The cursor moves past this line's 2n floats; with lengths 3 and 0, the second line's
        // MaxLim and MinLim both point 6 floats in, at the end of the block.
        limits += 2 * n;
      }
      return buffer;
    }

    private unsafe void FinalizeNative()
    {
      m_AjatImgNative = null;
      m_AjatMasker?.Destroy();
      m_AjatConsistencyCheck?.Destroy();
      m_LinesToBeMasked?.Destroy();
    }
  }
}
