using System;
using Vitrium.ppdf.Contracts;

namespace asyncuploader.Contracts
{
    /// <summary>
    /// Simple representation of a folder in destination
    /// </summary>
    public class VitriumFolderSimple
    {
        /// <summary>
        /// Folder id
        /// </summary>
        public Guid Id { get; set; }
        /// <summary>
        /// Id of parent folder
        /// </summary>
        public Guid? ParentId { get; set; }
        /// <summary>
        /// Folder name
        /// </summary>
        public string Name { get; set; }
        /// <summary>
        /// Folder path on server (sequence of ids from root to current folder)
        /// </summary>
        public string FolderIdPath { get; set; }
    }

    /// <summary>
    /// Copies only the fields the uploader needs, so folders can be looked up later without another
    /// server call.
    /// </summary>
    public static class VitriumFolderSimpleFactory
    {
        /// <summary>
        /// Create a cached version of a folder, to avoid asking the server
        /// </summary>
        public static VitriumFolderSimple FromFolder(Folder folder)
        {
            // The parent id stays null for a folder the server reports with no parent.
            return new VitriumFolderSimple
            {
                Id = folder.Id,
                ParentId = folder.ParentFolderId,
                Name = folder.Name,
                FolderIdPath = folder.FolderIdPath
            };
        }
    }
}
