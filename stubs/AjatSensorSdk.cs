// STAND-IN for the AJAT flat-panel sensor SDK, the sensor vendor's native library behind the
// classes in Tools/FFPAjatWrapper. Written from the wrappers' calls only: it allocates and
// frees the native structs and buffers they hand it, decodes the NVRAM blob into the sensor
// fields, copies frames into data sets and images between buffers, fills masked lines from their
// neighbours within the limit function, and reports success or failure codes. The struct layouts
// and the NVRAM blob format are this stand-in's own (README: "AJAT sensor SDK stand-in").
using System;
using System.Runtime.InteropServices;
using System.Text;
using Evvovik.DataProcessing.Tools.DataLibManaged;

namespace Evvovik
{
    internal enum TCCS_ReturnCode
    {
        TCCS_SUCCESS = 0,
        ReturnCode_OK = TCCS_SUCCESS,
        TCCS_ERROR_INVALID_PARAMETER = 1,
        TCCS_ERROR_INVALID_STATE = 2
    }

    internal enum AjatLostPacketAction
    {
        LostPacketKeepLastFrame = 0,
        LostPacketDropFrame = 1
    }

    internal enum TCCS_LogEventType
    {
        LOG_NONE = 0,
        LOG_ERROR = 1,
        LOG_WARNING = 2,
        LOG_INFO = 3,
        LOG_DEBUG = 4
    }

    /// <summary>
    /// The sensor. The NVRAM blob holds the fields from FrameWidth to FrameRate as little-endian
    /// 32-bit values in this order, then 16 ASCII bytes serial number and 10 ASCII bytes test date.
    /// </summary>
    internal unsafe struct AjatSensor
    {
        public int FrameWidth, FrameHeight, HybridHeight, GapHeight, PixelDepth, PitchInBytes,
            PacketsPerFrame, BlocksPerLine, BlocksPerPacket, PixelsPerBlock, PacketBufferSize,
            SensorType, VersionMajor, VersionMinor;
        public float FrameRate;
        public fixed byte SerialNumber[16];
        public fixed byte TestDate[10];
    }

    internal unsafe struct AjatCalibratorObject { public AjatSensor* Sensor; }
    internal struct AjatCalibrationParameters { }
    internal struct AjatCalibrationPacket { }
    internal struct AjatCalibrationObject { }
    internal struct AjatParameterRange { public float GlobalHigh, GlobalLow, LocalHigh, LocalLow; }

    internal struct AjatCalibrationPrepareParameters
    {
        public int EdgeRegionHeight, EdgeRegionWidth, NeighHeight, NeighWidth;
        public AjatParameterRange MaxGain, MinGain, MedianGain, MaxGainEdge, MinGainEdge, MedianGainEdge;
    }

    /// <summary>Reorder buffer of incoming packets; its first field points to its sensor.</summary>
    internal struct AjatReorderInputBuffer { public long Sensor; }
    internal unsafe struct AjatFrame { public ushort* Data; public int Width, Height, Index; }

    /// <summary>A ring buffer of frames of one sensor.</summary>
    internal unsafe struct AjatDataSet
    {
        public AjatSensor* Sensor;
        public std.DataSetFrameBuffer* Frames;
        public int NumFrames, HighestValidIndex;
    }

    /// <summary>An image; its first field is the pixel buffer.</summary>
    internal unsafe struct AjatImage { public uint* Data; public int Width, Height; }
    internal struct AjatAsyncStatus { public float CompletionPercentage; }
    internal struct AjatMasker { public int NumCorrectedRows; }
    internal struct AjatConsistencyCheck { }

    /// <summary>A masked line: its pixel rectangle and the limit function over it and its margins.</summary>
    internal unsafe struct AjatMaskedLine
    {
        public int Type, X0, X1, Y0, Y1, LimitLength;
        public float* MaxLim;
        public float* MinLim;
    }

