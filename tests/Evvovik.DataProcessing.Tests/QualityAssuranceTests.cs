/*
 * Builds Quality Assurance data containers on disk and reads them back through DataContainerEntry.
 * A container is a folder holding IMG images, a geometry calibration and their Dev list. Inside
 * it, a raw subfolder holds the recording begin and end XML, two track files and their NetApi
 * list, and a corr subfolder holds result files. The tests check the display texts derived from
 * the recording begin, quality results from adjust, APKP or geometry result files, and the lookup
 * of data, track and calibration files.
 */
using System;
using System.IO;
using System.Linq;
using Evvovik.Acquisition.Common.Defines;
using Evvovik.DataProcessing.Programs.QualityAssurance;
using Evvovik.DataProcessing.Tools.CommonUtils;
using Xunit;
using F = Evvovik.Acquisition.Common.Defines.P2K_EO_FCTID_TYPE;

namespace Evvovik.DataProcessing.Tests
{
    /// <summary>The data containers of the Quality Assurance program, read through DataContainerEntry.</summary>
    public class QualityAssuranceTests
    {
        /// <summary>
        /// Passed to every entry; its first item comes back as the entry's Chain.
        /// </summary>
        private static readonly Tuple<string, string> Chain = Tuple.Create("RCU", "chain.xml");

        /// <summary>
        /// KV 8550 and MA 799 show as "85kV / 7mA", so 7.99 is cut to 7, not rounded. setting goes
        /// into resolution mode, pixel binning and volume area at once, so one argument serves
        /// whichever field a program reads; P2K_EO_ILLEGAL_OP leaves the resolution at HD.
        /// </summary>
        private static RecordingBeginV2 Begin(F program, F jaw = F.P2K_REGION_ALL,
            F rotation = F.P3D_CT_ROT_POS_CENTER, F setting = F.P2K_EO_ILLEGAL_OP)
        {
            var begin = new RecordingBeginV2();
            begin.Device.SensorType = P2K_SENSOR_TYPE.P2K_SENSOR_TYPE_SLOT_FP;
            begin.Image.ProgramNr = program;
            begin.Image.KV = 8550;
            begin.Image.MA = 799;
            begin.Image.ResolutionMode = setting == F.P2K_EO_ILLEGAL_OP ? F.P2K_IMG_RESOLUTION_M_3D_HD : setting;
            begin.Image.PixelBinning = setting;
            begin.Position.VolumeArea = setting;
            begin.Position.RotationCenter = rotation;
            begin.Position.JawRegion = jaw;
            return begin;
        }

        private static string FileList(params (int Type, string Dest)[] files)
        {
            // FileName holds only the file name, Dest the path as given.
            return "<FileList>" + string.Concat(files.Select(f => $"<File FileType='{f.Type}' FileName='{Path.GetFileName(f.Dest)}' Dest='{f.Dest}'/>")) + "</FileList>";
        }

        /// <summary>
        /// A container NAME under parent: the NetApi list with begin, end and two track files in
        /// NAME_raw, the Dev list with two IMG images and a geometry calibration in NAME, and the
        /// given files in NAME_corr.
        /// </summary>
        private static string Container(string parent, string name, RecordingBeginV2 begin, params (string Name, string Text)[] corrFiles)
        {
            // root is parent/name, with name_raw and name_corr inside it.
            string root = Path.Combine(parent, name), raw = Path.Combine(root, name + "_raw"), corr = Path.Combine(root, name + "_corr");
            Directory.CreateDirectory(raw);
            Directory.CreateDirectory(corr);
            File.WriteAllBytes(Path.Combine(raw, "RecordingBegin.xml"), XmlHelper<RecordingBeginV2>.SerializeToUtf8Blob(begin, true));
            var end = new RecordingEnd();
            end.Dose.TerminationState = P2K_TAKE_TERMINATION_STATE.P2K_TAKE_STATE_OK;
            File.WriteAllBytes(Path.Combine(raw, "RecordingEnd.xml"), XmlHelper<RecordingEnd>.SerializeToUtf8Blob(end, true));
            File.WriteAllText(Path.Combine(raw, "track_0001.xml"), "<Track/>");
            File.WriteAllText(Path.Combine(raw, "track_0002.xml"), "<Track/>");
            // Listed out of order, track_0002 before track_0001; the first test expects track_0002
            // as TrackDataPath.
            File.WriteAllText(Path.Combine(raw, "FileList_NetApi.xml"), FileList((1, "RecordingBegin.xml"), (4, "track_0002.xml"), (3, "RecordingEnd.xml"), (4, "track_0001.xml")));
            File.WriteAllBytes(Path.Combine(root, "image_0001.img"), SimpleTestLibTests.Img(2, 2, 1, 2, 16));
            File.WriteAllBytes(Path.Combine(root, "image_0000.img"), SimpleTestLibTests.Img(2, 2, 0, 2, 16));
            File.WriteAllBytes(Path.Combine(root, "geometry.xml"), BallScan.Geometry(1));
            // Also out of order; GetDataFiles must return only the two type-2 images, image_0000
            // first.
            File.WriteAllText(Path.Combine(root, "FileList_Dev.xml"), FileList((2, "image_0001.img"), (5, "geometry.xml"), (2, "image_0000.img")));
            foreach (var (file, text) in corrFiles)
                File.WriteAllText(Path.Combine(corr, file), text);
            return root;
        }

