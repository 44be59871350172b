/*
 * Tests the framework rules the components rely on. Three tests build small chains of
 * SimpleTestLib components and run them through ChainRun, then check what reached Results and
 * Errors: filtered objects, completion across several predecessors, and a failing task. Two
 * further tests use TaskQueue and DPMetaDataStorage directly, with no chain. These cover collected
 * failures, versioned metadata with case-insensitive keys, value conversion, and waiting for a key
 * that is set later.
 */
using System;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Evvovik.DataProcessing.Base.DataTypes;
using Evvovik.DataProcessing.Tools.DPMetaDataStorage;
using Evvovik.DataProcessing.Tools.TaskQueue;
using Xunit;

namespace Evvovik.DataProcessing.Tests
{
    /// <summary>The rules the components rest on: filtering, completion, metadata, task failures.</summary>
    public class FrameworkTests
    {
        [Fact]
        public void Filter_RejectedObjectsAreDropped()
        {
            // A projection image and an OPG image are both sent, and only the OPG image may come
            // out, so the other one was rejected.
            var run = new ChainRun("<Chain><Component Name='m' Type='SimpleTestLib.MarkerCorrector'/></Chain>")
                .Run(new BasicProjectionImage<ushort>(20, 20), new BasicOPGImage<ushort>(20, 20) { Index = 1 });

            Assert.IsType<BasicOPGImage<ushort>>(Assert.Single(run.Results).DataObject);
        }

        [Fact]
        public void Completion_WaitsForEveryPredecessorAndIsHandedOnByTheHost()
        {
            // Two starts feed the blocker, which passes on only after both completed. The
            // converters do not forward completion themselves: the host hands it on.
            var run = new ChainRun(@"<Chain>
                <Component Name='a' Type='SimpleTestLib.DummyRCU' Next='block'><Params><VolsizeX>1</VolsizeX><VolsizeY>1</VolsizeY><VolsizeZ>1</VolsizeZ></Params></Component>
                <Component Name='b' Type='SimpleTestLib.IntFloatConverter' Next='block'/>
                <Component Name='block' Type='SimpleTestLib.BlockUntilDataComplete'/></Chain>")
                .Run(new BasicProjectionImage<ushort>(2, 1));

            // No errors means the blocker's completion wait ended through completion, not through
            // a failure.
            Assert.Empty(run.Errors);
            // A UID starts with the type name before its first underscore. Sorting the names makes
            // the check independent of which start finished first.
            Assert.Equal(new[] { "BasicProjectionImage", "BasicVolume" }, run.Results.Select(r => r.UID.Split('_')[0]).OrderBy(n => n));
        }

        [Fact]
        public void TaskFailure_RaisesTheErrorEvent()
        {
            // Ten bytes are fewer than an 8 x 8 image can need. ChainRun records the error as the
            // component name, a colon, then the exception.
            var run = new ChainRun("<Chain><Component Name='reader' Type='SimpleTestLib.SimpleRawReader'><Params><Width>8</Width><Height>8</Height></Params></Component></Chain>");
            run.Run(new byte[10]);

            Assert.Contains(run.Errors, e => e.StartsWith("reader") && e.Contains("ArgumentException"));
            Assert.Empty(run.Results);
        }

        [Fact]
        public void TaskQueue_ThrowsFailuresTogetherAndCompletesTheRest()
        {
            int completed = 0;
            // Only successful results reach this callback. Interlocked keeps the count right
            // should tasks finish on several threads.
            var queue = new TaskQueue<int>(_ => Interlocked.Increment(ref completed), CancellationToken.None);
            queue.Add(() => 1);
            queue.Add(() => throw new InvalidOperationException("one"));
            queue.Add(() => throw new ArgumentException("two"));

            // Both failures arrive together in one AggregateException, and the one task that
            // succeeded still reached the callback.
            var failure = Assert.Throws<AggregateException>(() => queue.WaitForFinish());
            Assert.Equal(2, failure.InnerExceptions.Count);
            Assert.Equal(1, completed);
        }

        /// <summary>
        /// A public type with a settable property, so that the XML bytes below can fill Value.
        /// </summary>
        public class Sample
        {
            public int Value { get; set; }
        }

        [Fact]
        public async Task MetaData_KeepsVersionsIgnoresKeyCaseAndConverts()
        {
            var store = new DPMetaDataStorage();
            // SetMetaData returns the version number. The lower-case key counts as the same key,
            // so the write of 13 becomes version 1.
            Assert.Equal(0, store.SetMetaData("XrayImageCount", "12", false));
            Assert.Equal(1, store.SetMetaData("xrayimagecount", 13, false));
            // The string "12" is stored as version 0 and is read back as an int. Asking for
            // version -1 gives the latest value, 13.
            Assert.Equal(12, store.GetMetaData("XRAYIMAGECOUNT", 0, -1));
            Assert.Equal(13, store.GetMetaData("XrayImageCount", -1, -1));
            // Version 2 was never written, so the default -1 comes back, just as it does for a key
            // that is absent.
            Assert.Equal(-1, store.GetMetaData("XrayImageCount", 2, -1));
            Assert.Equal(-1, store.GetMetaData("absent", -1, -1));
            store.SetMetaData("Scale", "0.5", true);
            Assert.Equal(0.5f, store.GetMetaData("scale", -1, 0f));
            store.SetMetaData("Sample", Encoding.UTF8.GetBytes("<Sample><Value>4</Value></Sample>"), true);
            Assert.Equal(4, store.GetMetaData<Sample>("sample").Value);

            // The wait starts before the key exists and ends when "later" is set, despite the
            // different case. The key "never" is not set, so its 50 ms limit ends in a
            // TimeoutException.
            var waiting = store.GetMetaDataAsync<int>("Later", CancellationToken.None, 5000);
            store.SetMetaData("later", 5, false);
            Assert.Equal(5, await waiting);
            await Assert.ThrowsAsync<TimeoutException>(() => store.GetMetaDataAsync<int>("never", CancellationToken.None, 50));
        }
    }
}