    internal struct AjatReconEngine { public int Running; }
    internal unsafe struct AjatReconstructor
    {
        public AjatReconEngine* Engine;
        public AjatDataSet* DataSet;
        public AjatAsyncStatus* Status;
    }
    internal struct AjatRect { public int X0, X1, Y0, Y1; }

    internal struct AjatReconstructionParameters
    {
        public AjatRect ImageRoi, FrameRoi;
        public int OriginX, OriginY, UpscalingFactor, DownScalingMethod;
        public float DownScalingKernel;
    }

    internal struct AjatFramePosition { }

    /// <summary>The memory helpers and the image, data set, masker and reconstruction calls.</summary>
    internal static unsafe class NativeMethods
    {
        private const TCCS_ReturnCode Ok = TCCS_ReturnCode.TCCS_SUCCESS;
        private const TCCS_ReturnCode BadParameter = TCCS_ReturnCode.TCCS_ERROR_INVALID_PARAMETER;
        private const TCCS_ReturnCode BadState = TCCS_ReturnCode.TCCS_ERROR_INVALID_STATE;

        /// <summary>A zero-filled native T.</summary>
        public static T* New<T>() where T : unmanaged
        {
            return (T*)AllocMemory(sizeof(T));
        }

        public static void delete(void* p, int size)
        {
            FreeMemory((long)p);
        }

        /// <summary>Frees the native T, if any, and clears the pointer.</summary>
        public static void Free<T>(ref T* p) where T : unmanaged
        {
            delete(p, sizeof(T));
            p = null;
        }

        /// <summary>Zero-filled native memory.</summary>
        public static long AllocMemory(long bytes)
        {
            var p = (byte*)Marshal.AllocHGlobal(new IntPtr(bytes));
            for (long i = 0; i < bytes; i++)
                p[i] = 0;
            return (long)p;
        }

        public static void FreeMemory(long p)
        {
            if (p != 0)
                Marshal.FreeHGlobal(new IntPtr(p));
        }

        public static object GetHandleTarget(GCHandleWrapper* handle)
        {
            return handle->Target;
        }

        public static void FreeHandle(GCHandleWrapper* handle)
        {
            handle->Free();
        }

        /// <summary>Fills the sensor from the NVRAM blob; fails on a short blob or an unusable sensor.</summary>
        public static TCCS_ReturnCode AJAT_DecodeNVRAM(byte* blob, int length, AjatSensor* sensor)
        {
            var dataBytes = 15 * 4;
            if (blob == null || sensor == null || length < dataBytes + 26)
                return BadParameter;
            *sensor = default(AjatSensor);
            Buffer.MemoryCopy(blob, sensor, dataBytes, dataBytes);
            Buffer.MemoryCopy(blob + dataBytes, sensor->SerialNumber, 16, 16);
            Buffer.MemoryCopy(blob + dataBytes + 16, sensor->TestDate, 10, 10);
            if (sensor->PitchInBytes == 0)
                sensor->PitchInBytes = sensor->FrameWidth * 2;
            return IsUsable(sensor) ? Ok : BadParameter;
        }

        internal static bool IsUsable(AjatSensor* sensor)
        {
            return sensor != null && sensor->FrameWidth > 0 && sensor->FrameHeight > 0 &&
                   sensor->PixelDepth > 0 && sensor->PixelDepth <= 16;
        }

        /// <summary>Gives the data set room for maxNumFrames frames of its sensor.</summary>
        public static TCCS_ReturnCode AJAT_DataSetAllocate(AjatDataSet* dataSet, AjatSensor* sensor, std.DataSetFrameBuffer* buffer, int maxNumFrames)
        {
            if (dataSet == null || buffer == null || !IsUsable(sensor) || maxNumFrames <= 0)
                return BadParameter;
            buffer->FramePixels = sensor->FrameWidth * sensor->FrameHeight;
            buffer->Capacity = maxNumFrames;
            buffer->Pixels = (ushort*)AllocMemory((long)buffer->FramePixels * maxNumFrames * 2);
            *dataSet = new AjatDataSet { Sensor = sensor, Frames = buffer, HighestValidIndex = -1 };
            return Ok;
        }

