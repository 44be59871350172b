/*
 * Runs image-quality checks on reconstruction data and reports the results. Each incoming object
 * is routed by its generic interface. A projection image gets a mean-intensity check. A full
 * volume, or a sagittal slice, gets its measurement ROIs optimized and then contrast, contrast
 * scale, noise, mean CT number, MTF and SNR measured. Every measured value and every adjusted ROI
 * is written back into the shared `_params` object, which therefore holds both configuration and
 * results. FinishProcessing waits on the task queue, forwards the stored projection, then
 * serializes `_params` into a UTF-8 XML blob before signalling data complete. Initialize must run
 * first, because it creates `_params` and the wrapper that every check uses.
 */
using Evvovik.Acquisition.Common.Defines;
using Evvovik.Acquisition.Common.Defines.Media;
using Evvovik.DataProcessing.Base.ComponentTypes;
using Evvovik.DataProcessing.Base.DataTypes;
using Evvovik.DataProcessing.Base.Definitions;
using Evvovik.DataProcessing.Plugins.QualityCheck3D.Wrapper;
using Evvovik.DataProcessing.Tools.CommonUtils;
using Evvovik.DataProcessing.Tools.DPMetaDataStorage;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;

namespace Evvovik.DataProcessing.Plugins.QualityCheck3D
{
    [DPComponent(ComponentType = typeof(QualityCheck3D), ReqVersion = 1, OverwritesInput = false)]
    public class QualityCheck3D : BasicDPComponent<bool>, IExtractor
    {
        private const bool RENDER_ROIS_TO_IMAGES = true;
        /// <summary>
        /// Holds the configuration and also collects the results. The checks overwrite its quality
        /// values, and OptimizeROIs overwrites its ROIs, so a later slice starts from ROIs already
        /// moved by an earlier one.
        /// </summary>
        private QualityCheck3DParameter _params;
        private QualityCheck3DWrapper _qualityCheck3DWrapper;
        /// <summary>
        /// Set by ProcessImage and read in FinishProcessing. Each projection image replaces the
        /// previous one, so only the last one received is forwarded.
        /// </summary>
        private IImage<ushort> _projImg;
        private BasicResult<byte[]> _xmlResult;

        public override void Initialize(string name, XElement xmlConfig, DPMetaDataStorage globalMetaData)
        {
            Logger.Debug("Initialize start");

            // Init Base
            base.Initialize(name, xmlConfig, globalMetaData);

            // Get component parameters
            _params = DeserializeParams<QualityCheck3DParameter>(xmlConfig, true);

            // A new wrapper is created on each Initialize. Release and Dispose both dispose it
            // through the same helper.
            _qualityCheck3DWrapper = new QualityCheck3DWrapper();

            // Base
            OnInitialized();

            Logger.Debug("Initialize end");
        }

        public override void Release()
        {
            Logger.Debug("Release");

            MiscStaticTools.SafeDispose(ref _qualityCheck3DWrapper);

            OnReleased();
        }

        public override void Stop()
        {
            Logger.Debug("Stop start");

            // Stop waits for no queued work. The waiting happens only in FinishProcessing.
            OnStopped();

            Logger.Debug("Stop end");
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                MiscStaticTools.SafeDispose(ref _qualityCheck3DWrapper);
            }
            base.Dispose(disposing);
        }

