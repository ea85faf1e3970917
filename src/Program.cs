/*
 * Runs a console batch job against the Vitrium ppdf service. It loads configuration, logs in, and
 * checks the target folder and policy ids, falling back to server defaults when they are not
 * valid. It then mirrors a local directory tree as Vitrium folders, uploads the files, and polls
 * version processing until every folder completes or the user stops it. Optionally it downloads
 * the processed PDFs and moves the source files aside, then writes a CSV report. All steps share
 * the static `_client` and `_session`, and the `Config` values that validation rewrites, so the
 * order in `Main` matters. Path, File and Directory come from the Alphaleonis filesystem
 * namespace, because System.IO is not imported.
 */
using Alphaleonis.Win32.Filesystem;
using asyncuploader.Contracts;
using Common.Logging;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using System.Web;
using Vitrium.Auth.Contracts;
using Vitrium.ppdf.Client;
using Vitrium.ppdf.Contracts;

namespace asyncuploader
{
    class Program
    {
        /// <summary>
        /// Shared logger; each log line in this class also goes to the console through the helpers
        /// below, except the debug traces.
        /// </summary>
        private static readonly ILog _log = LogManager.GetLogger<Program>();

        /// <summary>
        /// Created in `Main` only after configuration parses, because its base address comes from
        /// `Config.DocsUrl`. Every server call goes through it.
        /// </summary>
        private static Client _client;
        /// <summary>
        /// Holds the account and session tokens sent with every call. `TryVitriumLogin` replaces
        /// it, both at startup and when paging hits an expired session.
        /// </summary>
        private static RequestContext _session;

        /// <summary>
        /// The async workflow is blocked on with `Wait()`, so an early return still reaches the
        /// exit prompt. An unhandled exception surfaces from `Wait` as an AggregateException and
        /// skips the prompt.
        /// </summary>
        static void Main()
        {
            Task.Run(async () =>
            {
                if (!TryParseConfig())
                {
                    return;
                }

                // Set process-wide before the client is created and before any request is made.
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
                _client = new Client(Config.DocsUrl.ToString(), "http://auth.url.is.not.used");
                // The `||` short-circuits, so `ValidateConfig` runs only after a successful login
                // has filled `_session`, which it needs.
                if ((!await TryVitriumLogin()) || (!await ValidateConfig()))
                {
                    return;
                }
                // Returns a flat list of every visited folder, including ones that ended up with
                // no files.
                var folders = await ParseLocalFileSystem();

                // Sorting by nest level uploads parent folders before their children, with
                // siblings in name order. Empty folders are skipped here but stay in `folders` for
                // polling and the report.
                foreach (var folder in folders.Where(f => f.Files.Count > 0).OrderBy(f => f.NestLevel).ThenBy(f => f.Name))
                {
                    await UploadFolder(folder);
                }

                // The report is written after polling ends, whether it finished or the user
                // pressed Esc.
                await WaitForProcessingToComplete(folders);
                WriteCsv(folders);
            }).Wait();

            Console.WriteLine("Press any key to exit");
            Console.ReadKey(false);
        }

        #region Helper methods
        /// <summary>
        /// Returns an empty field for null or whitespace. Otherwise it quotes the value after
        /// turning double quotes into single quotes, commas into spaces, dropping CR and turning LF
        /// into "~". Example: a,"b" CRLF c becomes "a 'b'~c".
        /// </summary>
        private static string CleanForCsv(string input)
        {
            return string.IsNullOrWhiteSpace(input) ? string.Empty : "\"" + input.Replace("\"", "'").Replace(',', ' ').Replace("\r", "").Replace("\n", "~") + "\"";
        }

        private static void WriteLineToLogAndConsole(string message)
        {
            _log?.Info(message);
            Console.WriteLine(message);
        }

        /// <summary>
        /// `customMessage` is joined directly to the exception text, so callers supply their own
        /// trailing colon or space. `showDetails` switches from `ex.Message` to the full
        /// `ex.ToString()` with its stack trace.
        /// </summary>
        private static void PrintFatalException(Exception ex, string customMessage = "", bool showDetails = false)
        {
            var output = "FATAL EXCEPTION:\r\n" + customMessage + (showDetails ? ex.ToString() : ex.Message);
            _log.Fatal(output);
            Console.WriteLine(output);
            Console.WriteLine();
            Console.WriteLine("This utility cannot continue.");
        }
        #endregion

