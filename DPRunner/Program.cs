/*
 * Runs one processing chain from the command line. It reads the arguments into a chain path, a
 * plug-in catalog, output and volume paths, metadata pairs and input files, and can load a volume.
 * It then drives a DPManager through a fixed order: initialize, wait, feed the volume and input
 * packages, call DataComplete, wait, stop if there was an error, release, and wait for the
 * release. Event handlers share the error flag, the progress mark and two wait handles with Main.
 * They also write each new data object to the output directory.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using Evvovik.DataProcessing.Base.DataTypes;
using Evvovik.DataProcessing.Base.Definitions;
using Evvovik.DataProcessing.Server.DPManager;
using Evvovik.DataProcessing.Tools.DATHandler;
using Evvovik.DataProcessing.Tools.Logging;
using Evvovik.DataProcessing.Tools.SIMHandler;

namespace DPRunner
{
    /// <summary>
    /// The start of the data-processing host: runs one chain file over the given inputs, as the
    /// Quality Assurance program does with DPManager.
    /// usage: DPRunner CHAIN.xml [--plugins DIR] [--meta KEY=VALUE]... [--volume PATH] [--out DIR] [INPUT...]
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            string chain = null, plugins = null, outDir = ".", volumePath = null;
            var meta = new List<KeyValuePair<string, string>>();
            var inputs = new List<string>();
            // Each flag takes the next argument by advancing i. The first bare argument is the
            // chain, and later ones are inputs, kept in order.
            for (int i = 0; i < args.Length; i++)
            {
                switch (args[i])
                {
                    case "--plugins": plugins = args[++i]; break;
                    case "--out": outDir = args[++i]; break;
                    case "--volume": volumePath = args[++i]; break;
                    case "--meta":
                        var kv = args[++i];
                        // The split is at the first '=', so "a=b=c" gives the key "a" and the
                        // value "b=c".
                        var eq = kv.IndexOf('=');
                        meta.Add(new KeyValuePair<string, string>(kv.Substring(0, eq), kv.Substring(eq + 1)));
                        break;
                    default:
                        if (chain == null) chain = args[i]; else inputs.Add(args[i]);
                        break;
                }
            }
            if (chain == null)
            {
                Console.Error.WriteLine("usage: DPRunner CHAIN.xml [--plugins DIR] [--meta KEY=VALUE]... [--volume PATH] [--out DIR] [INPUT...]");
                // Exit code 2 means usage; 1 means a volume or chain error.
                return 2;
            }
            Logger.ConfigureConsole(LogLevel.Info);
            Directory.CreateDirectory(outDir);
            IDPDataObject volume = null;
            if (volumePath != null)
            {
                try
                {
                    volume = LoadVolume(volumePath);
                }
                catch (Exception exc)
                {
                    Console.Error.WriteLine("Error: {0}", exc.Message);
                }
                // The volume is null when the loader threw (its message is printed above) or when
                // a SIM bit depth is neither 12 nor 16.
                if (volume == null)
                {
                    Console.Error.WriteLine("Error: could not load a volume from {0}", volumePath);
                    return 1;
                }
            }

            var manager = new DPManager(false, true);
            manager.ChainBuilder.CatalogPath = plugins;
            foreach (var entry in meta)
            {
                // A value that names an existing file is passed as that file's bytes; any other
                // value is passed as the literal text.
                if (File.Exists(entry.Value))
                    manager.GlobalMetaData.SetMetaData(entry.Key, File.ReadAllBytes(entry.Value), true);
                else
                    manager.GlobalMetaData.SetMetaData(entry.Key, entry.Value, true);
            }

            // AllInitialized, AllDataComplete and Error all set this one AutoResetEvent. Each
            // WaitOne consumes one Set, so an Error wakes whichever wait is pending.
            var step = new AutoResetEvent(false);
            var released = new ManualResetEventSlim(false);
            bool error = false;
            double lastProgress = 0;
            var status = manager.GetStatusHandler();
            status.AllInitialized += (s, e) => { Console.WriteLine("All initialized"); step.Set(); };
            status.AllDataComplete += (s, e) => { Console.WriteLine("All data complete"); step.Set(); };
            status.AllReleased += (s, e) => { Console.WriteLine("All released"); released.Set(); };
            status.TotalProgress += (s, p) =>
            {
                // && binds tighter than ||. With a last value of 0.3, a progress of 0.35 is
                // skipped and 0.45 is printed; reaching 1 is printed once.
                if (p.Progress - lastProgress >= 0.1 || p.Progress >= 1 && lastProgress < 1)
                {
                    lastProgress = p.Progress;
                    Console.WriteLine("Progress: {0:P0}", p.Progress);
                }
            };
            status.Warning += (s, e) => Console.Error.WriteLine("Warning: {0}\n{1}", e.AdditionalInformation, e.Exception);
            status.Error += (s, e) =>
            {
                error = true;
                Console.Error.WriteLine("Error: {0}\n{1}", e.AdditionalInformation, e.Exception);
                step.Set();
            };
            status.NewData += (s, d) =>
            {
                // Each output file is named by the object's UID. The object is deleted from the
                // manager once it is written.
                File.WriteAllBytes(Path.Combine(outDir, d.UID), d.DataBytes);
                Console.WriteLine("New data: {0} ({1} bytes)", d.UID, d.DataBytes.Length);
                status.DeleteDataObject(d.UID);
            };

            // The order is named after the chain file without its extension, so "qa.xml" gives
            // "qa".
            manager.Initialize(new DPFileOrder(Path.GetFileNameWithoutExtension(chain), Path.GetFullPath(chain), false));
            // This wait blocks until AllInitialized or Error fires.
            step.WaitOne();
            if (!error)
            {
                if (volume != null)
                    manager.ProcessDataObject(volume);
                foreach (var input in inputs)
                {
                    Console.WriteLine("Input: {0}", input);
                    manager.ProcessDataPackage(File.ReadAllBytes(input), PackageType.InputV1, null);
                }
                manager.DataComplete();
                // This wait blocks until AllDataComplete or Error fires.
                step.WaitOne();
            }
            // Stop runs only after an error, and it must finish before Release. The next wait
            // blocks until AllReleased.
            if (error)
                manager.Stop().Wait();
            manager.Release();
            released.Wait();
            return error ? 1 : 0;
        }

        /// <summary>
        /// Loads a volume as the QA program does: a folder through DATReader, a SIM file through
        /// SIMReader.GetVolume (ushort for slices of bit depth 12, float for 16).
        /// </summary>
        private static IDPDataObject LoadVolume(string path)
        {
            IVolume volume;
            // A directory is read as DAT data; any other path is read as a SIM file.
            if (Directory.Exists(path))
                volume = new DATReader(ref path).Volume;
            else
            {
                // The whole file is read once to get the bit depth of part 0; GetVolume then loads
                // the volume from the path.
                int bitDepth = new SIMReader(File.ReadAllBytes(path)).GetPart(0).BitDepth;
                volume = bitDepth == 12 ? SIMReader.GetVolume<ushort>(path, null)
                    : bitDepth == 16 ? (IVolume)SIMReader.GetVolume<float>(path, null) : null;
            }
            if (volume != null)
                Console.WriteLine("Volume: {0} ({1}x{2}x{3} voxels of {4}x{5}x{6} mm)", path, volume.VolSizeX, volume.VolSizeY, volume.VolSizeZ,
                    volume.VoxelSizeX, volume.VoxelSizeY, volume.VoxelSizeZ);
            // A null return makes Main exit with code 1.
            return volume;
        }
    }
}
