/*
 * Runs SimpleTestLib components through chains described as XML and wrapped by ChainRun, then
 * checks their results, errors, metadata and progress. Raw and Img build the byte inputs that
 * readers expect, and seeds make each input distinct. Some tests push packages one at a time
 * through run.Manager.ProcessDataPackage and then call Run with no inputs before reading results.
 * The last test also drives a Reorderer directly from several threads.
 */
using System;
using System.IO;
using System.Linq;
using Evvovik.DataProcessing.Base.DataTypes;
using Evvovik.DataProcessing.Tools.IMGHandler;
using Xunit;

namespace Evvovik.DataProcessing.Tests
{
    /// <summary>The SimpleTestLib components, each run through DPManager and a chain.</summary>
    public class SimpleTestLibTests
    {
        /// <summary>
        /// Pixel i is seed*1000+i cast to ushort, so values wrap above 65535. For example,
        /// Raw(8,4,1) holds 1000..1031 as 64 bytes in machine byte order.
        /// </summary>
        internal static byte[] Raw(int width, int height, int seed)
        {
            var pixels = Enumerable.Range(0, width * height).Select(i => (ushort)(seed * 1000 + i)).ToArray();
            var bytes = new byte[pixels.Length * 2];
            Buffer.BlockCopy(pixels, 0, bytes, 0, bytes.Length);
            return bytes;
        }

        /// <summary>
        /// Prepends a 20-byte header of five 4-byte ints in machine byte order, then pixels seeded
        /// with index. Img(4,3,1,4,12) is 20+24 bytes.
        /// </summary>
        internal static byte[] Img(int width, int height, int index, int total, int bitDepth)
        {
            var header = new[] { width, height, index, total, bitDepth }.SelectMany(BitConverter.GetBytes);
            return header.Concat(Raw(width, height, index)).ToArray();
        }

