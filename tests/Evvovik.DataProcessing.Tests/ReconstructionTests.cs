/*
 * Checks reconstruction on a synthetic cone-beam scan. BallScan computes circular-orbit projection
 * matrices and the exact line integrals of a ball for each view, and packs them as a calibration
 * file, a recording header, raw image bytes or float projections. ReconstructionTests sends these
 * through DPManager chains with the reference and fast FBP components and the crop post-filter,
 * then locates the ball in the output with FindBall and checks it with AssertBall. The later tests
 * call the helpers behind these components directly: cropping by projection coverage, the rotation
 * centre from the matrices, volume sizing from the recording, and calibration-file parsing.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using Evvovik.Acquisition.Common.Defines;
using Evvovik.DataProcessing.Base.DataTypes;
using Evvovik.DataProcessing.Plugins.VolumeCropReferencePostFilter;
using Evvovik.DataProcessing.Tools.RCUCommon;
using Xunit;
using Storage = Evvovik.DataProcessing.Tools.ProjectionMatrixStorage.ProjectionMatrixStorage;

namespace Evvovik.DataProcessing.Tests
{
    /// <summary>
    /// A ball off the rotation centre, scanned in 24 views on a circle (focus 200 mm from the
    /// axis, detector 300 mm from the focus, 32 x 24 pixels of 0.5 mm); pixel values are the
    /// ball's line integrals, 1000 per mm.
    /// </summary>
    internal static class BallScan
    {
        /// <summary>
        /// Detector size in pixels and the number of views, spread evenly over a full turn.
        /// </summary>
        public const int Width = 32, Height = 24, Views = 24;
        /// <summary>
        /// Every matrix rotates about Center. The ball sits 1.5, -1 and 0.5 mm away from it, so a
        /// wrong origin or axis direction in the output shows in the position found.
        /// </summary>
        public static readonly double[] Center = { 2, -1, 4 }, Ball = { 3.5, -2, 4.5 };
        public const double Radius = 2;

        /// <summary>
        /// Params fragment for the RCU: 24^3 voxels of 0.4 mm, a 9.6 mm cube around Center that
        /// holds the whole 4 mm ball at its offset of up to 1.5 mm.
        /// </summary>
        public const string Volume = "<VolSizeX>24</VolSizeX><VolSizeY>24</VolSizeY><VolSizeZ>24</VolSizeZ>" +
            "<VoxelSizeX>0.4</VoxelSizeX><VoxelSizeY>0.4</VoxelSizeY><VoxelSizeZ>0.4</VoxelSizeZ>";

        /// <summary>Projection matrix of view i, rows (u axis, v axis, viewing direction).</summary>
        public static double[] Matrix(int i, double[] center = null)
        {
            center = center ?? Center;
            // Builds P = K [A | -A focus] as 12 row-major values. A holds the u axis, the v axis
            // (-z) and the viewing direction as rows; K has focal length 600 pixels (300 mm over
            // 0.5 mm) and the principal point at (15.5, 11.5). The focus circles at 200 mm in the
            // plane z = center[2]; with the default centre, view 0 has its focus at (202, -1, 4).
            double t = 2 * Math.PI * i / Views, f = 600;
            var focus = new[] { center[0] + 200 * Math.Cos(t), center[1] + 200 * Math.Sin(t), center[2] };
            var axes = new[] { new[] { -Math.Sin(t), Math.Cos(t), 0 }, new[] { 0, 0, -1.0 }, new[] { -Math.Cos(t), -Math.Sin(t), 0 } };
            var k = new[] { new[] { f, 0, (Width - 1) / 2.0 }, new[] { 0, f, (Height - 1) / 2.0 }, new[] { 0, 0, 1.0 } };
            var p = new double[12];
            for (int r = 0; r < 3; r++)
                for (int c = 0; c < 3; c++)
                    for (int j = 0; j < 3; j++)
                    {
                        // Accumulates entry (r, c) of K A and, in column 3, minus K A focus, so
                        // the focus itself projects to the zero vector.
                        p[r * 4 + c] += k[r][j] * axes[j][c];
                        p[r * 4 + 3] -= k[r][j] * axes[j][c] * focus[c];
                    }
            return p;
        }

        public static byte[] Geometry(int views = Views, double[] center = null)
        {
            // One line of 12 numbers per view, in round-trip format and invariant culture, so the
            // text gives back the exact doubles.
            var data = string.Join("\n", Enumerable.Range(0, views).Select(i =>
                string.Join(" ", Matrix(i, center).Select(v => v.ToString("R", CultureInfo.InvariantCulture)))));
            // Wraps the matrices as a geometry calibration file with quality factor 0.97, the
            // value the last test reads back.
            return Encoding.UTF8.GetBytes("<DeviceCalibrationFile><Info><CalibType><MainType>CALIB_MAIN_TYPE_3D</MainType>" +
                "<SubType>CALIB_SUB_TYPE_GEOMETRY</SubType></CalibType><CreationDate>2024-05-31</CreationDate>" +
                "<QualityFactor>0.97</QualityFactor></Info><Data>" + data + "</Data></DeviceCalibrationFile>");
        }

        public static Storage Storage(int views = Views, double[] center = null)
        {
            // views and center let tests build a one-view geometry or one about another centre.
            return new Storage(DeviceCalibrationFile.ConvertFromByteArray(Geometry(views, center), true));
        }

        public static byte[] RecordingBegin()
        {
            // A minimal recording header naming program and volume area by their enum names.
            return Encoding.UTF8.GetBytes("<RecordingBeginV2><Image><ProgramNr>P3D_CT_PROG_5x5_PORTRAIT_FACE</ProgramNr></Image>" +
                "<Position><VolumeArea>P3D_CT_AREA_DIA_5x5</VolumeArea></Position></RecordingBeginV2>");
        }

        /// <summary>The ball's line integrals for view i.</summary>
        public static BasicProjectionImage<ushort> Projection(int i)
        {
            // Each pixel holds the ball's chord along that pixel's ray in thousandths of a mm, so
            // at most 4000 for the 2 mm radius.
            var image = new BasicProjectionImage<ushort>(Width, Height) { Index = i, Total = Views };
            double t = 2 * Math.PI * i / Views, f = 600;
            // Ball centre relative to view i's focus; this is the focus Matrix uses with the
            // default centre.
            var toBall = new[] { Ball[0] - Center[0] - 200 * Math.Cos(t), Ball[1] - Center[1] - 200 * Math.Sin(t), Ball[2] - Center[2] };
            for (int v = 0; v < Height; v++)
                for (int u = 0; u < Width; u++)
                {
                    double du = (u - (Width - 1) / 2.0) / f, dv = (v - (Height - 1) / 2.0) / f;
                    // Ray through pixel (u, v): the viewing direction plus du times the u axis and
                    // dv times the v axis (-z), matching the rows of Matrix.
                    var d = new[] { -Math.Sin(t) * du - Math.Cos(t), Math.Cos(t) * du - Math.Sin(t), -dv };
                    // Length of toBall along the normalized ray; by Pythagoras, dist2 is then the
                    // squared distance from the ball centre to the ray.
                    double along = Enumerable.Range(0, 3).Sum(c => d[c] * toBall[c]) / Math.Sqrt(d.Sum(x => x * x));
                    double dist2 = toBall.Sum(x => x * x) - along * along;
                    // Chord 2 * sqrt(R^2 - dist2), clamped to 0 for rays that miss; a ray through
                    // the centre gives 2 * 2 * 1000 = 4000.
                    image.Data[v * Width + u] = (ushort)Math.Round(1000 * 2 * Math.Sqrt(Math.Max(Radius * Radius - dist2, 0)));
                }
            return image;
        }

        public static object[] Floats()
        {
            // The same projections as float images, keeping Index and Total, for chains that start
            // at the RCU with no converter.
            return Enumerable.Range(0, Views).Select(i => Projection(i)).Select(p => (object)new BasicProjectionImage<float>(Width, Height,
                p.Data.Select(v => (float)v).ToArray()) { Index = p.Index, Total = p.Total }).ToArray();
        }

        public static byte[] Img(int i)
        {
            var image = Projection(i);
            // Five 32-bit header values (width, height, index, view count, 16) in BitConverter
            // byte order, then the pixel bytes; this is what the IMGReader chain reads.
            return new[] { Width, Height, i, Views, 16 }.SelectMany(BitConverter.GetBytes).Concat(image.GetDataAsByteArray()).ToArray();
        }

        /// <summary>
        /// The voxels of a volume result (from its bytes: the RCU frees its slices on release).
        /// </summary>
        public static float[] Voxels(Server.DPManager.DataAvailableEventArguments result)
        {
            // Four bytes per float; BlockCopy reinterprets the bytes, so the array keeps the
            // volume's voxel order.
            var voxels = new float[result.DataBytes.Length / 4];
            Buffer.BlockCopy(result.DataBytes, 0, voxels, 0, result.DataBytes.Length);
            return voxels;
        }

        /// <summary>
        /// Centre (mm), radius (mm, from the voxel count) and mean value of the voxels above 500.
        /// </summary>
        public static double[] FindBall(Server.DPManager.DataAvailableEventArguments result)
        {
            var volume = (IVolume)result.DataObject;
            var voxels = Voxels(result);
            // Voxels above 500, half the value of about 1000 that AssertBall expects inside the
            // ball, count as ball.
            double n = 0, x = 0, y = 0, z = 0, sum = 0;
            for (int i = 0; i < voxels.Length; i++)
                if (voxels[i] > 500)
                {
                    n++;
                    sum += voxels[i];
                    // The index runs fastest in x, then y, then z: x = i % X, y = (i / X) % Y, z =
                    // i / (X * Y).
                    x += i % volume.VolSizeX;
                    y += i / volume.VolSizeX % volume.VolSizeY;
                    z += i / (volume.VolSizeX * volume.VolSizeY);
                }
            var o = volume.Origin;
            // Each centre coordinate is the origin plus the mean index times the voxel size. The
            // radius solves n = 4/3 pi r^3 for r in voxels and scales it by the x voxel size, so a
            // 2 mm ball in 0.4 mm voxels (r = 5) takes about 524 voxels.
            return new[] { o[0] + x / n * volume.VoxelSizeX, o[1] + y / n * volume.VoxelSizeY, o[2] + z / n * volume.VoxelSizeZ,
                Math.Pow(3 * n / (4 * Math.PI), 1 / 3.0) * volume.VoxelSizeX, sum / n };
        }

        public static void AssertBall(double[] found)
        {
            // 0.15 mm is less than half a 0.4 mm voxel; the mean value must stay near the input's
            // 1000 per mm.
            for (int c = 0; c < 3; c++)
                Assert.InRange(found[c], Ball[c] - 0.15, Ball[c] + 0.15);
            Assert.InRange(found[3], Radius - 0.15, Radius + 0.15);
            Assert.InRange(found[4], 850, 1100);
        }
    }

    /// <summary>The reconstruction jobs through DPManager, and the rules they rest on.</summary>
    public class ReconstructionTests
    {
        private static (string, object)[] Meta(params (string, object)[] more)
        {
            // Every chain gets the recording header and the calibration bytes under
            // ProjectionMatrixStore, the key GetMetadataKey returns; more appends entries for each
            // test.
            return new (string, object)[] { ("RecordingDataBeginV2Blob", BallScan.RecordingBegin()), ("ProjectionMatrixStore", BallScan.Geometry()) }.Concat(more).ToArray();
        }

        private const string Reference = "Evvovik.DataProcessing.Plugins.FBPReferenceRCU.FBPReferenceRCU";

        [Fact]
        public void FBPReferenceRCU_AfterIMGReaderAndConverter_PutsTheBallAtItsPlaceAndSize()
        {
            // Raw image bytes pass IMGReader, then IntFloatConverter, then the reference RCU with
            // linear interpolation and two trace points.
            var run = new ChainRun($@"<Chain>
                <Component Name='img' Type='SimpleTestLib.IMGReader' Next='convert'/>
                <Component Name='convert' Type='SimpleTestLib.IntFloatConverter' Next='rcu'/>
                <Component Name='rcu' Type='{Reference}'><Params>{BallScan.Volume}<InterpolationMode>Linear</InterpolationMode>
                  <TracePoints><Point3D><X>13</X><Y>9</Y><Z>11</Z></Point3D><Point3D><X>0</X><Y>0</Y><Z>0</Z></Point3D></TracePoints></Params></Component></Chain>", Meta())
                .Run(Enumerable.Range(0, BallScan.Views).Select(i => (object)BallScan.Img(i)).ToArray());

            Assert.Empty(run.Errors);
            var result = Assert.Single(run.Results);
            var volume = Assert.IsType<BasicVolume<float>>(result.DataObject);
            Assert.Equal(24, volume.VolSizeZ);
            // The origin centres the volume on the rotation centre found from the matrices.
            Assert.Equal(BallScan.Center[0] - 11.5 * 0.4, volume.Origin[0], 4);
            BallScan.AssertBall(BallScan.FindBall(result));
        }

        [Fact]
        public void FBPReferenceRCU_SliceMode_GivesTheOneSliceAtTheCorrectedNumber()
        {
            // A sagittal slice number outside the volume; xrayimagecount gives the view count for
            // the float input.
            var run = new ChainRun($@"<Chain><Component Name='rcu' Type='{Reference}'><Params>{BallScan.Volume}
                <SliceMode>true</SliceMode><SliceOrientation>Sagittal</SliceOrientation><SliceNumber>99</SliceNumber></Params></Component></Chain>",
                Meta(("xrayimagecount", BallScan.Views))).Run(BallScan.Floats());

            Assert.Empty(run.Errors);
            var result = Assert.Single(run.Results);
            var volume = Assert.IsType<BasicVolume<float>>(result.DataObject);
            // A sagittal slice is one voxel wide in x and 24 x 24 in y and z.
            Assert.Equal((1, 24, 24), (volume.VolSizeX, volume.VolSizeY, volume.VolSizeZ));
            // Slice 99 is outside the 24 voxels, so slice 12 is taken: x = 2 - 4.6 + 12 * 0.4 = 2.2 mm,
            // 1.3 mm from the ball centre, where its section has a radius of 1.52 mm (3.8 voxels).
            int inside = BallScan.Voxels(result).Count(v => v > 500);
            // sqrt(inside / pi) turns the disc's voxel count into its radius in voxels, expected
            // to be 3.8.
            Assert.InRange(Math.Sqrt(inside / Math.PI), 3.3, 4.3);
        }

        [Fact]
        public void FBPFastRCU_Baseline_ReconstructsTheBallFromUshortProjections()
        {
            // In Baseline mode the fast RCU takes the ushort projections directly, with no
            // converter.
            var run = new ChainRun(@"<Chain><Component Name='rcu' Type='Evvovik.DataProcessing.Plugins.FBPFastRCU.FBPFastRCU'><Params>" +
                BallScan.Volume + "<ProcessingMode>Baseline</ProcessingMode></Params></Component></Chain>", Meta(("xrayimagecount", BallScan.Views)))
                .Run(Enumerable.Range(0, BallScan.Views).Select(i => (object)BallScan.Projection(i)).ToArray());

            Assert.Empty(run.Errors);
            BallScan.AssertBall(BallScan.FindBall(Assert.Single(run.Results)));
        }

        [Fact]
        public void FBPFastRCU_OnTheGpu_RefusesProjectionsThatWereNotRectified()
        {
            // In GPU_AMP mode one raw projection is enough to raise the error, since it was not
            // rectified.
            var run = new ChainRun(@"<Chain><Component Name='rcu' Type='Evvovik.DataProcessing.Plugins.FBPFastRCU.FBPFastRCU'><Params>" +
                BallScan.Volume + "<ProcessingMode>GPU_AMP</ProcessingMode></Params></Component></Chain>", Meta(("xrayimagecount", 1)))
                .Run(BallScan.Projection(0));

            Assert.Contains(run.Errors, e => e.Contains("Rectification not done"));
        }

        [Fact]
        public void VolumeCropReferencePostFilter_AfterTheRCU_GraysOutsideTheFieldOfViewAndKeepsTheBall()
        {
            // The crop filter follows the reference RCU, with a margin of 0 percent and gray value
            // -1000.
            var run = new ChainRun($@"<Chain><Component Name='rcu' Type='{Reference}' Next='crop'><Params>{BallScan.Volume}</Params></Component>
                <Component Name='crop' Type='Evvovik.DataProcessing.Plugins.VolumeCropReferencePostFilter.VolumeCropReferencePostFilter'>
                  <Params><CropPercentage>0</CropPercentage><CropGrayValue>-1000</CropGrayValue></Params></Component></Chain>",
                Meta(("xrayimagecount", BallScan.Views))).Run(BallScan.Floats());

            Assert.Empty(run.Errors);
            var result = Assert.Single(run.Results);
            var voxels = BallScan.Voxels(result);
            // The field of view is a cylinder of 5.3 mm radius: the corners (6.5 mm out) and the top
            // slice (4.6 mm above the centre, beyond the 4 mm half height) are cropped.
            Assert.Equal(-1000, voxels[12 * 576]);
            // Voxel index z * 576 + y * 24 + x: the line above checks corner (0, 0) of slice 12,
            // this line the middle of top slice 23, and the next line the volume centre, which is
            // kept.
            Assert.Equal(-1000, voxels[23 * 576 + 12 * 24 + 12]);
            Assert.NotEqual(-1000, voxels[12 * 576 + 12 * 24 + 12]);
            BallScan.AssertBall(BallScan.FindBall(result));
        }

        [Fact]
        public void CropVolume_CropsAVoxelMissedInMoreThanTheShareOfProjections()
        {
            // Orthographic views u = x + shift, v = y; three of ten shifted off the 10 x 10 ROI.
            var matrices = Enumerable.Range(0, 10).Select(i => new ProjectionMatrix(new double[] { 1, 0, 0, i < 3 ? 100 : 0, 0, 1, 0, 0, 0, 0, 0, 1 })).ToArray();
            // A fresh one-voxel volume of value 7 at (5, 5, 0), inside the ROI for the seven
            // unshifted views, returned after cropping with the given share and gray value -1.
            Func<double, float> crop = share =>
            {
                var volume = new BasicVolume<float>(1, 1, 1, Acquisition.Common.Defines.Media.VolumeSliceOrientation.Axial) { Origin = new double[] { 5, 5, 0 } };
                volume.GetSlice(0).Data[0] = 7;
                new VolumeCropReferencePostFilterWrapper().CropVolume(volume, matrices, new BasicRoi(0, 0, 10, 10), share, -1);
                return volume.At(0, 0, 0);
            };
            // The voxel is missed in 3 of 10 views, a share of 0.3. A limit of 0.2 crops it, but
            // 0.3 keeps it (it must be exceeded, not reached), and 1.0 keeps it too.
            Assert.Equal(-1, crop(0.2));
            Assert.Equal(7, crop(0.3));
            Assert.Equal(7, crop(1.0));
        }

        [Fact]
        public void GetRotationCenter_IsWhereTheCentralRaysMeet()
        {
            // For a geometry around (7, 3, -2) the central rays meet there to six decimals; a
            // single view has no second ray to meet, so the result is null.
            var center = BasicDPComponentExt.GetRotationCenter(null, BallScan.Storage(center: new double[] { 7, 3, -2 }), BallScan.Width, BallScan.Height);
            Assert.Equal(new[] { 7.0, 3.0, -2.0 }, center.Select(c => Math.Round(c, 6)));
            Assert.Null(BasicDPComponentExt.GetRotationCenter(null, BallScan.Storage(views: 1), BallScan.Width, BallScan.Height));
        }

        [Fact]
        public void ConeBeamRCUCommon_FillsZeroSizesFromTheRecordingAndCentresTheOrigin()
        {
            var recording = new RecordingBeginV2();
            recording.Image.ResolutionMode = P2K_EO_FCTID_TYPE.P2K_IMG_RESOLUTION_M_3D_HD;
            recording.Image.PixelBinning = P2K_EO_FCTID_TYPE.P3D_CT_BINNING_2x2;
            recording.Position.VolumeArea = P2K_EO_FCTID_TYPE.P3D_CT_AREA_DIA_8x8;
            var common = new ConeBeamRCUCommon(recording, null);

            // Zero volume sizes and a zero x voxel size ask for defaults: all three voxel sizes
            // become 0.16 mm, the 0.3 entries included, and each size becomes 500 voxels.
            var volSize = new[] { 0, 0, 0 };
            var voxelSize = new[] { 0f, 0.3f, 0.3f };
            float[] origin;
            common.GetVolumeParameter(ref volSize, ref voxelSize, out origin);
            Assert.Equal(new[] { 0.16f, 0.16f, 0.16f }, voxelSize);
            Assert.Equal(new[] { 500, 500, 500 }, volSize);
            // Origin x is minus (500 - 1) / 2 voxels: -249.5 * 0.16 = -39.92 mm.
            Assert.Equal(-499 / 2f * 0.16f, origin[0], 4);
            Assert.Equal(500, common.GetFinalVolumeHeightVoxel());

            // Configured sizes stay; the origin is centred on the rotation centre.
            volSize = new[] { 10, 10, 4 };
            voxelSize = new[] { 0.5f, 0.5f, 0.5f };
            common.GetVolumeParameter(ref volSize, ref voxelSize, out origin);
            Assert.Equal(new[] { 10, 10, 4 }, volSize);
            double[] centred;
            // Puts the volume centre on the given point: x = 1 - (10 - 1) / 2 * 0.5 = -1.25, y = 2
            // - 2.25 = -0.25, z = 3 - (4 - 1) / 2 * 0.5 = 2.25, followed by 1.
            common.ReCalcOrigin(new double[] { 1, 2, 3 }, out centred, voxelSize, volSize);
            Assert.Equal(new[] { -1.25, -0.25, 2.25, 1 }, centred);

            // CheckSettings accepts this recording and rejects an empty one.
            Assert.True(common.CheckSettings(recording));
            Assert.False(common.CheckSettings(new RecordingBeginV2()));
        }

        [Fact]
        public void ConeBeamRCUCommon_CutsTheFinalHeightToTheRadiatedHeight()
        {
            // No volume area: the program's (11x10: 110 x 100 mm) counts; 100 mm are 500 slices of 0.2 mm.
            var recording = new RecordingBeginV2();
            recording.Image.ProgramNr = P2K_EO_FCTID_TYPE.P3D_Calib_Geom11x10;
            var common = new ConeBeamRCUCommon(recording, null);
            var volSize = new[] { 512, 512, 512 };
            var voxelSize = new[] { 0.2f, 0.2f, 0.2f };
            float[] origin;
            common.GetVolumeParameter(ref volSize, ref voxelSize, out origin);
            // Although 512 slices are configured, the final height is cut to the 500 that the
            // program's height gives.
            Assert.Equal(500, common.GetFinalVolumeHeightVoxel());

            var unknown = new ConeBeamRCUCommon(null, null);
            // Without a recording, GetVolumeParameter throws FileNotFoundException, and the final
            // height is int.MaxValue, so no cut is made.
            Assert.Throws<FileNotFoundException>(() => unknown.GetVolumeParameter(ref volSize, ref voxelSize, out origin));
            Assert.Equal(int.MaxValue, unknown.GetFinalVolumeHeightVoxel());
        }

        [Fact]
        public void DeviceCalibrationFile_GivesTheGeometryKeyAndRefusesPartMatrices()
        {
            var file = DeviceCalibrationFile.ConvertFromByteArray(BallScan.Geometry(), true);
            // A geometry file is stored under ProjectionMatrixStore, and the storage takes
            // QualityFactor from its Info element.
            Assert.Equal("ProjectionMatrixStore", file.GetMetadataKey());
            Assert.Equal(0.97, new Storage(file).QualityFactor);
            // One view with an extra leading number makes 13 values, which is not a whole 12-value
            // matrix, so parsing throws InvalidDataException.
            var partial = Encoding.UTF8.GetString(BallScan.Geometry(1)).Replace("<Data>", "<Data>1 ");
            Assert.Throws<InvalidDataException>(() => DeviceCalibrationFile.ConvertFromByteArray(Encoding.UTF8.GetBytes(partial), true));
        }
    }
}