        #region Initialization methods
        /// <summary>
        /// Returns false after printing, instead of throwing, so `Main` can stop before any client
        /// is created.
        /// </summary>
        private static bool TryParseConfig()
        {
            try
            {
                WriteLineToLogAndConsole("Parsing configuration ...");
                Config.Load();
            }
            catch (ConfigurationErrorsException ex)
            {
                // A ConfigurationErrorsException from `Config.Load` is reported as a missing
                // value, without details.
                PrintFatalException(ex, "A required configuration value is missing: ");
                return false;
            }
            catch (Exception ex)
            {
                // Format and argument errors print only their message; any other exception type
                // prints with its full stack trace.
                PrintFatalException(ex, "", !(ex is FormatException || ex is ArgumentException));
                return false;
            }
            WriteLineToLogAndConsole("Configuration parsed successfully.");
            return true;
        }

        /// <summary>
        /// Builds a fresh `RequestContext` from the configured account and credentials and replaces
        /// `_session` only when the login call returns. Any exception is printed as fatal and
        /// yields false.
        /// </summary>
        private static async Task<bool> TryVitriumLogin()
        {
            try
            {
                WriteLineToLogAndConsole("Logging into Vitrium ...");
                _session = new RequestContext
                {
                    AccountToken = Config.AccountId,
                    SessionToken = (await _client.PpdfLogin(new Credentials { Login = Config.Username, Password = Config.Password })).ApiSession.Token
                };

                return true;
            }
            catch (Exception ex)
            {
                PrintFatalException(ex, "Could not connect to Vitrium server ", true);
                return false;
            }
        }

        /// <summary>
        /// Resolves the root folder and the three policy ids, rewriting `Config` in place so later
        /// steps use the corrected values. A failed folder lookup is not fatal. A failure while
        /// fetching the main folder or the policies ends the run.
        /// </summary>
        private static async Task<bool> ValidateConfig()
        {
            WriteLineToLogAndConsole("Validating configuration ...");
            Folder currentFolder;
            try
            {
                // An empty `FolderId` skips the lookup; a lookup error is swallowed and treated
                // the same as "not found".
                currentFolder = Config.FolderId == Guid.Empty ? null : await _client.GetFolderById(_session, Config.FolderId);
            }
            catch
            {
                currentFolder = null;
            }

            try
            {
                if (currentFolder == null)
                {
                    var mainFolderId = await _client.GetFolderId(_session);
                    var message = $"  folder.id ({(Config.FolderId == Guid.Empty ? "not provided" : Config.FolderId.ToString())}) in configuration file is invalid; using Main Folder ({mainFolderId}) instead.";
                    _log.Warn(message);
                    Console.WriteLine(message);
                    // From here on the Main Folder is the root that `InitializeFolders` maps the
                    // input folder onto.
                    Config.FolderId = mainFolderId;
                }

                // Policies are fetched once and the same list is used to check all three ids.
                var allPolicies = (await _client.GetPolicies(_session)).Results.ToList();
                Config.ContentPolicyId = ValidatePolicyId(allPolicies, Config.ContentPolicyId, "Document", "content.policy.id");
                Config.AudioPolicyId = ValidatePolicyId(allPolicies, Config.AudioPolicyId, "Audio", "audio.policy.id");
                Config.VideoPolicyId = ValidatePolicyId(allPolicies, Config.VideoPolicyId, "Video", "video.policy.id");

            }
            catch (Exception ex)
            {
                PrintFatalException(ex, "", true);
                return false;
            }

            WriteLineToLogAndConsole("Configuration is valid.");
            // Dumped after the corrections, so the debug log shows the values actually used.
            _log.DebugFormat("Upload starting with the following configuration:{0}", Config.Dump());
            return true;
        }

