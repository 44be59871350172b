/*
 * Corrects gap rows in 16-bit and float image frames through GapCorrectorWrapper, as one component
 * in a processing chain. Initialize reads the parameters and the expected frame count and creates
 * the wrapper. InitAction then builds the gap row list and passes it, with the filter kernel
 * settings, to the wrapper, so it has to run before any frame is processed. Each frame is
 * corrected, returned as the same object, and forwarded by TaskComplete, which also reports
 * progress. Gap rows come from masked-line metadata if present, otherwise from sensor geometry,
 * otherwise from a fixed default list.
 */
#region

using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Xml.Linq;
using Evvovik.DataProcessing.Base.ComponentTypes;
using Evvovik.DataProcessing.Base.DataTypes;
using Evvovik.DataProcessing.Base.Definitions;
using Evvovik.DataProcessing.Base.Exceptions;
using Evvovik.DataProcessing.Tools.CalibrationFileHandler;
using Evvovik.DataProcessing.Tools.CommonUtils;
using Evvovik.DataProcessing.Tools.DPMetaDataStorage;
using Evvovik.DataProcessing.Tools.FFPAjatWrapper.Interop;

#endregion

namespace Evvovik.DataProcessing.Plugins.GapCorrector
{
    /// <summary>
    /// OverwritesInput is set because ProcessDataObjectAction hands back the very image it
    /// received, after the wrapper has changed it.
    /// </summary>
    [DPComponent(ComponentType = typeof (GapCorrector), ReqVersion = 1, OverwritesInput = true)]
    public class GapCorrector : BasicDPComponent<IGenericImage>, ICorrector
    {
        private GapCorrectorParameter _params;
        private GapCorrectorWrapper _wrapper;
        /// <summary>
        /// Shared by every task that calls TaskComplete, so it is only changed through Interlocked.
        /// </summary>
        private int _counter;
        /// <summary>
        /// Denominator for progress, read from the "totalcount" metadata with 5000 passed as the
        /// last argument of GetMetaData.
        /// </summary>
        private int _totalcount;

        public override void Initialize(string name, XElement xmlConfig, DPMetaDataStorage globalMetaData)
        {
            base.Initialize(name, xmlConfig, globalMetaData);
            _params = DeserializeParams<GapCorrectorParameter>(xmlConfig, true);
            // Disposes any wrapper from an earlier Initialize, so initializing again replaces it
            // instead of leaving it undisposed.
            MiscStaticTools.SafeDispose(ref _wrapper);
            _wrapper = new GapCorrectorWrapper();
            _totalcount = GetMetaData("totalcount", -1, 5000);
            // Reset so progress for a new run counts from zero.
            _counter = 0;

            OnInitialized();
        }

        public override void Release()
        {
            base.Release();
            // After this the wrapper is gone, so InitAction and ProcessDataObjectAction need a
            // fresh Initialize first.
            MiscStaticTools.SafeDispose(ref _wrapper);

            OnReleased();
        }

        protected override FilterDataObjectResultType FilterDataObject(object dataObject)
        {
            if (!(dataObject is IGenericImage))
            {
                return FilterDataObjectResultType.Ignore;
            }
            return FilterDataObjectResultType.Process;
        }

        protected override bool InitAction(object dataObject)
        {
            // Adjacency format gives pairs of start row and height, for example 250, 2 for rows
            // 250 and 251.
            var gapLines = GetGapPositions(true);
            _wrapper.Initialize(_params.FilterKernelHalfHeight, _params.FilterKernelHalfWidth,
                _params.FilterKernelPolynomOrder, gapLines.ToArray());
            
            Logger.Debug("Init of GapCorrectorWrapper Done");

            return true;
        }

        protected override IGenericImage ProcessDataObjectAction(object dataObject)
        {
            // Any image that is not a 16-bit frame takes the float branch.
            var img = dataObject as IGenericImage;
            // a 16 bit image
            if (img is IAjatFrame<ushort>)
            {
                try
                {
                    Logger.Debug("Processing Frame {0}", ((IAjatFrame<ushort>)img).Index);
                    // A false result or an exception is only reported through OnError. The image
                    // is still returned below and forwarded.
                    if (!_wrapper.ProcessImage(dataObject as IAjatFrame<ushort>))
                    {
                        OnError(new DataProcessingException("ProcessDataObject ushort: ProcessImage failed"), LogLevel.Error,
                            GetTranslator().GENERAL_INTERNALERROR);
                    }
                }
                catch (Exception e)
                {
                    OnError(e, LogLevel.Error, GetTranslator().GENERAL_INTERNALERROR);
                }
            }
                // an 32 bit image
            else
            {
                try
                {
                    Logger.Debug("Processing Frame {0}", (dataObject as IAjatFrame<float>).Index);
                    if (!_wrapper.ProcessImage(dataObject as IAjatFrame<float>))
                    {
                        OnError(new DataProcessingException("ProcessDataObject float: ProcessImage failed"), LogLevel.Error,
                            GetTranslator().GENERAL_INTERNALERROR);
                     }
                }
                catch (Exception e)
                {
                    OnError(e, LogLevel.Error, GetTranslator().GENERAL_INTERNALERROR);
                }
            }
            return img;
        }


