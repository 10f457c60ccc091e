/*
 * Runs the converter end to end for the tests and parses what the importer prints. Run copies or
 * writes the model text into a fresh temporary folder, has make-rvt build an .rvt from it, writes
 * options.txt, and starts MaxImporter.exe with the converter, the .rvt and the options file.
 * Standard output becomes a list of tab-separated records: field 0 is the kind, the rest are
 * key=value pairs; standard error is kept as the log. A 2024 engine registry is installed once and
 * shared by every Run that is not given another.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;

namespace RevitConverter.Tests
{
    // Imports a model through the 3ds Max stand-in, as the README's start command does, and reads what it printed
    internal class Import
    {
        public int ExitCode;
        /// <summary>
        /// One record per non-empty output line, split on tabs.
        /// </summary>
        public List<string[]> Records;
        /// <summary>
        /// Everything the importer wrote to standard error.
        /// </summary>
        public string Log;
        /// <summary>
        /// The project folder, which holds options.txt and whatever the converter writes there,
        /// such as sceneassets.
        /// </summary>
        public string Folder;

        public IEnumerable<string[]> Of(string kind) => Records.Where(r => r[0] == kind);

        /// <summary>
        /// Gives null when the record has no such key.
        /// </summary>
        public static string Get(string[] record, string key) => All(record, key).FirstOrDefault();

        /// <summary>
        /// Keys may repeat, as with "filter" and "view"; matching "key=" with its '=' stops "name"
        /// from matching a field like "names=".
        /// </summary>
        public static IEnumerable<string> All(string[] record, string key) =>
            record.Where(f => f.StartsWith(key + "=")).Select(f => f.Substring(key.Length + 1));

        /// <summary>
        /// Walks up from the test binary folder until one contains stubs/make-rvt, and uses that as
        /// the repository root.
        /// </summary>
        public static readonly string Root = FindRoot(AppDomain.CurrentDomain.BaseDirectory);
        /// <summary>
        /// Static initializers run in textual order, so Root is set before Install uses it here.
        /// </summary>
        public static readonly string Registry = Install(2024);
        public const string Build2024 = "Autodesk Revit 2024 (Build: 24.0.4.427)";

        private static string FindRoot(string folder) =>
            File.Exists(Path.Combine(folder, "stubs", "make-rvt")) ? folder : FindRoot(Path.GetDirectoryName(folder.TrimEnd('/')));

        public static string NewFolder()
        {
            // The "N" format gives 32 hex digits without dashes, so every call gets a folder of
            // its own.
            string folder = Path.Combine(Path.GetTempPath(), "rvt-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            return folder;
        }

        public static string Install(int version, string registry = null, string root = null)
        {
            registry = registry ?? NewFolder();
            Exec("bash", $"\"{Root}/stubs/install-rce\" \"{registry}\" {version} {root}", null);
            return registry;
        }

        // The model is a file of tests/data or samples/, or the model text itself
        public static Import Run(string model, string options, string build = Build2024, string registry = null)
        {
            string folder = NewFolder();
            return Start(MakeRvt(folder, "model", model, build), options, registry ?? Registry, folder);
        }

        public static string MakeRvt(string folder, string name, string model, string build = Build2024)
        {
            string modelFile = Path.Combine(folder, name + ".txt");
            // tests/data is searched before samples; if neither has the file, the model argument
            // itself is written as the model text.
            string dataFile = new[] { "tests/data", "samples" }.Select(d => Path.Combine(Root, d, model)).FirstOrDefault(File.Exists);
            File.WriteAllText(modelFile, dataFile != null ? File.ReadAllText(dataFile) : model);
            string rvt = Path.Combine(folder, name + ".rvt");
            Exec("bash", $"\"{Root}/stubs/make-rvt\" \"{modelFile}\" \"{build}\" \"{rvt}\"", null);
            return rvt;
        }

        public static Import Start(string rvt, string options, string registry, string folder)
        {
            // options.txt starts with the projectFolder line, then the caller's options, one per
            // line.
            File.WriteAllText(Path.Combine(folder, "options.txt"), $"projectFolder={folder}\n{options}");
            var process = Exec("mono", $"\"{Root}/stubs/MaxImporter/bin/Debug/net48/MaxImporter.exe\" \"{Root}/src/bin/Debug/net48/Revit_converter.exe\" \"{rvt}\" \"{folder}/options.txt\"", registry);
            return new Import
            {
                ExitCode = process.Item1,
                Records = process.Item2.Split('\n').Where(l => l.Length > 0).Select(l => l.Split('\t')).ToList(),
                Log = process.Item3,
                Folder = folder
            };
        }

        public static Tuple<int, string, string> Exec(string program, string arguments, string registry)
        {
            var info = new ProcessStartInfo(program, arguments) { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
            // TZ and LANG are fixed so time- and culture-dependent output does not vary with the
            // machine running the tests.
            info.EnvironmentVariables["TZ"] = "UTC";
            info.EnvironmentVariables["LANG"] = "de_DE.UTF-8";
            // Only runs that load an engine get a registry; make-rvt and install-rce are called
            // with null.
            if (registry != null)
                info.EnvironmentVariables["MONO_REGISTRY_PATH"] = registry;
            using (var process = Process.Start(info))
            {
                // Standard error is drained in the background while standard output is read, so
                // the child cannot stall on a full pipe.
                var error = process.StandardError.ReadToEndAsync();
                string output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                return Tuple.Create(process.ExitCode, output, error.Result);
            }
        }
    }
}