        protected override void FinishProcessing()
        {
            try
            {
                // Waits on the task queue before anything is forwarded or the results in `_params`
                // are serialized.
                TaskQ.WaitForFinish();
            }
            catch (AggregateException ex)
            {
                // Cancellations are expected when we are stopped; any other exception (especially from deep inside rendering) is reported.
                var failures = MiscStaticTools.GetExceptionsWithoutCancellation(ex, null);
                if (failures != null)
                {
                    Logger.Error("FinishProcessing: _taskQ.WaitForFinish failed");
                    OnError(failures, LogLevel.Error, GetTranslator().GENERAL_INTERNALERROR);
                }
            }

            // The projection goes out before the XML result. Nothing is forwarded when no
            // projection image was received or ExportProjection is false.
            if (_projImg != null && _params.ExportProjection)
            {
                ForwardDataObject(_projImg);
            }

            // Export quality check results to xml blob
            byte[] blob = null;
            // The flag selects both the result type and the conversion used, so the same `_params`
            // is serialized in one of two XML layouts.
            if (_params.DoFDACheck)
            {
                blob = XmlHelper<QualityCheckEvvovik3DRecoResultFDA>.SerializeToUtf8Blob(_params.ConvertToQualityCheckEvvovik3DRecoResultFDA(), true);
            }
            else
            {
                blob = XmlHelper<QualityCheckEvvovik3DRecoResult>.SerializeToUtf8Blob(_params.ConvertToQualityCheckEvvovik3DRecoResult(), true);
            }
            _xmlResult = new BasicResult<byte[]>(blob);
            // ForwardDataComplete comes after every forward in this method, so the next component
            // sees all of the data before the completion signal.
            ForwardDataObject(_xmlResult);

            // inform about progress
            OnProgress(1);
            // forward data complete to next component in chain
            ForwardDataComplete();
        }

        /// <summary>
        /// Routing uses generic type definitions read by reflection, so any element type T matches.
        /// The slice test runs first, so an object implementing both interfaces takes the slice
        /// path. Anything matching neither is treated as a projection image. The method returns
        /// true whichever branch runs.
        /// </summary>
        protected override bool ProcessDataObjectAction(object dataObject)
        {
            // have to use ugly reflection hack because dynamic is missing in visual studio
            IEnumerable<Type> interfaces = dataObject.GetType().GetInterfaces().Where(it => it.IsGenericType).Select(it => it.GetGenericTypeDefinition());
            if (interfaces.Contains(typeof(IVolumeSlice<>)))
            {
                ProcessVolumeSlice(dataObject);
            }
            else if (interfaces.Contains(typeof(IVolume<>)))
            {
                ProcessVolume(dataObject);
            }
            else
            {
                ProcessImage(dataObject);
            }

            return true;
        }

        protected override void TaskComplete(bool argument)
        {
            // Not used, but abstract
        }

        #region Private methods

        /// <summary>
        /// The three steps must stay in this order, because the noise call takes the contrast scale
        /// computed just before it. Each result is stored in its quality parameter and logged with
        /// its acceptance text.
        /// </summary>
        private void CheckContrastAndNoise(IVolumeSlice<float> volSlice)
        {
            float contrast = _qualityCheck3DWrapper.Contrast(volSlice, _params.ContrastROI1, _params.ContrastROI2);
            _params.ContrastQualityParam.Value = contrast;
            Logger.Info("contrast check: {0}", _params.ContrastQualityParam.PrettyPrintAcceptance(contrast));

            // The scale is computed from two ROIs paired with the configured linear attenuation
            // values of their materials.
            float contrastScale = _qualityCheck3DWrapper.ContrastScale(volSlice, _params.ContrastScaleROI1, _params.LinearAttenuationMaterial1, _params.ContrastScaleROI2, _params.LinearAttenuationMaterial2);
            _params.ContrastScaleQualityParam.Value = contrastScale;
            Logger.Info("contrast scale check: {0}", _params.ContrastScaleQualityParam.PrettyPrintAcceptance(contrastScale));

            // Noise is measured in the first contrast-scale ROI, not in the contrast ROIs, and
            // uses the first material and the scale from the line above.
            float noise = _qualityCheck3DWrapper.Noise(volSlice, _params.ContrastScaleROI1, _params.LinearAttenuationMaterial1, contrastScale);
            _params.NoiseQualityParam.Value = noise;
            Logger.Info("noise check: {0}", _params.NoiseQualityParam.PrettyPrintAcceptance(noise));
        }

        /// <summary>
        /// The mean CT numbers are taken over the two contrast-scale ROIs, so they depend on how
        /// OptimizeROIs moved those ROIs in FDA mode.
        /// </summary>
        private void CheckMeanCTNumber(IVolumeSlice<float> volSlice)
        {
            float meanRefMaterial1 = _qualityCheck3DWrapper.Mean(volSlice, _params.ContrastScaleROI1);
            float meanRefMaterial2 = _qualityCheck3DWrapper.Mean(volSlice, _params.ContrastScaleROI2);
            _params.MeanRefMaterial1Param.Value = meanRefMaterial1;
            _params.MeanRefMaterial2Param.Value = meanRefMaterial2;
            Logger.Info("mean CT number check: material1 {0}, material2: {1}", _params.MeanRefMaterial1Param.PrettyPrintAcceptance(meanRefMaterial1), _params.MeanRefMaterial2Param.PrettyPrintAcceptance(meanRefMaterial2));
        }

