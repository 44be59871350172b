namespace Evvovik.Acquisition.Common.Defines
{
    /// <summary>
    /// Function ids of the device: program numbers and the settings a recording names with them
    /// (resolution, volume area, rotation centre, jaw region, binning).
    /// Program numbers come in two encodings: a short one (PAN 0x001..0x0FE, CEPH 0x100..0x1FE,
    /// 3D 0x200..0x2FE) and one with a 0x03000000 prefix (PAN 0x03000001..0x030000FE,
    /// CEPH 0x03000100..0x030001FE, 3D 0x03000300..0x030003FE). Setting values carry a
    /// 0x01000000 prefix. Members that name one thing in two spellings share a value.
    /// </summary>
    public enum P2K_EO_FCTID_TYPE
    {
        /// <summary>No valid function; lower bound of the operation ids.</summary>
        P2K_EO_ILLEGAL_OP = 0,

        #region PAN patient programs (short encoding)
        P2D_PAN_PROG_01 = 0x001,
        P2D_PAN_PROG_01A = 0x002,
        P2D_PAN_PROG_01C = 0x003,
        P2D_PAN_PROG_02 = 0x004,
        P2D_PAN_PROG_02A = 0x005,
        P2D_PAN_PROG_02C = 0x006,
        P2D_PAN_PROG_10 = 0x007,
        P2D_PAN_PROG_10A = 0x008,
        P2D_PAN_PROG_10C = 0x009,
        P2D_PAN_PROG_12 = 0x00A,
        P2D_PAN_PROG_TMJ_TYPE1_11 = 0x00B,
        P2D_PAN_PROG_TMJ_TYPE1_12 = 0x00C,
        P2D_PAN_PROG_TMJ_TYPE1_1A1 = 0x00D,
        P2D_PAN_PROG_TMJ_TYPE1_1A2 = 0x00E,
        P2D_PAN_PROG_TMJ_TYPE2_21 = 0x00F,
        P2D_PAN_PROG_TMJ_TYPE2_22 = 0x010,
        P2D_PAN_PROG_TMJ_TYPE2_2A1 = 0x011,
        P2D_PAN_PROG_TMJ_TYPE2_2A2 = 0x012,
        P2D_PAN_PROG_TMJ_TYPE3 = 0x013,
        P2D_PAN_PROG_TMJ_TYPE4 = 0x014,
        P2D_PAN_PROG_TMJ_TYPE5 = 0x015,
        P2D_PAN_PROG_TMJ_TYPE6 = 0x016,
        P2D_PAN_PROG_BW1 = 0x017,
        P2D_PAN_PROG_BW2 = 0x018,
        P2D_PAN_PROG_S1 = 0x019,
        P2D_PAN_PROG_S2 = 0x01A,
        P2D_PAN_PROG_S3 = 0x01B,
        P2D_PAN_PROG_S4 = 0x01C,
        #endregion

        #region Full-frame PAN operations (short encoding)
        P2K_EO_FFS_PAN = 0x040,
        P2K_EO_FFL_PAN = 0x041,
        P2K_EO_FFSL_PAN = 0x042,
        P2K_EO_FFM_PAN = 0x043,
        P2K_EO_FFC_PAN = 0x044,
        P2K_EO_FFCL_PAN = 0x045,
        P2K_EO_FFSM_PAN = 0x046,
        P2K_EO_FFSC_PAN = 0x047,
        P2K_EO_FFMC_PAN = 0x048,
        P2K_EO_SMART_PAN = 0x049,
        P2K_EO_PPP = 0x04A,
        P2K_EO_CP = 0x04B,
        P2K_EO_SINUS_PAN = 0x04C,
        #endregion

        /// <summary>Upper bound of the PAN operation ids (exclusive).</summary>
        P2K_EO_APPLICATION_OP = 0x0FF,

        #region CEPH patient programs (short encoding)
        P2D_CEPH_PROG_C1 = 0x101,
        P2D_CEPH_PROG_C2 = 0x102,
        P2D_CEPH_PROG_C3 = 0x103,
        P2D_CEPH_PROG_C3_30x23CM = 0x104,
        P2D_CEPH_PROG_C4 = 0x105,
        #endregion

        #region 3D patient programs (short encoding)
        P3D_CT_PROG_5x5_PORTRAIT_FACE = 0x201,
        /// <summary>8x8 volume (514).</summary>
        P3D_CT_PROG_8x8_PORTRAIT_FACE = 0x202,
        /// <summary>Same program as <see cref="P3D_CT_PROG_8x8_PORTRAIT_FACE"/> (514).</summary>
        CA_VOLUME_8x8 = 514,
        /// <summary>11x10 volume (515).</summary>
        P3D_CT_PROG_11x10_TSSS_HD = 0x203,
        /// <summary>Same program as <see cref="P3D_CT_PROG_11x10_TSSS_HD"/> (515).</summary>
        CA_VOLUME_11X10 = 515,
        #endregion

        #region PAN service programs (prefixed encoding)
        P2D_PAN_SENSOR_COARSE = 0x03000001,
        P2D_PAN_SENSOR_FINE = 0x03000002,
        P2D_PAN_SYMMETRY = 0x03000003,
        P2D_PAN_DIA_COARSE = 0x03000004,
        P2D_PAN_DIA_FINE = 0x03000005,
        P2D_PAN_DIA_WIDTH_COARSE = 0x03000006,
        P2D_PAN_DIA_WIDTH_FINE = 0x03000007,
        P2D_PAN_FILTER = 0x03000008,
        P2D_PAN_WU = 0x03000009,
        P2D_PAN_TI = 0x0300000A,
        P2D_PAN_APKP_S1 = 0x0300000B,
        P2D_PAN_TESTIMAGE = 0x0300000C,
        P2D_PAN_SPECIAL_XRAY = 0x0300000D,
        P2D_PAN_SPECIAL_TESTIMAGE = 0x0300000E,
        P2D_PAN_SPECIAL_DIA = 0x0300000F,
        P2D_PAN_COLLIMATED_SHADING_S1 = 0x03000010,
        P2D_PAN_DCS_FILTER_CALIB_XRAY = 0x03000011,
        P2D_PAN_DCS_SERIES_CALIB_XRAY = 0x03000012,
        P2D_PAN_DARK_IMAGE_S1 = 0x03000013,
        P2D_PAN_NATIVE_BLEMISHMAP_S1x1 = 0x03000014,
        P2D_PAN_NATIVE_SHADING_UNCOLLIMATED = 0x03000015,
        P2D_PAN_MULTIPART_SHADING = 0x03000016,
        #endregion

        #region CEPH service programs (prefixed encoding)
        P2D_CEPH_PRIMARY_DIA = 0x03000101,
        P2D_CEPH_ROT_FIXPOINT_COARSE = 0x03000102,
        P2D_CEPH_ROT_FIXPOINT_FINE = 0x03000103,
        P2D_CEPH_MAINBEAM = 0x03000104,
        P2D_CEPH_TESTIMAGE_S2 = 0x03000105,
        P2D_CEPH_TESTIMAGE = 0x03000106,
        P2D_CEPH_SPECIAL_XRAY = 0x03000107,
        P2D_CEPH_SPECIAL_TESTIMAGE = 0x03000108,
        P2D_CEPH_SPECIAL_DIA = 0x03000109,
        P2D_CEPH_TESTIMAGE_WITH_CIRC = 0x0300010A,
        P2D_CEPH_EARPLUG = 0x0300010B,
        #endregion

        #region 3D service programs (prefixed encoding)
        P3D_CT_ADJUST_LOCAL = 0x03000301,
        P3D_DSA_ADJUST_LOCAL = 0x03000302,
        P3D_Sensor_ADJUST_LOCAL_Small = 0x03000303,
        P3D_CT_GEO = 0x03000304,
        /// <summary>DIN 6868 acceptance/constancy test recording (50332421); the volume area names the volume size.</summary>
        P3D_DIN_TestImage_APKP_DOSE_Large = 0x03000305,
        P3D_DIN_TestImage_APKP_DOSE_Small = 0x03000306,
        P3D_DIN_TestImage_APKP_Dia_5x5 = 0x03000307,
        P3D_CT_WU = 0x03000308,
        P3D_CT_TI = 0x03000309,
        P3D_CT_SPEC_DIA = 0x0300030A,
        P3D_CT_SPEC_SHADING = 0x0300030B,
        P3D_DSA_ADJUST_2_Large = 0x0300030C,
        P3D_Sensor_ADJUST_2_Large = 0x0300030D,
        P3D_Calib_Blemishmap = 0x0300030E,
        P3D_Calib_Dia_Large = 0x0300030F,
        /// <summary>APKP adjustment recording (50332437); the volume area names the volume size.</summary>
        P3D_APKP_ADJUST = 0x03000315,
        P3D_Calib_Geom5x5 = 0x03000320,
        P3D_Calib_Geom8x8 = 0x03000321,
        P3D_Calib_Geom11x10 = 0x03000322,
        #endregion

        #region Image resolution modes
        /// <summary>Full 3D resolution (SD).</summary>
        P2K_IMG_RESOLUTION_M_3D_FULL = 0x01000020,
        /// <summary>3D high definition (16777249).</summary>
        P2K_IMG_RESOLUTION_M_3D_HD = 0x01000021,
        #endregion

        #region Jaw regions
        P2K_REGION_ALL = 0x01000040,
        P2K_REGION_LOW = 0x01000041,
        P2K_REGION_UP = 0x01000042,
        P2K_REGION_A_L = 0x01000043,
        P2K_REGION_A_R = 0x01000044,
        P2K_REGION_U_R = 0x01000045,
        P2K_REGION_U_L = 0x01000046,
        P2K_REGION_L_R = 0x01000047,
        P2K_REGION_L_L = 0x01000048,
        #endregion

        #region 3D rotation centre positions
        P3D_CT_ROT_POS_MLR = 0x01000060,
        P3D_CT_ROT_POS_PMLR = 0x01000061,
        P3D_CT_ROT_POS_ANTERIOR = 0x01000062,
        P3D_CT_ROT_POS_PMR = 0x01000063,
        P3D_CT_ROT_POS_MR = 0x01000064,
        P3D_CT_ROT_POS_CENTER = 0x01000065,
        P3D_CT_ROT_POS_EXPERIMENTAL = 0x01000066,
        #endregion

        #region 3D pixel binning
        P3D_CT_BINNING_1x1 = 0x01000080,
        P3D_CT_BINNING_2x2 = 0x01000081,
        P3D_CT_BINNING_3x3 = 0x01000082,
        P3D_CT_BINNING_4x4 = 0x01000083,
        #endregion

        #region 3D volume areas (also program numbers of the HD denture studies)
        P3D_CT_AREA_DIA_5x5 = 0x010000E0,
        /// <summary>8x8 volume area (16777441).</summary>
        P3D_CT_AREA_DIA_8x8 = 0x010000E1,
        /// <summary>HD denture study 8x8; same value as <see cref="P3D_CT_AREA_DIA_8x8"/> (16777441).</summary>
        CA_DENTURE_STUDY_HD_8X8 = 16777441,
        /// <summary>11x10 volume area (16777442).</summary>
        P3D_CT_AREA_DIA_11x10 = 0x010000E2,
        /// <summary>HD denture study 11x10; same value as <see cref="P3D_CT_AREA_DIA_11x10"/> (16777442).</summary>
        CA_DENTURE_STUDY_HD_11X10 = 16777442,
        #endregion
    }
}
