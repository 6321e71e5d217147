// Stand-in for AlphaFS (Alphaleonis.Win32.Filesystem), whose package calls Windows' kernel32 and so
// fails under Mono off Windows. It holds only the members the sync helper calls and hands the work
// on to System.IO. Builds on Windows use the real AlphaFS package instead.
using System.IO;

namespace Alphaleonis.Win32.Filesystem
{
    public enum MoveOptions
    {
        ReplaceExisting = 1
    }

    public static class Path
    {
        public static readonly char DirectorySeparatorChar = System.IO.Path.DirectorySeparatorChar;

        public static string Combine(string path1, string path2)
        {
            return System.IO.Path.Combine(path1, path2);
        }

        public static string GetDirectoryName(string path)
        {
            return System.IO.Path.GetDirectoryName(path);
        }

        public static string GetExtension(string path)
        {
            return System.IO.Path.GetExtension(path);
        }
    }

    public static class File
    {
        public static void Copy(string sourceFileName, string destinationFileName, bool overwrite)
        {
            System.IO.File.Copy(sourceFileName, destinationFileName, overwrite);
        }

        public static void Delete(string path)
        {
            System.IO.File.Delete(path);
        }

        /// <summary>ReplaceExisting first deletes a file already at the destination.</summary>
        public static void Move(string sourceFileName, string destinationFileName, MoveOptions moveOptions)
        {
            // This stub replaces a file in two steps, deleting the file at the destination and
            // then moving, unlike AlphaFS, which passes ReplaceExisting to a single Windows move
            // call.
            if ((moveOptions & MoveOptions.ReplaceExisting) != 0 && System.IO.File.Exists(destinationFileName))
                System.IO.File.Delete(destinationFileName);
            System.IO.File.Move(sourceFileName, destinationFileName);
        }

        public static FileAttributes GetAttributes(string path)
        {
            return System.IO.File.GetAttributes(path);
        }

        public static bool Exists(string path)
        {
            return System.IO.File.Exists(path);
        }

        public static FileStream OpenRead(string path)
        {
            return System.IO.File.OpenRead(path);
        }
    }

    public static class Directory
    {
        public static DirectoryInfo CreateDirectory(string path)
        {
            return System.IO.Directory.CreateDirectory(path);
        }

        public static void Delete(string path, bool recursive)
        {
            System.IO.Directory.Delete(path, recursive);
        }

        public static void Move(string sourcePath, string destinationPath, MoveOptions moveOptions)
        {
            System.IO.Directory.Move(sourcePath, destinationPath);
        }

        public static bool Exists(string path)
        {
            return System.IO.Directory.Exists(path);
        }
    }
}