        protected override void TaskComplete(IGenericImage argument)
        {
            // Increments with Interlocked because TaskComplete can run from several tasks at once;
            // each task uses the count its own increment gave. The logged index is zero-based.
            var counter = Interlocked.Increment(ref _counter);
            Logger.Debug("Sending Frame {0} to next components", counter-1);
            ForwardDataObject(argument);
            // Reports the shared count against _totalcount, for example 250 of 5000.
            OnProgress(counter, _totalcount);
        }

        protected override void OnDataCompleted()
        {
            // Marks the run as complete even if fewer frames than _totalcount arrived.
            OnProgress(1d);
            base.OnDataCompleted();
        }


        /// <summary>
        /// Returns gaps either as start and height pairs (250, 2) or as every single row (250,
        /// 251), depending on adjacencyFormat.
        /// </summary>
        private List<int> GetGapPositions(bool adjacencyFormat = false)
        {
            List<int> gapPositionsRow;
            if (adjacencyFormat)
            {
               gapPositionsRow = new List<int>
                {
                    250, 2,
                    502, 2,
                    754, 2,
                    1006, 2,
                    1258, 2
                };
            }
            else
            {
                gapPositionsRow = new List<int>
                {
                    250, 251,
                    502, 503,
                    754, 755,
                    1006, 1007,
                    1258, 1259
                };
            }

            // try to get maskedlines from calibration
            var maskedLinesSetMeta =
                GetMetaData<FFPAjatWrapperMaskedLine[]>("GapLinesSet", -1,
                    null);
            if (maskedLinesSetMeta != null)
            {
                // Metadata replaces the defaults entirely. An empty array therefore yields an
                // empty list.
                gapPositionsRow.Clear();

                foreach (var maskedLine in maskedLinesSetMeta)
                {
                    // Only masked lines with one of these two types count as gaps. Lines of any
                    // other type are skipped.
                    if (maskedLine.MaskedLineType ==
                            FFPAjatWrapperDefinitions.AjatMaskedLineTypeWrapper.DefectPixelLineKnowHeight ||
                        maskedLine.MaskedLineType ==
                            FFPAjatWrapperDefinitions.AjatMaskedLineTypeWrapper.DefectPixelLineKnowHeightAndWidth)
                    {
                        if (adjacencyFormat)
                        {
                            gapPositionsRow.Add(maskedLine.MaskedLinePixelCoordinates.IY0);
                            // Height counts both end rows, so IY0 = 502 and IY1 = 503 give 2.
                            gapPositionsRow.Add(maskedLine.MaskedLinePixelCoordinates.IY1 -
                                                maskedLine.MaskedLinePixelCoordinates.IY0 + 1);
                        }
                        else
                        {
                            for (var row = maskedLine.MaskedLinePixelCoordinates.IY0;
                                row <= maskedLine.MaskedLinePixelCoordinates.IY1;
                                row++)
                            {
                                gapPositionsRow.Add(row);
                            }
                        }
                    }
                }
            } // try to get sensor params from calibration
            else
            {
                var parm = BasicDPComponentExt.GetFFPAjatWrapperSensorParams(this, false);
                if (parm == null)
                {
                    Logger.Warn("Sensor Data not found, assuming default gap position");
                    // Without masked lines or sensor parameters, the hard-coded default rows are
                    // used.
                    return gapPositionsRow;
                }
                    
                // The first gap starts after one hybrid. With HybridHeight 250, GapHeight 2 and
                // FrameHeight 1300, the loop yields starts 250, 502, 754, 1006 and 1258, then
                // stops at row 1510.
                var row = parm.HybridHeight;
                gapPositionsRow.Clear();
                // Only the gap start is checked against FrameHeight, so a last gap may run past
                // the frame. A HybridHeight of zero or less never advances row and keeps
                // looping.
                while (row < parm.FrameHeight)
                {
                    if (adjacencyFormat)
                    {
                        gapPositionsRow.Add(row);
                        gapPositionsRow.Add(parm.GapHeight);
                        row += parm.GapHeight;
                    }
                    else
                    {
                        for (var i = 0; i < parm.GapHeight; i++)
                        {
                            gapPositionsRow.Add(row);
                            row += 1;
                        }
                    }
                    // Skips the next hybrid after each gap. The gap rows themselves were already
                    // added to row above.
                    row += parm.HybridHeight;
                }
            }

            return gapPositionsRow;
        }
    }
}
