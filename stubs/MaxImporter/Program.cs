// Stand-in for 3ds Max's Revit importer: serves the channel, starts the converter under Mono, answers its questions
// from an options file of key=value lines, prints each record it receives, and exits with the converter's exit code.
//
//   mono MaxImporter.exe <Revit_converter.exe> <file.rvt> [options file]
//
// Options: projectFolder, tempFolder; preImport=yes|no; hivePath and hiveVersion (the Engine Hive, none by default);
// filters=a|b (the filters picked, all by default); cancelAfterProgress=N; every other line is an import option.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Linq;

namespace MaxImporter
{
    /// <summary>
    /// Polls the pipe connection every 100 ms, so a converter that exits before connecting ends the
    /// run with its exit code. After that, each line the converter sends is echoed and answered
    /// with exactly one line until it closes the pipe. Once the progress count reaches a positive
    /// cancelAfterProgress, every later answer is cancel.
    /// </summary>
    internal static class Program
    {
        private static int Main(string[] args)
        {
            if (args.Length < 2)
            {
                Console.Error.WriteLine("Usage: MaxImporter.exe <Revit_converter.exe> <file.rvt> [options file]");
                return 2;
            }

            var options = args.Length > 2
                ? File.ReadAllLines(args[2]).Where(l => l.Contains('=')).Select(l => l.Split(new[] { '=' }, 2)).ToDictionary(kv => kv[0].Trim(), kv => kv[1].Trim())
                : new Dictionary<string, string>();
            string Option(string key, string fallback) => options.TryGetValue(key, out string value) ? value : fallback;

            string projectFolder = Option("projectFolder", Directory.GetCurrentDirectory());
            Directory.CreateDirectory(Path.Combine(projectFolder, "sceneassets", "photometric"));
            string channel = $"{Process.GetCurrentProcess().Id}_RevitImport";

            using (var pipe = new NamedPipeServerStream(channel, PipeDirection.InOut, 1))
            {
                var converter = Process.Start(new ProcessStartInfo("mono",
                    string.Join(" ", new[] { args[0], channel, args[1], projectFolder, Option("tempFolder", Path.GetTempPath()) }.Select(a => "\"" + a + "\"")))
                {
                    UseShellExecute = false
                });

                var connection = pipe.WaitForConnectionAsync();
                while (!connection.Wait(100))
                {
                    if (converter.HasExited)
                        return converter.ExitCode;
                }

                var reader = new StreamReader(pipe);
                var writer = new StreamWriter(pipe) { AutoFlush = true, NewLine = "\n" };
                int progress = 0;
                int cancelAfter = int.Parse(Option("cancelAfterProgress", "-1"));
                string line;
                while ((line = reader.ReadLine()) != null)
                {
                    Console.WriteLine(line);
                    string[] fields = line.Split('\t');
                    string answer = "ok";
                    switch (fields[0])
                    {
                        case "preimport":
                            answer = Option("preImport", "yes");
                            break;
                        case "hive":
                            answer = Option("hivePath", "") + "\t" + Option("hiveVersion", "");
                            break;
                        case "options":
                            answer = string.Join("\t", options.Select(kv => kv.Key + "=" + kv.Value));
                            break;
                        case "filters":
                            var offered = fields.Where(f => f.StartsWith("filter=")).Select(f => f.Substring("filter=".Length));
                            var picked = options.ContainsKey("filters") ? Option("filters", "").Split('|') : offered.ToArray();
                            answer = string.Join("\t", offered.Where(picked.Contains));
                            break;
                        case "progress":
                            answer = ++progress == cancelAfter ? "cancel" : "ok";
                            break;
                    }
                    writer.WriteLine(cancelAfter > 0 && progress >= cancelAfter ? "cancel" : answer);
                }

                converter.WaitForExit();
                Console.WriteLine($"exit\tcode={converter.ExitCode}");
                return converter.ExitCode;
            }
        }
    }
}
