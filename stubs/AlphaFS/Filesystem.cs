// Stand-in for the AlphaFS library (Alphaleonis.Win32.Filesystem), which works on Windows only:
// just the members the service calls, handing on to System.IO. Long-path prefixes are a Windows
// matter, so paths stay as they are.
using System;
using IO = System.IO;

namespace Alphaleonis.Win32.Filesystem
{
    public static class Directory
    {
        public static bool Exists(string path) => IO.Directory.Exists(path);
        public static IO.DirectoryInfo CreateDirectory(string path) => IO.Directory.CreateDirectory(path);
        public static string[] GetFiles(string path, string searchPattern) => IO.Directory.GetFiles(path, searchPattern);
        public static string[] GetDirectories(string path, string searchPattern) => IO.Directory.GetDirectories(path, searchPattern);
        public static void Move(string sourcePath, string destinationPath) => IO.Directory.Move(sourcePath, destinationPath);
    }

    public static class File
    {
        public static bool Exists(string path) => IO.File.Exists(path);
        public static void AppendAllText(string path, string contents) => IO.File.AppendAllText(path, contents);
        public static void Copy(string sourceFileName, string destFileName) => IO.File.Copy(sourceFileName, destFileName);
        public static void Move(string sourceFileName, string destFileName) => IO.File.Move(sourceFileName, destFileName);
        public static IO.FileStream OpenRead(string path) => IO.File.OpenRead(path);
        public static IO.FileStream Open(string path, IO.FileMode mode, IO.FileAccess access, IO.FileShare share) => IO.File.Open(path, mode, access, share);
        public static DateTime GetLastWriteTime(string path) => IO.File.GetLastWriteTime(path);
        public static void Replace(string sourceFileName, string destinationFileName, string destinationBackupFileName) => IO.File.Replace(sourceFileName, destinationFileName, destinationBackupFileName);
    }

    public class FileInfo
    {
        private readonly IO.FileInfo _info;

        public FileInfo(string fileName)
        {
            _info = new IO.FileInfo(fileName);
        }

        public long Length => _info.Length;
    }

    public static class Path
    {
        public static string Combine(string path1, string path2) => IO.Path.Combine(path1, path2);
        public static string GetFullPath(string path) => IO.Path.GetFullPath(path);
        public static string GetFileName(string path) => IO.Path.GetFileName(path);
        public static string GetExtension(string path) => IO.Path.GetExtension(path);
        public static string GetDirectoryName(string path) => IO.Path.GetDirectoryName(path);
        public static string GetLongPath(string path) => path;
        public static string GetRegularPath(string path) => path;
        /// <summary>
        /// Gives true for every path, unlike AlphaFS, where only a path that starts with the
        /// long-path prefix counts as long.
        /// </summary>
        public static bool IsLongPath(string path) => true;
    }
}
