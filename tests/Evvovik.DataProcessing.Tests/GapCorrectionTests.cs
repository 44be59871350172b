/*
 * Exercises gap correction on synthetic sensor frames, together with the managed AJAT wrappers
 * around it. Most tests build a frame from a smooth surface with chosen rows zeroed. They run it
 * through a one-component chain with ChainRun, sometimes passing gap lines or sensor parameters as
 * metadata, and require the zeroed rows to return within 1.5 of the surface. Other tests call
 * parts directly: the private GetGapPositions (by reflection), the polynomial fill of
 * GapCorrectorWrapper, the limit function, and the calibration, data set, gap correction and
 * reconstruction wrappers, including failing inputs and call order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Xml.Linq;
using Evvovik.DataProcessing.Base.DataTypes;
using Evvovik.DataProcessing.Base.Definitions;
using Evvovik.DataProcessing.Plugins.GapCorrector;
using Evvovik.DataProcessing.Tools.DPMetaDataStorage;
using Evvovik.DataProcessing.Tools.FFPAjatWrapper;
using Evvovik.DataProcessing.Tools.FFPAjatWrapper.Interop;
using Xunit;

namespace Evvovik.DataProcessing.Tests
{
    /// <summary>GapCorrector and the AJAT sensor wrapper.</summary>
    public class GapCorrectionTests
    {
        /// <summary>
        /// ChainRun builds the processing chain from this XML, and its only component is the
        /// GapCorrector, so every error and result of a run comes from that plugin.
        /// </summary>
        private const string Chain = "<Chain><Component Name='gap' Type='Evvovik.DataProcessing.Plugins.GapCorrector.GapCorrector'/></Chain>";

        /// <summary>
        /// Reference surface for all frames here: Smooth(0, 40) = 512 and Smooth(2, 0) = 500 + 4 +
        /// 1.6 = 505.6; at row 1261, the largest used, it is about 2379, well inside the ushort
        /// range.
        /// </summary>
        private static double Smooth(int x, int y) { return 500 + 0.3 * y + 2 * x + 0.001 * (y - 40) * (y - 40); }

        /// <summary>A frame of the smooth surface whose given rows read 0.</summary>
        private static BasicAjatFrame<ushort> Frame(int width, int height, params int[] gapRows)
        {
            // Row-major: pixel p lies in row p / width and column p % width; gap rows hold 0 and
            // every other pixel is the surface rounded to the nearest integer, so intact pixels
            // sit within 0.5 of Smooth.
            return new BasicAjatFrame<ushort>(width, height, Enumerable.Range(0, width * height)
                .Select(p => gapRows.Contains(p / width) ? (ushort)0 : (ushort)Math.Round(Smooth(p % width, p / width))).ToArray());
        }

        /// <summary>
        /// Copies row y out of the row-major data, used to check rows that must stay untouched.
        /// </summary>
        private static ushort[] Row(IImage<ushort> image, int y) { return image.Data.Skip(y * image.Width).Take(image.Width).ToArray(); }

        /// <summary>
        /// The 1.5 margin covers the 0.5 rounding of the intact neighbours plus the error of the
        /// fill.
        /// </summary>
        private static void AssertFilled(IImage<ushort> image, params int[] rows)
        {
            foreach (var y in rows)
                for (var x = 0; x < image.Width; x++)
                    Assert.InRange(image.Data[y * image.Width + x], Smooth(x, y) - 1.5, Smooth(x, y) + 1.5);
        }

        [Fact]
        public void GapCorrector_FillsTheDefaultGapRowsFromTheirNeighbours()
        {
            // Five pairs of rows, 252 rows apart and starting at 250; in the 1262-row frame the
            // last pair ends two rows above the bottom.
            var gaps = new[] { 250, 251, 502, 503, 754, 755, 1006, 1007, 1258, 1259 };
            // No metadata is passed, so this passes only if the corrector's default gap positions
            // cover these rows.
            var run = new ChainRun(Chain).Run(Frame(6, 1262, gaps));

            Assert.Empty(run.Errors);
            AssertFilled(Assert.IsType<BasicAjatFrame<ushort>>(Assert.Single(run.Results).DataObject), gaps);
        }

        [Fact]
        public void GapCorrector_TakesGapLinesSetFirstThenTheSensorParams()
        {
            // Rows 10 to 11, 30 to 32 and 50 to 51, one line of each type; row 50 staying 0 below
            // shows the third type is not filled.
            var lines = new[]
            {
                Line(FFPAjatWrapperDefinitions.AjatMaskedLineTypeWrapper.DefectPixelLineKnowHeight, 10, 11),
                Line(FFPAjatWrapperDefinitions.AjatMaskedLineTypeWrapper.DefectPixelLineKnowHeightAndWidth, 30, 32),
                Line(FFPAjatWrapperDefinitions.AjatMaskedLineTypeWrapper.DefectPixelLineKnowWidth, 50, 51)
            };
            // On their own these parameters put gaps at rows 20 to 21, 42 to 43 and 64 to 65,
            // which the second run relies on.
            var sensor = new FFPAjatWrapperSensorParams { HybridHeight = 20, GapHeight = 2, FrameHeight = 70 };
            // Row 20 is zeroed as a sensor-parameter gap; it staying 0 shows that a GapLinesSet
            // replaces the sensor parameters rather than adding to them.
            var masked = new ChainRun(Chain, ("GapLinesSet", lines), ("FFPAjatWrapperSensorParams", sensor)).Run(Frame(5, 70, 10, 11, 20, 30, 31, 32, 50));
            var frame = (IImage<ushort>)Assert.Single(masked.Results).DataObject;
            AssertFilled(frame, 10, 11, 30, 31, 32);
            Assert.All(new[] { 20, 50 }, y => Assert.All(Row(frame, y), v => Assert.Equal(0, v)));

            // Each gap starts HybridHeight rows after the previous one ends: 20, then 22 + 20 =
            // 42, then 44 + 20 = 64.
            var tiled = new ChainRun(Chain, ("FFPAjatWrapperSensorParams", sensor)).Run(Frame(5, 70, 20, 21, 42, 43, 64, 65));
            AssertFilled((IImage<ushort>)Assert.Single(tiled.Results).DataObject, 20, 21, 42, 43, 64, 65);
        }

        /// <summary>
        /// Only the Y range is set; the X coordinates keep their defaults.
        /// </summary>
        private static FFPAjatWrapperMaskedLine Line(FFPAjatWrapperDefinitions.AjatMaskedLineTypeWrapper type, int firstRow, int lastRow)
        {
            return new FFPAjatWrapperMaskedLine { MaskedLineType = type, MaskedLinePixelCoordinates = new FFPAjatWrapperRectangleParams { IY0 = firstRow, IY1 = lastRow } };
        }

        [Fact]
        public void GapPositions_PairAndRowFormAgree()
        {
            var corrector = new GapCorrector();
            var meta = new DPMetaDataStorage();
            // Sensor parameters handed over as serialized XML, read during Initialize.
            meta.SetMetaData("FFPAjatWrapperSensorParams", "<FFPAjatWrapperSensorParams><FrameHeight>70</FrameHeight><GapHeight>3</GapHeight><HybridHeight>20</HybridHeight></FFPAjatWrapperSensorParams>");
            corrector.Initialize("gap", new XElement("Params"), meta);
            // GetGapPositions is private; its boolean argument picks between (start, height) pairs
            // and one entry per gap row.
            var get = typeof(GapCorrector).GetMethod("GetGapPositions", BindingFlags.NonPublic | BindingFlags.Instance);

            // Starts advance by HybridHeight + GapHeight = 23: 20, 43, 66; the last gap ends at
            // row 68, inside the 70-row frame.
            Assert.Equal(new[] { 20, 3, 43, 3, 66, 3 }, (List<int>)get.Invoke(corrector, new object[] { true }));
            Assert.Equal(new[] { 20, 21, 22, 43, 44, 45, 66, 67, 68 }, (List<int>)get.Invoke(corrector, new object[] { false }));
        }

        [Fact]
        public void PolynomialFill_ReproducesAQuadraticSurfaceUpToTheFrameEdges()
        {
            Func<int, int, float> surface = (x, y) => 100 + 3 * x - 2 * y + 0.5f * x * y + 0.25f * y * y - 0.1f * x * x;
            // 9 × 20 frame with rows 8 to 9 and 17 to 19 marked -1; every other pixel holds the
            // surface value.
            var frame = new BasicAjatFrame<float>(9, 20, Enumerable.Range(0, 180).Select(p => p / 9 >= 17 || p / 9 == 8 || p / 9 == 9 ? -1f : surface(p % 9, p / 9)).ToArray());
            var wrapper = new GapCorrectorWrapper();
            // The last argument lists gaps as (start, height) pairs: rows 8 to 9, and rows 17 to
            // 21, which runs past the bottom of the 20-row frame.
            wrapper.Initialize(3, 3, 2, new[] { 8, 2, 17, 5 });

            // ProcessImage works in place. The loop visits rows 8 and 9, jumps to 17 and goes on
            // to 19, so every marked row, those at the frame edge included, must match the surface
            // to two decimals.
            Assert.True(wrapper.ProcessImage(frame));
            for (var y = 8; y < 20; y = y == 9 ? 17 : y + 1)
                for (var x = 0; x < 9; x++)
                    Assert.Equal(surface(x, y), frame.Data[y * 9 + x], 2);
        }

        [Fact]
        public void GapCorrector_ReportsAGapWithoutRowsAroundIt()
        {
            // A gap over all 4 rows leaves no intact row to fill from; an error must be reported
            // while the one result still passes through.
            var run = new ChainRun(Chain, ("GapLinesSet", new[] { Line(FFPAjatWrapperDefinitions.AjatMaskedLineTypeWrapper.DefectPixelLineKnowHeight, 0, 3) }))
                .Run(Frame(3, 4));

            Assert.NotEmpty(run.Errors);
            Assert.Single(run.Results);
        }

        [Fact]
        public void LimitFunction_RampsToTheLimitsAndMirrors()
        {
            // The limit function is a managed object filled by the wrapper, so it stays readable
            // after the wrapper is disposed.
            var limit = new FFPAjatWrapperLimitFunction();
            using (var wrapper = new AjatGapCorrectionWrapper())
                wrapper.InitializeManagedLimitFunction(2, 4, 3f, 0.5f, limit);

            // With maximum 3 and minimum 0.5 the first entries are 1 + (3 − 1)·e^(−2.25) ≈ 1.211
            // and 1 − (1 − 0.5)·e^(−2.25) ≈ 0.947.
            Assert.Equal(10, limit.Length);
            Assert.Equal(1 + Math.Exp(-2.25) * 2, limit.Max_lim[0], 5);
            Assert.Equal(1 - Math.Exp(-2.25) * 0.5, limit.Min_lim[0], 5);
            Assert.Equal(new[] { 3f, 3f, 3f }, limit.Max_lim.Skip(3).Take(3));
            Assert.Equal(limit.Max_lim, limit.Max_lim.Reverse());
            Assert.Equal(limit.Min_lim, limit.Min_lim.Reverse());
        }

        [Fact]
        public void FFPAjatWrapper_CalibratorDataSetGapCorrectionAndReconstruction()
        {
            var sensor = new FFPAjatWrapperSensorParams { FrameWidth = 4, FrameHeight = 3, PixelDepth = 14 };
            // Five 32-bit values take 20 bytes, padded with 66 zero bytes to 86; the same blob one
            // byte shorter must be rejected.
            var nvram = new[] { 4, 3, 0, 0, 14 }.SelectMany(BitConverter.GetBytes).Concat(new byte[86 - 20]).ToArray();
            using (var calibration = new AjatCalibrationWrapper())
                Assert.True(calibration.PrepareCalibrator(nvram));
            using (var calibration = new AjatCalibrationWrapper())
                Assert.False(calibration.PrepareCalibrator(nvram.Take(85).ToArray()));

            var frames = Enumerable.Range(0, 3).Select(i => new BasicAjatFrame<ushort>(4, 3)).ToArray();
            var dataSetParams = new FFPAjatWrapperDataSetParams { MaxNumFrames = 2 };
            var dataSet = new AjatDataSetWrapper();
            // Of three frames, MaxNumFrames 2 lets the data set take 2, with 0 reported as the
            // highest valid index.
            Assert.True(dataSet.InitializeDataSetWithFrameData(dataSetParams, sensor, frames));
            Assert.Equal((2, 0), (dataSetParams.NumFrames, dataSetParams.HighestValidIndex));
            // A 3 × 3 frame does not match the 4-wide sensor, so initialization fails.
            Assert.False(new AjatDataSetWrapper().InitializeDataSetWithFrameData(new FFPAjatWrapperDataSetParams(), sensor, new[] { new BasicAjatFrame<ushort>(3, 3) }));

            using (var gapCorrection = new AjatGapCorrectionWrapper())
            {
                var line = Line(FFPAjatWrapperDefinitions.AjatMaskedLineTypeWrapper.DefectPixelLineKnowHeight, 2, 2);
                line.MaskedLinePixelCoordinates.IX1 = 1;
                // Limits for the line: each corrected pixel stays between 1 and 1.5 times its own
                // value.
                gapCorrection.InitializeManagedLimitFunction(1, 1, 1.5f, 1f, line.LimitFunction);
                var image = new BasicAjatImage<uint>(2, 5, new uint[] { 10, 10, 20, 20, 10, 25, 40, 40, 50, 50 });
                // Column 0 of row 2 interpolates to 30 but is capped at 1.5 × 10 = 15; column 1
                // gets 30, inside 25 to 37.5.
                Assert.True(gapCorrection.CorrectImage(image, new[] { line }));
                // Rows 1 to 3 become the interpolation of rows 0 and 4, each within 1 to 1.5 times its own value.
                Assert.Equal(new uint[] { 10, 10, 20, 20, 15, 30, 40, 40, 50, 50 }, gapCorrection.GetCorrectedImage().Data);
            }

            using (var status = new AjatMonitoringAsyncStatusWrapper(100))
            using (var reconstruction = new AjatReconstructionWrapper(dataSet, new FFPAjatWrapperReconstructionParams
                { UpscalingFactor = 1, ImageRoi = new FFPAjatWrapperRectangleParams { IX1 = 4, IY1 = 3 } }, status))
            {
                // ReconBegin fails until ReconPrepareEngine has run. ReconEnd succeeds once and
                // fails when repeated, and the shared status moves from 0 to 1 completion in
                // between.
                Assert.False(reconstruction.ReconBegin());
                Assert.True(reconstruction.ReconPrepareEngine());
                Assert.True(reconstruction.ReconBegin());
                Assert.Equal(0f, status.GetAsyncStatusManaged().CompletionPercentage);
                Assert.True(reconstruction.ReconEnd());
                Assert.False(reconstruction.ReconEnd());
                Assert.Equal(1f, status.GetAsyncStatusManaged().CompletionPercentage);
            }
        }
    }
}