        private void CheckMTF(IVolumeSlice<float> volSlice)
        {
            // Item1 of the returned pair is stored as MTF10 and Item2 as MTF50.
            Tuple<float, float> mtfValues = _qualityCheck3DWrapper.MTF10(volSlice, _params.MTF10_ROI);
            _params.MTF10QualityParam.Value = mtfValues.Item1;
            Logger.Info("mtf10 check: {0}", _params.MTF10QualityParam.PrettyPrintAcceptance(mtfValues.Item1));
            _params.MTF50QualityParam.Value = mtfValues.Item2;
            Logger.Info("mtf50 check: {0}", _params.MTF50QualityParam.PrettyPrintAcceptance(mtfValues.Item2));
            // MTF() is given no slice or ROI. The curve it returns is read from the wrapper after
            // the MTF10 call on this slice. Item1 holds the modulation values and Item2 the
            // matching frequencies.
            Tuple<float[], float[]> modulationTransfer = _qualityCheck3DWrapper.MTF();
            List<float> mtf = new List<float>();
            List<float> sampling = new List<float>();

            // keep only the strictly descending leading part of the array
            float minMTF = float.MaxValue;
            // Item2 is read at the same index as Item1, so it needs at least as many entries as
            // the prefix that is kept.
            for (int i = 0; i < modulationTransfer.Item1.Length; i++)
            {
                // Written as a negated less-than so that a NaN also stops the loop. Example: for
                // 1.0, 0.8, 0.5, 0.5, 0.3 the loop keeps 1.0, 0.8 and 0.5, then stops at the
                // second 0.5 because it is not below 0.5. An empty array leaves both lists empty.
                if (!(modulationTransfer.Item1[i] < minMTF))
                    break;
                mtf.Add(modulationTransfer.Item1[i]);
                sampling.Add(modulationTransfer.Item2[i]);
                minMTF = modulationTransfer.Item1[i];
            }
            // The previous curve in `_params` is replaced, not extended.
            _params.ModulationTransfer = mtf;
            _params.FrequencySampling = sampling;

        }

        private void CheckSNR(IVolumeSlice<float> volSlice)
        {
            float snr = _qualityCheck3DWrapper.SNR(volSlice, _params.SNR_ROI);
            _params.SNRQualityParam.Value = snr;
            Logger.Info("snr check: {0}", _params.SNRQualityParam.PrettyPrintAcceptance(snr));
        }

        /// <summary>
        /// This method is invoked only by name through reflection, as a non-public instance method,
        /// from ProcessVolume. Renaming it or changing its binding breaks that call at run time.
        /// The array order is fixed as sagittal, coronal, axial.
        /// </summary>
        private IVolumeSlice<float>[] CopySlicesFromVolume<T>(IVolume<T> vol)
        {
            IVolumeSlice<float>[] res = new IVolumeSlice<float>[3];

            // Each SlicePos value is a fraction of the axis length, truncated to an index by the
            // cast. For example, 0.5 with VolSizeX 511 gives 255.5, so slice 255.
            IVolumeSlice<T> sagittal = vol.GetSlice((int)(_params.SlicePosX * vol.VolSizeX), VolumeSliceOrientation.Sagittal);
            // The converted slice is cast back because the converter's static return type is
            // IImage<float>, not IVolumeSlice<float>.
            res[0] = (IVolumeSlice<float>)ImageGenericConverter.ConvertImage<T, float>(sagittal);
            IVolumeSlice<T> coronal = vol.GetSlice((int)(_params.SlicePosY * vol.VolSizeY), VolumeSliceOrientation.Coronal);
            res[1] = (IVolumeSlice<float>)ImageGenericConverter.ConvertImage<T, float>(coronal);
            IVolumeSlice<T> axial = vol.GetSlice((int)(_params.SlicePosZ * vol.VolSizeZ), VolumeSliceOrientation.Axial);
            res[2] = (IVolumeSlice<float>)ImageGenericConverter.ConvertImage<T, float>(axial);

            return res;
        }
        
