using System;
using System.IO;
using Evvovik.Acquisition.Common.Defines;
using Evvovik.Acquisition.Common.Defines.Media;

namespace Evvovik.DataProcessing.Tools.RCUCommon
{
    /// <summary>
    /// The volume geometry of a cone-beam recording, worked out from its recording begin and the
    /// device program. The volume area gives diameter and height of the radiated cylinder (5x5:
    /// 50 x 50 mm, 8x8: 80 x 80 mm, 11x10: 110 x 100 mm); when the recording names no area, the
    /// program does. The voxel size is 0.16 mm (0.08 mm at P2K_IMG_RESOLUTION_M_3D_HD) times the
    /// pixel binning.
    /// </summary>
    public class ConeBeamRCUCommon
    {
        private readonly RecordingBeginV2 _recordingBegin;
        private readonly P2K_EO_FCTID_TYPE _program;
        private int _finalHeightVoxel = int.MaxValue;

        /// <param name="recordingBegin">The recording begin, or null when there is none.</param>
        /// <param name="deviceProgram">
        /// The program the device ran (a program name or number), or null; it takes precedence over
        /// the program number of the recording begin.
        /// </param>
        public ConeBeamRCUCommon(RecordingBeginV2 recordingBegin, string deviceProgram)
        {
            _recordingBegin = recordingBegin;
            if (deviceProgram == null || !Enum.TryParse(deviceProgram.Trim(), true, out _program))
                _program = recordingBegin == null ? P2K_EO_FCTID_TYPE.P2K_EO_ILLEGAL_OP : recordingBegin.Image.ProgramNr;
        }

        /// <summary>
        /// Fills in the automatic values: when any voxel size is zero, all three are set from the
        /// resolution and binning; when any volume size is zero, all three are set to cover the
        /// radiated cylinder. The origin centres such a volume on (0, 0, 0).
        /// Throws FileNotFoundException when the recording gives no volume area.
        /// </summary>
        public void GetVolumeParameter(ref int[] volSize, ref float[] voxelSize, out float[] origin)
        {
            double diameter, height;
            GetRadiatedCylinder(out diameter, out height);

            if (voxelSize[0] == 0 || voxelSize[1] == 0 || voxelSize[2] == 0)
            {
                var image = _recordingBegin.Image;
                float voxel = (image.ResolutionMode == P2K_EO_FCTID_TYPE.P2K_IMG_RESOLUTION_M_3D_HD ? 0.08f : 0.16f) * BinningFactor(image.PixelBinning);
                voxelSize = new[] { voxel, voxel, voxel };
            }
            if (volSize[0] == 0 || volSize[1] == 0 || volSize[2] == 0)
                volSize = new[] { Voxels(diameter, voxelSize[0]), Voxels(diameter, voxelSize[1]), Voxels(height, voxelSize[2]) };

            origin = new float[3];
            for (int i = 0; i < 3; i++)
                origin[i] = -(volSize[i] - 1) / 2f * voxelSize[i];
            _finalHeightVoxel = Math.Min(volSize[2], Voxels(height, voxelSize[2]));
        }

        /// <summary>
        /// The number of axial slices that hold the radiated height: the volume height given by
        /// GetVolumeParameter, less where it reaches above the radiated cylinder; int.MaxValue
        /// while the geometry is unknown.
        /// </summary>
        public int GetFinalVolumeHeightVoxel()
        {
            return _finalHeightVoxel;
        }

        /// <summary>
        /// The origin (x, y, z, 1) that centres a volume of the given size on the rotation centre.
        /// </summary>
        public void ReCalcOrigin(double[] rotCenter, out double[] origin, float[] voxSize, int[] volSize)
        {
            origin = new double[4];
            for (int i = 0; i < 3; i++)
                origin[i] = rotCenter[i] - (volSize[i] - 1) / 2.0 * voxSize[i];
            origin[3] = 1;
        }

        /// <summary>
        /// True when the recording has the settings this geometry was worked out from (program,
        /// volume area, resolution, binning).
        /// </summary>
        public bool CheckSettings(RecordingBeginV2 recordingBegin)
        {
            if (recordingBegin == null || _recordingBegin == null)
                return recordingBegin == _recordingBegin;
            return recordingBegin.Image.ProgramNr == _recordingBegin.Image.ProgramNr
                && recordingBegin.Position.VolumeArea == _recordingBegin.Position.VolumeArea
                && recordingBegin.Image.ResolutionMode == _recordingBegin.Image.ResolutionMode
                && recordingBegin.Image.PixelBinning == _recordingBegin.Image.PixelBinning;
        }

        /// <summary>The incisal point the recording gives, or null.</summary>
        public Point3D GetIncisalPoint()
        {
            return _recordingBegin == null ? null : _recordingBegin.Position.IncisalPoint;
        }

        private void GetRadiatedCylinder(out double diameter, out double height)
        {
            if (_recordingBegin == null)
                throw new FileNotFoundException("No recording begin: the volume geometry cannot be worked out");
            var area = _recordingBegin.Position.VolumeArea;
            if (area == P2K_EO_FCTID_TYPE.P2K_EO_ILLEGAL_OP)
                area = AreaOfProgram(_program);
            switch (area)
            {
                case P2K_EO_FCTID_TYPE.P3D_CT_AREA_DIA_5x5:
                    diameter = 50; height = 50;
                    break;
                case P2K_EO_FCTID_TYPE.P3D_CT_AREA_DIA_8x8:
                    diameter = 80; height = 80;
                    break;
                case P2K_EO_FCTID_TYPE.P3D_CT_AREA_DIA_11x10:
                    diameter = 110; height = 100;
                    break;
                default:
                    throw new FileNotFoundException(string.Format("No volume area for program {0}: the volume geometry cannot be worked out", _program));
            }
        }

        private static P2K_EO_FCTID_TYPE AreaOfProgram(P2K_EO_FCTID_TYPE program)
        {
            switch (program)
            {
                case P2K_EO_FCTID_TYPE.P3D_CT_PROG_5x5_PORTRAIT_FACE:
                case P2K_EO_FCTID_TYPE.P3D_Calib_Geom5x5:
                case P2K_EO_FCTID_TYPE.P3D_DIN_TestImage_APKP_Dia_5x5:
                    return P2K_EO_FCTID_TYPE.P3D_CT_AREA_DIA_5x5;
                case P2K_EO_FCTID_TYPE.P3D_CT_PROG_8x8_PORTRAIT_FACE:
                case P2K_EO_FCTID_TYPE.P3D_Calib_Geom8x8:
                    return P2K_EO_FCTID_TYPE.P3D_CT_AREA_DIA_8x8;
                case P2K_EO_FCTID_TYPE.P3D_CT_PROG_11x10_TSSS_HD:
                case P2K_EO_FCTID_TYPE.P3D_Calib_Geom11x10:
                    return P2K_EO_FCTID_TYPE.P3D_CT_AREA_DIA_11x10;
                default:
                    return P2K_EO_FCTID_TYPE.P2K_EO_ILLEGAL_OP;
            }
        }

        private static float BinningFactor(P2K_EO_FCTID_TYPE binning)
        {
            switch (binning)
            {
                case P2K_EO_FCTID_TYPE.P3D_CT_BINNING_2x2: return 2;
                case P2K_EO_FCTID_TYPE.P3D_CT_BINNING_3x3: return 3;
                case P2K_EO_FCTID_TYPE.P3D_CT_BINNING_4x4: return 4;
                default: return 1;
            }
        }

        private static int Voxels(double length, float voxelSize)
        {
            return (int)Math.Ceiling(length / voxelSize - 1e-3);
        }
    }
}
