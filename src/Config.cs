/*
 * Reads app.properties once into static fields that the rest of the program shares, so Load must
 * run before any field is read. Load builds a properties parser and converts each key to its field
 * type. GUID keys go through ParseGuid and folder paths through TrimTrailingFolderSeparator. Load
 * then requires the input folder to exist and creates the processed and download folders when they
 * are set but missing. Dump renders the current field values as text.
 */
using System;
using Alphaleonis.Win32.Filesystem;
using Common.Logging;
using Vitrium.Commons.Config;

#pragma warning disable S1104 // fields should not have public accessibility - config
namespace asyncuploader
{
    public static class Config
    {
        /// <summary>
        /// Used only by Load, to log when it creates a folder.
        /// </summary>
        private static ILog _log = LogManager.GetLogger("Config");

        /// <summary>
        /// Until Load runs, these hold type defaults: null, Guid.Empty, 0 or false.
        /// </summary>
        public static string  Username;
        public static string  Password;
        public static Uri     DocsUrl;
        public static Guid    AccountId;
        public static string  InputFolderPath;
        public static string  ProcessedFolderPath;
        public static string  DownloadFolderPath;
        public static Guid    ContentPolicyId;
        public static Guid    AudioPolicyId;
        public static Guid    VideoPolicyId;
        public static Guid    FolderId;
        public static int     ProgressInterval;
        public static bool    Verbose;
        public static bool    UsePdfTitle;
        public static int     NumberOfFiles;

        /// <summary>
        /// Three distinct negative codes; nothing in this class reads them.
        /// </summary>
        public static int UPLOAD_FAIL_CODE    = -1000;
        public static int UPLOADER_EXCEPTION_CODE       = -1001;
        public static int DOWNLOAD_FAIL_CODE  = -1002;

        public static void Load()
        {
            PropertiesParser cfg;
            // The path is relative to the current working directory. The stream is disposed once
            // the parser is built, so every later GetValue reads from the parser rather than the
            // file.
            using (var fileStream = File.OpenRead("app.properties"))
                cfg = new PropertiesParser(PropertiesConfigurationPropertiesProvider.FromPropertiesStream(fileStream, false));

            Username             = cfg.GetValue("username");
            Password             = cfg.GetValue("password");
            DocsUrl              = cfg.GetUriValue("ppdf.url");
            // account.id is the only GUID read with throwWhenNotPresent set, so the parser is
            // asked to fail when it is absent. The other GUIDs fall back to Guid.Empty.
            AccountId            = ParseGuid("account.id", cfg, true);
            // Trailing separators are dropped, so "C:\in\" is stored as "C:\in".
            InputFolderPath      = TrimTrailingFolderSeparator(cfg.GetValue("input.folder.path"));
            // These two paths are optional and may stay null or empty, which skips their folder
            // creation below.
            ProcessedFolderPath  = TrimTrailingFolderSeparator(cfg.GetValue("processed.folder.path", default(string), default(char[]), false));
            DownloadFolderPath   = TrimTrailingFolderSeparator(cfg.GetValue("downloaded.folder.path", default(string), default(char[]), false));
            ContentPolicyId      = ParseGuid("content.policy.id", cfg, false);
            AudioPolicyId        = ParseGuid("audio.policy.id", cfg, false);
            VideoPolicyId        = ParseGuid("video.policy.id", cfg, false);
            FolderId             = ParseGuid("folder.id", cfg, false);
            // Defaults apply when the key is absent: 2500 here, and -1 for number.of.files.
            ProgressInterval     = cfg.GetIntValue("progress.interval", 2500);
            Verbose              = cfg.GetBooleanValue("verbose");
            UsePdfTitle          = cfg.GetBooleanValue("use.pdf.title");
            NumberOfFiles        = cfg.GetIntValue("number.of.files", -1);

            // Sanity check:
            if (!Alphaleonis.Win32.Filesystem.Directory.Exists(InputFolderPath))
            {
                // The input folder is never created: a missing one ends Load with an exception,
                // because there would be nothing to process.
                throw new ArgumentException("input.folder.path in configuration file (" + InputFolderPath +
                    ") does not exist: there are no files to process.");
            }

            // A folder is created only when a path is configured and does not exist yet.
            if (!String.IsNullOrEmpty(ProcessedFolderPath) && !Alphaleonis.Win32.Filesystem.Directory.Exists(ProcessedFolderPath)) 
            {
                _log.DebugFormat("Creating processed folder at {0}.", ProcessedFolderPath);
                Alphaleonis.Win32.Filesystem.Directory.CreateDirectory(ProcessedFolderPath);
            }
            if (!String.IsNullOrEmpty(DownloadFolderPath) && !Alphaleonis.Win32.Filesystem.Directory.Exists(DownloadFolderPath)) 
            {
                _log.DebugFormat("Creating download folder at {0}.", DownloadFolderPath);
                Alphaleonis.Win32.Filesystem.Directory.CreateDirectory(DownloadFolderPath);
            }
        }

        /// <summary>
        /// A missing or empty value returns defaultValue, or Guid.Empty when that is null. Text
        /// that is not a valid GUID throws a FormatException that names the key.
        /// </summary>
        private static Guid ParseGuid(string key, PropertiesParser parser, bool throwWhenNotPresent = false, Guid? defaultValue = null)
        {
            string guidString = parser.GetValue(key, default(string), null, throwWhenNotPresent);
            if (String.IsNullOrEmpty(guidString)) {
                return defaultValue ?? Guid.Empty;
            }

            Guid guid;
            if (!Guid.TryParse(guidString, out guid))
            {
                throw new FormatException(key + " in the config file (" + guidString + ") is not a proper GUID.");
            }
            return guid;
        }

        private static string TrimTrailingFolderSeparator(string path)
        {
            // TrimEnd strips every trailing separator of either kind, so "D:\out\/" becomes
            // "D:\out". Null or empty input is returned as is.
            return String.IsNullOrEmpty(path) ? path : path.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        }

        /// <summary>
        /// Lists each field with its label, one per line. The values are whatever the fields hold
        /// at call time, so call this after Load.
        /// </summary>
        public static string Dump()
        {
            return String.Format(@"
Username: {0},
Password: {1},
DocsUrl: {2},
AccountId: {3},
InputFolderPath: {4},
ProcessedFolderPath: {5},
DownloadFolderPath: {6},
ContentPolicyId: {7},
AudioPolicyId: {8},
VideoPolicyId: {9},
FolderId: {10},
ProgressInterval: {11},
Verbose: {12},
NumberOfFiles: {13}
",
            Username,
            Password,
            DocsUrl,
            AccountId,
            InputFolderPath,
            ProcessedFolderPath,
            DownloadFolderPath,
            ContentPolicyId,
            AudioPolicyId,
            VideoPolicyId,
            FolderId,
            ProgressInterval,
            Verbose,
            NumberOfFiles
            );
        }
    }
}