        [Fact]
        public void SimpleRawReaderAndWriter_GiveThePixelBytesBack()
        {
            var inputs = new[] { Raw(8, 4, 1), Raw(8, 4, 2) };
            inputs[0][0] = (byte)'<'; // raw pixels, not an XML document
            var run = new ChainRun(@"<Chain>
                <Component Name='reader' Type='SimpleTestLib.SimpleRawReader' Next='writer'><Params><Width>8</Width><Height>4</Height></Params></Component>
                <Component Name='writer' Type='SimpleTestLib.SimpleRawWriter'/></Chain>").Run(inputs);

            Assert.Empty(run.Errors);
            Assert.Equal(2, run.Results.Count);
            // Contains is used instead of an ordered comparison because results may arrive in any
            // order.
            Assert.All(inputs, input => Assert.Contains(run.Results, r => r.DataBytes.SequenceEqual(input)));
            // Each UID must be a type name, an underscore, exactly four digits and .raw.
            Assert.All(run.Results, r => Assert.Matches(@"^Byte\[\]_\d{4}\.raw$", r.UID));
        }

        [Fact]
        public void IntFloatConverter_KeepsValuesIndexAndTotal()
        {
            // 65535 checks the top of the ushort range. Total 7 with a single image shows the
            // value is carried over rather than counted.
            var image = new BasicProjectionImage<ushort>(3, 2, new ushort[] { 0, 1, 2, 300, 4000, 65535 }) { Index = 0, Total = 7 };
            var run = new ChainRun("<Chain><Component Name='c' Type='SimpleTestLib.IntFloatConverter'/></Chain>").Run(image);

            var result = Assert.IsType<BasicProjectionImage<float>>(Assert.Single(run.Results).DataObject);
            Assert.Equal(new float[] { 0, 1, 2, 300, 4000, 65535 }, result.Data);
            Assert.Equal(0, result.Index);
            Assert.Equal(7, result.Total);
        }

        [Fact]
        public void ProjectionRawReader_NumbersFramesAndReusesTheLastMatrix()
        {
            // Line f holds f and twelve values f*100+1..f*100+12, so the file has lines for frames
            // 0 to 2 only.
            var matrixFile = Path.GetTempFileName();
            File.WriteAllLines(matrixFile, Enumerable.Range(0, 3).Select(f =>
                f + ";" + string.Join(";", Enumerable.Range(1, 12).Select(v => (f * 100 + v).ToString()))));
            var chain = $@"<Chain><Component Name='r' Type='SimpleTestLib.ProjectionRawReader'><Params>
                <Width>4</Width><Height>2</Height><MatrixFilePath>{matrixFile}</MatrixFilePath><StartFrame>1</StartFrame><LastFrame>3</LastFrame>
                </Params></Component></Chain>";
            var run = new ChainRun(chain);
            // One frame at a time: frames are numbered in the order they are read.
            for (int i = 0; i < 3; i++)
            {
                run.Manager.ProcessDataPackage(Raw(4, 2, i), Server.DPManager.PackageType.InputV1, null);
                // Waits up to 5 s for each result before sending the next, so reading order equals
                // sending order.
                Assert.True(System.Threading.SpinWait.SpinUntil(() => run.Results.Count == i + 1, 5000));
            }
            run.Run();

            var frames = run.Results.Select(r => Assert.IsType<BasicPANFrame<ushort>>(r.DataObject)).OrderBy(f => f.Index).ToList();
            Assert.Equal(new[] { 0, 1, 2 }, frames.Select(f => f.Index));
            Assert.Equal(101, frames[0].ProjMat.At(0, 0));
            Assert.Equal(212, frames[1].ProjMat.At(2, 3));
            // Frame 3 has no line in the file, so the third frame shares the second frame's matrix
            // object.
            Assert.Same(frames[1].ProjMat, frames[2].ProjMat);

            // frames read at once still get an index each
            var together = new ChainRun(chain).Run(Enumerable.Range(0, 100000).Select(i => (object)Raw(4, 2, i)).ToArray());
            // Indices are sorted before comparing because concurrent results come in any order;
            // each of 0..99999 must appear exactly once.
            Assert.Equal(Enumerable.Range(0, 100000), together.Results.Select(r => ((IGenericImage)r.DataObject).Index).OrderBy(i => i));
        }

        [Fact]
        public void IMGReader_ReadsImagesAndSetsCountAndBitDepth()
        {
            var run = new ChainRun("<Chain><Component Name='img' Type='SimpleTestLib.IMGReader'/></Chain>");
            double progress = 0;
            // Keeps the highest reported value, so late or out-of-order events cannot lower it.
            run.Manager.GetStatusHandler().TotalProgress += (s, p) => progress = Math.Max(progress, p.Progress);
            run.Run(Img(4, 3, 1, 4, 12));

            var image = Assert.IsType<IMGImage>(Assert.Single(run.Results).DataObject);
            Assert.Equal((1, 4, 12), (image.Index, image.Total, image.BitDepth));
            Assert.Equal(Raw(4, 3, 1), image.GetDataAsByteArray());
            Assert.Equal(4, run.Manager.GlobalMetaData.GetMetaData("TotalCount", -1, 0));
            Assert.Equal(12, run.Manager.GlobalMetaData.GetMetaData("bitdepth", -1, 0));
            // 0.25 is one image out of the four total named in the header.
            Assert.Equal(0.25, progress);
        }

        [Fact]
        public void OPGDummyThenMarkerCorrector_MarksTheCornersAndAttachesPostfilter()
        {
            // No input is given, so the image comes from OPGDummy itself.
            var run = new ChainRun(@"<Chain><Component Name='opg' Type='SimpleTestLib.OPGDummy' Next='marker'/>
                <Component Name='marker' Type='SimpleTestLib.MarkerCorrector'/></Chain>").Run();

            var image = Assert.IsType<BasicOPGImage<ushort>>(Assert.Single(run.Results).DataObject);
            Assert.Equal((2500, 1000), (image.Width, image.Height));
            ushort At(int x, int y) => image.Data[y * image.Width + x];
            // Set pixels at (249,99) and its mirror (2250,900), with zeros just beyond at (250,99)
            // and (249,100), bound the marked corner region.
            Assert.Equal(ushort.MaxValue, At(249, 99));
            Assert.Equal(ushort.MaxValue, At(2499 - 249, 999 - 99));
            Assert.Equal(0, At(250, 99));
            Assert.Equal(0, At(249, 100));
            // 65535/2500*1000 truncates to 26214, the value expected at x=1000.
            Assert.Equal((ushort)(ushort.MaxValue / 2500.0 * 1000), At(1000, 460));
            Assert.True(image.GetMetaDataIndex("postfilter") >= 0);
            Assert.True(run.Manager.GlobalMetaData.GetMetaData("postfilter", image.GetMetaDataIndex("postfilter"), false));
        }

        [Fact]
        public void DummyRCU_CountsOrReadsItsSlices()
        {
            var counting = new ChainRun("<Chain><Component Name='rcu' Type='SimpleTestLib.DummyRCU'><Params><VolsizeX>3</VolsizeX><VolsizeY>2</VolsizeY><VolsizeZ>2</VolsizeZ></Params></Component></Chain>").Run();
            var volume = Assert.IsType<BasicVolume<ushort>>(Assert.Single(counting.Results).DataObject);
            // Slices hold 3*2=6 values, so slice 1 carries 6..11, continuing the count from slice
            // 0.
            Assert.Equal(Enumerable.Range(6, 6).Select(v => (ushort)v), volume.GetSlice(1).Data);

            // A Guid prefix keeps the slice files apart from other runs. Files are numbered 000,
            // 001 after the prefix, one per Z slice.
            var prefix = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            File.WriteAllBytes(prefix + "000.dat", Raw(2, 2, 1));
            File.WriteAllBytes(prefix + "001.dat", Raw(2, 2, 2));
            var reading = new ChainRun($"<Chain><Component Name='rcu' Type='SimpleTestLib.DummyRCU'><Params><VolsizeX>2</VolsizeX><VolsizeY>2</VolsizeY><VolsizeZ>2</VolsizeZ><ReadFromFiles>true</ReadFromFiles><Prefix>{prefix}</Prefix></Params></Component></Chain>").Run();
            // The result bytes are both 8-byte slices joined in file order.
            Assert.Equal(Raw(2, 2, 1).Concat(Raw(2, 2, 2)), Assert.Single(reading.Results).DataBytes);
        }

        [Fact]
        public void BlockerForwarderAndStub_HoldUntilCompleteThenPassOnOneTruePerInput()
        {
            var run = new ChainRun(@"<Chain>
                <Component Name='block' Type='SimpleTestLib.BlockUntilDataComplete' Next='forward'/>
                <Component Name='forward' Type='SimpleTestLib.ForwarderCorrector' Next='stub'/>
                <Component Name='stub' Type='SimpleTestLib.LoadableStubComponentA'><Params><ParameterA>7</ParameterA></Params></Component></Chain>");
            run.Manager.ProcessDataPackage(Raw(2, 2, 0), Server.DPManager.PackageType.InputV1, null);
            run.Manager.ProcessDataPackage(Raw(2, 2, 1), Server.DPManager.PackageType.InputV1, null);
            System.Threading.Thread.Sleep(200);
            // 200 ms after both inputs no result exists, so the blocker is still holding them.
            Assert.Empty(run.Results);
            run.Run();

            // The stub emits one true for each of the two inputs.
            Assert.Equal(new object[] { true, true }, run.Results.Select(r => r.DataObject));
        }

        [Fact]
        public void ImageReorder_SendsImagesToTheChainStartInIndexOrder()
        {
            var images = new[] { 2, 0, 3, 1 }.Select(i => new BasicProjectionImage<ushort>(1, 1) { Index = i }).ToArray();
            var run = new ChainRun("<Chain><Component Name='f' Type='SimpleTestLib.ForwarderCorrector'/></Chain>").Run(images);

            // Results are compared unsorted here, so the order itself must be 0..3 despite input
            // order 2,0,3,1.
            Assert.Equal(new[] { 0, 1, 2, 3 }, run.Results.Select(r => ((IGenericImage)r.DataObject).Index));

            // added from many threads at once, each index still comes out once and in order
            var released = new System.Collections.Generic.List<int>();
            var reorderer = new Tools.Reorderer.Reorderer<int>(i => i);
            reorderer.Dequeued += released.Add;
            // Eight threads add interleaved strides of eight, so additions reach the reorderer out
            // of order.
            System.Threading.Tasks.Parallel.For(0, 8, t => { for (int i = t; i < 100000; i += 8) reorderer.Add(i); });
            // Releases whatever is still held before the full sequence is checked.
            reorderer.ForceDequeue();
            Assert.Equal(Enumerable.Range(0, 100000), released);
        }
    }
}
