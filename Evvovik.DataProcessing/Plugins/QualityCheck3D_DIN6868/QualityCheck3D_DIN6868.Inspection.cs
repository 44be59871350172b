using System;
using System.Collections.Generic;
using System.Globalization;
using Evvovik.Acquisition.Common.Defines.Media;
using Evvovik.DataProcessing.Base.DataTypes;

namespace Evvovik.DataProcessing.Plugins.QualityCheck3D_DIN6868
{
    public partial class QualityCheck3D_DIN6868
    {
        /// <summary>
        /// The axial slices for visual inspection, one per AxialSlices_Inspection_zPosMM entry in
        /// that order. Each position is shifted by the structure-element offset and becomes a slice
        /// index as in CopySlicesFromVolume: (zPosMM + offset - originZ) / voxel size, truncated.
        /// Each slice is labelled with its position in mm; positions outside the volume are logged
        /// and left out.
        /// </summary>
        private List<IVolumeSlice<float>> PrepareVisualInspectionSlices<T>(IVolume<T> vol)
        {
            var slices = new List<IVolumeSlice<float>>();
            foreach (float zPosMM in _params.AxialSlices_Inspection_zPosMM)
            {
                int zPlane = (int)((zPosMM + _zPosMM_StructureElement - vol.VolParameter.Origin[2]) / vol.VoxelSizeZ);
                if ((zPlane < 0) || (zPlane >= vol.VolSizeZ))
                {
                    this.Logger.Error("could not copy inspection slice from volume (zPosMM={0}, slicePosZ={1})", zPosMM, zPlane);
                    continue;
                }

                var slice = new BasicVolumeSlice<float>(vol.VolSizeX, vol.VolSizeY, zPlane, VolumeSliceOrientation.ReferenceAxial);
                slice.VolumeParameter = vol.VolParameter;
                slice.PixelSizeX = vol.VoxelSizeX;
                slice.PixelSizeY = vol.VoxelSizeY;
                for (int y = 0; y < slice.Height; y++)
                {
                    for (int x = 0; x < slice.Width; x++)
                    {
                        slice.Data[y * slice.Width + x] = Convert.ToSingle(vol.At(x, y, zPlane));
                    }
                }
                this._qualityCheck3D_DIN6868Wrapper.RenderTextToImage(slice, string.Format(CultureInfo.InvariantCulture, "z {0} mm", zPosMM), 5, 5);
                slices.Add(slice);
            }
            return slices;
        }
    }
}