        /// <summary>
        /// Keeps `policyId` only if a policy with that id has the given content type. Otherwise it
        /// takes the first policy of that type, in name order, whose name contains "default" in any
        /// case. Failing that it takes the first of that type in the order the service returned,
        /// and Guid.Empty if there is none. Example: Audio policies "Standard" and "Audio Default"
        /// with no id configured yield "Audio Default".
        /// </summary>
        private static Guid ValidatePolicyId(List<Policy> allPolicies, Guid policyId, string contentType, string propertyName)
        {
            if (policyId == Guid.Empty || !allPolicies.Any(p => p.Id == policyId && p.ContentType == contentType))
            {
                var defaultPolicy = allPolicies
                    .Where(p => p.ContentType == contentType)
                    .OrderBy(p => p.Name)
                    .FirstOrDefault(p => p.Name.ToLower().Contains("default")) ?? allPolicies.FirstOrDefault(p => p.ContentType == contentType);

                var message = $"  {propertyName} ({(policyId == Guid.Empty ? "not provided" : policyId.ToString())}) in configuration file is invalid" +
                        (defaultPolicy == null ? $" and no {contentType} Content Setting was found in Vitrium. {contentType} content will not be uploaded." : $"; using default {contentType} Content Policy {defaultPolicy.Name} ({defaultPolicy.Id}) instead.");
                _log.Warn(message);
                Console.WriteLine(message);
                // Guid.Empty marks a type with no usable policy; the upload path below checks this
                // for `ContentPolicyId`.
                policyId = defaultPolicy?.Id ?? Guid.Empty;

            }
            return policyId;
        }

        /// <summary>
        /// Fetches all server folders once. `InitializeFolders` then adds any folders it creates to
        /// that list, so later lookups see them.
        /// </summary>
        private static async Task<List<UploadFolder>> ParseLocalFileSystem()
        {
            WriteLineToLogAndConsole("Parsing local file information ...");
            var vitriumFolders = (await _client.GetFolders(_session)).Results.Select(VitriumFolderSimpleFactory.FromFolder).ToList();
            var folders = new List<UploadFolder>();

            await InitializeFolders(Config.InputFolderPath, folders, vitriumFolders);
            _log.DebugFormat("Parsed following data for upload:{0}{1}", Environment.NewLine, JsonConvert.SerializeObject(folders, Formatting.Indented));
            return folders;
        }

        private static async Task InitializeFolders(string localPath, List<UploadFolder> folders, List<VitriumFolderSimple> vitriumFolders)
        {
            var fileCount = 0;
            // Maps server folder ids to names for building display paths. `ToDictionary` throws if
            // two folders share an id.
            var folderNames = vitriumFolders.ToDictionary(f => f.Id, f => f.Name);

            // Nested local method
            async Task internalInitFolders(string localFolderPath, int nestLevel, Guid? parentId)
            {
                // Visits folders depth-first. `fileCount` is captured and shared across every
                // recursive call, so it holds the running total of files selected so far, in
                // visiting order.
                _log.DebugFormat("  Parsing local folder {0}; fileCount={1}, Config.NumberOfFiles={2}", localFolderPath, fileCount, Config.NumberOfFiles);
                // Once a positive file limit is reached, no further folder is visited or added.
                if (Config.NumberOfFiles > 0 && fileCount >= Config.NumberOfFiles)
                {
                    return;
                }

                var folder = new UploadFolder { LocalPath = localFolderPath, NestLevel = nestLevel };
                // The top folder is pinned to the configured root id; deeper folders carry only a
                // parent id and are matched by name below.
                if (nestLevel == 1)
                {
                    folder.Id = Config.FolderId;
                }
                else
                {
                    folder.ParentId = parentId;
                }

                // A folder without an id matches a server folder with the same parent and the same
                // name, ignoring case. The top folder matches by id.
                var vitriumFolder = vitriumFolders.FirstOrDefault(vf => (folder.Id == null || folder.Id == Guid.Empty ? vf.ParentId == folder.ParentId && vf.Name.Equals(folder.Name, StringComparison.InvariantCultureIgnoreCase) : vf.Id == folder.Id.Value));
                if (vitriumFolder == null)
                {
                    Console.WriteLine("  Creating folder " + folder.Name + " in Vitrium ...");
                    // The newly created folder is recorded in both lookups so its children, and
                    // the path built from its `FolderIdPath`, can resolve it.
                    vitriumFolder = VitriumFolderSimpleFactory.FromFolder(await _client.CreateFolder(_session, new Folder { Name = folder.Name, ParentFolderId = folder.ParentId }));
                    _log.InfoFormat("Created folder in Vitrium:{0}{1}", Environment.NewLine, JsonConvert.SerializeObject(vitriumFolder));
                    vitriumFolders.Add(vitriumFolder);
                    folderNames[vitriumFolder.Id] = vitriumFolder.Name;
                    // If the server returns no id path, the path is the parent's path plus this
                    // name. The parent is found in `folders` because each folder is added there
                    // before its children are visited.
                    folder.VitriumFolderPath = string.IsNullOrWhiteSpace(vitriumFolder.FolderIdPath) ? folders.FirstOrDefault(f => f.Id == folder.ParentId)?.VitriumFolderPath + "\\" + folder.Name : GetFolderPath(folderNames, vitriumFolder.FolderIdPath);
                }
                else
                {
                    folder.VitriumFolderPath = GetFolderPath(folderNames, vitriumFolder.FolderIdPath);
                }
                // After this every folder has a server id, which its children receive as
                // `parentId`.
                folder.Id = vitriumFolder.Id;

                // Takes only the top directory's files, largest first, so a file limit keeps the
                // biggest files.
                var localFiles = Directory.EnumerateFiles(localFolderPath, "*", System.IO.SearchOption.TopDirectoryOnly).OrderByDescending(lf => new FileInfo(lf).Length).Select(UploadFileFactory.FromPath);
                // Takes only what the limit has left. Example: a limit of 10 with 7 already chosen
                // takes the 3 largest of a 5-file folder, bringing `fileCount` to 10, so the child
                // loop below stops.
                folder.Files = (Config.NumberOfFiles <= 0 ? localFiles : localFiles.Take(Config.NumberOfFiles - fileCount)).ToList();
                _log.DebugFormat("    Added {0} files to the upload list", folder.Files.Count);
                folders.Add(folder);
                fileCount += folder.Files.Count;
                // Children are one level deeper than this folder.
                nestLevel++;

                // Subfolders are visited in the order `GetDirectories` returns them, until the
                // limit is used up.
                foreach (var childDir in Directory.GetDirectories(localFolderPath))
                {
                    if (Config.NumberOfFiles > 0 && fileCount >= Config.NumberOfFiles)
                    {
                        break;
                    }
                    await internalInitFolders(childDir, nestLevel, folder.Id);
                }
            }
            // The input folder is level 1 with no parent.
            await internalInitFolders(localPath, 1, null);
        }

