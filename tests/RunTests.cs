/*
 * Runs the uploader executable end to end. Run writes app.properties into a TempFolder that points
 * at an in-process Server built from account.json, launches the program under Mono and captures
 * its console output. Report and Row read the newest CSV in the processed folder, minus its
 * header, so a test can check the row for one file. TreeRun builds one input tree and runs it once
 * for the whole TreeRunTests class. Each RunTests test builds its own Run and often changes
 * Account before Start, so its server answers differently.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using Newtonsoft.Json;
using VitriumServer;
using Xunit;

namespace asyncuploader.Tests
{
    /// <summary>
    /// Runs the built asyncuploader.exe under Mono, with no standard input, in a temp folder,
    /// against the document service stand-in hosted here.
    /// </summary>
    public sealed class Run : IDisposable
    {
        public readonly TempFolder Folder = new TempFolder();
        /// <summary>
        /// Each Run deserializes its own Account, so a test that edits policies or timings changes
        /// only its own server.
        /// </summary>
        public readonly Account Account = JsonConvert.DeserializeObject<Account>(File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "account.json")));
        /// <summary>
        /// Created by the first Start and reused by later calls, so a second Start reaches a server
        /// that still holds the first run's state.
        /// </summary>
        private Server _server;
        private string _url;

        public Run()
        {
            // This is set before Start builds the server, and a test can still override it before
            // its own Start.
            Account.ProcessingTime = TimeSpan.FromMilliseconds(500);
        }

        public string Start(params (string key, string value)[] settings)
        {
            // Only the first call picks a port and starts a server, which is what lets the rerun
            // test see folders created earlier.
            if (_server == null)
            {
                // Binding to port 0 lets the OS choose a free loopback port; the listener is
                // stopped at once so the server can bind that port.
                var port = new TcpListener(IPAddress.Loopback, 0);
                port.Start();
                _url = $"http://localhost:{((IPEndPoint)port.LocalEndpoint).Port}/";
                port.Stop();
                _server = new Server(Account, _url);
                _server.Start();
            }
            // The test's settings come last, so they can override ppdf.url or progress.interval,
            // because WriteProperties keeps the last value given for a key.
            Folder.WriteProperties(new[] { ("ppdf.url", _url), ("progress.interval", "200") }.Concat(settings));

            // The executable path is quoted because the base directory may contain spaces.
            var start = new ProcessStartInfo("mono", "\"" + Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "asyncuploader.exe") + "\"")
            {
                WorkingDirectory = Folder.Path,
                UseShellExecute = false,
                RedirectStandardInput = true,
                RedirectStandardOutput = true
            };
            // MONO_IOMAP=all makes Mono tolerate case and path-separator differences in file
            // paths.
            start.EnvironmentVariables["MONO_IOMAP"] = "all";
            using (var process = Process.Start(start))
            {
                // Standard input is closed at once, so the program reads end of input when it
                // waits for a key at the end.
                process.StandardInput.Close();
                // Output is read asynchronously before waiting, so a full pipe buffer cannot block
                // the child while WaitForExit runs.
                var output = process.StandardOutput.ReadToEndAsync();
                // After 60 seconds the process is killed, and the assertion below then fails
                // unless the output already ends with the prompt.
                if (!process.WaitForExit(60000))
                {
                    process.Kill();
                }
                // Every run must reach the closing prompt, including runs that stop on a
                // connection error.
                Assert.EndsWith("Press any key to exit", output.Result.TrimEnd());
                return output.Result;
            }
        }

        /// <summary>
        /// The rows of the newest report
        /// </summary>
        public string[] Report() => File.ReadAllLines(Directory.GetFiles(Folder["processed"], "output.*.csv").OrderBy(File.GetLastWriteTimeUtc).Last()).Skip(1).ToArray();

        /// <summary>
        /// A row matches when it contains "/name" followed by a closing quote and a comma, e.g. a
        /// path field ending in /report.pdf. Single throws if no row or more than one row matches.
        /// </summary>
        public string Row(string fileName) => Report().Single(row => row.Contains($"/{fileName}\","));

        public void Dispose()
        {
            // The null check covers a Run whose Start was never called.
            _server?.Stop();
            Folder.Dispose();
        }
    }

    /// <summary>
    /// A PDF at the input root, one in a sub-folder whose name holds a space, and a text file
    /// </summary>
    public sealed class TreeRun : IDisposable
    {
        public readonly Run Run = new Run();
        public readonly byte[] RootPdf;
        public readonly byte[] SubFolderPdf;
        public readonly string Output;

        public TreeRun()
        {
            // The original bytes are kept so tests can compare the downloaded and moved copies
            // byte for byte.
            RootPdf = File.ReadAllBytes(Run.Folder.WritePdf("in/report.pdf", "Annual Report"));
            SubFolderPdf = File.ReadAllBytes(Run.Folder.WritePdf("in/my sub/notes.pdf", "Meeting Notes"));
            // The text file goes through the same run; it should fail validation and stay in the
            // input folder.
            File.WriteAllText(Run.Folder["in/readme.txt"], "not a PDF");
            // This runs once in the constructor, and every test in TreeRunTests shares the result
            // through IClassFixture.
            Output = Run.Start();
        }

        public void Dispose() => Run.Dispose();
    }

    public class TreeRunTests : IClassFixture<TreeRun>
    {
        private readonly TreeRun _tree;

        public TreeRunTests(TreeRun tree)
        {
            _tree = tree;
        }

        [Fact]
        public void UploadsEachFileWithItsPdfTitleIntoTheMirroredFolder()
        {
            Assert.Contains("Creating folder my sub in Vitrium", _tree.Output);
            Assert.Contains("\"Main Folder\",\"0a1b2c3d-0000-4000-8000-000000000001\",\"report.pdf\",\"Annual Report\"", _tree.Run.Row("report.pdf"));
            Assert.Contains("\"Main Folder\\my sub\"", _tree.Run.Row("notes.pdf"));
            Assert.Contains("\"readme.txt\",\"readme\"", _tree.Run.Row("readme.txt"));
        }

        [Fact]
        public void DownloadsEachProcessedPdf()
        {
            Assert.Equal(_tree.RootPdf, File.ReadAllBytes(_tree.Run.Folder["downloaded/report.pdf"]));
            Assert.Equal(_tree.SubFolderPdf, File.ReadAllBytes(_tree.Run.Folder["downloaded/notes.pdf"]));
            Assert.False(File.Exists(_tree.Run.Folder["downloaded/readme.pdf"]));
        }

        [Fact]
        public void MovesEachProcessedOriginalIntoTheMirrorOfTheInputTree()
        {
            Assert.Equal(_tree.RootPdf, File.ReadAllBytes(_tree.Run.Folder["processed/report.pdf"]));
            Assert.Equal(_tree.SubFolderPdf, File.ReadAllBytes(_tree.Run.Folder["processed/my sub/notes.pdf"]));
            // Only readme.txt should remain anywhere under in, which means both PDFs, including
            // the one in the sub-folder, were moved out.
            Assert.Equal(new[] { _tree.Run.Folder["in/readme.txt"] }, Directory.GetFiles(_tree.Run.Folder["in"], "*", SearchOption.AllDirectories));
        }

        [Fact]
        public void ReportsEachFileAddedOrFailedWithTheStepsMessage()
        {
            // Three rows are expected, because the rejected text file is reported as well.
            Assert.Equal(3, _tree.Run.Report().Length);
            Assert.EndsWith("\"Success\",\"Added\",", _tree.Run.Row("report.pdf"));
            Assert.EndsWith("\"Success\",\"Added\",", _tree.Run.Row("notes.pdf"));
            Assert.EndsWith("\"Success\",\"Fail\",\"Validation: The file is not a PDF document.\"", _tree.Run.Row("readme.txt"));
        }
    }

    public class RunTests
    {
        [Fact]
        public void AWrongPasswordEndsTheRunWithTheConnectionError()
        {
            using (var run = new Run())
            {
                var output = run.Start(("password", "wrong"));
                Assert.Contains("Could not connect to Vitrium server System.UnauthorizedAccessException: Wrong login or password.", output);
                // A failed login should end the run before configuration validation starts.
                Assert.DoesNotContain("Validating configuration", output);
            }
        }

        [Fact]
        public void UnknownOrEmptyFolderAndPolicyIdsFallBackWithAWarning()
        {
            using (var run = new Run())
            {
                run.Folder.WritePdf("in/a.pdf", "A");
                var unknownFolder = Guid.NewGuid();
                // The empty audio value is written as a bare key, which the output reports as not
                // provided. The content policy is given the id that the output later names as the
                // audio policy.
                var output = run.Start(("folder.id", unknownFolder.ToString()), ("content.policy.id", "a0d10000-0000-4000-8000-000000000001"), ("audio.policy.id", ""));
                Assert.Contains($"  folder.id ({unknownFolder}) in configuration file is invalid; using Main Folder (0a1b2c3d-0000-4000-8000-000000000001) instead.", output);
                Assert.Contains("  content.policy.id (a0d10000-0000-4000-8000-000000000001) in configuration file is invalid; using default Document Content Policy Default Document Policy (d0c00000-0000-4000-8000-000000000001) instead.", output);
                Assert.Contains("  audio.policy.id (not provided) in configuration file is invalid; using default Audio Content Policy Audio Policy (a0d10000-0000-4000-8000-000000000001) instead.", output);
                // video.policy.id is left as shipped, so it produces no warning.
                Assert.DoesNotContain("video.policy.id", output);
                Assert.Contains("\"Main Folder\",\"0a1b2c3d-0000-4000-8000-000000000001\",\"a.pdf\"", run.Row("a.pdf"));
            }
        }

        [Fact]
        public void WithoutADocumentPolicyEachUploadFailsAndTheRunGoesOnToTheReport()
        {
            using (var run = new Run())
            {
                // The policies are removed before Start, so the server is built without any
                // document policy.
                run.Account.Policies.RemoveAll(p => p.ContentType == "Document");
                run.Folder.WritePdf("in/a.pdf", "A");
                run.Folder.WritePdf("in/b.pdf", "B");
                var output = run.Start();
                Assert.Contains("  content.policy.id (d0c00000-0000-4000-8000-000000000001) in configuration file is invalid and no Document Content Setting was found in Vitrium. Document content will not be uploaded.", output);
                Assert.Contains("***ERROR UPLOADING " + run.Folder["in/a.pdf"], output);
                Assert.Contains("***ERROR UPLOADING " + run.Folder["in/b.pdf"], output);
                Assert.Contains("\"Fail\",\"Fail\",\"Upload failed: System.InvalidOperationException: No Document Content Setting was found in Vitrium; Document content is not uploaded.", run.Row("a.pdf"));
                // b.pdf stays in the input folder because its upload failed.
                Assert.True(File.Exists(run.Folder["in/b.pdf"]));
            }
        }

        [Fact]
        public void ARerunReusesTheFoldersMadeBeforeAndReportsUpdated()
        {
            using (var run = new Run())
            {
                run.Folder.WritePdf("in/sub/a.pdf", "A");
                Assert.Contains("Creating folder sub in Vitrium", run.Start());
                // The file is moved back and the first report deleted, so the next Report cannot
                // pick the first run's CSV.
                File.Move(run.Folder["processed/sub/a.pdf"], run.Folder["in/sub/a.pdf"]);
                File.Delete(Directory.GetFiles(run.Folder["processed"], "output.*.csv").Single());

                // The second Start reuses the same server, which still holds the folder created in
                // the first run.
                Assert.DoesNotContain("Creating folder", run.Start());
                Assert.EndsWith("\"Success\",\"Updated\",", run.Row("a.pdf"));
            }
        }

        [Fact]
        public void NumberOfFilesTakesTheLargestFilesFirstAndStopsTheWalk()
        {
            using (var run = new Run())
            {
                run.Folder.WritePdf("in/small.pdf", "Small");
                // With 50 paragraphs, large.pdf is larger than the other two files.
                run.Folder.WritePdf("in/large.pdf", "Large", 50);
                run.Folder.WritePdf("in/sub/other.pdf", "Other");
                // With a limit of one, only the largest file is taken, so the sub-folder is never
                // created.
                var output = run.Start(("number.of.files", "1"));
                Assert.DoesNotContain("Creating folder", output);
                Assert.Contains(",\"large.pdf\",", run.Report().Single());
                Assert.True(File.Exists(run.Folder["in/small.pdf"]));
            }
        }

        [Fact]
        public void AnExpiredSessionIsRenewedWhileWaitingForProcessing()
        {
            using (var run = new Run())
            {
                // The session lifetime is shorter than the processing time, so at least one login
                // must be renewed while waiting.
                run.Account.SessionLifetime = TimeSpan.FromSeconds(1);
                run.Account.ProcessingTime = TimeSpan.FromSeconds(1.5);
                run.Folder.WritePdf("in/a.pdf", "A");
                var output = run.Start();
                // Splitting on the login message yields more than two parts only if the message
                // appears at least twice.
                Assert.True(output.Split(new[] { "Logging into Vitrium ..." }, StringSplitOptions.None).Length > 2);
                Assert.Contains("  1 files still processing", output);
                Assert.EndsWith("\"Success\",\"Added\",", run.Row("a.pdf"));
            }
        }
    }
}
