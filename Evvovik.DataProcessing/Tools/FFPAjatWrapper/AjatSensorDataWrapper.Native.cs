/*
 * Fills a native sensor struct in one of two ways: by decoding an NVRAM blob into the wrapper's
 * own sensor, or by copying sensor parameters field by field into a sensor given by address.
 */
using System;
using Evvovik.DataProcessing.Tools.FFPAjatWrapper.Interop;

namespace Evvovik.DataProcessing.Tools.FFPAjatWrapper
{
  public partial class AjatSensorDataWrapper
  {
    public unsafe AjatSensorDataWrapper()
    {
      m_AjatSensor = new SensorHandle().Assign(NativeMethods.New<AjatSensor>());
    }

    /// <summary>Decodes the first length bytes of the NVRAM blob into the native sensor.</summary>
    internal unsafe bool DecodeNVRAM(byte[] blob, int length)
    {
      TCCS_ReturnCode ret;
      // fixed pins the blob for the native call, and the length is clamped to the blob; e.g. a
      // length of 4096 with a 2048-byte blob passes 2048.
      fixed (byte* p = blob)
        ret = NativeMethods.AJAT_DecodeNVRAM(p, Math.Min(length, blob.Length), m_AjatSensor);
      return AjatCalibrationWrapper.CheckAndLogTCCS_ReturnCode(ret, "Ajat NVRAM data could not be decoded!");
    }

    /// <summary>Writes the sensor parameters into the native sensor at the given address.</summary>
    internal static unsafe void WriteDataToSensorStruct(long sensor, FFPAjatWrapperSensorParams p)
    {
      // The address must point at a live AjatSensor; the sensor type is stored as its integer
      // value.
      var s = (AjatSensor*)sensor;
      s->FrameWidth = p.FrameWidth;
      s->FrameHeight = p.FrameHeight;
      s->HybridHeight = p.HybridHeight;
      s->GapHeight = p.GapHeight;
      s->PixelDepth = p.PixelDepth;
      s->PitchInBytes = p.PitchInBytes;
      s->PacketsPerFrame = p.PacketsPerFrame;
      s->BlocksPerLine = p.BlocksPerLine;
      s->BlocksPerPacket = p.BlocksPerPacket;
      s->PixelsPerBlock = p.PixelsPerBlock;
      s->PacketBufferSize = p.PacketBufferSize;
      s->SensorType = (int)p.Sensortype;
      s->VersionMajor = p.VersionMajor;
      s->VersionMinor = p.VersionMinor;
      s->FrameRate = p.FrameRate;
    }
  }
}