        /// <summary>
        /// Turns a slash-separated chain of folder ids into a backslash-joined name path. Example:
        /// "g1/g2" with names Main and Sub gives "Main\Sub". An id missing from `folderNames`, or a
        /// malformed one, throws.
        /// </summary>
        private static string GetFolderPath(Dictionary<Guid, string> folderNames, string folderIdPath)
        {
            var folderIds = folderIdPath.Split('/');
            return string.Join("\\", folderIds.Select(f => folderNames[Guid.Parse(f)]));
        }

        #endregion

        #region Upload methods
        /// <summary>
        /// Uploads one file at a time. Each failure is caught and recorded on that file, so one bad
        /// file does not stop the rest of the folder.
        /// </summary>
        private static async Task UploadFolder(UploadFolder folder)
        {
            var filesCount = folder.Files.Count;
            WriteLineToLogAndConsole($"Processing {filesCount} files in folder {folder.LocalPath} ...");
            var counter = 1;
            foreach (var file in folder.Files)
            {
                try
                {
                    // The console line reads `counter` before the log line's post-increment, so
                    // both show the same number.
                    Console.WriteLine($"[{counter} of {filesCount}] Uploading {file.Filename}");
                    _log.InfoFormat("[{0} of {1}] Uploading {2} ...", counter++, filesCount, file.LocalFullPath);
                    if (folder.Id != null)
                    {
                        // Without a Document policy nothing is sent, and the file reads as an
                        // upload failure.
                        if (Config.ContentPolicyId == Guid.Empty)
                        {
                            throw new InvalidOperationException("No Document Content Setting was found in Vitrium; Document content is not uploaded.");
                        }
                        // The returned version info is stored on the file; its `VersionId` is what
                        // polling later matches against.
                        file.VitriumInfo = new VitriumVersionSimple(await _client.UploadOrUpdatePDFTrueAsync(_session, file.LocalFullPath, file.Filename, Config.ContentPolicyId, folder.Id.Value, file.FileTitle));
                    }
                    _log.DebugFormat("Successfully uploaded {0} ...", file.LocalFullPath);
                }
                catch (Exception ex)
                {
                    Console.WriteLine("***ERROR UPLOADING " + file.LocalFullPath + ": " + ex.Message);
                    _log.ErrorFormat("ERROR UPLOADING {0}", ex, file.LocalFullPath);
                    file.VitriumInfo = new VitriumVersionSimple();
                    // The whole exception text becomes the error message that ends up in the
                    // report.
                    file.VitriumInfo.UpdateProgress(Config.UPLOAD_FAIL_CODE, $"Upload failed: {ex}");
                }
            }
        }

