/*
 * Models one local file queued for upload and derives its status from the version record attached
 * after upload. The title comes from the PDF's Title metadata when the extension is ".pdf" and the
 * config flag allows it; otherwise it is the filename without extension. Every status property
 * reads VitriumInfo.Progress, so all of them stay false until VitriumInfo is set. FromPath splits
 * a full path into folder and filename.
 */
using System;
using System.IO;

namespace asyncuploader.Contracts
{
    /// <summary>
    /// Files to be uploaded
    /// </summary>
    public class UploadFile
    {
        /// <summary>
        /// Path of local folder containing file
        /// </summary>
        public string LocalFolderPath { get; set; }
        /// <summary>
        /// Filename (without path)
        /// </summary>
        public string Filename { get; set; }
        /// <summary>
        /// File info as retrieved from newly uploaded version
        /// </summary>
        public VitriumVersionSimple VitriumInfo { get; set; }

        /// <summary>
        /// The extension comparison is case-sensitive, so "report.PDF" is not treated as a PDF.
        /// </summary>
        private bool IsPdfFile => Path.GetExtension(Filename) == ".pdf";

        public string FileTitle
        {
            get
            {
                // Try to use pdf title if applicable (CORE-63)
                if (IsPdfFile && Config.UsePdfTitle)
                {
                    try
                    {
                        // Read sharing lets other readers keep the file open. Any failure to open
                        // is caught below and falls back to the filename.
                        using (Stream fs = new FileStream(LocalFullPath, FileMode.Open, FileAccess.Read, FileShare.Read))
                        {
                            System.util.INullValueDictionary<string, string> info;
                            try
                            {
                                // A parse failure leaves info null, so an unreadable PDF also
                                // falls back to the filename.
                                info = new iTextSharp.text.pdf.PdfReader(fs).Info;
                            }
                            catch (Exception)
                            {
                                info = null;
                            }
                            string title = info != null ? info["Title"] : null;
                            if (!string.IsNullOrEmpty(title))
                            {
                                // Titles are cut to 200 characters, so a 250-character title keeps
                                // its first 200.
                                return title.Substring(0, Math.Min(title.Length, 200));
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        Console.WriteLine($"***ERROR Could not open file {LocalFullPath}: {ex.Message}");
                    }
                }
                // Use filename without extension
                return Path.GetFileNameWithoutExtension(Filename);
            }
        }

        public bool UploadCompleted => VitriumInfo != null;
        public bool UploadFailed => UploadCompleted && VitriumInfo.Progress == Config.UPLOAD_FAIL_CODE;
        /// <summary>
        /// Negative progress ends processing as well as 100 does, so failures count as completed,
        /// while progress 50 is still pending.
        /// </summary>
        public bool ProcessingCompleted => UploadCompleted && (VitriumInfo.Progress == 100 || VitriumInfo.Progress < 0);
        /// <summary>
        /// Excludes upload failures, so a negative progress counts here only when it is not the
        /// upload-fail code.
        /// </summary>
        public bool ProcessingFailed => UploadCompleted && !UploadFailed && VitriumInfo.Progress < 0;
        public bool ProcessedSuccessfully => UploadCompleted && VitriumInfo.Progress == 100;
        public bool WaitingForResultInterrupted { get; set; }

        public string LocalFullPath => Path.Combine(LocalFolderPath, Filename);

        #region Constructors
        public UploadFile()
        {
            LocalFolderPath = null;
            Filename = null;
            VitriumInfo = null;
        }
        #endregion
    }

    public static class UploadFileFactory
    {
        /// <summary>
        /// Create a file to be uploaded from its full path
        /// </summary>
        public static UploadFile FromPath(string path)
        {
            return new UploadFile
            {
                LocalFolderPath = Path.GetDirectoryName(path),
                Filename = Path.GetFileName(path)
            };
        }
    }
}
