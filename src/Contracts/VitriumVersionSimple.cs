using System;
using System.Collections.Generic;
using System.Linq;
using Vitrium.ppdf.Contracts;

namespace asyncuploader.Contracts
{
    /// <summary>
    /// Simple representation of a Document.Version in Vitrium
    /// </summary>
    public class VitriumVersionSimple
    {
        /// <summary>
        /// Document code
        /// </summary>
        public string DocCode { get; set; }
        /// <summary>
        /// Document id
        /// </summary>
        public Guid DocId { get; set; }
        /// <summary>
        /// Version id
        /// </summary>
        public Guid VersionId { get; set; }
        /// <summary>
        /// Real or virtual filename (without path)
        /// </summary>
        public string Filename { get; set; }
        /// <summary>
        /// Version title
        /// </summary>
        public string Title { get; set; }
        /// <summary>
        /// Web Viewer Url
        /// </summary>
        public string WvUrl { get; set; }
        /// <summary>
        /// Download Url
        /// </summary>
        public string DlUrl { get; set; }
        /// <summary>
        /// Progress of processing steps (100 means completed)
        /// </summary>
        public int Progress { get; set; }
        /// <summary>
        /// Error message in case of failure for some processing step
        /// </summary>
        public string ErrorMessage { get; set; }
        /// <summary>
        /// Whether this version was updated after creation
        /// </summary>
        public bool Updated { get; set; }

        #region Constructors
        public VitriumVersionSimple() { }

        public VitriumVersionSimple(Vitrium.ppdf.Contracts.Version version)
        {
            DocCode = version.DocCode;
            DocId = version.DocumentId;
            VersionId = version.Id;
            Filename = version.Document.FileName;
            Title = version.Document.Title;
            WvUrl = version.WebViewerUrl;
            DlUrl = version.DownloadUrl;
            // Any difference between creation and last update time marks the version as updated.
            Updated = version.CreatedOn != version.LastUpdatedOn;
        }
        #endregion

        public void UpdateProgress(int progress, string errorMessage)
        {
            Progress = progress;
            ErrorMessage = errorMessage;
        }

        /// <summary>
        /// Negative progress on any step marks the whole version as failed; otherwise progress is
        /// the integer mean of all steps.
        /// </summary>
        public void UpdateProgressFromVitrium(Dictionary<ProcessingStep, ProcessInfo> progressInfo)
        {
            var progressNegative = progressInfo.Where(pi => pi.Value.Progress < 0).ToList();

            if (progressNegative.Any())
            {
                // At least one step failed => total progress is negative
                Progress = progressNegative.Sum(pi => pi.Value.Progress); // Sum of negative numbers is negative
                // Lists each failed step on its own line as "step: message".
                ErrorMessage = string.Join(Environment.NewLine, progressNegative.Select(pi => $"{pi.Key}: {pi.Value.Message}"));
                return;
            }

            // Sum of percentages / number of steps
            Progress = progressInfo.Any() ? progressInfo.Sum(pi => pi.Value.Progress) / progressInfo.Count : 0;
            // A successful update clears any message left from an earlier failed read.
            ErrorMessage = string.Empty;
        }
    }
}