        /// <summary>
        /// Polls each incomplete folder per pass. It updates files that uploaded but have not
        /// finished processing, downloads or moves finished files, prints a summary, and then waits
        /// `ProgressInterval`. Files that failed to upload are never polled.
        /// </summary>
        private static async Task WaitForProcessingToComplete(List<UploadFolder> folders)
        {
            var files = folders.SelectMany(f => f.Files).ToList();
            Console.WriteLine("*** PRESS ESC TO STOP PROCESSING OR P KEY TO PAUSE ***");
            Dictionary<Guid, int> missingFileVersionCounter = new Dictionary<Guid, int>();

            bool processingIncomplete;
            do
            {
                foreach (var folder in folders.Where(f => !f.IsCompleted).OrderBy(f => f.NestLevel).ThenBy(f => f.Name))
                {
                    _log.DebugFormat("Retrieving version info for {0} ({1}) ...", folder.Name, folder.Id);
                    var vitriumVersions = await GetVersionListByFolderId(folder.Id);

                    // Look for file ProcessInfo status in returned Vitrium version info
                    foreach (var file in folder.Files.Where(f => f.UploadCompleted && !f.ProcessingCompleted))
                    {
                        // Versions are matched by id, among the most recent versions listed for
                        // the folder.
                        var vitriumVersion = vitriumVersions.FirstOrDefault(v => v.Id == file.VitriumInfo.VersionId);
                        if (vitriumVersion == null)
                        {
                            // A missing version is tolerated for a while. The first miss stores 1,
                            // and later misses raise it to 10. On the 11th consecutive pass with
                            // the version still missing, the file is marked failed with the
                            // uploader exception code.
                            if (missingFileVersionCounter.TryGetValue(file.VitriumInfo.VersionId, out int counter))
                            {
                                if (counter < 10)
                                {
                                    missingFileVersionCounter[file.VitriumInfo.VersionId]++;
                                    continue;
                                }
                                var errMessage = $"Version ID {file.VitriumInfo.VersionId} was not found in Vitrium folder {folder.Id}; marking file processing as failed!";
                                _log.WarnFormat("  WARNING: {0}", errMessage);
                                file.VitriumInfo = new VitriumVersionSimple();
                                file.VitriumInfo.UpdateProgress(Config.UPLOADER_EXCEPTION_CODE, errMessage);
                            }
                            else
                            {
                                missingFileVersionCounter[file.VitriumInfo.VersionId] = 1;
                                continue;
                            }
                        }
                        else
                        {
                            file.VitriumInfo.UpdateProgressFromVitrium(vitriumVersion.ProcessInfo);
                            _log.DebugFormat("Updated progress info for {0} ({1}) to {2}. File processing is {3} complete.", file.LocalFullPath, file.VitriumInfo.VersionId, $"Progress: {file.VitriumInfo.Progress}; Error Message: {file.VitriumInfo.ErrorMessage}", file.ProcessingCompleted ? "now" : "not yet");
                        }
                        // The download runs before the move, so any status it records is already
                        // in place when the move checks `ProcessedSuccessfully`. A skipped
                        // (`continue`) file reaches neither.
                        await DownloadFileIfNeeded(file);
                        MoveFileIfSuccessful(file);
                    }
                }

                // Write an update to the log and console
                WriteLineToLogAndConsole($"Progress update:\r\n  {files.Count(f=>f.UploadFailed)} files failed to upload\r\n  {files.Count(f => !f.ProcessingCompleted)} files still processing\r\n  {files.Count(f => f.ProcessingFailed)} files failed to process\r\n  {files.Count(f => f.ProcessedSuccessfully)} files processed successfully\r\n  {files.Count} TOTAL FILES");

                // Keep processing if we're still waiting on results
                processingIncomplete = folders.Any(f => !f.IsCompleted);
                // In a do-while loop, `continue` jumps to the condition, which is now false, so
                // the loop ends without a final delay.
                if (!processingIncomplete)
                {
                    continue;
                }
                // A key press is only checked between passes. On Esc the unfinished files are
                // flagged, and the report shows "Unknown" for them.
                if (Aborted())
                {
                    foreach (var file in files.Where(f => !f.ProcessingCompleted))
                    {
                        file.WaitingForResultInterrupted = true;
                    }
                    break;
                }

                // Wait for next processing interval
                await Task.Delay(Config.ProgressInterval);
            } while (processingIncomplete);
        }

