/*
 * Console helper that mirrors one change reported by a directory monitor from a watched folder
 * into a target folder. It maps the changed path into the target by cutting off the watched folder
 * prefix, then dispatches on the event type: NEW or MODIFIED copies a file or creates a directory,
 * DELETED removes it, and RENAMED moves it or recreates it from the local copy. Existence checks
 * consult both the AlphaFS and the System.IO file APIs, and WaitForFileLock polls until a file can
 * be opened before it is overwritten or removed. Exit code 0 means success or an ignored event, 1
 * means too few arguments and 2 means the sync failed.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Alphaleonis.Win32.Filesystem;
using AlphaleonisPath = Alphaleonis.Win32.Filesystem.Path;
using File = Alphaleonis.Win32.Filesystem.File;
using Directory = Alphaleonis.Win32.Filesystem.Directory;

namespace SyroNor.DirectoryMonitor.Sync
{
    static class Program
    {
        /// <summary>
        /// Arguments: target folder, event name, watched folder, changed path, and for renames the
        /// old path.
        /// </summary>
        static void Main(string[] args)
        {
            // Environment.Exit does not return, so the indexing of args[0] to args[3] below only
            // runs with at least four arguments.
            if (args.Length < 4)
            {
                Console.ForegroundColor = ConsoleColor.Red;
                Console.WriteLine();
                Console.WriteLine("DIRMON SYNC HELPER: Invalid number of parameters provided");
                Console.ResetColor();
                Console.WriteLine("--------------------------------------------------------------------------------------");
                Console.WriteLine(@"Parameters Usage: ""TARGET_DIRECTORY_PATH"" %event% %dirpath% %fullfile% %oldfullfile%");
                Console.WriteLine("--------------------------------------------------------------------------------------");
                Console.WriteLine();
                Environment.Exit(1);
            }

            // Under a debugger the arguments are echoed here, and Main waits for a key before it
            // exits.
            if (Debugger.IsAttached)
            {
                Console.WriteLine(@"SYNC TARGET = " + args[0]);
                Console.WriteLine(@"%event% = " + args[1]);
                Console.WriteLine(@"%dirpath% = " + args[2]);
                Console.WriteLine(@"%fullfile% = " + args[3]);
                if (args.Length == 5)
                    Console.WriteLine(@"%oldfullfile% = " + args[4]);
                else
                    Console.WriteLine(@"%oldfullfile% = <NONE>");
            }

            // NOTE all parameters label directories with a trailing directory seperator so we trim them first just to noormalize things just in case
            // The target keeps one separator, so a drive root such as D:\ stays a root and is not made drive-relative.
            var targetPath = args[0].TrimEnd(AlphaleonisPath.DirectorySeparatorChar) + AlphaleonisPath.DirectorySeparatorChar;
            // Upper-casing makes the event comparisons below case-insensitive.
            var eventType = args[1].ToUpperInvariant();
            var watchPath = args[2].TrimEnd(AlphaleonisPath.DirectorySeparatorChar);
            // With trailing separators gone, the +1 below skips exactly one separator, e.g. watch
            // "C:\w\", change "C:\w\a\b.txt" and target "D:\t\" give "C:\w" (length 4), drop 5
            // characters to "a\b.txt" and yield "D:\t\a\b.txt"; the prefix is cut by length alone,
            // so the change must lie under the watched folder.
            var eventFullPath = args[3].TrimEnd(AlphaleonisPath.DirectorySeparatorChar);
            // NOTE calculate the full path to sync (this is necessary because instead of monitoring all files it is only monitoring the parent folder being synchronised)
            var syncFullPath = AlphaleonisPath.Combine(targetPath, eventFullPath.Remove(0, watchPath.Length + 1));


            // Every exception in the branches below, including the ones thrown on purpose, is
            // printed in red and ends the run with exit code 2.
            try
            {

                if (eventType == "NEW" || eventType == "MODIFIED")
                {
                    // mustExist is true, so only an item that exists now counts as a file; IsFile
                    // and IsDirectory are never given false in this program.
                    if (IsFile(eventFullPath, true))
                    {
                        // NEW/MODIFIED FILE -> REMOTE FILE EXIST -> WAIT FOR LOCAL FILE LOCK -> WAIT FOR REMOTE FILE LOCK -> COPY LOCAL FILE OVER REMOTE FILE
                        Console.WriteLine(@"DIRMON SYNC HELPER: Copying new file '" + eventFullPath + @"' -> '" + syncFullPath + @"'");
                        WaitForFileLock(eventFullPath, 10);     // local file should be locked at this point in anycase
                        WaitForFileLock(syncFullPath, 10);      // making sure we don't copy over a lock remote file is not allowed
                        Directory.CreateDirectory(AlphaleonisPath.GetDirectoryName(syncFullPath));    // just make sure any missing dir exist to copy to (in cause of bug in dirmon, none in renames or dir creations though)
                        // The overwrite flag replaces any older copy already in the target.
                        File.Copy(eventFullPath, syncFullPath, true);
                    }
                    else if (IsDirectory(eventFullPath, true))
                    {
                        Console.WriteLine(@"DIRMON SYNC HELPER: Creating new directory '" + syncFullPath + @"'");
                        Directory.CreateDirectory(syncFullPath);
                    }
                    else
                    {
                        // The source vanished before this helper ran, so any stale copy in the
                        // target is removed.
                        if (FileExists(eventFullPath) == false && DirectoryExists(eventFullPath) == false)
                        {
                            // WaitForFileLock also returns true when no file exists at the path,
                            // so IsFile and IsDirectory decide which delete, if any, runs.
                            if (WaitForFileLock(syncFullPath, 10) && IsFile(syncFullPath, true))
                            {
                                Console.WriteLine("DIRMON SYNC HELPER: Deleting missing file '" + syncFullPath + "'");
                                File.Delete(syncFullPath);
                            }
                            else if (WaitForFileLock(syncFullPath, 10) && IsDirectory(syncFullPath, true))
                            {
                                Console.WriteLine("DIRMON SYNC HELPER: Deleting missing directory '" + syncFullPath + "'");
                                Directory.Delete(syncFullPath, true);
                            }

                            // Thrown even after a successful cleanup, so this case always exits
                            // with code 2.
                            throw new Exception(@"DIRMON SYNC HELPER: Could not sync new file '" + eventFullPath + @"' to '" + syncFullPath + @"' because the file or directory is missing");
                        }
                        else
                        {
                            // Reached when the source exists by FileExists or DirectoryExists but
                            // fails the stricter IsFile and IsDirectory checks.
                            throw new Exception(@"DIRMON SYNC HELPER: Could not sync '" + eventFullPath + @"' to '" + syncFullPath + @"'");
                        }
                    }
                }
                else if (eventType == "DELETED")
                {
                    if (WaitForFileLock(syncFullPath, 10) && IsFile(syncFullPath, true))
                    {
                        // DELETED -> REMOTE FILE EXISTS -> WAIT FOR REMOTE FILE LOCK -> DELETE REMOTE FILE
                        Console.WriteLine("DIRMON SYNC HELPER: Deleting file '" + syncFullPath + "'");
                        File.Delete(syncFullPath);
                    }
                    else if (WaitForFileLock(syncFullPath, 10) && IsDirectory(syncFullPath, true))
                    {
                        Console.WriteLine("DIRMON SYNC HELPER: Deleting directory '" + syncFullPath + "'");
                        // Recursive delete: the whole directory tree in the target is removed.
                        Directory.Delete(syncFullPath, true);
                    }
                    else
                    {
                        throw new Exception(@"DIRMON SYNC HELPER: Could not sync delete of '" + eventFullPath + @"' because '" + syncFullPath + @"' does not exist");
                    }
                }
                else if (eventType == "RENAMED")
                {
                    // The old path is mapped into the target the same way as the new one.
                    var oldEventFullPath = args[4].TrimEnd(AlphaleonisPath.DirectorySeparatorChar);
                    var oldSyncFullPath = AlphaleonisPath.Combine(targetPath, oldEventFullPath.Remove(0, watchPath.Length + 1));

                    // If the old target item exists it is moved over any item at the new name;
                    // otherwise the branches below rebuild the renamed item from the local source,
                    // so a rename whose original never reached the target still leaves the item
                    // there.
                    if (WaitForFileLock(oldSyncFullPath, 10) && IsFile(oldSyncFullPath, true))
                    {
                        // RENAMED -> REMOTE FILE EXIST -> WAIT FOR REMOTE FILE LOCK -> RENAME REMOTE FILE (NOTE: no further events will follow on the same file)
                        Console.WriteLine("DIRMON SYNC HELPER: Renaming file '" + oldSyncFullPath + "' -> " + syncFullPath);
                        File.Move(oldSyncFullPath, syncFullPath, MoveOptions.ReplaceExisting);
                    }
                    else if (WaitForFileLock(oldSyncFullPath, 10) && IsDirectory(oldSyncFullPath, true))
                    {
                        Console.WriteLine("DIRMON SYNC HELPER: Renaming directory '" + oldSyncFullPath + "' -> " + syncFullPath);
                        Directory.Move(oldSyncFullPath, syncFullPath, MoveOptions.ReplaceExisting);
                    }
                    else if (IsFile(eventFullPath, true))
                    {
                        Console.WriteLine(@"DIRMON SYNC HELPER: Copying missing renamed file '" + eventFullPath + @"' -> '" + syncFullPath + @"'");
                        WaitForFileLock(eventFullPath, 10);     // local file should be locked at this point in anycase
                        WaitForFileLock(syncFullPath, 10);      // making sure we don't copy over a lock remote file is not allowed
                        File.Copy(eventFullPath, syncFullPath, true);
                    }
                    else if (IsDirectory(eventFullPath, true))
                    {
                        Console.WriteLine(@"DIRMON SYNC HELPER: Creating missing renamed directory '" + syncFullPath + @"'");
                        Directory.CreateDirectory(syncFullPath);
                    }
                    else
                    {
                        throw new Exception(@"DIRMON SYNC HELPER: Could not sync rename of '" + oldEventFullPath + @"' because '" + eventFullPath + @"' does not exist");
                    }
                }
                else
                {
                    // Unknown event types are only reported, and the run still exits with code 0.
                    Console.ForegroundColor = ConsoleColor.Yellow;
                    Console.WriteLine();
                    Console.WriteLine("Ignored event " + args[1]);
                    Console.WriteLine();
                    Console.ResetColor();
                }
            }
            catch (Exception ex)
            {
                Console.ForegroundColor = ConsoleColor.Red;
                Console.WriteLine();
                Console.WriteLine(ex.Message);
                Console.WriteLine();
                Console.ResetColor();

                Environment.Exit(2);
            }
            
            if (Debugger.IsAttached)
            {
                // Keeps the console open under a debugger until a key is pressed.
                Console.ReadKey(true);
            }

            Environment.Exit(0);
        }

        /// <summary>
        /// With mustExist true, returns true only for an existing path carrying the Directory
        /// attribute; with false it also accepts any path without an extension, e.g. "C:\w\notes".
        /// </summary>
        static bool IsDirectory(string fullPath, bool mustExist)
        {
            if (string.IsNullOrEmpty(fullPath))
                return false;

            var isdir = DirectoryExists(fullPath) && File.GetAttributes(fullPath).HasFlag(FileAttributes.Directory);

            return mustExist ? isdir : isdir || string.IsNullOrEmpty(AlphaleonisPath.GetExtension(fullPath));
        }

        /// <summary>
        /// Counts as a file anything FileExists reports, or a path DirectoryExists reports that
        /// lacks the Directory attribute; with mustExist false any path with an extension such as
        /// ".txt" also counts.
        /// </summary>
        static bool IsFile(string fullPath, bool mustExist)
        {
            if (string.IsNullOrEmpty(fullPath))
                return false;

            var isfile = (FileExists(fullPath) || (DirectoryExists(fullPath) && !File.GetAttributes(fullPath).HasFlag(FileAttributes.Directory)));

            return mustExist ? isfile : isfile || !string.IsNullOrEmpty(AlphaleonisPath.GetExtension(fullPath));
        }

        /// <summary>
        /// Returns true at once when no file is at the path, true when the file opens for reading
        /// and false when access is denied; other I/O errors are retried after a one-second sleep.
        /// </summary>
        static bool WaitForFileLock(string path, int timeInSeconds)
        {
            if (string.IsNullOrEmpty(path))
                return false;

            var count = 0;
            while (true)
            {
                if (FileNotExists(path))
                    return true;

                try
                {
                    File.OpenRead(path).Dispose();
                    return true;
                }
                catch (UnauthorizedAccessException)
                {
                    return false;
                }
                catch (System.IO.IOException ex)
                {
                    count += 1;

                    // error codes: 32 = sharing violation = file/directory is being copied right now, 33 = lock violation = a process has a file lock for a portion of the file/directory
                    if (count >= timeInSeconds && !ex.Message.StartsWith("(32)", StringComparison.OrdinalIgnoreCase) && !ex.Message.StartsWith("(33)", StringComparison.OrdinalIgnoreCase))
                        return false;
                    Thread.Sleep(1000);
                }
            } 
        }

        static bool FileExists(string path)
        {
            // True when either AlphaFS or System.IO reports the file, so one API failing to see it
            // is not enough to call it missing.
            return File.Exists(path) || System.IO.File.Exists(path);
        }

        static bool DirectoryExists(string path)
        {
            return Directory.Exists(path) || System.IO.Directory.Exists(path);
        }

        static bool FileNotExists(string path)
        {
            // The exact negation of FileExists: true only when neither API sees the file.
            return !File.Exists(path) && !System.IO.File.Exists(path);
        }

        static bool DirectoryNotExists(string path)
        {
            return !Directory.Exists(path) && !System.IO.Directory.Exists(path);
        }
    }
}
