/*
 * Tests the 3D quality check plugin on a synthetic two-material phantom, together with the wrapper
 * functions its measurements rest on. A phantom volume runs through a one-component chain with
 * ChainRun. The volume is written as a SIM file or filled in memory. The tests check the exported
 * float slices (flipped up-down, one per orientation, coronal optional), ROI outlines drawn into
 * slices and projection, and the plain or FDA XML record. Separate tests cover millimetre-to-pixel
 * ROI mapping, ROI optimization at an edge and the pass flags a parameter set writes into its
 * record.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using Evvovik.Acquisition.Common.Defines;
using Evvovik.Acquisition.Common.Defines.Media;
using Evvovik.DataProcessing.Base.DataTypes;
using Evvovik.DataProcessing.Plugins.QualityCheck3D;
using Evvovik.DataProcessing.Plugins.QualityCheck3D.Wrapper;
using Evvovik.DataProcessing.Tools.CommonUtils;
using Evvovik.DataProcessing.Tools.QualityCheck3DCommon;
using Evvovik.DataProcessing.Tools.SIMHandler;
using Xunit;

namespace Evvovik.DataProcessing.Tests
{
    /// <summary>QualityCheck3D on a phantom volume, and the rules its measurements rest on.</summary>
    public class QualityCheck3DTests
    {
        /// <summary>
        /// Expected contrast scale is their difference over the grey-value gap: (0.3056562 −
        /// 0.24103859) / (1065 − 859) ≈ 0.00031368.
        /// </summary>
        private const float Mu1 = 0.24103859f, Mu2 = 0.3056562f;

        /// <summary>
        /// Phantom of 1 mm voxels, 8 x 64 x 64, along y (mm from the centre): material 2 (859) below
        /// -20, background (100), then material 1 (1065) behind a smooth edge at 7 mm or a 4 mm
        /// ramp from 4.5 mm; noise +-20.
        /// </summary>
        private static double Phantom(int y, Random noise, bool ramp = false)
        {
            // Voxel centre in mm from the middle: y = 0 gives −31.5 and y = 63 gives 31.5, so rows
            // 0 to 11 are material 2.
            double u = y + 0.5 - 32;
            // Sigmoid 0.6 mm wide centred at u = 7 (y = 38.5), or a linear ramp from 0 at u = 4.5
            // (y = 36) to 1 at u = 8.5 (y = 40).
            double edge = ramp ? Math.Min(1, Math.Max(0, (u - 4.5) / 4)) : 1 / (1 + Math.Exp(-(u - 7) / 0.6));
            // Next(-20, 21) draws integers from −20 to 20 inclusive.
            return (u < -20 ? 859 : 100 + 965 * edge) + noise.Next(-20, 21);
        }

        /// <summary>
        /// Asserts that the record's MTF curve is the strictly descending leading part of the curve
        /// of the slice's edge in the record's MTF ROI; true when that part was cut off.
        /// </summary>
        private static bool AssertDescendingPartOfTheMtf(QualityCheckEvvovik3DRecoResultFDA record, IImage<float> slice)
        {
            // Recomputes the full curve from the slice with an 8 × 8 mm ROI at the record's MTF
            // position.
            var wrapper = new QualityCheck3DWrapper();
            wrapper.MTF10(slice, new QualityCheck3DROI((float)record.MTF10_ROI.XPosMM, (float)record.MTF10_ROI.YPosMM, 8, 8));
            var curve = wrapper.MTF();
            int n = record.MTF.Count;
            Assert.True(n > 2);
            // The record must hold exactly the first n samples of that curve and its frequencies.
            Assert.Equal(curve.Item1.Take(n), record.MTF);
            Assert.Equal(curve.Item2.Take(n), record.FreqSamp);
            Assert.True(record.MTF.Zip(record.MTF.Skip(1), (a, b) => b < a).All(d => d));
            // Either the whole curve was kept, or the sample after the kept part does not fall
            // below the last kept one, so the cut sits at the first non-descending step.
            Assert.True(n == curve.Item1.Length || curve.Item1[n] >= record.MTF[n - 1]);
            return n < curve.Item1.Length;
        }

        private static string Chain(string parameters)
        {
            return "<Chain><Component Name='qc' Type='Evvovik.DataProcessing.Plugins.QualityCheck3D.QualityCheck3D'><Params>" + parameters + "</Params></Component></Chain>";
        }

        private static BasicProjectionImage<ushort> Projection()
        {
            // Value depends only on the column: 20000 + 50 × column, from 20000 to 26350.
            return new BasicProjectionImage<ushort>(128, 96, Enumerable.Range(0, 128 * 96).Select(i => (ushort)(20000 + 50 * (i % 128))).ToArray());
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void QualityCheck3D_MeasuresASimPhantomVolumeAndItsProjection(bool fda)
        {
            // Fixed seed keeps the noise and the measured values repeatable.
            var noise = new Random(1);
            var path = Path.GetTempFileName();
            File.WriteAllBytes(path, SIMFileTests.Sim(Enumerable.Range(0, 64).Select(z => SIMFileTests.Slice(z, 8, 64, 12, 1f, (x, y) => Phantom(y, noise))).ToArray()));
            var volume = SIMReader.GetVolume<ushort>(path, null);
            var run = new ChainRun(Chain("<DoFDACheck>" + (fda ? "true" : "false") + "</DoFDACheck>")).Run(volume, Projection());

            Assert.Empty(run.Errors);
            // ToDictionary throws on a repeated orientation, so each orientation may be exported
            // once at most.
            var slices = run.Results.Select(r => r.DataObject).OfType<IVolumeSlice<float>>().ToDictionary(s => s.Orientation);
            var sagittal = slices[VolumeSliceOrientation.Sagittal];
            // Reference: sagittal slice 4 of the input, converted to float like the plugin's
            // output.
            var original = (IVolumeSlice<float>)ImageGenericConverter.ConvertImage<ushort, float>(volume.GetSlice(4, VolumeSliceOrientation.Sagittal));
            Assert.StartsWith("BasicVolumeSliceImage_", run.Results.Single(r => r.DataObject == sagittal).UID);
            Assert.Equal((64, 64), (sagittal.Width, sagittal.Height));
            Assert.Equal(original.Data[63 * 64 + 20], sagittal.Data[20]); // flipped up-down
            // Outlines are drawn with the slice maximum; this pixel lies on the outline of
            // ContrastROI2.
            Assert.Equal(original.Data.Max(), sagittal.Data[(63 - 36) * 64 + 43]); // outline of ContrastROI2 (11, 3.5 mm)
            Assert.Equal(volume.At(5, 63, 32), slices[VolumeSliceOrientation.Axial].Data[5]);
            Assert.Equal((8, 64), (slices[VolumeSliceOrientation.Coronal].Width, slices[VolumeSliceOrientation.Coronal].Height));
            var projection = run.Results.Select(r => r.DataObject).OfType<IProjection>().Single();
            // 26350 = 20000 + 50 × 127, the projection maximum, used for the ROI outline.
            Assert.Equal(26350, ((IImage<ushort>)projection).Data[(96 / 2 - 15) * 128 + 24]); // outline of ProjImageRoi

            var xml = run.Results.Single(r => r.UID.StartsWith("XMLDocument")).DataBytes;
            if (!fda)
            {
                var plain = XmlHelper<QualityCheckEvvovik3DRecoResult>.DeserializeFromBlob(xml);
                Assert.True(plain.MTF10QualityParam.Value > 0);
                // The plain record keeps MTF10 but not the MTF curve, which only the FDA record
                // carries.
                Assert.DoesNotContain("<MTF>", Encoding.UTF8.GetString(xml));
                return;
            }
            var record = XmlHelper<QualityCheckEvvovik3DRecoResultFDA>.DeserializeFromBlob(xml);
            // With values set by column alone, 21425 = 20000 + 50 × 28.5 means the measured ROI's
            // mean column is 28.5.
            Assert.Equal(21425, record.ProjImageQualityParam.Value);
            // Material 1 is 1065 with noise of at most ±20; the test allows ±10 on the mean.
            Assert.InRange(record.MeanRefMaterial1Param.Value.Value, 1055, 1075);
            Assert.Equal((Mu2 - Mu1) / (1065 - 859), record.ContrastScaleQualityParam.Value.Value, 0.00002);
            Assert.InRange(record.NoiseQualityParam.Value.Value, 0.5, 5);
            Assert.True(record.MTF10QualityParam.Value > record.MTF50QualityParam.Value && record.MTF50QualityParam.Value > 0);

            // The return value is ignored: this phantom may give a cut curve or not.
            AssertDescendingPartOfTheMtf(record, original);
        }

        [Fact]
        public void QualityCheck3D_MeasuresSagittalSlicesAndOnlyFlipsTheOthers()
        {
            var noise = new Random(2);
            // Slices are 8 wide, so i / 8 is the row and the ramp phantom varies along y.
            var volume = new BasicVolume<ushort>(8, 64, 64, VolumeSliceOrientation.Axial);
            foreach (var slice in volume.GetSlices())
                for (int i = 0; i < slice.Data.Length; i++)
                    slice.Data[i] = (ushort)Phantom(i / 8, noise, true);
            var sent = new[] { volume.GetSlice(4, VolumeSliceOrientation.Sagittal), volume.GetSlice(10), volume.GetSlice(3, VolumeSliceOrientation.Coronal) };
            for (int i = 0; i < sent.Length; i++)
                sent[i].Index = i; // the host passes images on in index order
            // ExportCoronal false drops the coronal output, leaving two float slices.
            var run = new ChainRun(Chain("<DoFDACheck>true</DoFDACheck><ExportCoronal>false</ExportCoronal>")).Run(sent);

            var slices = run.Results.Select(r => r.DataObject).OfType<IVolumeSlice<float>>().ToList();
            Assert.Equal(2, slices.Count);
            Assert.Contains(slices, s => s.Orientation == VolumeSliceOrientation.Sagittal);
            var axial = slices.Single(s => s.Orientation == VolumeSliceOrientation.Axial);
            // The first output row equals input row 63, so axial slices are flipped as well.
            Assert.Equal(sent[1].Data.Skip(63 * 8).Select(v => (float)v), axial.Data.Take(8));
            var record = XmlHelper<QualityCheckEvvovik3DRecoResultFDA>.DeserializeFromBlob(run.Results.Single(r => r.UID.StartsWith("XMLDocument")).DataBytes);
            Assert.True(record.SNRQualityParam.Value > 10);
            // the ramp's MTF rises again after its first minimum: the curve ends before it
            Assert.True(AssertDescendingPartOfTheMtf(record, ImageGenericConverter.ConvertImage<ushort, float>(sent[0])));
        }

        [Fact]
        public void Roi_MillimetresFromTheCentreMapToPixelsWithThePixelSize()
        {
            // 8 x 8 pixels of 0.5 mm, value x + 100 y: (-2, 1 mm, 2 x 1 mm) covers columns 0..3 and rows 6..7
            IImage<float> image = new BasicImage<float>(8, 8, Enumerable.Range(0, 64).Select(i => (float)(i % 8 + 100 * (i / 8))).ToArray()) { PixelSizeX = 0.5f, PixelSizeY = 0.5f };
            var wrapper = new QualityCheck3DWrapper();
            var roi = new QualityCheck3DROI(-2, 1, 2, 1);
            // Columns 0 to 3 average 1.5 and rows 6 to 7 average 6.5, giving 1.5 + 100 × 6.5 =
            // 651.5.
            Assert.Equal(651.5f, wrapper.Mean(image, roi));

            wrapper.RenderROIToImage(ref image, roi);
            // 707 = 7 + 100 × 7 is the image maximum; the outline uses it around columns 0 to 3 of
            // rows 6 and 7, and pixel 63 already held it.
            var outline = Enumerable.Range(0, 64).Where(i => image.Data[i] == 707).ToList();
            Assert.Equal(new[] { 48, 49, 50, 51, 56, 57, 58, 59, 63 }, outline);
            // The image spans −2 to 2 mm in x, so a ROI starting at 2.5 mm lies outside and is
            // rejected.
            Assert.Throws<ArgumentException>(() => wrapper.Mean(image, new QualityCheck3DROI(2.5f, 0, 1, 1)));
        }

        [Fact]
        public void OptimizeROIs_MovesOnlyMisplacedRoisWithinHalfTheirSize()
        {
            var noise = new Random(3);
            var volume = new BasicVolume<ushort>(1, 64, 64, VolumeSliceOrientation.Sagittal);
            // Phantom varies along x here (i % 64), so the material boundary at −20 mm is a
            // vertical edge.
            for (int i = 0; i < 64 * 64; i++)
                volume.GetSlice(0).Data[i] = (ushort)Phantom(i % 64, noise);
            var slice = ImageGenericConverter.ConvertImage<ushort, float>(volume.GetSlice(0));
            var p = new QualityCheck3DParameter();
            // Spans −21.6 to −18.4 mm, straddling that boundary.
            var onEdge = new QualityCheck3DROI(-21.6f, -12.2f, 3.2f, 3.2f);
            var contrast2 = p.ContrastROI2;
            var mtf = new QualityCheck3DROI(4.6f, 3, 8, 8);
            var snr = p.SNR_ROI;

            new QualityCheck3DWrapper().OptimizeROIs(slice, p.MinVariationThresh, p.MinGVOffset, ref onEdge, ref contrast2, false, ref mtf, ref snr);

            // Afterwards the ROI lies wholly on one side of −20 mm.
            Assert.True(onEdge.XPosMM > -20 || onEdge.XPosMM + 3.2f < -20);
            Assert.InRange(onEdge.XPosMM, -21.6f - 2, -21.6f + 2); // 4 pixels wide: moves by 2 at most
            // Assert.Same shows the ref arguments for these two were left untouched.
            Assert.Same(p.ContrastROI2, contrast2);
            Assert.Same(p.SNR_ROI, snr);
            // The MTF ROI moves 2 mm in x and keeps its y.
            Assert.Equal((2.6f, 3f), (mtf.XPosMM, mtf.YPosMM));
        }

        [Fact]
        public void Records_CarryAcceptanceAndMarkUnmeasuredChecksAsFailed()
        {
            // The true argument gives defaults with sagittal export on and axial export off.
            var p = new QualityCheck3DParameter(true);
            Assert.Equal((true, false), (p.ExportSagittal, p.ExportAxial));
            p.MTF10QualityParam.Value = 1.7f;
            p.MTF50QualityParam.Value = 0.69f;
            p.SNRQualityParam.Value = 50.01f;
            p.ContrastScaleQualityParam.Value = 0.00031368f;

            var record = XmlHelper<QualityCheckEvvovik3DRecoResultFDA>.DeserializeFromBlob(
                XmlHelper<QualityCheckEvvovik3DRecoResultFDA>.SerializeToUtf8Blob(p.ConvertToQualityCheckEvvovik3DRecoResultFDA(), true));

            Assert.Equal((1.7, true), (record.MTF10QualityParam.Value.Value, record.MTF10QualityParam.Passed.Value));
            Assert.False(record.MTF50QualityParam.Passed);
            Assert.False(record.SNRQualityParam.Passed);
            // Stored rounded to six decimals: 0.00031368 becomes 0.000314.
            Assert.Equal((0.000314, true), (record.ContrastScaleQualityParam.Value.Value, record.ContrastScaleQualityParam.Passed.Value));
            // Noise was never set, so it comes back as −1 and failed.
            Assert.Equal((-1, false), (record.NoiseQualityParam.Value.Value, record.NoiseQualityParam.Passed.Value));
        }
    }
}
