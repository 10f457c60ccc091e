/*
 * Checks how the converter reports to and reacts to 3ds Max: the order of stage messages and
 * progress records, a cancel sent during progress, and the converter's own exit when the host
 * process ends. The last test drives the converter directly over a named pipe instead of through
 * the importer.
 */
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using Xunit;

namespace RevitConverter.Tests
{
    public class ProgressTests
    {
        [Fact]
        public void StagesComeInOrderWithProgressDuringTheMainExportOnly()
        {
            var import = Import.Run("sample.model", "viewToUse=0\ncombineOption=1");

            // Stage records are reduced to their message field, other records to their kind, and
            // only messages and progress are kept.
            var kinds = import.Records.Select(r => r[0] == "stage" ? r[1] : r[0]).Where(k => k.StartsWith("message=") || k == "progress").ToList();
            Assert.Equal(new[] { "message=Stage_ConnectRevit", "message=Stage_ConvertRevit1", "message=Stage_Import" }, kinds.Take(3));
            Assert.Equal("message=Stage_Done", kinds.Last());
            // Progress records appear only in the main export, four of them for sample.model.
            Assert.Equal(4, kinds.Count(k => k == "progress"));
        }

        [Fact]
        public void CancelFrom3dsMaxStopsTheExportWithOne()
        {
            // The importer is told to cancel after the first progress record.
            var import = Import.Run("sample.model", "viewToUse=0\ncancelAfterProgress=1");

            Assert.Equal(1, import.ExitCode);
            Assert.DoesNotContain(import.Of("stage"), s => s[1] == "message=Stage_Done");
            // Fewer than the four instances of sample.model arrive before the cancel stops the
            // export.
            Assert.True(import.Of("instance").Count() < 4);
        }

        [Fact]
        public void ConverterEndsWhen3dsMaxExits()
        {
            // A sleeping process supplies a live process id, and the channel name is that id
            // followed by "_RevitImport".
            var host = Process.Start(new ProcessStartInfo("sleep", "60") { UseShellExecute = false });
            string channel = host.Id + "_RevitImport";
            // The test is the pipe server with a single instance, and the converter connects to
            // it.
            using (var pipe = new NamedPipeServerStream(channel, PipeDirection.InOut, 1))
            {
                string folder = Import.NewFolder();
                // Arguments are the channel, the .rvt, the project folder and a temporary folder.
                var info = new ProcessStartInfo("mono", $"\"{Import.Root}/src/bin/Debug/net48/Revit_converter.exe\" {channel} \"{Import.MakeRvt(folder, "model", "sample.model")}\" {folder} {folder}") { UseShellExecute = false };
                info.EnvironmentVariables["MONO_REGISTRY_PATH"] = Import.Registry;
                var converter = Process.Start(info);
                pipe.WaitForConnection();
                Assert.StartsWith("preimport", new StreamReader(pipe).ReadLine());

                host.Kill();

                // The pipe stays open until the using block ends, so the converter must exit
                // within 10 seconds because its host died, not because the pipe closed.
                Assert.True(converter.WaitForExit(10000));
                Assert.Equal(1, converter.ExitCode);
            }
        }
    }
}