        /// <summary>
        /// Must run before the checks, because they read the ROIs from `_params` that this method
        /// rewrites.
        /// </summary>
        private void OptimizeROIs(IVolumeSlice<float> volSlice)
        {
            Logger.Info("Optimize ROIs");
            
            Logger.Info("LC1   Roi before optimization: {0}, {1}, {2}, {3}", _params.ContrastROI1.XPosMM, _params.ContrastROI1.YPosMM, _params.ContrastROI1.WidthMM, _params.ContrastROI1.HeightMM);
            Logger.Info("LC2   Roi before optimization: {0}, {1}, {2}, {3}", _params.ContrastROI2.XPosMM, _params.ContrastROI2.YPosMM, _params.ContrastROI2.WidthMM, _params.ContrastROI2.HeightMM);
            Logger.Info("MTF10 Roi before optimization: {0}, {1}, {2}, {3}", _params.MTF10_ROI.XPosMM, _params.MTF10_ROI.YPosMM, _params.MTF10_ROI.WidthMM, _params.MTF10_ROI.HeightMM);
            Logger.Info("SNR   Roi before optimization: {0}, {1}, {2}, {3}", _params.SNR_ROI.XPosMM, _params.SNR_ROI.YPosMM, _params.SNR_ROI.WidthMM, _params.SNR_ROI.HeightMM);

            // optimize ROIs in memory on copy of position
            var ROIContrast1 = _params.ContrastROI1;
            var ROIContrast2 = _params.ContrastROI2;
            var ROIMTF10 = _params.MTF10_ROI;
            var ROISNR = _params.SNR_ROI;

            bool isDarkStructure = _params.IsROI2DarkStructure; // used for the contrast scale optimization in case of FDA check
            // For the contrast pair the darkness flag is passed as false. Only the contrast-scale
            // pair below receives the configured flag.
            _qualityCheck3DWrapper.OptimizeROIs(volSlice, _params.MinVariationThresh, _params.MinGVOffset, ref ROIContrast1, ref ROIContrast2, false, ref ROIMTF10, ref ROISNR);

            // Apply optimized ROI to FrameValues
            _params.ContrastROI1 = ROIContrast1;
            _params.ContrastROI2 = ROIContrast2;
            _params.MTF10_ROI = ROIMTF10;
            _params.SNR_ROI = ROISNR;

            // In FDA mode a second optimization runs for the contrast-scale ROIs. Outside FDA mode
            // those ROIs stay as configured.
            if (_params.DoFDACheck)
            {
                Logger.Info("ContrastScale1 Roi before optimization: {0}, {1}, {2}, {3}", _params.ContrastScaleROI1.XPosMM, _params.ContrastScaleROI1.YPosMM, _params.ContrastScaleROI1.WidthMM, _params.ContrastScaleROI1.HeightMM);
                Logger.Info("ContrastScale2 Roi before optimization: {0}, {1}, {2}, {3}", _params.ContrastScaleROI2.XPosMM, _params.ContrastScaleROI2.YPosMM, _params.ContrastScaleROI2.WidthMM, _params.ContrastScaleROI2.HeightMM);

                // optimize ROIs in memory on copy of position
                var ROIContrastScale1 = _params.ContrastScaleROI1;
                var ROIContrastScale2 = _params.ContrastScaleROI2;
                // Copies of the already optimized MTF10 and SNR ROIs are passed only because the
                // call needs them. Whatever it writes back into them is not stored.
                var ROIMTF10_CS = _params.MTF10_ROI;
                var ROISNR_CS = _params.SNR_ROI;

                _qualityCheck3DWrapper.OptimizeROIs(volSlice, _params.MinVariationThresh, _params.MinGVOffset, ref ROIContrastScale1, ref ROIContrastScale2, isDarkStructure, ref ROIMTF10_CS, ref ROISNR_CS);

                // Apply optimized ROI to FrameValues
                _params.ContrastScaleROI1 = ROIContrastScale1;
                _params.ContrastScaleROI2 = ROIContrastScale2;

                Logger.Info("ContrastScale1 Roi after optimization: {0}, {1}, {2}, {3}", _params.ContrastScaleROI1.XPosMM, _params.ContrastScaleROI1.YPosMM, _params.ContrastScaleROI1.WidthMM, _params.ContrastScaleROI1.HeightMM);
                Logger.Info("ContrastScale2 Roi after optimization: {0}, {1}, {2}, {3}", _params.ContrastScaleROI2.XPosMM, _params.ContrastScaleROI2.YPosMM, _params.ContrastScaleROI2.WidthMM, _params.ContrastScaleROI2.HeightMM);
            }

            Logger.Info("LC1   Roi after  optimization: {0}, {1}, {2}, {3}", _params.ContrastROI1.XPosMM, _params.ContrastROI1.YPosMM, _params.ContrastROI1.WidthMM, _params.ContrastROI1.HeightMM);
            Logger.Info("LC2   Roi after  optimization: {0}, {1}, {2}, {3}", _params.ContrastROI2.XPosMM, _params.ContrastROI2.YPosMM, _params.ContrastROI2.WidthMM, _params.ContrastROI2.HeightMM);
            Logger.Info("MTF10 Roi after  optimization: {0}, {1}, {2}, {3}", _params.MTF10_ROI.XPosMM, _params.MTF10_ROI.YPosMM, _params.MTF10_ROI.WidthMM, _params.MTF10_ROI.HeightMM);
            Logger.Info("SNR   Roi after  optimization: {0}, {1}, {2}, {3}", _params.SNR_ROI.XPosMM, _params.SNR_ROI.YPosMM, _params.SNR_ROI.WidthMM, _params.SNR_ROI.HeightMM);

        }

