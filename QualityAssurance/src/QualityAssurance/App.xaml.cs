/*
 * Starts the application either as a console batch run or as a windowed session, depending on
 * whether command-line arguments are present. With arguments, it parses the data path and device,
 * points QualityAssuranceProgram at that path with a quality subfolder for output, sets up file
 * logging there, starts the run and blocks until the program's wait handle is signalled, then logs
 * process timing. Without arguments, MainWindow is shown modally, and the application shuts down
 * afterwards either way.
 */
using System;
using System.Configuration;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using QualityAssurance;
using System.Diagnostics;
using Evvovik.DataProcessing.Base.Definitions;
using System.Runtime.InteropServices;
using Evvovik.DataProcessing.Programs.QualityAssurance;
using NLog;
using NLog.Config;
using NLog.Targets;
using System.IO;
using System.Reflection;
using LogLevel = Evvovik.DataProcessing.Base.Definitions.LogLevel;

namespace QualityAssurance
{
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App : Application
    {
        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool AllocConsole();

        [DllImport("kernel32.dll")]
        private static extern IntPtr GetConsoleWindow();

        [DllImport("user32.dll")]
        private static extern bool ShowWindow(IntPtr wnd, int cmdShow);

        /// <summary>
        /// Gives the process a console for output: a new one is allocated when none is attached,
        /// otherwise the existing console window is shown.
        /// </summary>
        private static void ShowConsoleWindow()
        {
            var handle = GetConsoleWindow();

            if (handle == IntPtr.Zero)
            {
                AllocConsole();
            }
            else
            {
                ShowWindow(handle, 5);
            }
        }

        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);
            if (e.Args.Length > 0)
            {
                ShowConsoleWindow();
                QualityAssuranceProgram program = new QualityAssuranceProgram();
                string inputPath;
                QualityAssuranceProgram.Device selectedDevice;
                // Parsing fails when the first argument is empty or no recognised device value is
                // given, and the tool then stops without running.
                if (!ParseCommandLineArguments(e.Args, out inputPath, out selectedDevice))
                {
                    program.RaiseMessage("Parameters could not be parsed correctly.", LogLevel.Fatal);
                    this.Shutdown();
                    return;
                }
                program.InputPath = inputPath;
                // Output, including the log file configured below, goes to a quality folder inside
                // the input folder, so input data gives data\quality; logging therefore has to be
                // configured after this is set.
                program.OutputPath = Path.Combine(inputPath, "quality");
                program.SelectedDevice = selectedDevice;

                ConfigureLogging(program);
                program.RaiseMessage("Quality Assurance Tool Version: " + Assembly.GetExecutingAssembly().GetName().Version.ToString(), LogLevel.Trace);

                // The startup thread blocks on WaitOne, so the summary messages below are logged
                // only after the handle is signalled.
                AutoResetEvent waitHandle = program.WaitHandle;

                Task task = program.Run();
                waitHandle.WaitOne();

                program.RaiseMessage("All done", LogLevel.Trace);
                program.RaiseMessage("TotalProcessorTime: " + Process.GetCurrentProcess().TotalProcessorTime.ToString(), LogLevel.Trace);
                program.RaiseMessage("PrivilegedProcessorTime: " + Process.GetCurrentProcess().PrivilegedProcessorTime.ToString(), LogLevel.Trace);
                program.RaiseMessage("UserProcessorTime: " + Process.GetCurrentProcess().UserProcessorTime.ToString(), LogLevel.Trace);
                program.RaiseMessage("ProcessName: " + Process.GetCurrentProcess().ProcessName.ToString(), LogLevel.Trace);
                program.RaiseMessage("ProcessVersion: " + Assembly.GetExecutingAssembly().GetName().Version.ToString(), LogLevel.Trace);
            }
            else
            {
                // Without arguments the tool runs interactively; ShowDialog returns when the
                // window closes, after which Shutdown ends the application.
                new MainWindow().ShowDialog();
            }
            this.Shutdown();
        }

        /// <summary>
        /// The first argument is always the data path. Any argument containing -device= followed by
        /// OPSL, XG3D or GAX9 selects the device, with the last such argument winning, and
        /// unrecognised values are ignored. Returns false when the path is empty or no recognised
        /// device is given.
        /// </summary>
        private bool ParseCommandLineArguments(string[] args, out string dataPath, out QualityAssuranceProgram.Device device)
        {
            dataPath = string.Empty;
            device = QualityAssuranceProgram.Device.OPSL;
            bool success = true;

            if (!string.IsNullOrEmpty(args[0]))
            {
                dataPath = args[0];
            }
            else
            {
                success = false;
                return success;
            }

            // The lookbehind makes the match only the text after -device=, so -device=XG3D yields
            // XG3D.
            Regex deviceMatcher = new Regex(@"(?<=\-device\=)(.+)");
            bool deviceParameterProvided = false;
            foreach (string arg in args)
            {
                if (deviceMatcher.IsMatch(arg))
                {
                    Match match = deviceMatcher.Match(arg);
                    if (match.ToString().Equals("OPSL"))
                    {
                        deviceParameterProvided = true;
                        device = QualityAssuranceProgram.Device.OPSL;
                    }
                    else if (match.ToString().Equals("XG3D"))
                    {
                        deviceParameterProvided = true;
                        device = QualityAssuranceProgram.Device.XG3D;
                    }
                    else if (match.ToString().Equals("GAX9"))
                    {
                        deviceParameterProvided = true;
                        device = QualityAssuranceProgram.Device.GAX9;
                    }
                }
            }
            if (!deviceParameterProvided)
            {
                success = false;
            }

            return success;
        }

        /// <summary>
        /// Adds a file target to NLog that records every logger at Trace level and above, creating
        /// the configuration when none exists.
        /// </summary>
        private void ConfigureLogging(QualityAssuranceProgram program)
        {
            FileTarget fileTarget = new FileTarget();
            string outputDir = program.OutputPath;
            fileTarget.Name = "QAToolLogFile";
            fileTarget.Layout = "${longdate} [${threadid:padding=3}] [${level:uppercase=true:padding=-5}] [${logger}] - ${message}";
            fileTarget.CreateDirs = true;
            // Each run gets its own log file, stamped with two-digit year, month and day, then
            // hours, minutes and seconds.
            string fileName = string.Format("QATool_{0}.log", DateTime.Now.ToString("yyMMdd_HHmmss"));
            fileTarget.FileName = Path.Combine(outputDir, fileName);

            if (LogManager.Configuration == null)
            {
                LogManager.Configuration = new LoggingConfiguration();
            }

            LogManager.Configuration.AddTarget("qatoolfile", fileTarget);

            LogManager.Configuration.LoggingRules.Add(new LoggingRule("*", NLog.LogLevel.Trace, fileTarget));

            // Assigning the configuration back to LogManager makes the added target and rule take
            // effect for loggers.
            LogManager.Configuration = LogManager.Configuration.Reload();
        }
    }
}
