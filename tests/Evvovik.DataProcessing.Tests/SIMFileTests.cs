/*
 * Builds SIM files in memory with Sim, Frame and Slice and checks how they are read back.
 * SIMReaderCorrector forwards frames after putting geometry and counts into the global metadata,
 * and SimpleChunkDataSink packs frames into fixed-size chunks. SIMReader turns each part into a
 * frame or slice of the matching type and stacks slices into volumes. DATReader loads a volume
 * folder found below a root path, with sizes from its XML and slices from numbered .dat files. The
 * writers fix the layout: an int part count, then each part's header, geometry and pixels in
 * BinaryWriter's little-endian encoding.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Evvovik.Acquisition.Common.Defines.Media;
using Evvovik.DataProcessing.Base.DataTypes;
using Evvovik.DataProcessing.Tools.DATHandler;
using Evvovik.DataProcessing.Tools.SIMHandler;
using Xunit;

namespace Evvovik.DataProcessing.Tests
{
    /// <summary>SIM files through SIMReaderCorrector and SimpleChunkDataSink, SIMReader's part types, DAT volumes.</summary>
    public class SIMFileTests
    {
        /// <summary>A SIM file of the given parts (layout in the README).</summary>
        internal static byte[] Sim(params Action<BinaryWriter>[] parts)
        {
            var stream = new MemoryStream();
            using (var writer = new BinaryWriter(stream))
            {
                // The part count comes first, then each part in order as its delegate writes it;
                // MemoryStream.ToArray still works after the writer has closed the stream.
                writer.Write(parts.Length);
                foreach (var part in parts)
                    part(writer);
            }
            return stream.ToArray();
        }

        /// <summary>A PAN (type 0) or AJAT (1) frame with matrix [I | -focus], pixels seed*1000+i.</summary>
        internal static Action<BinaryWriter> Frame(int type, int index, int width, int height, double[] focus, float[] ray, int partNo, int partTotal)
        {
            // Header ints are type, width, height, index, 0 and 12 (read back as bit depth 12),
            // followed by the 3 x 4 matrix [I | -focus] as doubles, the ray as floats, and part
            // number and total. The width * height ushort pixels are index * 1000 + i, so pixel 1
            // of frame 5 is 5001.
            return w =>
            {
                foreach (var v in new[] { type, width, height, index, 0, 12 })
                    w.Write(v);
                foreach (var v in new[] { 1, 0, 0, -focus[0], 0, 1, 0, -focus[1], 0, 0, 1, -focus[2] })
                    w.Write(v);
                foreach (var v in ray)
                    w.Write(v);
                w.Write(partNo);
                w.Write(partTotal);
                for (int i = 0; i < width * height; i++)
                    w.Write((ushort)(index * 1000 + i));
            };
        }

        /// <summary>An axial slice of voxels of the given size; float pixels for bit depth 16.</summary>
        internal static Action<BinaryWriter> Slice(int z, int width, int height, int bitDepth, float voxelSize, Func<int, int, double> value)
        {
            // Header ints are 2 (the slice part), width, height, z, 0, bit depth and z again, then
            // three float voxel sizes. Pixels follow row by row: float at bit depth 16, otherwise
            // the rounded value as ushort.
            return w =>
            {
                foreach (var v in new[] { 2, width, height, z, 0, bitDepth, z })
                    w.Write(v);
                for (int i = 0; i < 3; i++)
                    w.Write(voxelSize);
                for (int y = 0; y < height; y++)
                    for (int x = 0; x < width; x++)
                    {
                        if (bitDepth == 16)
                            w.Write((float)value(x, y));
                        else
                            w.Write((ushort)Math.Round(value(x, y)));
                    }
            };
        }

        [Theory]
        [InlineData(0, 524f)]
        [InlineData(1, 497f)]
        public void SIMReaderCorrector_ForwardsTheFramesAfterSettingGeometryAndCount(int type, float distance)
        {
            // Three frames with focus (i, -100, 5) and ray (0.6, 0.8, 0); partNo i / 2 puts frames
            // 0 and 1 in part 0 and frame 2 in part 1.
            var sim = Sim(Enumerable.Range(0, 3).Select(i => Frame(type, i, 4, 2, new[] { i, -100.0, 5 }, new[] { 0.6f, 0.8f, 0 }, i / 2, 2)).ToArray());
            var run = new ChainRun("<Chain><Component Name='sim' Type='SimpleTestLib.SIMReaderCorrector'/></Chain>").Run(sim);

            Assert.Empty(run.Errors);
            var frames = run.Results.Select(r => Assert.IsAssignableFrom<IPanFrame<ushort>>(r.DataObject)).ToList();
            Assert.Equal(new[] { 0, 1, 2 }, frames.Select(f => f.Index));
            // Type 1 frames come out as AJAT frames, type 0 frames as PAN frames only.
            Assert.Equal(type == 1, frames[0] is IAjatFrame<ushort>);
            var meta = run.Manager.GlobalMetaData;
            // SensorPoints holds one list per part: 2 points and 1 point here.
            var points = meta.GetMetaData<List<float[]>[]>("SensorPoints");
            Assert.Equal(new[] { 2, 1 }, points.Select(p => p.Count));
            // Each point is the focus plus the ray times 524 for PAN or 497 for AJAT; for frame 2
            // as PAN that is (2 + 314.4, -100 + 419.2, 5).
            Assert.Equal(new[] { 2 + 0.6f * distance, -100 + 0.8f * distance, 5 }, points[1][0]);
            // Part 0, frame 1: entry (2, 3) of [I | -focus] is -5.
            Assert.Equal(-5, meta.GetMetaData<List<ProjectionMatrix>[]>("ProjectionMatrices")[0][1].At(2, 3));
            // The image count is the number of frames, and it is marked valid.
            Assert.True(meta.GetMetaData("XrayCountValid", -1, false));
            Assert.Equal(3, meta.GetMetaData("XrayImageCount", -1, 0));
        }

        [Fact]
        public void SimpleChunkDataSink_PacksAjatFramesFromASimFileIntoWholeChunks()
        {
            // 500 x 1000 frames of 1,000,000 bytes: fifteen fill a 15,000,000-byte chunk, the sixteenth starts the next
            var sim = Sim(Enumerable.Range(0, 20).Select(i => Frame(1, i, 500, 1000, new[] { 0, -80.0, 0 }, new[] { 0, 1f, 0 }, 0, 1)).ToArray());
            var run = new ChainRun(@"<Chain><Component Name='sim' Type='SimpleTestLib.SIMReaderCorrector' Next='sink'/>
                <Component Name='sink' Type='SimpleTestLib.SimpleChunkDataSink'/></Chain>").Run(sim);

            Assert.Empty(run.Errors);
            // the last chunk is passed on as far as it is filled, without zero padding
            Assert.Equal(new[] { 15000000, 5000000 }, run.Results.Select(r => r.DataBytes.Length));
            // Splits each chunk into 1,000,000-byte frames and turns pixel 1 of each (byte offset
            // 2), which holds index * 1000 + 1, back into the frame index.
            var framesPerChunk = run.Results.Select(r => Enumerable.Range(0, r.DataBytes.Length / 1000000)
                .Select(f => (BitConverter.ToUInt16(r.DataBytes, f * 1000000 + 2) - 1) / 1000).ToList()).ToList();
            Assert.Equal(new[] { 15, 5 }, framesPerChunk.Select(c => c.Count));
            // Together the chunks hold each of the 20 frames once; their order is not checked.
            Assert.Equal(Enumerable.Range(0, 20), framesPerChunk.SelectMany(c => c).OrderBy(i => i));
        }

        [Fact]
        public void SIMReader_GivesEachPartTypeWithItsBitDepthAndBuildsVolumesOfTheMatchingType()
        {
            // Four parts: a PAN frame that is part 1 of 3, an AJAT frame, a 12-bit slice and a
            // 16-bit slice.
            var reader = new SIMReader(Sim(
                Frame(0, 5, 2, 1, new[] { 0, 0, 10.0 }, new[] { 0, 0, 1f }, 1, 3),
                Frame(1, 6, 2, 1, new[] { 0, 0, 10.0 }, new[] { 0, 0, 1f }, 0, 1),
                Slice(0, 2, 1, 12, 0.25f, (x, y) => 7 + x),
                Slice(1, 2, 1, 16, 0.25f, (x, y) => 0.5 + x)));

            Assert.Equal(4, reader.GetPartCount());
            var pan = Assert.IsType<BasicPANFrame<ushort>>(reader.GetPart(0));
            Assert.Equal((5, 12, 1, 3, 5001), (pan.Index, pan.BitDepth, pan.PartialImageNumber, pan.TotalPartImages, (int)pan.Data[1]));
            // The focus comes back from the matrix written with -focus.
            Assert.Equal(10, pan.ProjMat.GetFocusPoint().Z);
            Assert.IsType<BasicAjatFrame<ushort>>(reader.GetPart(1));
            var slice12 = Assert.IsType<BasicVolumeSlice<ushort>>(reader.GetPart(2));
            Assert.Equal((12, 0.25f), (slice12.BitDepth, slice12.PixelSizeX));
            // The 12-bit slice keeps 7 + x as ushort, the 16-bit slice keeps 0.5 + x as float.
            Assert.Equal(new ushort[] { 7, 8 }, slice12.Data);
            var slice16 = Assert.IsType<BasicVolumeSlice<float>>(reader.GetPart(3));
            Assert.Equal((16, VolumeSliceOrientation.Axial), (slice16.BitDepth, slice16.Orientation));
            Assert.Equal(new[] { 0.5f, 1.5f }, slice16.Data);

            var path = Path.GetTempFileName();
            // Slices are written z = 1 first; the volume orders them by z, so its data start with
            // slice 0's values 1 and 2.
            File.WriteAllBytes(path, Sim(Slice(1, 2, 1, 16, 0.5f, (x, y) => 2), Slice(0, 2, 1, 16, 0.5f, (x, y) => 1 + x)));
            var volume = SIMReader.GetVolume<float>(path, null);
            Assert.Equal((2, 1, 2, 0.5f), (volume.VolSizeX, volume.VolSizeY, volume.VolSizeZ, volume.VoxelSizeZ));
            Assert.Equal(new[] { 1f, 2f, 2f, 2f }, volume.GetSlices().SelectMany(s => s.Data));
            // Float slices cannot be read as a ushort volume.
            Assert.Throws<InvalidDataException>(() => SIMReader.GetVolume<ushort>(path, null));
            // 40 bytes end inside the first slice: 4 for the count, 28 for the header ints and 8
            // of the 12 voxel-size bytes.
            Assert.Throws<InvalidDataException>(() => new SIMReader(File.ReadAllBytes(path).Take(40).ToArray()));
        }

        [Fact]
        public void DATReader_LoadsTheVolFolderWithItsSizesAndSlicesByNumber()
        {
            // the parent folder's name holds "rep" and "vol": only the last path segment counts
            var root = Path.Combine(Path.GetTempPath(), "rep_vol" + Guid.NewGuid().ToString("N"));
            // DATReader is given the root and must pick the ct_vol folder, not its sibling named
            // other.
            var vol = Directory.CreateDirectory(Path.Combine(root, "scan", "ct_vol")).FullName;
            Directory.CreateDirectory(Path.Combine(root, "scan", "other"));
            File.WriteAllText(Path.Combine(vol, "volume.xml"), "<V><FBPParams><LibParams><VolSizeX>3</VolSizeX><VolSizeY>2</VolSizeY><VolSizeZ>2</VolSizeZ>" +
                "<VoxelSizeX>0.2</VoxelSizeX><VoxelSizeY>0.3</VoxelSizeY><VoxelSizeZ>0.4</VoxelSizeZ></LibParams></FBPParams></V>");
            // Slice files are written out of number order; the volume orders them by their three
            // digits.
            File.WriteAllBytes(Path.Combine(vol, "img_001.dat"), SimpleTestLibTests.Raw(3, 2, 2));
            File.WriteAllBytes(Path.Combine(vol, "img_000.dat"), SimpleTestLibTests.Raw(3, 2, 1));

            string path = root;
            var culture = System.Globalization.CultureInfo.CurrentCulture;
            // Under a decimal-comma culture, the 0.2 in volume.xml must still read as 0.2; the
            // finally block restores the culture even if loading throws.
            System.Globalization.CultureInfo.CurrentCulture = new System.Globalization.CultureInfo("de-DE"); // decimal comma
            BasicVolume<ushort> volume;
            try
            {
                volume = new DATReader(ref path).Volume;
            }
            finally
            {
                System.Globalization.CultureInfo.CurrentCulture = culture;
            }

            // The ref path comes back as the folder the volume was loaded from.
            Assert.Equal(vol, path);
            Assert.Equal((3, 2, 2, 0.2f, 0.3f, 0.4f), (volume.VolSizeX, volume.VolSizeY, volume.VolSizeZ, volume.VoxelSizeX, volume.VoxelSizeY, volume.VoxelSizeZ));
            // Slice 0's bytes come before slice 1's.
            Assert.Equal(SimpleTestLibTests.Raw(3, 2, 1).Concat(SimpleTestLibTests.Raw(3, 2, 2)), volume.GetDataAsByteArray());

            // a .dat file without a three-digit number names no slice: the load fails, slice 0 is not overwritten
            File.WriteAllBytes(Path.Combine(vol, "img_abc.dat"), SimpleTestLibTests.Raw(3, 2, 9));
            path = root;
            // The error message names the file that could not be placed.
            Assert.Contains("img_abc.dat", Assert.ThrowsAny<Exception>(() => new DATReader(ref path).Volume).Message);
        }
    }
}