        private void ProcessImage(object dataObject)
        {
            Logger.Debug("ProcessDataObject: storing projection image {0}", _params.CheckProjImageNo);
            _projImg = dataObject as IImage<ushort>;

            // check intensity
            float meanValue = _qualityCheck3DWrapper.Mean(_projImg, _params.ProjImageRoi);
            // The mean is measured before the ROI is rendered into the same image further down.
            // The rendered image is what FinishProcessing forwards.
            _params.ProjImageQualityParam.Value = meanValue;
            Logger.Info("intensity check: {0}", _params.ProjImageQualityParam.PrettyPrintAcceptance(meanValue));

            // Render ROI into image
            _qualityCheck3DWrapper.RenderROIToImage(ref _projImg, _params.ProjImageRoi);
        }

        private void ProcessVolume(object dataObject)
        {
            Logger.Debug("ProcessDataObject: copy volume slices from volume");
            // The element type is looked up by the interface's metadata name, because T is only
            // known at run time.
            Type type = dataObject.GetType().GetInterface("IVolume`1").GenericTypeArguments[0];
            // The generic method is closed over the volume's element type and invoked by
            // reflection. Its result is cast back to the float slice array it returns.
            IVolumeSlice<float>[] slices = (IVolumeSlice<float>[])GetType().GetMethod("CopySlicesFromVolume", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).MakeGenericMethod(type).Invoke(this, new object[] { dataObject });

            // optimize ROIs in image slice and update params and so the FrameValues
            OptimizeROIs(slices[0]);

            // do quality checks
            CheckContrastAndNoise(slices[0]);
            // Only the sagittal slice, index 0, is measured. The coronal and axial slices are only
            // exported.
            CheckMeanCTNumber(slices[0]);
            CheckMTF(slices[0]);
            CheckSNR(slices[0]);

            // Render optimized ROIs into image
            IImage<float> slice0 = slices[0];
            // ROIs are rendered after all checks, so the outlines cannot influence any measured
            // value.
            _qualityCheck3DWrapper.RenderROIToImage(ref slice0, _params.ContrastROI1);
            _qualityCheck3DWrapper.RenderROIToImage(ref slice0, _params.ContrastROI2);
            _qualityCheck3DWrapper.RenderROIToImage(ref slice0, _params.MTF10_ROI);
            _qualityCheck3DWrapper.RenderROIToImage(ref slice0, _params.SNR_ROI);
            if (_params.DoFDACheck)
            {
                _qualityCheck3DWrapper.RenderROIToImage(ref slice0, _params.ContrastScaleROI1);
                _qualityCheck3DWrapper.RenderROIToImage(ref slice0, _params.ContrastScaleROI2);
            }

            // Forward exported image slices to next DP components
            if (_params.ExportSagittal)
            {
                // Each slice is flipped just before it is forwarded, after rendering, so flipping
                // never affects the measurements or the ROI positions.
                slices[0].FlipUpDown();
                ForwardDataObject(slices[0]);
            }
            if (_params.ExportCoronal)
            {
                slices[1].FlipUpDown();
                ForwardDataObject(slices[1]);
            }
            if (_params.ExportAxial)
            {
                slices[2].FlipUpDown();
                ForwardDataObject(slices[2]);
            }
        }