        /// <summary>
        /// Does not block when no key is waiting. Esc stops the run, P blocks until any key is
        /// pressed, and any other key is consumed and ignored.
        /// </summary>
        private static bool Aborted()
        {
            if (!Console.KeyAvailable)
            {
                return false;
            }

            var keyInfo = Console.ReadKey(true);
            if (keyInfo.Key == ConsoleKey.Escape)
            {
                Console.WriteLine("*** PROCESSING WAS STOPPED ***");
                _log.Info("Processing was stopped by user");
                return true;
            }

            if (keyInfo.Key == ConsoleKey.P)
            {
                Console.WriteLine();
                Console.WriteLine("*** PAUSED - PRESS ANY KEY TO CONTINUE ***");
                Console.ReadKey(true);
                Console.WriteLine();
            }

            return false;
        }

        /// <summary>
        /// Pages through the folder's most recent versions, 500 at a time from index 1. A null
        /// folder id gives an empty list. A generic error stops paging and returns what was
        /// gathered, and the missing-version counter then absorbs the gaps.
        /// </summary>
        private static async Task<List<Vitrium.ppdf.Contracts.Version>> GetVersionListByFolderId(Guid? folderId)
        {
            var versionList = new List<Vitrium.ppdf.Contracts.Version>();
            if (folderId == null)
            {
                return versionList;
            }

            var pageNum = 1;
            var retrievedCount = 0;
            var totalCount = 0;
            var retrieveFailed = false;

            do
            {
                PagedContract<Vitrium.ppdf.Contracts.Version> versionPage = null;
                try
                {
                    versionPage = await _client.GetMostRecentVersionsByFolderId(_session, folderId.Value, new Page { Size = 500, Index = pageNum });
                }
                catch (UnauthorizedAccessException)
                {
                    // An expired session is renewed by logging in again and the same page is
                    // fetched on the next pass, the first page too; a failed login ends paging
                    // with whatever was collected.
                    retrieveFailed = !(await TryVitriumLogin());
                }
                catch
                {
                    retrieveFailed = true;
                }

                if (!retrieveFailed && versionPage != null)
                {
                    totalCount = versionPage.TotalRecords;
                    versionList.AddRange(versionPage.Results);
                    // The count grows by the page size rather than by the records returned.
                    // Example: 1200 total records reach 500, 1000 and 1500 after three pages, and
                    // paging stops.
                    retrievedCount += 500;
                    pageNum++;
                }
            } while (!retrieveFailed && (retrievedCount == 0 || retrievedCount < totalCount));

            return versionList;
        }

        /// <summary>
        /// Runs only when a download folder is configured, the file processed successfully, and the
        /// server gave a download URL.
        /// </summary>
        private static async Task DownloadFileIfNeeded(UploadFile file)
        {
            if (string.IsNullOrEmpty(Config.DownloadFolderPath) || !file.ProcessedSuccessfully || string.IsNullOrEmpty(file.VitriumInfo.DlUrl))
            {
                return;
            }

            // The file is named after the Vitrium filename. ".pdf" is appended unless the name
            // already ends with it in any case.
            var filePath = Path.Combine(Config.DownloadFolderPath, file.VitriumInfo.Filename);
            if (!filePath.ToLower().EndsWith(".pdf"))
            {
                filePath += ".pdf";
            }

            // FileMode.Create replaces any existing file of that name before the download writes
            // into it.
            using (var fs = File.Open(filePath, System.IO.FileMode.Create))
            {
                try
                {
                    var response = await _client.DownloadPdf(_session, file.VitriumInfo.DlUrl, fs);
                    fs.Flush();
                    if (!response.IsSuccessStatusCode)
                    {
                        // A non-success response does not throw, so its status code and body are
                        // recorded here instead.
                        file.VitriumInfo.UpdateProgress(Config.DOWNLOAD_FAIL_CODE, $"Download failed for file {file.LocalFullPath} ({file.VitriumInfo.VersionId}) from URL {file.VitriumInfo.DlUrl} with status code {response.StatusCode}: {await response.Content.ReadAsStringAsync()}");
                    }
                }
                catch (Exception ex)
                {
                    file.VitriumInfo.UpdateProgress(Config.DOWNLOAD_FAIL_CODE, $"Download failed for file {file.LocalFullPath} ({file.VitriumInfo.VersionId}) from URL {file.VitriumInfo.DlUrl}: {ex}");
                }
            }
        }

