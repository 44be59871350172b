/*
 * Runs the DIN 6868 quality-check plug-in end to end on a synthetic volume. Phantom builds that
 * volume, Begin and Info build the recording header and the check request, and Run places them as
 * metadata in a one-component chain with a projection and the volume, then deserializes the XML
 * result the chain emits. Stored serializes an earlier result into the form Info passes on as
 * DataResult, so the acceptance and constancy tests can take references from a previous run.
 * Expected isocentre doses are recomputed with IsoCenterDose. The slice tests read a marker that
 * Phantom writes into the last pixel of each slice to learn which source slice an output slice was
 * cut from.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Evvovik.Acquisition.Common.Defines;
using Evvovik.Acquisition.Common.Defines.Media;
using Evvovik.Acquisition.Common.Defines.Order.OrderInfos;
using Evvovik.DataProcessing.Base.DataTypes;
using Evvovik.DataProcessing.Tools.CommonUtils;
using Xunit;

namespace Evvovik.DataProcessing.Tests
{
    /// <summary>The DIN 6868 quality check on a phantom made here, run through DPManager.</summary>
    public class QualityCheckDIN6868Tests
    {
        /// <summary>
        /// Width and height of the phantom in pixels; at 1 mm the pixel centres run from -59.5 to
        /// 59.5 mm, which holds the 110 mm cylinder.
        /// </summary>
        private const int N = 120;

        /// <summary>
        /// A DIN phantom at 1 mm pixels, origin (-60, -60, -21.3), the structure element at z 5 mm:
        /// a 110 mm cylinder of 1000 (cupping r^2 / 80 up to 26 mm), within 10 mm of the element a
        /// kernel insert (+300, 40 mm high) with a bar (+200) 4..20 mm from its left edge and 8..20
        /// mm above its bottom edge; noise sd 10. The last pixel of slice k holds k + 1.
        /// </summary>
        private static BasicVolume<float> Phantom(float voxelZ = 1, double kernelLeft = -20, double kernelBottom = 23, double kernelWidth = 40, bool withKernel = true)
        {
            // 28 mm of volume: 28 slices at 1 mm or 56 at 0.5 mm; at 1 mm the slice centres run
            // from -20.8 to 6.2 mm.
            int sizeZ = (int)(28 / voxelZ);
            var volume = new BasicVolume<float>(N, N, sizeZ, VolumeSliceOrientation.Axial) { VoxelSizeZ = voxelZ, Origin = new[] { -60.0, -60.0, -21.3 } };
            var random = new Random(1);
            for (int k = 0; k < sizeZ; k++)
            {
                // The kernel is placed where the slice centre lies less than 10 mm from the
                // structure element at z = 5 mm, so between -5 and 15 mm; at 1 mm that is k = 16
                // (z = -4.8) up to the last slice, k = 27.
                bool kernelPlane = withKernel && Math.Abs(-21.3 + (k + 0.5) * voxelZ - 5) < 10;
                float[] data = volume.GetSlice(k).Data;
                for (int i = 0; i < N * N; i++)
                {
                    // Pixel centres relative to the volume centre (N / 2 is the integer 60), with
                    // x from the column and y from the row; r is the distance from the cylinder
                    // axis.
                    double x = i % N + 0.5 - N / 2, y = i / N + 0.5 - N / 2, r = Math.Sqrt(x * x + y * y);
                    // A cylinder of radius 55 mm whose value falls from 1000 on the axis by r^2 /
                    // 80, held beyond r = 26 mm at 1000 - 676 / 80 = 991.55; outside it, the
                    // background is 0 plus noise.
                    double v = r < 55 ? 1000 - Math.Pow(Math.Min(r, 26), 2) / 80 : 0;
                    // The insert is the open rectangle (kernelLeft, kernelLeft + kernelWidth) x
                    // (kernelBottom - 40, kernelBottom), by default x in (-20, 20) and y in (-17,
                    // 23) mm. Inside it, the bar adds 200 instead of 300, by default over x in
                    // (-16, 0) and y in (3, 15) mm.
                    if (kernelPlane && x > kernelLeft && x < kernelLeft + kernelWidth && y > kernelBottom - 40 && y < kernelBottom)
                        v += x > kernelLeft + 4 && x < kernelLeft + 20 && y > kernelBottom - 20 && y < kernelBottom - 8 ? 200 : 300;
                    // Gaussian noise of sd 10 by the Box-Muller transform; 1 - NextDouble() lies
                    // in (0, 1], so the logarithm never gets zero, and seed 1 makes phantoms with
                    // equal arguments equal.
                    data[i] = (float)(v + 10 * Math.Sqrt(-2 * Math.Log(1 - random.NextDouble())) * Math.Cos(2 * Math.PI * random.NextDouble()));
                }
                // Overwrites the corner pixel, far outside the cylinder, with the slice index plus
                // one, so a test can read back which source slice an output slice came from.
                data[N * N - 1] = k + 1;
            }
            return volume;
        }

        /// <summary>
        /// These defaults are the settings of the plain acceptance run, whose table reference dose
        /// is 8.719; the integers are cast unchanged to P2K_EO_FCTID_TYPE.
        /// </summary>
        private static RecordingBeginV2 Begin(int program = 514, int area = 16777441, int mode = 16777249, int mA = 800, int pulse = 100)
        {
            var begin = new RecordingBeginV2();
            begin.Image.ProgramNr = (P2K_EO_FCTID_TYPE)program;
            begin.Image.ResolutionMode = (P2K_EO_FCTID_TYPE)mode;
            begin.Image.MA = mA;
            begin.Image.Pulsewidth = pulse;
            begin.Position.VolumeArea = (P2K_EO_FCTID_TYPE)area;
            return begin;
        }

        /// <summary>
        /// A DIN6868 request with the given interval and main type; dataResult carries the earlier
        /// result the plug-in takes its references from.
        /// </summary>
        private static QualityCheckInfo Info(Interval interval, QualityCheckType.MainTypeEnum mainType, byte[] dataResult)
        {
            var info = new QualityCheckInfo { DataResult = dataResult };
            info.QualityCheckType.CheckType = QualityCheckType.CheckTypeEnum.DIN6868;
            info.QualityCheckType.Interval = interval;
            info.QualityCheckType.MainType = mainType;
            return info;
        }

        /// <summary>
        /// Writes the earlier result through the QualityCheck3DResult serializer as a UTF-8 blob,
        /// which is the form that Info places in DataResult.
        /// </summary>
        private static byte[] Stored(QualityCheckDIN6868Result previous)
        {
            return XmlHelper<QualityCheck3DResult>.SerializeToUtf8Blob(previous, false);
        }

        /// <summary>Runs the plug-in on a projection numbered CheckProjImageNo and the volume twice.</summary>
        private static (QualityCheckDIN6868RecoResult Result, ChainRun Run) Run(RecordingBeginV2 begin = null, QualityCheckInfo info = null, BasicVolume<float> volume = null)
        {
            // The metadata always holds a recording header (Begin() when begin is null) and the
            // structure-element z of 5 mm, which matches the kernel plane of Phantom.
            // QualityCheckInfo is added only when given; the runs without it expect table
            // references. Exactly one result whose UID starts with XMLDocument must come out, or
            // Single throws.
            var meta = new List<(string, object)> { ("RecordingDataBeginV2Blob", begin ?? Begin()), ("QualityCheck3D_ZPosMM_StructureElement", 5f) };
            if (info != null)
                meta.Add(("QualityCheckInfo", info));
            volume = volume ?? Phantom();
            var run = new ChainRun("<Chain><Component Name='din' Type='Evvovik.DataProcessing.Plugins.QualityCheck3D_DIN6868.QualityCheck3D_DIN6868'/></Chain>", meta.ToArray())
                .Run(new BasicProjectionImage<ushort>(40, 30) { Index = 100 }, volume, volume);
            var xml = run.Results.Single(r => r.UID.StartsWith("XMLDocument")).DataBytes;
            return (XmlHelper<QualityCheckDIN6868RecoResult>.DeserializeFromBlob(xml), run);
        }

        /// <summary>
        /// Expected isocentre dose: the dose scaled by 524 / 332.3 and by 157 / diameter; for 8.719
        /// and the 80 mm set, 8.719 * 1.5769 * 1.9625 is about 26.98.
        /// </summary>
        private static double IsoCenterDose(double dose, double diameter)
        {
            return dose * 524 / 332.3 * 157 / diameter;
        }

        [Fact]
        public void AcceptanceRun_MeasuresThePhantomAndGivesLabelledSlicesAndTheResizedProjection()
        {
            // No QualityCheckInfo is given, so the run measures with table references.
            var (result, run) = Run();

            Assert.Empty(run.Errors);
            Assert.Equal(8.719, result.DoseReproducibilityQualityParam.Reference, 3);
            Assert.Equal(IsoCenterDose(8.719, 80), result.IsoCenterDoseQualityParam.Value.Value, 2);
            Assert.Equal(1.0, result.SpatialResolutionQualityParam.Value.Value, 2);
            Assert.Equal(0.5, result.MTF50, 2);
            Assert.Equal(33, result.MTFCurve.Count);
            Assert.InRange(result.CNR, 9, 13);
            Assert.InRange(result.HomogeneityQualityParam.Value.Value, 12, 40);
            Assert.NotNull(result.QualityIndicatorQualityParam.Value);

            var slices = run.Results.Select(r => r.DataObject).OfType<BasicVolumeSlice<float>>().ToList();
            // The first five slices are analysis slices (the first three are axial, axial averaged
            // and homogeneity); the six after them are inspection slices.
            Assert.Equal(5 + 6, slices.Count);
            // Rows 5..11 (Range(5, 7)) and columns 5..9 (Skip(y * Width + 5).Take(5)) form the
            // label block; the brightest pixel of every slice must lie there.
            Assert.All(slices, s => Assert.Contains(s.Data.Max(), Enumerable.Range(5, 7).SelectMany(y => s.Data.Skip(y * s.Width + 5).Take(5))));
            var projection = Assert.IsAssignableFrom<IImage<ushort>>(run.Results.Single(r => r.DataObject is IProjection).DataObject);
            // The 40 x 30 input projection comes back resized to the phantom's 120 x 120 and keeps
            // index 100.
            Assert.Equal((N, N, 100), (projection.Width, projection.Height, ((IGenericImage)projection).Index));
        }

        [Theory]
        [InlineData(16777249, 800, 160, 8.719)]
        [InlineData(16777248, 700, 100, 2.358)]
        [InlineData(16777248, 700, 160, 1.413)]
        [InlineData(16777249, 1400, 100, 0)]
        public void DefaultDose_FollowsTheTableByMAAndHDMode(int mode, int mA, int pulse, double dose)
        {
            // Without QualityCheckInfo the reference dose depends on resolution mode, mA and pulse
            // width. For mode 16777249 at 800 mA, pulse 100 (the acceptance run) and pulse 160
            // both give 8.719. For 16777248 at 700 mA, the pulse changes it from 2.358 to 1.413.
            // At 1400 mA it is 0.
            Assert.Equal(dose, Run(Begin(mode: mode, mA: mA, pulse: pulse)).Result.DoseReproducibilityQualityParam.Reference, 3);
        }

        [Fact]
        public void Acceptance_TakesTheMeanOfThePreviousDosesAndChecksTheFarthest()
        {
            // Acceptance takes the mean (4 + 5 + 7) / 3 = 5.333 as reference and reports the dose
            // farthest from it. That is 7, which is 1.667 away, against 1.333 for 4 and 0.333 for
            // 5; the check fails, and the isocentre dose comes from the mean.
            var previous = new QualityCheckDIN6868Result { DoseMeasurementAcceptance1 = 4, DoseMeasurementAcceptance2 = 5, DoseMeasurementAcceptance3 = 7 };
            var result = Run(info: Info(Interval.Yearly, QualityCheckType.MainTypeEnum.Acceptance, Stored(previous))).Result;

            Assert.Equal(16.0 / 3, result.DoseReproducibilityQualityParam.Reference, 3);
            Assert.Equal(7, result.DoseReproducibilityQualityParam.Value);
            Assert.False(result.DoseReproducibilityQualityParam.Passed);
            Assert.Equal(IsoCenterDose(16.0 / 3, 80), result.IsoCenterDoseQualityParam.Value.Value, 2);
            // Constancy parameters stay empty in an acceptance check.
            Assert.Null(result.MTF50ConstancyQualityParam.Value);
        }

        [Theory]
        [InlineData(Interval.Yearly)]
        [InlineData(Interval.Monthly)]
        public void Constancy_TakesTheReferencesFromThePreviousResult(Interval interval)
        {
            // Constancy takes MTF50 and CNR as references from the earlier result. Yearly, it also
            // takes the dose reference from that result's reproducibility reference (8.7) and the
            // dose value from DoseMeasurementConstancy (8.5).
            var previous = new QualityCheckDIN6868Result { DoseMeasurementConstancy = 8.5, MTF50 = 0.45, CNR = 9.5 };
            previous.DoseReproducibilityQualityParam.Reference = 8.7;
            var result = Run(info: Info(interval, QualityCheckType.MainTypeEnum.Constancy, Stored(previous))).Result;

            Assert.Equal(0.45, result.MTF50ConstancyQualityParam.Reference, 3);
            Assert.Equal(9.5, result.CNRConstancyQualityParam.Reference, 3);
            // The CNR constancy value is the CNR measured in this run.
            Assert.Equal(result.CNR, result.CNRConstancyQualityParam.Value.Value, 2);
            // Quality indicator and spatial resolution are left empty in constancy runs.
            Assert.Null(result.QualityIndicatorQualityParam.Value);
            Assert.Null(result.SpatialResolutionQualityParam.Value);
            // Only the yearly check fills dose constancy and the isocentre dose; the monthly one
            // leaves both empty.
            if (interval == Interval.Yearly)
            {
                Assert.Equal(8.7, result.DoseConstancyQualityParam.Reference, 3);
                Assert.Equal(8.5, result.DoseConstancyQualityParam.Value.Value, 3);
                Assert.Equal(IsoCenterDose(8.5, 80), result.IsoCenterDoseQualityParam.Value.Value, 2);
            }
            else
            {
                Assert.Null(result.DoseConstancyQualityParam.Value);
                Assert.Null(result.IsoCenterDoseQualityParam.Value);
            }
        }

        [Fact]
        public void UnreadablePreviousResult_FallsBackToAcceptance()
        {
            // Bytes that are not XML cannot be read as an earlier result, so the constancy request
            // runs as an acceptance check with table references.
            var result = Run(info: Info(Interval.Yearly, QualityCheckType.MainTypeEnum.Constancy, Encoding.UTF8.GetBytes("no xml"))).Result;

            Assert.NotNull(result.QualityIndicatorQualityParam.Value);
            Assert.Equal(8.719, result.DoseReproducibilityQualityParam.Reference, 3);
            Assert.Null(result.MTF50ConstancyQualityParam.Value);
        }

        [Theory]
        [InlineData(515, 0, 110)]
        [InlineData(50332421, 16777441, 80)]
        [InlineData(50332437, 16777442, 110)]
        [InlineData(0x105, 0, 110)]
        public void RoiSet_IsChosenByProgramNumberAndInServiceModeByVolumeArea(int program, int area, double diameter)
        {
            // The 110 mm set expects the insert elsewhere: x in (-10, 28.5) and y in (-28.5, 11.5)
            // mm.
            var volume = diameter == 80 ? Phantom() : Phantom(kernelLeft: -10, kernelBottom: 11.5, kernelWidth: 38.5);
            // Only the program number and volume area change; the chosen ROI set shows through the
            // diameter in the isocentre dose.
            var (result, run) = Run(Begin(program, area), volume: volume);

            Assert.Empty(run.Errors);
            Assert.Equal(IsoCenterDose(8.719, diameter), result.IsoCenterDoseQualityParam.Value.Value, 2);
        }

        [Theory]
        [InlineData(8, true, false)]
        [InlineData(12, true, true)]
        [InlineData(0, false, true)]
        public void Kernel_IsFollowedUpToTenMMAndElseReported(double shift, bool withKernel, bool reported)
        {
            // Raising kernelBottom moves the insert up. At 8 mm it is still followed; at 12 mm, or
            // with no insert, the error is reported.
            var (result, run) = Run(volume: Phantom(kernelBottom: 23 + shift, withKernel: withKernel));

            Assert.Equal(reported, run.Errors.Any(e => e.Contains("DIN Kernel out of valid region")));
            // A followed kernel takes ROI 1 along (19 + 8 = 27 mm); when the error is reported,
            // ROI 1 sits at 18.5 mm.
            Assert.Equal(reported ? 18.5 : 19 + shift, result.ROIs_8x8.MTF_ROI1.YPosMM, 1);
        }

        [Fact]
        public void Slices_AreCutAtPositionPlusStructureElementOffsetMinusOriginOverVoxelSize()
        {
            // At 0.5 mm the phantom has 56 slices, and the marker of slice k is k + 1.
            var slices = Run(volume: Phantom(voxelZ: 0.5f)).Run.Results.Select(r => r.DataObject).OfType<BasicVolumeSlice<float>>().ToList();
            Func<BasicVolumeSlice<float>, float> marker = s => s.Data[s.Data.Length - 1];

            // axial (0 + 5 + 21.3) / 0.5 = 52.6 -> 52; averaged over 1 mm: 51 and 52; homogeneity (-25 + 5 + 21.3) / 0.5 -> 2
            Assert.Equal(new[] { 53f, 52.5f, 3f }, slices.Take(3).Select(marker));
            // inspection slices inside the volume: 0, -2.5, -5, -7.5, -15 and -22.5 mm
            Assert.Equal(new[] { 52, 47, 42, 37, 22, 7 }, slices.Skip(5).Select(s => s.SliceNr));
            // Each inspection slice's SliceNr is its source slice index, as its marker is SliceNr
            // + 1; for example, -15 mm gives (-15 + 5 + 21.3) / 0.5 = 22.6, cut to 22.
            Assert.Equal(slices.Skip(5).Select(s => s.SliceNr + 1f), slices.Skip(5).Select(marker));
        }
    }
}
