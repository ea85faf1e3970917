// Stand-in for the AlphaFS library (namespace Alphaleonis.Win32.Filesystem). The served package
// calls Windows' kernel32 and does not work under Mono, so this hands the members that
// asyncuploader calls on to System.IO.
using System.Collections.Generic;
using System.IO;

namespace Alphaleonis.Win32.Filesystem
{
    public static class Directory
    {
        public static bool Exists(string path) => System.IO.Directory.Exists(path);

        /// <summary>
        /// Returns System.IO's DirectoryInfo, where AlphaFS returns its own DirectoryInfo class.
        /// </summary>
        public static DirectoryInfo CreateDirectory(string path) => System.IO.Directory.CreateDirectory(path);

        public static IEnumerable<string> EnumerateFiles(string path, string searchPattern, SearchOption searchOption) => System.IO.Directory.EnumerateFiles(path, searchPattern, searchOption);

        public static string[] GetDirectories(string path) => System.IO.Directory.GetDirectories(path);
    }

    public static class File
    {
        public static FileStream OpenRead(string path) => System.IO.File.OpenRead(path);

        public static FileStream Open(string path, FileMode mode) => System.IO.File.Open(path, mode);

        public static bool Exists(string path) => System.IO.File.Exists(path);

        public static void Delete(string path) => System.IO.File.Delete(path);

        public static void Move(string sourcePath, string destinationPath) => System.IO.File.Move(sourcePath, destinationPath);
    }

    public static class Path
    {
        public static readonly char DirectorySeparatorChar = System.IO.Path.DirectorySeparatorChar;
        public static readonly char AltDirectorySeparatorChar = System.IO.Path.AltDirectorySeparatorChar;

        public static string Combine(string path1, string path2) => System.IO.Path.Combine(path1, path2);
    }

    /// <summary>
    /// Only Length is given here, while AlphaFS's FileInfo has many more members.
    /// </summary>
    public class FileInfo
    {
        private readonly System.IO.FileInfo _info;

        public FileInfo(string fileName)
        {
            _info = new System.IO.FileInfo(fileName);
        }

        public long Length => _info.Length;
    }
}