        /// <summary>
        /// Handles slices that arrive one at a time. Each is converted to float, then sent down a
        /// path chosen by its orientation.
        /// </summary>
        private void ProcessVolumeSlice(object dataObject)
        {
            Type type = dataObject.GetType().GetInterface("IVolumeSlice`1").GenericTypeArguments[0];
            // ConvertImage is static, so the object passed to Invoke is ignored. The call is made
            // through reflection only because the element type is known only at run time.
            IVolumeSlice<float> volumeSlice = (IVolumeSlice<float>)typeof(ImageGenericConverter)
                .GetMethod("ConvertImage", System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.Public)
                .MakeGenericMethod(type, typeof(float))
                .Invoke(this, new object[] { dataObject });

            // Axial and coronal slices are at most flipped and forwarded. Only a sagittal slice
            // goes through ROI optimization and the quality checks, the same steps ProcessVolume
            // applies to its index-0 slice.
            VolumeSliceOrientation orientation = volumeSlice.Orientation;
            switch (orientation)
            {
                case VolumeSliceOrientation.Axial:
                    {
                        if (_params.ExportAxial)
                        {
                            volumeSlice.FlipUpDown();
                            ForwardDataObject(volumeSlice);
                        }
                        return;
                    }
                case VolumeSliceOrientation.Coronal:
                    {
                        if (_params.ExportCoronal)
                        {
                            volumeSlice.FlipUpDown();
                            ForwardDataObject(volumeSlice);
                        }
                        return;
                    }
                case VolumeSliceOrientation.Sagittal:
                    {
                        // optimize ROIs in image slice and update params and so the FrameValues
                        OptimizeROIs(volumeSlice);

                        // do quality checks
                        CheckContrastAndNoise(volumeSlice);
                        CheckMeanCTNumber(volumeSlice);
                        CheckMTF(volumeSlice);
                        CheckSNR(volumeSlice);

                        // Render optimized ROIs into image
                        IImage<float> slice = volumeSlice;
                        // Same render order as in ProcessVolume. The contrast-scale ROIs are drawn
                        // only in FDA mode, matching where OptimizeROIs moves them.
                        _qualityCheck3DWrapper.RenderROIToImage(ref slice, _params.ContrastROI1);
                        _qualityCheck3DWrapper.RenderROIToImage(ref slice, _params.ContrastROI2);
                        _qualityCheck3DWrapper.RenderROIToImage(ref slice, _params.MTF10_ROI);
                        _qualityCheck3DWrapper.RenderROIToImage(ref slice, _params.SNR_ROI);
                        if (_params.DoFDACheck)
                        {
                            _qualityCheck3DWrapper.RenderROIToImage(ref slice, _params.ContrastScaleROI1);
                            _qualityCheck3DWrapper.RenderROIToImage(ref slice, _params.ContrastScaleROI2);
                        }

                        if (_params.ExportSagittal)
                        {
                            // The flip again comes after the checks and the rendering, just before
                            // the slice is forwarded.
                            volumeSlice.FlipUpDown();
                            ForwardDataObject(volumeSlice);
                        }
                        return;
                    }
                // A slice with any other orientation is neither checked nor forwarded.
                default:
                    {
                        return;
                    }
            }
        }
        #endregion
    }
}
