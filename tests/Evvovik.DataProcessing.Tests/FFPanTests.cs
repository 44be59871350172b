/*
 * Checks two things in the pan reconstruction library. First, how FFPanPreCalcParameter.Initialize
 * turns angle and layer pre-calculation on or off from the program, the track type and the raw
 * image width, and which settings a later call leaves alone. Second, how FFPanRCUParameter writes
 * its settings. For that, an NLog memory target is routed to a single logger name, so both writer
 * methods can be compared line by line.
 */
using System;
using System.Linq;
using Evvovik.Acquisition.Common.Defines;
using Evvovik.Acquisition.Common.Defines.Media;
using Evvovik.DataProcessing.Tools.FFPanCommonWrapperInterop;
using Evvovik.DataProcessing.Tools.Logging;
using Evvovik.DataProcessing.Tools.TrackDataStorage;
using NLog.Targets;
using Xunit;

namespace Evvovik.DataProcessing.Tests
{
    /// <summary>The pan reconstruction library: pre-calculation rules and the parameter dump.</summary>
    public class FFPanTests
    {
        [Fact]
        public void PreCalc_FollowsProgramTrackTypeAndRawImageWidth()
        {
            var p = new FFPanPreCalcParameter();
            // A sinus pan on the FD track at width 250 is the case that turns on both
            // pre-calculations.
            p.Initialize(P2K_EO_FCTID_TYPE.P2K_EO_SINUS_PAN, CProgPars.TRACKTYPE.VT_FD, 250);
            Assert.True(p.AngleImages.Active && p.LayerImages.Active);
            // Comparing tuples checks the whole angle range at once: -62 to 62 in steps of 3.1,
            // with a simulated collimator width of 10.7.
            Assert.Equal((-62f, 62f, 3.1f, 10.7f), (p.AngleImages.Range.MinValue, p.AngleImages.Range.MaxValue, p.AngleImages.Range.StepSize, p.AngleImages.SimulatedCollimatorWidth));
            Assert.Equal((-15f, 15f, 0.5f), (p.LayerImages.Range.MinValue, p.LayerImages.Range.MaxValue, p.LayerImages.Range.StepSize));

            // Angles only for the FD sensor at a listed width; the reset drops the previous range.
            p.Initialize(P2K_EO_FCTID_TYPE.P2K_EO_SINUS_PAN, CProgPars.TRACKTYPE.VT_FD2, 250);
            Assert.False(p.AngleImages.Active);
            // The reset values show here: the maximum falls from 62 to 0 and the collimator width
            // from 10.7 to 1.5.
            Assert.Equal((0f, 1.5f), (p.AngleImages.Range.MaxValue, p.AngleImages.SimulatedCollimatorWidth));
            // With width 320 only the angle images turn off, so the width gates angles but not
            // layers.
            p.Initialize(P2K_EO_FCTID_TYPE.P2K_EO_SINUS_PAN, CProgPars.TRACKTYPE.VT_FD, 320);
            Assert.False(p.AngleImages.Active);
            Assert.True(p.LayerImages.Active);

            // This overload takes no width, and a plain pan program on the cassette track turns
            // both pre-calculations off.
            p.Initialize(P2K_EO_FCTID_TYPE.P2D_PAN_PROG_01, CProgPars.TRACKTYPE.VT_CASSETTE);
            Assert.False(p.AngleImages.Active || p.LayerImages.Active);

            // Outside the pan programs or with another track type the settings stay as they were.
            p.Initialize(P2K_EO_FCTID_TYPE.P2K_EO_PPP, CProgPars.TRACKTYPE.VT_CASSETTE);
            p.Initialize(P2K_EO_FCTID_TYPE.P2D_CEPH_PROG_C1, CProgPars.TRACKTYPE.VT_FD);
            p.Initialize(P2K_EO_FCTID_TYPE.P2K_EO_ILLEGAL_OP, CProgPars.TRACKTYPE.VT_FD);
            p.Initialize(P2K_EO_FCTID_TYPE.P2D_PAN_PROG_01, (CProgPars.TRACKTYPE)7);
            Assert.True(p.LayerImages.Active);
            Assert.False(p.AngleImages.Active);
        }

        [Fact]
        public void ParameterDump_WritesEveryParameter()
        {
            // The ${message} layout keeps only the message text, so each captured entry can be
            // matched as a whole line, padding included.
            var memory = new MemoryTarget("ffpan-dump") { Layout = "${message}" };
            // An existing configuration is kept, and only a rule for this one logger name, Debug
            // through Fatal, is added. Assigning the configuration back makes NLog apply it.
            var config = NLog.LogManager.Configuration ?? new NLog.Config.LoggingConfiguration();
            config.AddRule(NLog.LogLevel.Debug, NLog.LogLevel.Fatal, memory, "FFPanTests.Dump");
            NLog.LogManager.Configuration = config;
            // The name matches the rule above, so this logger's output is what lands in the memory
            // target.
            var logger = new Logger("FFPanTests.Dump");

            // Values that are set on purpose here can then be found in the written lines.
            var parameters = new FFPanRCUParameter { MultiPartRecoMode = MultiPartRecoMode.RequestedPartImageOnly, ScaleFactor = 0.25f };
            parameters.Roi.PartImageIndex = 3;
            parameters.Roi.Tilt = 2.5f;
            parameters.Global.JawShape = JawType.HJJaw;
            parameters.Global.ShiftZ = -4f;
            parameters.Beam.Thickness = 12.5f;
            parameters.DumpParameterSettings(logger);
            var dump = memory.Logs.ToList();
            // Clearing the target between the two calls leaves each list with only its own call's
            // lines.
            memory.Logs.Clear();
            parameters.LogParameterSettings(logger);
            var log = memory.Logs.ToList();

            // The dump gives 31 lines and the log gives 30, and the label column is wider in the
            // dump. The expected strings are therefore exact, spaces included.
            Assert.Equal(31, dump.Count);
            Assert.Contains("  PartImageIndex    : 3", dump);
            Assert.Contains("  Scale Factor      :  0.25", dump);
            Assert.Contains("  Thickness         : 12.5", dump);
            Assert.Contains("  Jaw Type          : HJJaw", dump);
            Assert.Contains("  ShiftZ            : -4", dump);
            Assert.Contains("  Tilt              : 2.5", dump);
            Assert.Equal(30, log.Count);
            Assert.Contains("  Jaw Type        : HJJaw", log);
            Assert.Contains("  Tilt            : 2.5", log);
            // A null logger is refused with an ArgumentNullException whose parameter name is
            // "log".
            Assert.Equal("log", Assert.Throws<ArgumentNullException>(() => parameters.DumpParameterSettings(null)).ParamName);
        }
    }
}
