/*
 * Walks the AJAT sensor wrapper classes in one pass and prints each call's result. It sets
 * library-wide options, then prepares calibrators from an NVRAM blob, read from the first argument
 * or built by Nvram. It builds calibration and data sets from three synthetic frames and corrects
 * a halved gap in a ramp image. Finally it runs a reconstruction over the data set filled earlier,
 * with an async status object that records progress.
 */
using System;
using System.IO;
using System.Linq;
using Evvovik.DataProcessing.Base.DataTypes;
using Evvovik.DataProcessing.Base.Definitions;
using Evvovik.DataProcessing.Tools.FFPAjatWrapper;
using Evvovik.DataProcessing.Tools.FFPAjatWrapper.Interop;

namespace Examples
{
    /// <summary>
    /// The AJAT sensor wrapper: library settings, a calibrator from an NVRAM blob (ARGS: an NVRAM
    /// file; without it one is made), calibration prepare parameters, a data set from frames, a
    /// gap-correction limit function and a corrected image, a reconstruction and its status.
    /// </summary>
    public static class FFPAjatWrapperExample
    {
        public static int Run(string[] args)
        {
            var global = new FFPAjatWrapperGlobalParams
            {
                NumberOfThreads = 2,
                LogEventType = FFPAjatWrapperDefinitions.TCCS_LogEventTypeWrapper.LOG_WARNING,
                PacketAction = FFPAjatWrapperDefinitions.AjatLostPacketActionWrapper.LostPacketDropFrame
            };
            AjatInitializeSPINOSLibraryWrapper.SetNumberOfThreads(global.NumberOfThreads);
            AjatInitializeSPINOSLibraryWrapper.SetLogLevel(global.LogEventType);
            AjatInitializeSPINOSLibraryWrapper.SetAjatLostPacketAction(global.PacketAction);
            Console.WriteLine("Library settings: {0} threads, log {1}, lost packets {2}; API version {3}",
                global.NumberOfThreads, global.LogEventType, global.PacketAction, AjatInitializeSPINOSLibraryWrapper.GetSpinosAPIVersion());

            // PitchInBytes 64 is 32 pixels of 2 bytes each, and PixelDepth 14 lies within the
            // 1..16 that IsUsable accepts.
            var sensor = new FFPAjatWrapperSensorParams { FrameWidth = 32, FrameHeight = 1260, HybridHeight = 250, GapHeight = 2, PixelDepth = 14, PitchInBytes = 64 };
            // Nvram writes 14 four-byte ints, a four-byte float, 16 serial bytes and 10 date
            // bytes, 86 bytes in all, in the order of AjatSensor's fields.
            var nvram = args.Length > 0 ? File.ReadAllBytes(args[0]) : Nvram(sensor, "AJ-0001", "2024-05-01");
            using (var calibration = new AjatCalibrationWrapper())
                Console.WriteLine("Calibrator from the {0}-byte NVRAM blob prepared: {1}", nvram.Length, calibration.PrepareCalibrator(nvram));
            // A fresh wrapper is made because AJAT_CalibPrepareCalibrator refuses a calibrator
            // that already holds a sensor. Cut to 40 bytes, the blob is under the 86 that
            // AJAT_DecodeNVRAM needs, so this line shows the failure result.
            using (var calibration = new AjatCalibrationWrapper())
                Console.WriteLine("Calibrator from the blob cut to 40 bytes prepared: {0}", calibration.PrepareCalibrator(nvram.Take(40).ToArray()));

            // Three 32 x 1260 frames in which pixel p of frame i holds 100 i + p mod 1000; for
            // example, pixel 1234 of frame 2 is 434.
            var frames = Enumerable.Range(0, 3).Select(i => new BasicAjatFrame<ushort>(sensor.FrameWidth, sensor.FrameHeight,
                Enumerable.Range(0, sensor.FrameWidth * sensor.FrameHeight).Select(p => (ushort)(100 * i + p % 1000)).ToArray()) { Index = i }).ToArray();
            using (var apply = new AjatCalibrationApplyWrapper())
            {
                var prepare = new FFPAjatWrapperCalibrationPrepareParameters();
                prepare.MaskingCriteria.NeighHeight = prepare.MaskingCriteria.NeighWidth = 5;
                prepare.MaskingCriteria.MaxGain.GlobalHigh = 1.5f;
                Console.WriteLine("Calibration prepare parameters set: {0}", apply.InitializeCalibrationPrepareParameters(prepare));
                Console.WriteLine("Calibration data set of {0} frames built: {1}", frames.Length,
                    apply.InitializeDataSet(frames, new FFPAjatWrapperDataSetParams(), sensor));
            }

            var dataSet = new AjatDataSetWrapper();
            var dataSetParams = new FFPAjatWrapperDataSetParams { MaxNumFrames = 2 };
            // Arguments are evaluated left to right, so NumFrames and HighestValidIndex are read
            // after the call. AJAT_DataSetAddFrame fills slot (HighestValidIndex + 1) mod
            // capacity, so three frames in two slots land in slots 0, 1 and 0, leaving NumFrames 2
            // and HighestValidIndex 0.
            Console.WriteLine("Data set from {0} frames in {1} slots: {2}; NumFrames {3}, HighestValidIndex {4}", frames.Length,
                dataSetParams.MaxNumFrames, dataSet.InitializeDataSetWithFrameData(dataSetParams, sensor, frames),
                dataSetParams.NumFrames, dataSetParams.HighestValidIndex);

            using (var gapCorrection = new AjatGapCorrectionWrapper())
            {
                var gap = new FFPAjatWrapperMaskedLine { MaskedLineType = FFPAjatWrapperDefinitions.AjatMaskedLineTypeWrapper.DefectPixelLineKnowHeight };
                gap.MaskedLinePixelCoordinates = new FFPAjatWrapperRectangleParams { IX0 = 0, IX1 = 15, IY0 = 10, IY1 = 11 };
                // The limit function covers the 2 gap rows and 3 rows on each side, with one
                // MaxLim and one MinLim value per row.
                gapCorrection.InitializeManagedLimitFunction(2, 3, 2.5f, 0.8f, gap.LimitFunction);
                Console.WriteLine("Limit function (gap 2, 3 lines each side): Max_lim {0}; Min_lim {1}",
                    Join(gap.LimitFunction.Max_lim), Join(gap.LimitFunction.Min_lim));
                // A vertical ramp 1000 + 10 y whose gap rows 10 and 11 read only half.
                var image = new BasicAjatImage<uint>(16, 24, Enumerable.Range(0, 16 * 24)
                    .Select(p => (uint)((1000 + 10 * (p / 16)) / (p / 16 == 10 || p / 16 == 11 ? 2 : 1))).ToArray());
                // With that 8-row span the masker redraws rows 7 to 14 on the straight line
                // between row 6 (1060) and row 15 (1150), which is 1060 + 10 per row, the ramp
                // itself. Each pixel is still held between its MinLim and MaxLim factors of its
                // current value, so rows 10 and 11 (550 and 555) can be limited.
                Console.WriteLine("Gap rows corrected: {0}", gapCorrection.CorrectImage(image, new[] { gap }));
                var corrected = gapCorrection.GetCorrectedImage();
                Console.WriteLine("Column 0, rows 6..15: before {0}; after {1}", Join(Column(image, 6, 15)), Join(Column(corrected, 6, 15)));
            }

            using (var status = new AjatMonitoringAsyncStatusWrapper(5000))
            {
                var recoParams = new FFPAjatWrapperReconstructionParams { UpscalingFactor = 1 };
                // X0 and Y0 stay 0; AJAT_ReconBegin needs X1 > X0, Y1 > Y0 and an UpscalingFactor
                // of at least 1.
                recoParams.ImageRoi = new FFPAjatWrapperRectangleParams { IX1 = 64, IY1 = 1260 };
                using (var reconstruction = new AjatReconstructionWrapper(dataSet, recoParams, status))
                {
                    // AJAT_ReconEnd on an engine that is not running returns the invalid-state
                    // code, so the second value shows that failure.
                    Console.WriteLine("Engine prepared: {0}; end before begin: {1}", reconstruction.ReconPrepareEngine(), reconstruction.ReconEnd());
                    // ReconBegin runs before the status is read and sets completion to 0; ReconEnd
                    // on the next line sets it to 1, so {1:P0} prints 0 and 100 percent.
                    Console.WriteLine("Reconstruction begun: {0}; status {1:P0}", reconstruction.ReconBegin(), status.GetAsyncStatusManaged().CompletionPercentage);
                    Console.WriteLine("Reconstruction ended: {0}; status {1:P0}, time out {2} ms", reconstruction.ReconEnd(),
                        status.GetAsyncStatusManaged().CompletionPercentage, status.GetAsyncStatusManaged().TimeOutInMillisec);
                }
            }
            return 0;
        }