        private static string TempDir()
        {
            // A fresh GUID-named folder per call keeps tests from seeing each other's containers.
            var dir = Path.Combine(Path.GetTempPath(), "qa_" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            return dir;
        }

        private static DataContainerEntry Entry(RecordingBeginV2 begin, params (string Name, string Text)[] corrFiles)
        {
            // Every entry gets its own temp folder and is named DC, so corrFiles land in DC_corr.
            return new DataContainerEntry(Container(TempDir(), "DC", begin, corrFiles), Chain);
        }

        [Fact]
        public void GetEntriesRecursive_ReadsTheContainerBelowTheFolder()
        {
            var parent = TempDir();
            var root = Container(parent, "DC_0001", Begin(F.P3D_CT_ADJUST_LOCAL, F.P2K_REGION_LOW),
                ("Adjust_0000.xml", "<Adjust><AdjustResult>P2K_EO_ADJ_RESULT_OK</AdjustResult><AdjustParams><Value>0</Value></AdjustParams></Adjust>"));
            // A folder with only a NetApi list naming an end file; Assert.Single requires it to be
            // skipped.
            var broken = Path.Combine(parent, "DC_0002");
            Directory.CreateDirectory(broken);
            File.WriteAllText(Path.Combine(broken, "FileList_NetApi.xml"), FileList((3, "RecordingEnd.xml")));

            var dce = Assert.Single(DataContainerEntry.GetEntriesRecursive(parent, Chain));

            Assert.Equal(root, dce.BasePath);
            Assert.Equal("DC_0001", dce.DCName);
            Assert.Equal("3D Adjust Sensor", dce.ProgramText);
            Assert.Equal("LOW ; 85kV / 7mA", dce.DoseJaw);
            Assert.Equal("FP", dce.SensorTechnologyText);
            // Follows the OK termination state Container writes into RecordingEnd.
            Assert.True(dce.NormalTermination);
            Assert.Equal("RCU", dce.Chain);
            Assert.Equal("1", dce.QualityResult);
            Assert.Equal(new[] { "image_0000.img", "image_0001.img" }, dce.GetDataFiles().Select(Path.GetFileName));
            Assert.Equal(Path.Combine(root, "DC_0001_raw", "track_0002.xml"), dce.TrackDataPath);
            // The geometry file is the only calibration file; its type comes from CalibFileEntry.
            var calib = new CalibFileEntry(Assert.Single(dce.GetCalibFiles()));
            Assert.Equal(CALIB_MAIN_TYPE.CALIB_MAIN_TYPE_3D, calib.CalibMainType);
            Assert.Equal(CALIB_SUB_TYPE.CALIB_SUB_TYPE_GEOMETRY, calib.CalibSubType);
            Assert.Equal("2024-05-31", calib.CalibDate);
        }

        /// <summary>
        /// Rotation PMR and CENTER show as PMR and CTR, resolution HD and FULL as HD and SD,
        /// binning and area by their size, and an application operation as an empty text.
        /// </summary>
        [Theory]
        [InlineData(F.P3D_CT_PROG_8x8_PORTRAIT_FACE, F.P3D_CT_ROT_POS_PMR, F.P2K_EO_ILLEGAL_OP, "8x8 PMR HD")]
        [InlineData(F.P3D_CT_PROG_5x5_PORTRAIT_FACE, F.P3D_CT_ROT_POS_CENTER, F.P2K_IMG_RESOLUTION_M_3D_FULL, "5x5 CTR SD")]
        [InlineData(F.P3D_Calib_Blemishmap, F.P2K_EO_ILLEGAL_OP, F.P3D_CT_BINNING_2x2, "Blemishmap 2x2")]
        [InlineData(F.P3D_Calib_Dia_Large, F.P2K_EO_ILLEGAL_OP, F.P3D_CT_AREA_DIA_11x10, "3D Calib Dia 11x10")]
        [InlineData(F.P3D_CT_GEO, F.P2K_EO_ILLEGAL_OP, F.P2K_EO_ILLEGAL_OP, "3D GEO Experimental")]
        [InlineData(F.P2D_PAN_PROG_BW1, F.P2K_EO_ILLEGAL_OP, F.P2K_EO_ILLEGAL_OP, "BW1")]
        [InlineData(F.P2D_PAN_FILTER, F.P2K_EO_ILLEGAL_OP, F.P2K_EO_ILLEGAL_OP, "PAN Filter")]
        [InlineData(F.P2D_CEPH_PROG_C3, F.P2K_EO_ILLEGAL_OP, F.P2K_EO_ILLEGAL_OP, "C3")]
        [InlineData(F.P2D_CEPH_EARPLUG, F.P2K_EO_ILLEGAL_OP, F.P2K_EO_ILLEGAL_OP, "CEPH Earplug")]
        [InlineData(F.P2K_EO_APPLICATION_OP, F.P2K_EO_ILLEGAL_OP, F.P2K_EO_ILLEGAL_OP, "")]
        public void ProgramText_FollowsTheProgramRangeAndSettings(F program, F rotation, F setting, string text)
        {
            Assert.Equal(text, Entry(Begin(program, F.P2K_REGION_U_L, rotation, setting)).ProgramText);
        }

        [Fact]
        public void DoseJaw_ShowsAnUnlistedRegionAsAll()
        {
            // A jaw region shows by name, U_L as U-L; any other value, here a volume area code,
            // shows as ALL.
            Assert.Equal("U-L ; 85kV / 7mA", Entry(Begin(F.P2D_PAN_PROG_01, F.P2K_REGION_U_L)).DoseJaw);
            Assert.Equal("ALL ; 85kV / 7mA", Entry(Begin(F.P2D_PAN_PROG_01, F.P3D_CT_AREA_DIA_5x5)).DoseJaw);
        }

        /// <summary>
        /// A Quality element wins even over FAILED. Without one, FAILED gives 0, OK without
        /// parameters gives 1 and the mixed case 0.5. Text that is not XML gives an empty result.
        /// </summary>
        [Theory]
        [InlineData("<A><Quality>0.75</Quality><AdjustResult>P2K_EO_ADJ_RESULT_FAILED</AdjustResult></A>", "0.75")]
        [InlineData("<A><AdjustResult>P2K_EO_ADJ_RESULT_FAILED</AdjustResult></A>", "0")]
        [InlineData("<A><AdjustResult>P2K_EO_ADJ_RESULT_OK</AdjustResult><AdjustParams><Value>0</Value></AdjustParams><AdjustParams><Value>0.0</Value><Value>0</Value></AdjustParams></A>", "0.5")]
        [InlineData("<A><AdjustResult>P2K_EO_ADJ_RESULT_OK</AdjustResult></A>", "1")]
        [InlineData("not xml", "")]
        public void QualityResult_OfAnAdjustProgram_FollowsTheAdjustFile(string adjust, string result)
        {
            Assert.Equal(result, Entry(Begin(F.P2D_CEPH_MAINBEAM), ("Adjust_0000.xml", adjust)).QualityResult);
        }

        [Fact]
        public void QualityResult_OfApkpAndGeometryPrograms_ComesFromTheirResultFiles()
        {
            // For an APKP program the MTF10 value of APKP_RESULT_0000.xml becomes the result.
            var apkp = Entry(Begin(F.P3D_APKP_ADJUST), ("APKP_RESULT_0000.xml", "<R><MTF10QualityParam><Value>1.83</Value></MTF10QualityParam></R>"));
            Assert.Equal("1.83", apkp.QualityResult);
            var other = Path.Combine(apkp.BasePath, "other.xml");
            File.WriteAllText(other, "<R><MTF10QualityParam><Value>2.5</Value></MTF10QualityParam></R>");
            // UpdateQualityResult rereads from the given path; a missing file empties the result.
            apkp.UpdateQualityResult(other);
            Assert.Equal("2.5", apkp.QualityResult);
            apkp.UpdateQualityResult(other + ".missing");
            Assert.Equal("", apkp.QualityResult);

            var begin = Begin(F.P3D_Calib_Geom8x8, rotation: F.P3D_CT_ROT_POS_MLR);
            // Without a result file a geometry program's quality is empty.
            var root = Container(TempDir(), "DC", begin);
            Assert.Equal("", new DataContainerEntry(root, Chain).QualityResult);
            // The expected file name joins the program's 8x8 size with MOLAR_LEFT from rotation
            // MLR.
            File.Copy(Path.Combine(root, "geometry.xml"), Path.Combine(root, "DC_corr", "CALIB_3D_GEOMETRY_8x8_MOLAR_LEFT_0000.bin"));
            // Formatted with ToString("F2"), so the decimal separator follows the current culture.
            Assert.Equal(0.97.ToString("F2"), new DataContainerEntry(root, Chain).QualityResult);
        }
    }
}
