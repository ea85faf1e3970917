using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace asyncuploader.Contracts
{
    public class UploadFolder
    {
        /// <summary>
        /// Local path of this folder
        /// </summary>
        public string LocalPath { get; set; }

        /// <summary>
        /// Folder id in destination (after caching and uploading), null if not cached yet
        /// </summary>
        public Guid? Id { get; set; }

        /// <summary>
        /// Folder id in destination of parent folder (after caching and uploading), null if not cached yet
        /// </summary>
        public Guid? ParentId { get; set; }

        /// <summary>
        /// Number of subfolders between this folder and base folder
        /// </summary>
        public int NestLevel { get; set; }

        /// <summary>
        /// Files to be uploaded
        /// </summary>
        public List<UploadFile> Files { get; set; }

        public bool IsCompleted
        {
            get
            {
                // A folder with no files, or a null list, counts as completed at once.
                if (Files != null && Files.Any())
                {
                    // Completion includes failures, so a folder can be completed with every file
                    // failed.
                    return Files.All(f => f.ProcessingCompleted);
                }
                return true;
            }
        }

        public string Name => Path.GetFileName(LocalPath);

        public string VitriumFolderPath { get; set; }

        #region Constructors
        public UploadFolder()
        {
            LocalPath = null;
            ParentId = null;
            Id = null;
            // Starts at the highest level until the real depth from the base folder is set; any
            // real depth compares lower.
            NestLevel = int.MaxValue;
            Files = new List<UploadFile>();
        }
        #endregion
    }
}