        /// <summary>The NVRAM blob of the sensor stand-in: 14 ints and a float, 16 bytes serial number, 10 bytes test date.</summary>
        private static byte[] Nvram(FFPAjatWrapperSensorParams s, string serialNumber, string testDate)
        {
            var ints = new[] { s.FrameWidth, s.FrameHeight, s.HybridHeight, s.GapHeight, s.PixelDepth, s.PitchInBytes, s.PacketsPerFrame,
                s.BlocksPerLine, s.BlocksPerPacket, s.PixelsPerBlock, s.PacketBufferSize, (int)s.Sensortype, s.VersionMajor, s.VersionMinor };
            // GetBytes gives 4 bytes for each int and for the float; the serial is padded with
            // zero bytes to 16, and the date is appended as it is.
            return ints.SelectMany(BitConverter.GetBytes).Concat(BitConverter.GetBytes(s.FrameRate))
                .Concat(System.Text.Encoding.ASCII.GetBytes(serialNumber.PadRight(16, '\0'))).Concat(System.Text.Encoding.ASCII.GetBytes(testDate)).ToArray();
        }

        private static uint[] Column(IImage<uint> image, int firstRow, int lastRow)
        {
            // Index y * Width is column 0 of row y, so rows 6..15 give 10 values.
            return Enumerable.Range(firstRow, lastRow - firstRow + 1).Select(y => image.Data[y * image.Width]).ToArray();
        }

        private static string Join<T>(T[] values)
        {
            // Invariant culture with 0.### keeps up to three decimals and drops trailing zeros, so
            // 2.5 prints as 2.5 and 1100 as 1100.
            return string.Join(" ", values.Select(v => string.Format(System.Globalization.CultureInfo.InvariantCulture, "{0:0.###}", v)));
        }
    }
}