        /// <summary>Copies the frame into the next slot of the data set's ring buffer.</summary>
        public static TCCS_ReturnCode AJAT_DataSetAddFrame(AjatDataSet* dataSet, AjatFrame* frame)
        {
            if (dataSet == null || dataSet->Frames == null || dataSet->Frames->Pixels == null)
                return BadState;
            if (frame == null || frame->Data == null || frame->Width != dataSet->Sensor->FrameWidth || frame->Height != dataSet->Sensor->FrameHeight)
                return BadParameter;
            var buffer = dataSet->Frames;
            var slot = (dataSet->HighestValidIndex + 1) % buffer->Capacity;
            var bytes = buffer->FramePixels * 2L;
            Buffer.MemoryCopy(frame->Data, buffer->Pixels + (long)slot * buffer->FramePixels, bytes, bytes);
            dataSet->HighestValidIndex = slot;
            dataSet->NumFrames = Math.Min(dataSet->NumFrames + 1, buffer->Capacity);
            return Ok;
        }

        /// <summary>Copies the pixels of one image into another of the same size.</summary>
        public static TCCS_ReturnCode AJAT_ImageCopy(AjatImage* source, AjatImage* target)
        {
            if (source == null || target == null || source->Data == null || target->Data == null ||
                source->Width != target->Width || source->Height != target->Height)
                return BadParameter;
            var bytes = (long)source->Width * source->Height * 4;
            Buffer.MemoryCopy(source->Data, target->Data, bytes, bytes);
            return Ok;
        }

        /// <summary>
        /// Replaces each masked line and the margins its limit function covers (across the line)
        /// by the linear interpolation between the pixels just outside, each pixel kept within
        /// [MinLim, MaxLim] times its own value. Without limit function only the line is replaced.
        /// </summary>
        public static TCCS_ReturnCode AJAT_MaskerCorrectImage(AjatMasker* masker, AjatImage* image, std.NativeLineBuffer* lines)
        {
            if (masker == null || image == null || image->Data == null || lines == null)
                return BadParameter;
            for (var l = 0; l < lines->Count; l++)
            {
                var line = lines->Lines[l];
                // Row lines run along x; a line of known width is a column line and runs along y.
                var rows = line.Type != 1;
                int a0 = rows ? line.Y0 : line.X0, a1 = rows ? line.Y1 : line.X1;
                int b0 = rows ? line.X0 : line.Y0, b1 = rows ? line.X1 : line.Y1;
                var margin = Math.Max(0, (line.LimitLength - (a1 - a0 + 1)) / 2);
                int before = a0 - margin - 1, after = a1 + margin + 1;
                int across = rows ? image->Height : image->Width, along = rows ? image->Width : image->Height;
                if (before < 0 || after >= across || b0 < 0 || b1 >= along || b0 > b1 || (margin > 0 && (line.MaxLim == null || line.MinLim == null)))
                    return BadParameter;
                for (var b = b0; b <= b1; b++)
                {
                    double first = *Pixel(image, rows, before, b), last = *Pixel(image, rows, after, b);
                    for (var a = before + 1; a < after; a++)
                    {
                        var value = first + (last - first) * (a - before) / (after - before);
                        var k = a - before - 1;
                        if (line.LimitLength > 0)
                        {
                            double lo = *Pixel(image, rows, a, b) * line.MinLim[k], hi = *Pixel(image, rows, a, b) * line.MaxLim[k];
                            value = Math.Max(Math.Min(lo, hi), Math.Min(Math.Max(lo, hi), value));
                        }
                        *Pixel(image, rows, a, b) = (uint)Math.Round(value);
                    }
                }
                masker->NumCorrectedRows += after - before - 1;
            }
            return Ok;
        }

