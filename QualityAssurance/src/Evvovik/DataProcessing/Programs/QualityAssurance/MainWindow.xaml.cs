/*
 * A WPF window that gathers the inputs for a quality assurance run (input folder, output folder,
 * user, lab, serial number and device), starts the run, then shows the measured values with range
 * checks, an MTF plot and a PDF report. All paths, the device choice and the measured results live
 * in one QualityAssuranceProgram instance, which the constructor creates before any text box is
 * filled. The text-changed handlers copy box contents into that instance and into the window's
 * properties. ButtonRunAll_Click starts the task, and its continuation checks the values, fills
 * the plot and calls GenerateReport. GenerateReport must finish before the continuation adds
 * hyperlinks, because those links look for the saved report file in the output folder. Logging
 * goes to an NLog file target set up when the window initializes, and the log-file link later
 * searches for that file by name.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Globalization;
using NLog;
using NLog.Config;
using NLog.Targets;
using NLog.Targets.Wrappers;
using Ionic.Utils;
using Evvovik.DataProcessing.Base.Definitions;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text.RegularExpressions;
using MigraDoc.DocumentObjectModel;
using MigraDoc.DocumentObjectModel.Shapes;
using MigraDoc.Rendering;
using PdfSharp;
using PdfSharp.Drawing;
using PdfSharp.Pdf;
using OxyPlot;
using OxyPlot.Series;
using OxyPlot.Wpf;
using System.IO;
using System.Reflection;
using System.Linq;
using System.Configuration;
using Color = System.Windows.Media.Color;
using FontWeights = System.Windows.FontWeights;
using Hyperlink = System.Windows.Documents.Hyperlink;
using Paragraph = System.Windows.Documents.Paragraph;
using Section = MigraDoc.DocumentObjectModel.Section;
using LineSeries = OxyPlot.Series.LineSeries;

namespace Evvovik.DataProcessing.Programs.QualityAssurance
{
    public partial class MainWindow : Window
    {
        #region private members

        /// <summary>
        /// Plot holder shared with the data context. The run continuation fills its series, and
        /// GenerateReport exports its PlotModel to a PNG.
        /// </summary>
        private GraphPlot _viewModelMTF;
        /// <summary>
        /// Holds paths, device, limits and results for a run. It is created in the constructor, and
        /// nearly every handler reads or writes it, so it must exist before any box text changes.
        /// </summary>
        private QualityAssuranceProgram _QAprogram;
        /// <summary>
        /// Start folder for both folder dialogs. It follows the last chosen or typed input folder.
        /// </summary>
        private string _lastPath = @"D:\DataContainer";
        /// <summary>
        /// Parent folder for output. The constructor overwrites it first from the exe config and
        /// then from _QAprogram.OutputPath.
        /// </summary>
        private string _outPath = @"D:\QualityAssurance";
        private string _user = string.Empty;
        private string _lab = string.Empty;
        private string _serialNumber = string.Empty;
        /// <summary>
        /// Defaults used only until the constructor copies the limits from _QAprogram.
        /// </summary>
        private double _MTF10LowerLimit = 1;
        private double _NoiseUpperLimit = 100;
        /// <summary>
        /// Kept as a field so the async wrapper built in MainWindowInitialized stays referenced by
        /// the window.
        /// </summary>
        private AsyncTargetWrapper _logWrapper;
        #endregion


        #region Constructor

        public MainWindow()
        {
            // Opens the config of QualityAssurance.exe, located beside the executing assembly. The
            // "outputdir" key must be present: a missing key gives null, and the .Value access
            // then throws before the window is built.
            Configuration configuration = ConfigurationManager.OpenExeConfiguration(System.IO.Path.Combine(System.IO.Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location), "QualityAssurance.exe"));
            this._outPath = configuration.AppSettings.Settings["outputdir"].Value;
            InitializeComponent();
            // Clears any designer content so the heading is the first line of the results box.
            Values.Document.Blocks.Clear();
            Values.AppendText("Quality Assurance Data:\n\n");
            // The data context exposes both the plot holder and the program to bindings. It is
            // assigned only after the program has been created successfully.
            var context = new QualityAssuranceDataContext();
            this._viewModelMTF = new GraphPlot();
            context.QualityAssuranceViewModel = this._viewModelMTF;
            try
            {
                // Creating the program can throw. In that case the window shows the message, runs
                // its closing logic and rethrows, so the window is never assigned a DataContext.
                this._QAprogram = new QualityAssuranceProgram();
                context.QAProgram = this._QAprogram;
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "Error Init QualityAssuranceProgram", MessageBoxButton.OK, MessageBoxImage.Error);
                // Without the program the window cannot work, so the failure is passed on.
                OnClosing(null);
                throw;
            }
            this.DataContext = context;
            // From here on OutPath follows the program's setting rather than the config value,
            // which only applied before this point.
            this.OutPath = this._QAprogram.OutputPath;
            // Filling these boxes raises their TextChanged events. If the handlers below are
            // attached, they push the text straight back into _QAprogram and the window
            // properties, which is why _QAprogram has to exist first.
            this.box_InFolder.AppendText(this._QAprogram.InputPath);
            this.box_User.AppendText(this._QAprogram.User);
            this.box_Lab.AppendText(this._QAprogram.Lab);
            this.box_SerialNumber.AppendText(this._QAprogram.SerialNumber);
            NoiseUpperLimit = this._QAprogram.NoiseUpperLimit;
            MTF10LowerLimit = this._QAprogram.MTF10LowerLimit;
            // Maps the stored device to combo index 0, 1 or 2. ButtonRunAll_Click uses the same
            // mapping in reverse, and any other device value leaves the combo selection unchanged.
            QualityAssuranceProgram.Device selectedDevice = this._QAprogram.SelectedDevice;
            if (selectedDevice.Equals(QualityAssuranceProgram.Device.OPSL))
            {
                this.cb_device.SelectedIndex = 0;
            }
            else if (selectedDevice.Equals(QualityAssuranceProgram.Device.XG3D))
            {
                this.cb_device.SelectedIndex = 1;
            }
            else if (selectedDevice.Equals(QualityAssuranceProgram.Device.GAX9))
            {
                this.cb_device.SelectedIndex = 2;
            }
        }
        #endregion

        #region Properties
        /// <summary>
        /// Upper noise limit used both by the on-screen check and by the report. It is a plain
        /// property with no change notification, so bindings will not see updates.
        /// </summary>
        public double NoiseUpperLimit
        {
            get { return _NoiseUpperLimit; }
            set { _NoiseUpperLimit = value; }
        }

        /// <summary>
        /// Lower MTF10 limit. A value below it marks the run as failed, and the report prints it in
        /// the Limits row.
        /// </summary>
        public double MTF10LowerLimit
        {
            get { return _MTF10LowerLimit; }
            set { _MTF10LowerLimit = value; }
        }

        /// <summary>
        /// Set by the user box handler with tabs and line breaks removed, and printed into the
        /// report's information table.
        /// </summary>
        public string User
        {
            get { return _user; }
            set { _user = value; }
        }

        public string Lab
        {
            get { return _lab; }
            set { _lab = value; }
        }

        public string SerialNumber
        {
            get { return _serialNumber; }
            set { _serialNumber = value; }
        }

        /// <summary>
        /// Shared by both folder dialogs as their start folder.
        /// </summary>
        public string LastPath
        {
            get { return _lastPath; }
            set { _lastPath = value; }
        }

        /// <summary>
        /// The parent folder only. The timestamped run subfolder is built from it and shown in the
        /// output box.
        /// </summary>
        public string OutPath
        {
            get { return _outPath; }
            set { _outPath = value; }
        }
        #endregion


        #region Life Cycle
        /// <summary>
        /// Closes the program before the base handling. The constructor's failure path also calls
        /// this with null arguments, where _QAprogram is still null and so is skipped.
        /// </summary>
        protected override void OnClosing(CancelEventArgs e)
        {
            if (this._QAprogram != null)
            {
                this._QAprogram.Close();
            }
            base.OnClosing(e);
        }
        #endregion


        #region Command Button Handling

        /// <summary>
        /// On OK, replaces the input box text with the chosen folder and also remembers it as
        /// LastPath. Cancel leaves everything unchanged.
        /// </summary>
        private void ButtonAddDataContainer_Click(object sender, RoutedEventArgs e)
        {
            var folderBrowserEx = new FolderBrowserDialogEx();
            folderBrowserEx.SelectedPath = LastPath;
            folderBrowserEx.ShowNewFolderButton = false;
            var dialogResult = folderBrowserEx.ShowDialog(this.GetIWin32Window());
            if (dialogResult == System.Windows.Forms.DialogResult.OK)
            {
                var result = folderBrowserEx.SelectedPath;
                LastPath = result;
                box_InFolder.Document.Blocks.Clear();
                box_InFolder.AppendText(result);
            }
        }

        /// <summary>
        /// On OK, sets OutPath and shows OutPath plus a backslash and a 14-digit timestamp in the
        /// output box. OutPath itself stays the parent folder, while the box text is what the
        /// out-folder handler turns into the program's OutputPath.
        /// </summary>
        private void ButtonOutputPath_Click(object sender, RoutedEventArgs e)
        {
            var folderBrowserEx = new FolderBrowserDialogEx();
            folderBrowserEx.SelectedPath = LastPath;
            folderBrowserEx.ShowNewFolderButton = false;
            var dialogResult = folderBrowserEx.ShowDialog(this.GetIWin32Window());
            if (dialogResult == System.Windows.Forms.DialogResult.OK)
            {
                OutPath = folderBrowserEx.SelectedPath;
                var newOutpath = string.Empty;

                // If the chosen folder is missing or no matching Allow rule grants WriteData,
                // reports are redirected to a folder under the user's temp path.
                if (!HasFolderWritePermission(OutPath))
                {
                    var message = $"The folder {OutPath} is read-only. The user-temp folder is used to store the quality assurance reports.";
                    MessageBox.Show(message, "Quality Assurance Tool", MessageBoxButton.OK, MessageBoxImage.Error);

                    // GetTempPath already ends with a separator, so the folder name is appended
                    // without adding one.
                    OutPath = System.IO.Path.GetTempPath();
                    OutPath += "QualityAssurance";
                }
                newOutpath = "\\" + DateTime.Now.ToString("yyyyMMddHHmmss");
                newOutpath = OutPath + newOutpath;
                box_OutFolder.Document.Blocks.Clear();
                box_OutFolder.AppendText(newOutpath);
            }
        }

        /// <summary>
        /// Disables the buttons, maps the combo index to a device and starts the run. The UI
        /// update, report and links happen in a continuation once the task finishes, and that
        /// continuation re-enables the buttons and disposes the wait cursor.
        /// </summary>
        private void ButtonRunAll_Click(object sender, RoutedEventArgs e)
        {
            // The cursor is disposed in the continuation, or straight away below if the task has
            // already finished.
            var cursor = new WaitCursor();

            btn_Compute.IsEnabled = false;
            btn_OutFolder.IsEnabled = false;
            btn_InFolder.IsEnabled = false;

            // Progress stays at 1 for the duration of the run and is set back to 0 at the end of
            // the continuation.
            _QAprogram.Progress = 1;

            // Starts as OPSL, so any index other than 1 or 2, including -1 for no selection, runs
            // as OPSL.
            var selectedDevice = QualityAssuranceProgram.Device.OPSL;
            if (cb_device.SelectedIndex == 0)
            {
                selectedDevice = QualityAssuranceProgram.Device.OPSL;
            }
            else if (cb_device.SelectedIndex == 1)
            {
                selectedDevice = QualityAssuranceProgram.Device.XG3D;
            }
            else if (cb_device.SelectedIndex == 2)
            {
                selectedDevice = QualityAssuranceProgram.Device.GAX9;
            }
            _QAprogram.SelectedDevice = selectedDevice;

            var task = _QAprogram.Run();

            // TaskAwaiter.OnCompleted resumes on the captured synchronization context, so the UI
            // thread runs this continuation and it may touch the controls directly.
            task.GetAwaiter().OnCompleted(() =>
            {
                // Clears the previous run's text and curve before anything new is written.
                Values.Document.Blocks.Clear();
                _viewModelMTF.PlotModel.Series.Clear();
                _viewModelMTF.PlotModel.InvalidatePlot(true);
                Values.AppendText("Quality Assurance Data:\n\n");
                // Values, plot, report and the first three links appear only for a run without
                // error. The log link below is added in both cases.
                if (!_QAprogram.ErrorOccured)
                {
                    // Set by any failed check below. It decides the word passed or failed in the
                    // report and whether the warning box appears.
                    var failedTest = false;
                    var mtfText = string.Format("MTF10: {0} lp/mm", Math.Round(_QAprogram.Mtf10, 2));
                    // Example: with the limit at 1 and Mtf10 at 0.87, the line reads "MTF10: 0.87
                    // lp/mm" plus the range note, in bold red, and the run counts as failed. A
                    // value equal to the limit passes.
                    if (_QAprogram.Mtf10 < MTF10LowerLimit)
                    {
                        mtfText += string.Format("\nMTF10 value is out-of-range. It should be greater than {0}", MTF10LowerLimit);
                        AppendText(Values, mtfText, Color.FromRgb(255, 0, 0), FontWeights.Bold);
                        failedTest = true;
                    }
                    else
                    {
                        AppendText(Values, mtfText, Color.FromRgb(0, 0, 0), FontWeights.Normal);
                    }

                    var mtfText50 = string.Format("MTF50: {0} lp/mm", Math.Round(_QAprogram.Mtf50, 2));
                    // MTF50 is only checked for being negative. There is no configured limit for
                    // it.
                    if (_QAprogram.Mtf50 < 0)
                    {

                        mtfText50 += string.Format("\nMTF50 value is out-of-range. It should be greater 0");
                        AppendText(Values, mtfText50, Color.FromRgb(255, 0, 0), FontWeights.Bold);
                        failedTest = true;
                    }
                    else
                    {
                        AppendText(Values, mtfText50, Color.FromRgb(0, 0, 0), FontWeights.Normal);
                    }

                    // Unlike the other values, the contrast scale is shown unrounded.
                    var csText = string.Format("Contrast Scale: {0} /(cm*CT Number)", _QAprogram.ContrastScale);
                    if (_QAprogram.ContrastScale < 0)
                    {

                        csText += string.Format("\nContrast Scale is out-of-range. It should be greater 0");
                        AppendText(Values, csText, Color.FromRgb(255, 0, 0), FontWeights.Bold);
                        failedTest = true;
                    }
                    else
                    {
                        AppendText(Values, csText, Color.FromRgb(0, 0, 0), FontWeights.Normal);
                    }

                    var noiseText = string.Format("Noise: {0}", Math.Round(_QAprogram.Noise, 2));
                    // The accepted range is inclusive on both ends. With a limit of 100, a noise
                    // of 100 passes and 100.01 fails.
                    if (_QAprogram.Noise > NoiseUpperLimit || _QAprogram.Noise < 0)
                    {
                        noiseText += string.Format("\nNoise value is out-of-range. It should be inbetween 0 and {0}", NoiseUpperLimit);
                        AppendText(Values, noiseText, Color.FromRgb(255, 0, 0), FontWeights.Bold);
                        failedTest = true;
                    }
                    else
                    {
                        AppendText(Values, noiseText, Color.FromRgb(0, 0, 0), FontWeights.Normal);
                    }

                    // The mean CT number is displayed without any check here and never sets
                    // failedTest.
                    var meanCtText = string.Format("Mean CT Number (reference material): {0}", Math.Round(_QAprogram.MeanCT, 2));
                    AppendText(Values, meanCtText, Color.FromRgb(0, 0, 0), FontWeights.Normal);

                    var mtfLine = new LineSeries { StrokeThickness = 2, MarkerSize = 3, CanTrackerInterpolatePoints = true, Smooth = true, Color = OxyColor.FromRgb(246,168,0) };
                    var mtfQA = _QAprogram.Mtf;
                    var freqSamplQA = _QAprogram.FreqSamp;
                    if (mtfQA != null && freqSamplQA != null)
                    {
                        // Only the first 125 samples are plotted. FreqSamp is indexed in parallel
                        // with Mtf, so it needs at least as many entries as are plotted.
                        for (var i = 0; i < _QAprogram.Mtf.Count; i++)
                        {
                            if (i < 125)
                            {
                                mtfLine.Points.Add(new DataPoint(Convert.ToDouble(freqSamplQA[i]), Convert.ToDouble(mtfQA[i])));
                            }
                        }
                        // The series is added only when it has points, so an empty MTF leaves a
                        // blank plot.
                        _viewModelMTF.PlotModel.Series.Clear();
                        if (mtfLine.Points.Count > 0)
                        {
                            _viewModelMTF.PlotModel.Series.Add(mtfLine);
                        }
                        _viewModelMTF.PlotModel.InvalidatePlot(true);
                        
                    }

                    // The report must be written before the links are built, because the first
                    // link looks up the saved report file in OutputPath.
                    if (failedTest)
                    {
                        GenerateReport("failed", MTF10LowerLimit, NoiseUpperLimit);
                        var message = "One of the quality assurance data is out-of-range.\nMake sure that the used data container contains the phantom described in the system manual. Please rerun the program. If the error remains, please contact your system technician.";
                        MessageBox.Show(message, "Quality Assurance Tool", MessageBoxButton.OK, MessageBoxImage.Information);
                    }
                    else
                    {
                        GenerateReport("passed", MTF10LowerLimit, NoiseUpperLimit);
                    }

                    Values.IsDocumentEnabled = true;

                    var paragraph = new Paragraph();
                    Values.Document.Blocks.Add(paragraph);

                    var link = new Hyperlink();
                    link.IsEnabled = true;
                    link.Inlines.Add("Please click to open the imaging performance evaluation.\n\n");
                    // Takes the last listed path that contains the text, and Last throws if none
                    // matches. GetFiles returns paths that already include the folder, so when
                    // OutputPath is rooted, Path.Combine returns lastFileName unchanged.
                    var lastFileName = Directory.GetFiles(_QAprogram.OutputPath).Last(file => file.Contains("ImagingPerformanceEvaluation"));
                    link.NavigateUri = new Uri(Path.Combine(_QAprogram.OutputPath, lastFileName));
                    link.RequestNavigate += Link_requestNavigate;
                    paragraph.Inlines.Add(link);

                    link = new Hyperlink();
                    link.IsEnabled = true;
                    link.Inlines.Add("Please click to open the representative images.\n\n");
                    // Contains is case-sensitive, so "Image" does not match the report names,
                    // which contain "Imaging".
                    lastFileName = Directory.GetFiles(_QAprogram.OutputPath).Last(file => file.Contains("Image"));
                    link.NavigateUri = new Uri(Path.Combine(_QAprogram.OutputPath, lastFileName));
                    link.RequestNavigate += Link_requestNavigate;
                    paragraph.Inlines.Add(link);

                    link = new Hyperlink();
                    link.IsEnabled = true;
                    link.Inlines.Add("Please click to open the output folder.");
                    // Links to the output folder itself. Link_requestNavigate opens it through the
                    // shell.
                    link.NavigateUri = new Uri(_QAprogram.OutputPath);
                    link.RequestNavigate += Link_requestNavigate;
                    paragraph.Inlines.Add(link);
                }

                // Needed so that hyperlinks inside the RichTextBox react to clicks.
                Values.IsDocumentEnabled = true;
                var logParagraph = new Paragraph();
                Values.Document.Blocks.Add(logParagraph);

                var logLink = new Hyperlink();
                logLink.IsEnabled = true;
                logLink.Inlines.Add("Please click to open the log file.\n\n");
                // The log file is searched for in the configured outputdir, not in OutPath or the
                // run folder. It matches the "QATool" prefix of the file name created in
                // MainWindowInitialized.
                var appSettings = ConfigurationManager.OpenExeConfiguration(System.IO.Path.Combine(System.IO.Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location), "QualityAssurance.exe"));
                var outdir = appSettings.AppSettings.Settings["outputdir"].Value;
                var logfilename = Directory.GetFiles(outdir).Last(file => file.Contains("QATool"));
                logLink.NavigateUri = new Uri(logfilename);
                logLink.RequestNavigate += Link_requestNavigate;
                logParagraph.Inlines.Add(logLink);

                // Restores the UI only after the report and links have read the results. Clear
                // runs last among the program calls so nothing above sees emptied data.
                btn_Compute.IsEnabled = true;
                btn_InFolder.IsEnabled = true;
                btn_OutFolder.IsEnabled = true;
                _QAprogram.Clear();
                cursor.Dispose();
                this._QAprogram.Progress = 0;
            });

            // Covers a task that has already finished by the time Run returns. In that case the
            // buttons and cursor are restored here, and a faulted task's aggregate message is
            // shown.
            if (task.IsCanceled || task.IsCompleted || task.IsFaulted)
            {
                btn_Compute.IsEnabled = true;
                btn_InFolder.IsEnabled = true;
                btn_OutFolder.IsEnabled = true;
                cursor.Dispose();

                if (task.Exception != null)
                {
                    MessageBox.Show(task.Exception.Message, "Quality Assurance Tool", MessageBoxButton.OK, MessageBoxImage.Error, MessageBoxResult.OK);
                }
            }
        }

        /// <summary>
        /// Starts the shell's default handler for the link's local path, which opens PDFs, images,
        /// folders or the log file alike.
        /// </summary>
        private void Link_requestNavigate(object sender, System.Windows.Navigation.RequestNavigateEventArgs e)
        {
            System.Diagnostics.Process.Start(e.Uri.LocalPath);
        }

        #endregion

        #region Overrides

        /// <summary>
        /// Sets up file logging when the window initializes. The file goes into OutPath as it
        /// stands at that moment, and the directory is created if missing.
        /// </summary>
        private void MainWindowInitialized(object sender, System.EventArgs e)
        {
            // enable logging to NLog file target
            var fileTarget = new FileTarget();
            var logOutputpath = OutPath;
            fileTarget.Name = "QAToolLogFile";
            fileTarget.Layout = "${longdate} [${threadid:padding=3}] [${level:uppercase=true:padding=-5}] [${logger}] - ${message}";
            fileTarget.CreateDirs = true;
            // The name is "QATool_" followed by yyMMdd_HHmmss, for a unique per-start log name
            // that the log-link search can find by its prefix.
            var newLogFileName = $"QATool_{DateTime.Now.ToString("yyMMdd_HHmmss")}.log";
            fileTarget.FileName = Path.Combine(logOutputpath, newLogFileName);

            // Without an NLog config file there is no configuration yet, and AddTarget needs one.
            if (LogManager.Configuration == null)
            {
                LogManager.Configuration = new LoggingConfiguration();
            }
            
            // Adds the target with a catch-all Trace rule to the current configuration.
            LogManager.Configuration.AddTarget("qatoolfile", fileTarget);
            LogManager.Configuration.LoggingRules.Add(new LoggingRule("*", NLog.LogLevel.Trace, fileTarget));

            // more memory and CPU efficient logging than direct logging
            _logWrapper = new AsyncTargetWrapper
            {
                Name = "LogConsole",
                WrappedTarget = fileTarget
            };
            // SimpleConfigurator builds a new configuration and assigns it to LogManager.
            // Afterwards all loggers write Info and above through the async wrapper into the same
            // file target.
            SimpleConfigurator.ConfigureForTargetLogging(_logWrapper, NLog.LogLevel.Info);
        }

        #endregion

        #region Overrides

        /// <summary>
        /// Reads the whole input box. A FlowDocument's text ends with a paragraph break "\r\n", so
        /// the last two characters are dropped; for example "D:\Data\r\n" becomes "D:\Data". Quotes
        /// from a pasted quoted path are removed and the result trimmed.
        /// </summary>
        private void TextChangedInFolderEventHandler(object sender, System.Windows.Controls.TextChangedEventArgs args)
        {
            TextRange textRange = new TextRange(
              this.box_InFolder.Document.ContentStart,
              this.box_InFolder.Document.ContentEnd
              );
            string result = string.Empty;
            // One character or less counts as empty, and the program's input path becomes "".
            if (textRange.Text.Length > 1)
            {
                result = textRange.Text;
                result = result.Remove(result.Length - 2);
            }
            if (result.Contains("\""))
            {
                result = result.Replace("\"", string.Empty).Trim();
            }

            // The typed or chosen input folder also becomes the dialogs' start folder.
            this._QAprogram.InputPath = result;
            LastPath = this._QAprogram.InputPath;

            // Each change of the input path gives a fresh timestamped output subfolder, such as
            // "\20240105151522" under OutPath ("HH": the 24-hour clock).
            var newOutpath = "\\" + DateTime.Now.ToString("yyyyMMddHHmmss");
            // Replacing the output box text raises its TextChanged event. If the handler is
            // attached, it moves the program's OutputPath to the new timestamped subfolder.
            box_OutFolder.Document.Blocks.Clear();
            newOutpath = OutPath + newOutpath;
            box_OutFolder.AppendText(newOutpath);
        }

        /// <summary>
        /// Copies the output box text, minus the trailing paragraph break, into the program's
        /// OutputPath. Unlike the input handler, it does not strip quotes.
        /// </summary>
        private void TextChangedOutFolderEventHandler(object sender, System.Windows.Controls.TextChangedEventArgs args)
        {
            TextRange textRange = new TextRange(
            this.box_OutFolder.Document.ContentStart,
            this.box_OutFolder.Document.ContentEnd
            );

            string result = string.Empty;
            if (textRange.Text.Length > 1)
            {
                result = textRange.Text;
                result = result.Remove(result.Length - 2);
            }
            this._QAprogram.OutputPath = result;
        }

        /// <summary>
        /// Removes every tab, CR and LF anywhere in the text, not just at the end. For example "lab
        /// 1\r\n" becomes "lab 1".
        /// </summary>
        private void TextChangedUserEventHandler(object sender, System.Windows.Controls.TextChangedEventArgs args)
        {
            TextRange textRange = new TextRange(
            this.box_User.Document.ContentStart,
            this.box_User.Document.ContentEnd
            );
            User = Regex.Replace(textRange.Text, @"\t|\n|\r", string.Empty);
        }

        private void TextChangedLabEventHandler(object sender, System.Windows.Controls.TextChangedEventArgs args)
        {
            TextRange textRange = new TextRange(
            this.box_Lab.Document.ContentStart,
            this.box_Lab.Document.ContentEnd
            );
            Lab = Regex.Replace(textRange.Text, @"\t|\n|\r", string.Empty);
        }

        private void TextChangedSerialNumberEventHandler(object sender, System.Windows.Controls.TextChangedEventArgs args)
        {
            TextRange textRange = new TextRange(
            this.box_SerialNumber.Document.ContentStart,
            this.box_SerialNumber.Document.ContentEnd
            );
            SerialNumber = Regex.Replace(textRange.Text, @"\t|\n|\r", string.Empty);
        }

        /// <summary>
        /// Builds a one-section MigraDoc report with a title, general text, a user and device
        /// table, a results table with limits, the exported MTF plot and the verdict. It renders
        /// the report to PDF and saves it in the program's OutputPath. testPassed is printed
        /// verbatim in the verdict line, and the two thresholds decide which result cells turn red.
        /// </summary>
        private void GenerateReport(string testPassed ,double mtf10Threshold, double noiseThreshold)
        {
            var font = "Calibri";
            var pdf = new PdfSharp.Pdf.PdfDocument();

            pdf.Info.Title = "Imaging Performance Evaluation - Report";
            pdf.Info.Author = "Evvovik Dental Systems";
            pdf.Info.Subject = "Code of Federal Regulations, Title 21, Volume 8, Revised as of April 1, 2014, 21CFR1020.33";
            var page = new PdfPage();
            var size = PageSizeConverter.ToSize(PdfSharp.PageSize.A4);
            page.Width = size.Width;
            page.Height = size.Height;
            page.TrimMargins.Top = XUnit.FromCentimeter(1);
            pdf.AddPage(page);

            var document = new MigraDoc.DocumentObjectModel.Document();

            Section generalInfoSection = document.AddSection();

            var assemblyDirectory = System.IO.Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location);
            // The logo is looked up in a media folder next to the executing assembly.
            var imagePath = System.IO.Path.Combine(assemblyDirectory, @"media\Evvovik_Logo3.png");

            generalInfoSection.AddImage(imagePath);

            var gfx = XGraphics.FromPdfPage(page);
            gfx.MUH = PdfFontEncoding.Unicode;
            gfx.MFEH = PdfFontEmbedding.Always;
            var xfont = new XFont(font, 13, XFontStyle.Bold);
            
            //Draw report into document

            document = new MigraDoc.DocumentObjectModel.Document();
            // All content below goes into this section, which belongs to the document handed to
            // the renderer at the end.
            Section reportSection = document.AddSection();
            var logoPath = System.IO.Path.Combine(assemblyDirectory, @"media\Evvovik_Logo2a.png");
            var imageLogo = reportSection.AddImage(logoPath);
            imageLogo.Left = ShapePosition.Right;

            // Gaps are given in centimetres. See AddEmptySpaceInSection.
            AddEmptySpaceInSection(reportSection, 1);

            //----ReportTitle 
            var para = reportSection.AddParagraph();
            para.Format.Font.Size = 17;
            para.Format.Font.Name = font;
            para.AddFormattedText("Report - Imaging Performance Evaluation", TextFormat.Bold);

            AddEmptySpaceInSection(reportSection, 0.75);

            //----General Infos
            //Company
            para = reportSection.AddParagraph();
            para.Format.Font.Size = 11;
            para.Format.Font.Name = font;
            para.AddText("Evvovik Dental Systems");
            para.AddLineBreak();
            para.AddLineBreak();
            //Reference to Norm
            para.AddText("This report documents the system performance according the FDA federal regulations 21CFR1020.33.");
            para.AddLineBreak();
            para.AddLineBreak();
            //Time
            para.AddText(string.Format("Date: {0}, QA-Tool Version: {1}", DateTime.Now.ToString("yyyy/MM/dd hh:mm:ss tt", CultureInfo.InvariantCulture),_QAprogram.ProgramVersion));

            AddEmptySpaceInSection(reportSection, 0.5);

            //----User & Device Info Table
            para = reportSection.AddParagraph();
            para.Format.Alignment = ParagraphAlignment.Justify;
            para.Format.Font.Name = font;
            para.Format.Font.Size = 12;
            para.Format.Font.Color = MigraDoc.DocumentObjectModel.Colors.Black;
            para.Format.Font.Color = MigraDoc.DocumentObjectModel.Colors.Black;
            para.AddFormattedText("User & Device Information", TextFormat.Bold);

            AddEmptySpaceInSection(reportSection, 0.5);

            // Turns the device enum into the name shown in the table. A device outside the three
            // cases leaves the cell empty.
            string selectedDevice = string.Empty;
            if (_QAprogram.SelectedDevice == QualityAssuranceProgram.Device.OPSL)
            {
                selectedDevice = "Orthophos SL";
            }
            else if (_QAprogram.SelectedDevice == QualityAssuranceProgram.Device.XG3D)
            {
                selectedDevice = "Orthophos XG3D";
            }
            else if (_QAprogram.SelectedDevice == QualityAssuranceProgram.Device.GAX9)
            {
                selectedDevice = "Galileos ComfortPlus";
            }

            //Table with columns
            var table = reportSection.AddTable();
            table.Style = "Table";
            table.Format.Font.Name = font;
            // Triples the table's line spacing to give the single data row more height.
            table.Format.LineSpacing = 3 * table.Format.LineSpacing;
            table.Format.Alignment = ParagraphAlignment.Center;
            table.Borders.Color = MigraDoc.DocumentObjectModel.Colors.Black;
            table.Borders.Width = 0;
            table.Borders.Left.Width = 0;
            table.Borders.Right.Width = 0;
            // Four 4 cm columns, 16 cm in all, for user, lab, device and serial number.
            MigraDoc.DocumentObjectModel.Tables.Column col = table.AddColumn(Unit.FromCentimeter(4));
            col.Format.Alignment = ParagraphAlignment.Center;
            col = table.AddColumn(Unit.FromCentimeter(4));
            col.Format.Alignment = ParagraphAlignment.Right;
            col = table.AddColumn(Unit.FromCentimeter(4));
            col.Format.Alignment = ParagraphAlignment.Right;
            col = table.AddColumn(Unit.FromCentimeter(4));
            col.Format.Alignment = ParagraphAlignment.Right;

            // The header row gets 0.25-point borders and the data row none, so only the header is
            // outlined.
            MigraDoc.DocumentObjectModel.Tables.Row row = table.AddRow();
            row.HeadingFormat = true;
            row.Format.Alignment = ParagraphAlignment.Center;
            row.Format.Font.Bold = true;
            //User
            row.Cells[0].AddParagraph("User");
            row.Cells[0].Format.Font.Bold = true;
            row.Cells[0].Format.Alignment = ParagraphAlignment.Center;
            row.Cells[0].VerticalAlignment = MigraDoc.DocumentObjectModel.Tables.VerticalAlignment.Bottom;
            //Lab 
            row.Cells[1].AddParagraph("Lab/Dental Practice");
            row.Cells[1].Format.Font.Bold = true;
            row.Cells[1].Format.Alignment = ParagraphAlignment.Center;
            row.Cells[1].VerticalAlignment = MigraDoc.DocumentObjectModel.Tables.VerticalAlignment.Bottom;
            //Device
            row.Cells[2].AddParagraph("Device");
            row.Cells[2].Format.Font.Bold = true;
            row.Cells[2].Format.Alignment = ParagraphAlignment.Center;
            row.Cells[2].VerticalAlignment = MigraDoc.DocumentObjectModel.Tables.VerticalAlignment.Bottom;
            //Serialnumber
            row.Cells[3].AddParagraph("Serial Number");
            row.Cells[3].Format.Font.Bold = true;
            row.Cells[3].Format.Alignment = ParagraphAlignment.Center;
            row.Cells[3].VerticalAlignment = MigraDoc.DocumentObjectModel.Tables.VerticalAlignment.Bottom;
            row.Borders.Width = 0.25;
            //-end header

            row = table.AddRow();
            //User
            row.Cells[0].AddParagraph($"{User}");
            row.Cells[0].Format.Font.Bold = false;
            row.Cells[0].Format.Alignment = ParagraphAlignment.Center;
            //Lab
            row.Cells[1].AddParagraph($"{Lab}");
            row.Cells[1].Format.Font.Bold = false;
            row.Cells[1].Format.Alignment = ParagraphAlignment.Center;
            //Device
            row.Cells[2].AddParagraph($"{selectedDevice}");
            row.Cells[2].Format.Font.Bold = false;
            row.Cells[2].Format.Alignment = ParagraphAlignment.Center;
            //Serial Number
            row.Cells[3].AddParagraph($"{SerialNumber}");
            row.Cells[3].Format.Font.Bold = false;
            row.Cells[3].Format.Alignment = ParagraphAlignment.Center;
            row.Borders.Width = 0;

            table.Rows.Alignment = MigraDoc.DocumentObjectModel.Tables.RowAlignment.Center;

            AddEmptySpaceInSection(reportSection, 0.5);

            para = reportSection.AddParagraph();
            para.Format.Alignment = ParagraphAlignment.Justify;
            para.Format.Font.Name = font;
            para.Format.Font.Size = 12;
            para.Format.Font.Color = MigraDoc.DocumentObjectModel.Colors.Black;
            para.Format.Font.Color = MigraDoc.DocumentObjectModel.Colors.Black;
            para.AddFormattedText("Quality Assurance Data", TextFormat.Bold);

            AddEmptySpaceInSection(reportSection, 0.5);

            //----Results Table
            table = reportSection.AddTable();
            table.Style = "Table";
            table.Format.Font.Name = font;
            table.Format.Alignment = ParagraphAlignment.Center;
            table.Borders.Color = MigraDoc.DocumentObjectModel.Colors.Black;
            table.Borders.Width = 0;
            table.Borders.Left.Width = 0;
            table.Borders.Right.Width = 0;
            // Column widths are 2, 2, 2, 3, 2 and 3 cm, 14 cm in all. The contrast scale and mean
            // CT columns get the extra centimetre.
            var width = 2;
            col = table.AddColumn(Unit.FromCentimeter(width));
            col.Format.Alignment = ParagraphAlignment.Center;
            col = table.AddColumn(Unit.FromCentimeter(width));
            col.Format.Alignment = ParagraphAlignment.Center;
            col = table.AddColumn(Unit.FromCentimeter(width));
            col.Format.Alignment = ParagraphAlignment.Center;
            col = table.AddColumn(Unit.FromCentimeter(width+1));
            col.Format.Alignment = ParagraphAlignment.Center;
            col = table.AddColumn(Unit.FromCentimeter(width));
            col.Format.Alignment = ParagraphAlignment.Center;
            col = table.AddColumn(Unit.FromCentimeter(width+1));
            col.Format.Alignment = ParagraphAlignment.Center;

            row = table.AddRow();
            row.HeadingFormat = true;
            row.Format.Alignment = ParagraphAlignment.Center;
            row.Format.Font.Bold = true;
            //Metrics
            row.Cells[0].AddParagraph("Quantities");
            row.Cells[0].Format.Font.Bold = false;
            row.Cells[0].Format.Alignment = ParagraphAlignment.Center;
            row.Cells[0].VerticalAlignment = MigraDoc.DocumentObjectModel.Tables.VerticalAlignment.Center;
            //MTF 10
            row.Cells[1].AddParagraph("MTF 10");
            row.Cells[1].Format.Font.Bold = true;
            row.Cells[1].Format.Alignment = ParagraphAlignment.Center;
            row.Cells[1].VerticalAlignment = MigraDoc.DocumentObjectModel.Tables.VerticalAlignment.Center;
            //MTF 50
            row.Cells[2].AddParagraph("MTF 50");
            row.Cells[2].Format.Font.Bold = true;
            row.Cells[2].Format.Alignment = ParagraphAlignment.Center;
            row.Cells[2].VerticalAlignment = MigraDoc.DocumentObjectModel.Tables.VerticalAlignment.Center;
            //Contrast Scale
            row.Cells[3].AddParagraph("Contrast Scale");
            row.Cells[3].Format.Font.Bold = true;
            row.Cells[3].Format.Alignment = ParagraphAlignment.Center;
            row.Cells[3].VerticalAlignment = MigraDoc.DocumentObjectModel.Tables.VerticalAlignment.Center;
            //Noise
            row.Cells[4].AddParagraph("Noise");
            row.Cells[4].Format.Font.Bold = true;
            row.Cells[4].Format.Alignment = ParagraphAlignment.Center;
            row.Cells[4].VerticalAlignment = MigraDoc.DocumentObjectModel.Tables.VerticalAlignment.Center;
            //Mean CT
            row.Cells[5].AddParagraph("Mean CT No.");
            row.Cells[5].Format.Font.Bold = true;
            row.Cells[5].Format.Alignment = ParagraphAlignment.Center;
            row.Cells[5].VerticalAlignment = MigraDoc.DocumentObjectModel.Tables.VerticalAlignment.Center;
            row.Borders.Width = 0.25;
            //---End Header

            row = table.AddRow();
            //Values
            row.Cells[0].AddParagraph("Values");
            // The cell colours follow the on-screen checks. Mean CT is also shown in red when
            // negative, although it never fails the run.
            if (_QAprogram.Mtf10 >= mtf10Threshold)
            {
                row.Cells[1].AddParagraph($"{Math.Round(_QAprogram.Mtf10, 2)}");
            }
            else
            {
                row.Cells[1].Format.Font.Color = MigraDoc.DocumentObjectModel.Colors.Red;
                row.Cells[1].AddParagraph($"{Math.Round(_QAprogram.Mtf10, 2)}");
            }
            if (_QAprogram.Mtf50 >= 0)
            {
                row.Cells[2].AddParagraph($"{Math.Round(_QAprogram.Mtf50, 2)}");
            }
            else
            {
                row.Cells[2].Format.Font.Color = MigraDoc.DocumentObjectModel.Colors.Red;
                row.Cells[2].AddParagraph($"{Math.Round(_QAprogram.Mtf50, 2)}");
            }
            if (_QAprogram.ContrastScale >= 0)
            {
                row.Cells[3].AddParagraph($"{_QAprogram.ContrastScale}");
            }
            else
            {
                row.Cells[3].Format.Font.Color = MigraDoc.DocumentObjectModel.Colors.Red;
                row.Cells[3].AddParagraph($"{_QAprogram.ContrastScale}");
            }
            if (_QAprogram.Noise >= 0 && _QAprogram.Noise <= noiseThreshold)
            {
                row.Cells[4].AddParagraph($"{Math.Round(_QAprogram.Noise, 2)}");
            }
            else
            {
                row.Cells[4].Format.Font.Color = MigraDoc.DocumentObjectModel.Colors.Red;
                row.Cells[4].AddParagraph($"{Math.Round(_QAprogram.Noise, 2)}");
            }
            if (_QAprogram.MeanCT >= 0)
            {
                row.Cells[5].AddParagraph($"{Math.Round(_QAprogram.MeanCT, 2)}");
            }
            else
            {
                row.Cells[5].Format.Font.Color = MigraDoc.DocumentObjectModel.Colors.Red;
                row.Cells[5].AddParagraph($"{Math.Round(_QAprogram.MeanCT, 2)}");
            }
            row.Borders.Width = 0;

            //Thresholds
            row = table.AddRow();
            row.Cells[0].AddParagraph($"Limits");
            // The Limits row prints the window properties directly. The caller passes the same
            // values as the thresholds, so the printed limits match the colouring.
            row.Cells[1].AddParagraph($"{Convert.ToString(MTF10LowerLimit)}");
            row.Cells[2].AddParagraph($">0");
            row.Cells[3].AddParagraph($">0");
            // With a noise limit of 100 this cell reads "0<...<100".
            row.Cells[4].AddParagraph($"0<...<" + Convert.ToString(NoiseUpperLimit));
            row.Cells[5].AddParagraph($">0");
            row.Borders.Width = 0;

            table.Rows.Alignment = MigraDoc.DocumentObjectModel.Tables.RowAlignment.Center;

            AddEmptySpaceInSection(reportSection, 0.5);

            para = reportSection.AddParagraph();
            para.Format.Alignment = ParagraphAlignment.Justify;
            para.Format.Font.Name = font;
            para.Format.Font.Size = 11;
            para.Format.Font.Color = MigraDoc.DocumentObjectModel.Colors.Black;
            para.Format.Font.Color = MigraDoc.DocumentObjectModel.Colors.Black;

            // The curve is labelled "not available" only when the run failed and no MTF samples
            // exist.
            if (testPassed == "passed" || _QAprogram.Mtf.Count > 0)
            {
                para.AddFormattedText("Modulation Transfer Function", TextFormat.Bold);
            }
            else
            {
                para.AddFormattedText("Modulation Transfer Function (not available due to failed computation)", TextFormat.Bold);
            }
            AddEmptySpaceInSection(reportSection, 0.5);
            
            //Add PlotFigure to report
            var model = this._viewModelMTF.PlotModel;
            // The plot is written to a fixed file in the temp folder and overwritten on each
            // report. It is exported at 2400 by 1200 pixels and 384 dpi on a white background.
            var plotImagePath = System.IO.Path.GetTempPath() + "tempImage.png";
            using (var stream = File.Create(plotImagePath))
            {
                PngExporter.Export(model, stream, 2400, 1200, OxyColor.FromRgb(255,255,255), 384);
                    // AddImage only records the path. The file is read when the document is
                    // rendered, after the using block has closed the stream.
                    var imagePlot = reportSection.AddImage(plotImagePath);
                imagePlot.Left = ShapePosition.Center;
                AddEmptySpaceInSection(reportSection, 0.5);
            }

            //----Imaging performance heading

            para = reportSection.AddParagraph();
            para.Format.Alignment = ParagraphAlignment.Left;
            para.Format.Font.Name = font;
            para.Format.Font.Size = 12;
            para.Format.Font.Color = MigraDoc.DocumentObjectModel.Colors.Black;
            para.Format.Font.Color = MigraDoc.DocumentObjectModel.Colors.Black;
            para.AddFormattedText($"Performance Evaluation: {testPassed}", TextFormat.Bold);
            para.AddLineBreak();

            para.AddText($"© 2017, Evvovik Dental Systems\t\t\t\t\tSign:");

            
            //----Render report

            var pdfRenderer = new MigraDoc.Rendering.PdfDocumentRenderer(true, PdfFontEmbedding.Default);
            pdfRenderer.Document = document;
            pdfRenderer.RenderDocument();

            //Build Filename
            var numberFiles = Directory.GetFiles(_QAprogram.OutputPath, "ImagingPerformanceEvaluation*").Length;
            var filename = "ImagingPerformanceEvaluation_" + string.Format("{0:0000}", numberFiles);
            filename += ".pdf";
            var reportPath = Path.Combine(_QAprogram.OutputPath, filename);
            
            //Save
            pdfRenderer.Save(reportPath);
        }

        /// <summary>
        /// Inserts the text plus a newline at the end of the document and then colours and weights
        /// exactly that inserted range. Earlier lines keep their own formatting.
        /// </summary>
        private void AppendText(RichTextBox box, string text, System.Windows.Media.Color color, FontWeight weight)
        {
            TextRange tr = new TextRange(box.Document.ContentEnd, box.Document.ContentEnd);

            tr.Text = text + "\n";
            tr.ApplyPropertyValue(TextElement.ForegroundProperty, new SolidColorBrush(color));
            tr.ApplyPropertyValue(TextElement.FontWeightProperty, weight);
        }
        #endregion

        /// <summary>
        /// Adds an empty paragraph whose line height is exactly zero, so only SpaceAfter gives it
        /// height. A value of 0.5 yields a 5 mm gap.
        /// </summary>
        private void AddEmptySpaceInSection(Section section, double val)
        {
            var para = section.AddParagraph();
            para.Format.LineSpacingRule = LineSpacingRule.Exactly;
            para.Format.LineSpacing = Unit.FromMillimeter(0);
            para.Format.SpaceAfter = Unit.FromCentimeter(val);
        }

        /// <summary>
        /// Returns false for an empty or missing path. Otherwise it walks the explicit and
        /// inherited rules by SID and returns true at the first Allow rule that grants WriteData to
        /// a group the current user belongs to. Rules naming the user's own SID are not matched,
        /// and any exception is logged at Debug level and gives false.
        /// </summary>
        private bool HasFolderWritePermission(string destDir)
        {
            if (string.IsNullOrEmpty(destDir) || !Directory.Exists(destDir))
            {
                return false;
            }

            try
            {
                var acl = Directory.GetAccessControl(destDir);
                AuthorizationRuleCollection rules = acl.GetAccessRules(true, true, typeof(SecurityIdentifier));
                WindowsIdentity currentUser = WindowsIdentity.GetCurrent();

                foreach (FileSystemAccessRule rule in rules)
                {
                    if (currentUser.Groups.Contains(rule.IdentityReference))
                    {
                        if (((FileSystemRights.WriteData) & rule.FileSystemRights) == FileSystemRights.WriteData)
                        {
                            if (rule.AccessControlType == AccessControlType.Allow)
                            {
                                return true;
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                _QAprogram.RaiseMessage(string.Format("Cannot access directory {0}", ex.Message), Evvovik.DataProcessing.Base.Definitions.LogLevel.Debug);
            }
            return false;
        }
    }
}