        /// <summary>
        /// Recreates the file's folder, relative to the input folder, under the processed folder
        /// and moves the source file there. Nothing is done unless processing succeeded and a
        /// processed folder is configured.
        /// </summary>
        private static void MoveFileIfSuccessful(UploadFile file)
        {
            if (!file.ProcessedSuccessfully || string.IsNullOrEmpty(Config.ProcessedFolderPath))
            {
                return;
            }


            // The trailing slashes make both URIs directories, so `MakeRelativeUri` gives the
            // subpath, which `UrlDecode` then unescapes. Example: input C:\in and file folder
            // C:\in\a b\c give "a%20b/c/", which becomes processed\a b\c\.
            var newFolderPath = Path.Combine(Config.ProcessedFolderPath, HttpUtility.UrlDecode(new Uri(Config.InputFolderPath + "/").MakeRelativeUri(new Uri(file.LocalFolderPath + "/")).ToString()).Replace('/', '\\'));
            Directory.CreateDirectory(newFolderPath);
            var newFilePath = Path.Combine(newFolderPath, file.Filename);
            // An earlier file at the target is deleted first, so the moved file takes its place.
            if (File.Exists(newFilePath))
            {
                File.Delete(newFilePath);
            }

            _log.DebugFormat("Moving successfully processed file {0} to {1}", file.LocalFullPath, newFilePath);
            try
            {
                File.Move(file.LocalFullPath, newFilePath);
            }
            catch (Exception ex)
            {
                var message = $"Could not move successfully processed file from {file.LocalFullPath} to {newFilePath}; file remains in the original input folder.";
                _log.Warn(message, ex);
                Console.WriteLine("WARNING: " + message);
                // A failed move keeps the processing result and only appends the warning to the
                // file's error message.
                file.VitriumInfo.ErrorMessage += $"; {message}";
            }
        }

        /// <summary>
        /// Writes one row per file into the processed folder, or into the input folder if none is
        /// set. The name carries the minute, so FileMode.Create overwrites a report from the same
        /// minute.
        /// </summary>
        private static void WriteCsv(List<UploadFolder> folders)
        {
            const string header = "Document Code, Document Id, Version Id, Protectedpdf Folder, Protectedpdf Folder Id, File Name, File Title, File Folder, Web Viewer Url, Upload Result, Result, Error Message";
            var outputFolder = string.IsNullOrEmpty(Config.ProcessedFolderPath) ? Config.InputFolderPath : Config.ProcessedFolderPath;

            using (var file = File.Open(Path.Combine(outputFolder, $"output.{DateTime.Now:yyyy-MM-dd.HH-mm}.csv"), System.IO.FileMode.Create))
            using (var streamWriter = new System.IO.StreamWriter(file))
            {
                streamWriter.WriteLine(header);
                foreach (var folder in folders.Where(f => f.Files.Any()))
                {
                    foreach (var uploadFile in folder.Files)
                    {
                        // Result is "Unknown" for files still waiting when Esc was pressed. A
                        // successfully processed file shows "Updated" or "Added" from
                        // `VitriumInfo.Updated`, and any other file shows "Fail".
                        streamWriter.WriteLine("{0},{1},{2},{3},{4},{5},{6},{7},{8},{9},{10},{11}", CleanForCsv(uploadFile.VitriumInfo.DocCode), CleanForCsv(uploadFile.VitriumInfo.DocId.ToString()), CleanForCsv(uploadFile.VitriumInfo.VersionId.ToString()), CleanForCsv(folder.VitriumFolderPath), CleanForCsv(folder.Id.HasValue ? folder.Id.Value.ToString() : string.Empty), CleanForCsv(uploadFile.VitriumInfo.Filename), CleanForCsv(uploadFile.VitriumInfo.Title), CleanForCsv(uploadFile.LocalFullPath), CleanForCsv(uploadFile.VitriumInfo.WvUrl), CleanForCsv(uploadFile.UploadFailed ? "Fail" : "Success"), CleanForCsv(uploadFile.WaitingForResultInterrupted ? "Unknown" : (uploadFile.ProcessedSuccessfully ? (uploadFile.VitriumInfo.Updated ? "Updated" : "Added") : "Fail")), CleanForCsv(uploadFile.VitriumInfo.ErrorMessage));
                    }
                }
            }
        }
        #endregion
    }
}