        /// <summary>Pixel a across and b along a row line (a = y) or a column line (a = x).</summary>
        private static uint* Pixel(AjatImage* image, bool rows, int a, int b)
        {
            return rows ? image->Data + (long)a * image->Width + b : image->Data + (long)b * image->Width + a;
        }

        public static TCCS_ReturnCode AJAT_ReconPrepareEngine(AjatReconstructor* reconstructor)
        {
            if (reconstructor == null)
                return BadParameter;
            if (reconstructor->Engine != null)
                return BadState;
            reconstructor->Engine = New<AjatReconEngine>();
            return Ok;
        }

        public static TCCS_ReturnCode AJAT_ReconFreeEngine(AjatReconstructor* reconstructor)
        {
            if (reconstructor->Engine == null)
                return BadState;
            Free(ref reconstructor->Engine);
            return Ok;
        }

        /// <summary>Starts a reconstruction (its status, if any, at 0 until the end sets 1): needs a prepared, idle engine, frames and a non-empty image region.</summary>
        public static TCCS_ReturnCode AJAT_ReconBegin(AjatReconstructor* reconstructor, AjatReconstructionParameters* parameters)
        {
            if (reconstructor == null || reconstructor->Engine == null || reconstructor->Engine->Running != 0 ||
                reconstructor->DataSet == null || reconstructor->DataSet->NumFrames == 0)
                return BadState;
            if (parameters == null || parameters->ImageRoi.X1 <= parameters->ImageRoi.X0 ||
                parameters->ImageRoi.Y1 <= parameters->ImageRoi.Y0 || parameters->UpscalingFactor < 1)
                return BadParameter;
            reconstructor->Engine->Running = 1;
            SetCompletion(reconstructor, 0f);
            return Ok;
        }

        public static TCCS_ReturnCode AJAT_ReconEnd(AjatReconstructor* reconstructor)
        {
            if (reconstructor == null || reconstructor->Engine == null || reconstructor->Engine->Running == 0)
                return BadState;
            reconstructor->Engine->Running = 0;
            SetCompletion(reconstructor, 1f);
            return Ok;
        }

        private static void SetCompletion(AjatReconstructor* reconstructor, float fraction)
        {
            if (reconstructor->Status != null)
                reconstructor->Status->CompletionPercentage = fraction;
        }
    }

    /// <summary>The calibration calls.</summary>
    internal static unsafe class AjatDataProcessorModuleNativeMethods
    {
        /// <summary>Prepares the calibrator for the sensor (once); fails for an unusable sensor.</summary>
        public static TCCS_ReturnCode AJAT_CalibPrepareCalibrator(AjatCalibratorObject* calibrator, AjatSensor* sensor)
        {
            if (calibrator == null || !NativeMethods.IsUsable(sensor))
                return TCCS_ReturnCode.TCCS_ERROR_INVALID_PARAMETER;
            if (calibrator->Sensor != null)
                return TCCS_ReturnCode.TCCS_ERROR_INVALID_STATE;
            calibrator->Sensor = NativeMethods.New<AjatSensor>();
            *calibrator->Sensor = *sensor;
            return TCCS_ReturnCode.TCCS_SUCCESS;
        }

        public static TCCS_ReturnCode AJAT_CalibFreeCalibrator(AjatCalibratorObject* calibrator)
        {
            if (calibrator == null || calibrator->Sensor == null)
                return TCCS_ReturnCode.TCCS_ERROR_INVALID_STATE;
            NativeMethods.Free(ref calibrator->Sensor);
            return TCCS_ReturnCode.TCCS_SUCCESS;
        }
    }
}

namespace Evvovik.std
{
    internal unsafe struct DataSetFrameBuffer { public ushort* Pixels; public int FramePixels, Capacity; }
    internal unsafe struct NativeLineBuffer { public AjatMaskedLine* Lines; public int Count; }
    internal struct IntervalBuffer { }
    internal struct ParamSetArray { }
    internal struct SizedBlockA { }
}
