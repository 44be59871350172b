using System;
using System.Linq;
using System.Threading.Tasks;
using Evvovik.Acquisition.Common.Defines.Media;
using Evvovik.DataProcessing.Base.DataTypes;

namespace Evvovik.DataProcessing.Plugins.VolumeCropReferencePostFilter
{
    /// <summary>
    /// Crops a volume to the field of view of its projections.
    /// </summary>
    public class VolumeCropReferencePostFilterWrapper : IDisposable
    {
        /// <summary>
        /// Sets to grayValue each voxel that projects outside the image ROI in more than
        /// cropPercentage of the projections (0: the voxel must be seen in all of them, 1: no
        /// voxel is cropped). Voxel (x, y, z) lies at origin + (x, y, z) * voxel size (mm).
        /// </summary>
        public void CropVolume(IVolume<float> volume, ProjectionMatrix[] matrices, IRoi imageRoi, double cropPercentage, float grayValue)
        {
            double allowedMisses = cropPercentage * matrices.Length;
            var origin = volume.Origin;
            var slices = volume.GetSlices().Where(s => s.Allocated).ToArray();
            Parallel.ForEach(slices, slice =>
            {
                for (int b = 0; b < slice.Height; b++)
                {
                    for (int a = 0; a < slice.Width; a++)
                    {
                        // Slice pixel (a, b) as voxel indices, after the slice orientation.
                        int x = slice.Orientation == VolumeSliceOrientation.Sagittal ? slice.SliceNr : a;
                        int y = slice.Orientation == VolumeSliceOrientation.Axial ? b : slice.Orientation == VolumeSliceOrientation.Coronal ? slice.SliceNr : a;
                        int z = slice.Orientation == VolumeSliceOrientation.Axial ? slice.SliceNr : b;
                        double px = origin[0] + x * volume.VoxelSizeX, py = origin[1] + y * volume.VoxelSizeY, pz = origin[2] + z * volume.VoxelSizeZ;
                        int misses = 0;
                        foreach (var m in matrices)
                        {
                            double w = m.At(2, 0) * px + m.At(2, 1) * py + m.At(2, 2) * pz + m.At(2, 3);
                            double u = (m.At(0, 0) * px + m.At(0, 1) * py + m.At(0, 2) * pz + m.At(0, 3)) / w;
                            double v = (m.At(1, 0) * px + m.At(1, 1) * py + m.At(1, 2) * pz + m.At(1, 3)) / w;
                            // Pixel (i, j) covers i - 0.5 to i + 0.5.
                            if (!(u >= imageRoi.X - 0.5 && u < imageRoi.X + imageRoi.Width - 0.5 && v >= imageRoi.Y - 0.5 && v < imageRoi.Y + imageRoi.Height - 0.5)
                                && ++misses > allowedMisses)
                            {
                                slice.Data[b * slice.Width + a] = grayValue;
                                break;
                            }
                        }
                    }
                }
            });
        }

        public void Dispose()
        {
        }
    }
}
