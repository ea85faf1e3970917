// Stand-in for the maker's document service contracts (Vitrium.ppdf.Contracts), which are served
// nowhere: only the members that asyncuploader and the stand-in server use. They go over the wire
// as JSON.
using System;
using System.Collections.Generic;

namespace Vitrium.ppdf.Contracts
{
    public class ApiSession
    {
        public string Token { get; set; }
    }

    public class LoginResult
    {
        public ApiSession ApiSession { get; set; }
    }

    public class Folder
    {
        public Guid Id { get; set; }
        public string Name { get; set; }
        public Guid? ParentFolderId { get; set; }
        /// <summary>
        /// The ids from the main folder down to this one, separated by '/'
        /// </summary>
        public string FolderIdPath { get; set; }
    }

    public class Policy
    {
        public Guid Id { get; set; }
        public string Name { get; set; }
        /// <summary>
        /// "Document", "Audio" or "Video"
        /// </summary>
        public string ContentType { get; set; }
    }

    public class Document
    {
        public string FileName { get; set; }
        public string Title { get; set; }
    }

    public enum ProcessingStep
    {
        Validation,
        Protection
    }

    public class ProcessInfo
    {
        /// <summary>
        /// 0 to 100; negative when the step failed
        /// </summary>
        public int Progress { get; set; }
        public string Message { get; set; }
    }

    public class Version
    {
        public Guid Id { get; set; }
        public Guid DocumentId { get; set; }
        public string DocCode { get; set; }
        public Document Document { get; set; }
        public string WebViewerUrl { get; set; }
        public string DownloadUrl { get; set; }
        public DateTime CreatedOn { get; set; }
        public DateTime LastUpdatedOn { get; set; }
        public Dictionary<ProcessingStep, ProcessInfo> ProcessInfo { get; set; }
    }

    public class PagedContract<T>
    {
        public List<T> Results { get; set; }
        public int TotalRecords { get; set; }
    }

    public class Page
    {
        public int Size { get; set; }
        /// <summary>
        /// 1-based
        /// </summary>
        public int Index { get; set; }
    }
}
