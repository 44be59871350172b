/*
 * Exercises the pan reconstruction wrapper library in three printed stages. First,
 * FFPanPreCalcParameter.Initialize runs over five program, track and width cases. Second, one
 * FFPanRCUParameter is dumped and logged through a single Logger. Third, an FFPanRCUWrapper is
 * built from synthetic reco data of six raw images. Inside that stage the same preCalc object is
 * initialized again for width 170, and image counts derived from its layer and angle ranges size
 * the pre-calculation buffers.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Evvovik.Acquisition.Common.Defines;
using Evvovik.Acquisition.Common.Defines.Media;
using Evvovik.DataProcessing.Base.DataTypes;
using Evvovik.DataProcessing.Tools.FFPanCommonWrapper;
using Evvovik.DataProcessing.Tools.FFPanCommonWrapperInterop;
using Evvovik.DataProcessing.Tools.Logging;
using Evvovik.DataProcessing.Tools.TrackDataStorage;

namespace Examples
{
    /// <summary>
    /// The pan reconstruction wrapper library: pre-calculation settings per program and track
    /// type, the parameter dump, and the wrapper set up from reco data of a small pan recording.
    /// </summary>
    public static class FFPanCommonWrapperExample
    {
        public static int Run(string[] args)
        {
            Console.WriteLine("== FFPanPreCalcParameter.Initialize");
            var preCalc = new FFPanPreCalcParameter();
            var cases = new[]
            {
                (P2K_EO_FCTID_TYPE.P2K_EO_SINUS_PAN, CProgPars.TRACKTYPE.VT_FD, 333),
                (P2K_EO_FCTID_TYPE.P2K_EO_SINUS_PAN, CProgPars.TRACKTYPE.VT_FD2, 333),
                (P2K_EO_FCTID_TYPE.P2K_EO_SINUS_PAN, CProgPars.TRACKTYPE.VT_CASSETTE, 333),
                (P2K_EO_FCTID_TYPE.P2K_EO_FFS_PAN, CProgPars.TRACKTYPE.VT_FD, 320),
                (P2K_EO_FCTID_TYPE.P2D_PAN_PROG_01, CProgPars.TRACKTYPE.VT_FD, 320),
            };
            // Each tuple is deconstructed; preCalc is reused, so each line prints the ranges as
            // that case's Initialize left them.
            foreach (var (program, track, width) in cases)
            {
                preCalc.Initialize(program, track, width);
                Console.WriteLine("{0} / {1} / width {2}: layers {3}, angles {4}", program, track, width,
                    Describe(preCalc.LayerImages.Active, preCalc.LayerImages.Range),
                    Describe(preCalc.AngleImages.Active, preCalc.AngleImages.Range));
            }

            Console.WriteLine("== FFPanRCUParameter.DumpParameterSettings and LogParameterSettings");
            var parameters = new FFPanRCUParameter { MultiPartRecoMode = MultiPartRecoMode.RequestedPartImageOnly, ScaleFactor = 0.5f, RoiActive = true };
            parameters.Roi.PartImageIndex = 2;
            parameters.Global.JawShape = JawType.CONUS;
            parameters.Beam.Thickness = 12.5f;
            var logger = new Logger("FFPanRCUParameter");
            parameters.DumpParameterSettings(logger);
            parameters.LogParameterSettings(logger);

            Console.WriteLine("== FFPanRCUWrapper for a sinus pan of 6 raw images of 64 x 1510 px");
            const int rawImages = 6;
            // Both lists hold one entry per raw image. Each 12-value matrix differs only in its
            // fourth value, the image index i, and each sensor point differs only in x = 0.5 i.
            var recoData = new FFPanRecoData
            {
                ProgramType = P2K_EO_FCTID_TYPE.P2K_EO_SINUS_PAN,
                JawRegion = P2K_EO_FCTID_TYPE.P2K_REGION_ALL,
                PartImage = 1,
                RawImageWidth = 64,
                RawImageHeight = 1510,
                ProjectionMatrices = Enumerable.Range(0, rawImages)
                    .Select(i => new ProjectionMatrix(new double[] { 1, 0, 0, i, 0, 1, 0, 0, 0, 0, 1, 500 })).ToList(),
                SensorPoints = Enumerable.Range(0, rawImages).Select(i => new[] { i * 0.5f, 0f, 200f }).ToList(),
                GlobalAutofocus = Grid(2, 2, 1.5f),
                LocalAutofocus = Grid(3, 1, -0.5f),
            };
            using (var wrapper = new FFPanRCUWrapper(recoData))
            {
                wrapper.CreateReferenceMeshForCanceledAutofocus();
                wrapper.CreateFinalMeshForInitialGlobalAutofocus();
                // The pan size is read after both meshes are created and is used for both
                // allocations.
                int panWidth = wrapper.GetPanImageWidth(), panHeight = wrapper.GetPanImageHeight();
                Console.WriteLine("pan image {0} x {1} px, part image {2}", panWidth, panHeight, wrapper.GetPartImageNumber());

                // Initialized again for width 170, so the layer and angle ranges below come from
                // this call and not from the loop's last case.
                preCalc.Initialize(P2K_EO_FCTID_TYPE.P2K_EO_SINUS_PAN, CProgPars.TRACKTYPE.VT_FD, 170);
                var layers = preCalc.LayerImages.Range;
                var angles = preCalc.AngleImages.Range;
                Console.WriteLine("layer images allocated: {0}", wrapper.AllocateMemoryForPreCalcLayerImages(panWidth, panHeight, Count(layers)));
                Console.WriteLine("angle images allocated: {0}", wrapper.AllocateMemoryForPreCalcAngleImages(panWidth, panHeight, Count(angles)));
                // A width of 0 prints what the allocation returns for an empty image.
                Console.WriteLine("angle images of width 0 allocated: {0}", wrapper.AllocateMemoryForPreCalcAngleImages(0, panHeight, Count(angles)));
                // The ends of the layer range serve as the inner and outer focal points.
                wrapper.InitalizeInnerAndOuterFocalPoints(layers.MinValue, layers.MaxValue);
            }
            // Printed after the using block, so it comes after Dispose has run.
            Console.WriteLine("wrapper disposed");
            return 0;
        }

        private static string Describe(bool active, FFPanPreCalcParameter.PreCalculationRange range)
        {
            // Inactive ranges print as off; active ones print as min..max with their step and
            // image count.
            return active ? string.Format("{0}..{1} step {2} ({3} images)", range.MinValue, range.MaxValue, range.StepSize, Count(range)) : "off";
        }

        private static int Count(FFPanPreCalcParameter.PreCalculationRange range)
        {
            // Inclusive count of steps: min -2, max 2 and step 0.5 give 8 + 1 = 9. Rounding
            // absorbs float error such as 7.9999.
            return (int)Math.Round((range.MaxValue - range.MinValue) / range.StepSize) + 1;
        }

        private static FFPanRecoData.AutofocusGrid Grid(int sizeX, int sizeY, float shift)
        {
            var grid = new FFPanRecoData.AutofocusGrid { SizeX = sizeX, SizeY = sizeY };
            // The loop runs y outer and x inner, so Modifications is filled row by row, and RelX
            // and RelY are cell centres. Grid(2, 2, 1.5) puts points at 0.25 and 0.75 with shifts
            // 1.5, 3, 3 and 4.5. Grid(3, 1, -0.5) puts them at x 1/6, 1/2 and 5/6 with shifts
            // -0.5, -1 and -1.5.
            for (int y = 0; y < sizeY; y++)
                for (int x = 0; x < sizeX; x++)
                    grid.Modifications.Add(new FFPanRecoData.AutofocusModification { RelX = (x + 0.5f) / sizeX, RelY = (y + 0.5f) / sizeY, BeamShiftValue = shift * (x + y + 1) });
            return grid;
        }
    }
}
