/*
 * Runs the built sync helper under mono as a separate process and checks its exit code, its
 * console text and the mirror folder afterwards. Each test instance gets its own temporary root
 * holding a watch folder and a mirror folder, and Dispose deletes the root with everything in it.
 * Sync and Run build the helper's argument list: mirror folder, event name, watch folder, full
 * path of the changed entry and, for renames, the full old path. The tests expect exit code 0 for
 * done or ignored events, 1 for a usage error and 2 when a needed source or mirror entry is
 * missing.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using Xunit;

public class SyncHelperTests : IDisposable
{
    /// <summary>
    /// Single throws when the test assembly has no SyncHelperExe metadata or more than one, so type
    /// initialization fails and every test fails with it.
    /// </summary>
    static readonly string Exe = typeof(SyncHelperTests).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>()
        .Single(a => a.Key == "SyncHelperExe").Value;

    /// <summary>
    /// xUnit creates a new instance for each test, so each test gets its own uniquely named
    /// temporary folder.
    /// </summary>
    readonly string root = Directory.CreateTempSubdirectory("synchelper").FullName;
    readonly string watch, mirror;

    public SyncHelperTests()
    {
        watch = Directory.CreateDirectory(Path.Combine(root, "watch")).FullName;
        mirror = Directory.CreateDirectory(Path.Combine(root, "mirror")).FullName;
    }

    public void Dispose() => Directory.Delete(root, true);

    static (int Code, string Output) Run(string exe, params string[] args)
    {
        var info = new ProcessStartInfo("mono") { RedirectStandardOutput = true, RedirectStandardError = true };
        info.ArgumentList.Add(exe);
        foreach (var arg in args)
            info.ArgumentList.Add(arg);
        using var process = Process.Start(info);
        // Standard output and standard error are joined so assertions find a message on either
        // stream; ExitCode is read only after WaitForExit.
        var output = process.StandardOutput.ReadToEnd() + process.StandardError.ReadToEnd();
        process.WaitForExit();
        return (process.ExitCode, output);
    }

    (int Code, string Output) Sync(string eventName, string relative, string oldRelative = null)
    {
        // Example: Sync("RENAMED", "new.txt", "old.txt") passes mirror, RENAMED, watch,
        // watch/new.txt and watch/old.txt in that order.
        var args = new[] { mirror, eventName, watch, Path.Combine(watch, relative) };
        return Run(Exe, oldRelative == null ? args : args.Append(Path.Combine(watch, oldRelative)).ToArray());
    }

    void Watched(string relative, string text = "content") => Write(Path.Combine(watch, relative), text);

    void Mirrored(string relative, string text = "old") => Write(Path.Combine(mirror, relative), text);

    static void Write(string path, string text)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        File.WriteAllText(path, text);
    }

    string MirrorPath(string relative) => Path.Combine(mirror, relative);

    [Fact]
    public void TooFewArgumentsPrintUsageAndExit1()
    {
        // Only three arguments are passed, because the changed path is left out.
        var (code, output) = Run(Exe, mirror, "NEW", watch);
        Assert.Equal(1, code);
        Assert.Contains("Parameters Usage", output);
    }

    [Fact]
    public void NewFileIsCopiedIntoMissingMirrorFolders()
    {
        Watched("a/b/file.txt");
        Assert.Equal(0, Sync("NEW", "a/b/file.txt").Code);
        Assert.Equal("content", File.ReadAllText(MirrorPath("a/b/file.txt")));
    }

    [Fact]
    public void NewFolderIsCreated()
    {
        Directory.CreateDirectory(Path.Combine(watch, "dir"));
        Assert.Equal(0, Sync("NEW", "dir").Code);
        Assert.True(Directory.Exists(MirrorPath("dir")));
    }

    [Fact]
    public void NewOfAGoneSourceDeletesTheLeftoverAndExits2()
    {
        Mirrored("gone.txt");
        Directory.CreateDirectory(MirrorPath("gonedir/inner"));
        var (code, output) = Sync("NEW", "gone.txt");
        Assert.Equal(2, code);
        Assert.Contains("is missing", output);
        Assert.False(File.Exists(MirrorPath("gone.txt")));
        // A folder missing from the watch side gets the same cleanup under MODIFIED: the leftover
        // mirror folder is removed together with its inner folder.
        Assert.Equal(2, Sync("MODIFIED", "gonedir").Code);
        Assert.False(Directory.Exists(MirrorPath("gonedir")));
    }

    [Fact]
    public void DeletedRemovesMirrorFileOrFolderAndFailsWhenNothingIsThere()
    {
        Mirrored("file.txt");
        Mirrored("dir/inner/file.txt");
        Assert.Equal(0, Sync("DELETED", "file.txt").Code);
        Assert.Equal(0, Sync("DELETED", "dir").Code);
        Assert.False(File.Exists(MirrorPath("file.txt")));
        Assert.False(Directory.Exists(MirrorPath("dir")));
        // The same folder was removed just before, so a second DELETED finds nothing to remove.
        var (code, output) = Sync("DELETED", "dir");
        Assert.Equal(2, code);
        Assert.Contains("does not exist", output);
    }

    [Fact]
    public void RenamedMovesTheMirrorEntryReplacingAFileThere()
    {
        Mirrored("old.txt", "moved");
        Mirrored("new.txt", "replaced");
        Mirrored("olddir/file.txt");
        // new.txt already exists in the mirror with "replaced", so this rename must overwrite it
        // with the text of old.txt.
        Assert.Equal(0, Sync("RENAMED", "new.txt", "old.txt").Code);
        Assert.Equal(0, Sync("RENAMED", "newdir", "olddir").Code);
        Assert.False(File.Exists(MirrorPath("old.txt")));
        Assert.Equal("moved", File.ReadAllText(MirrorPath("new.txt")));
        Assert.True(File.Exists(MirrorPath("newdir/file.txt")));
        Assert.False(Directory.Exists(MirrorPath("olddir")));
    }

    [Fact]
    public void RenamedWithoutOldMirrorEntryCopiesOrCreatesFromTheSource()
    {
        Watched("renamed.txt");
        Directory.CreateDirectory(Path.Combine(watch, "renameddir"));
        Assert.Equal(0, Sync("RENAMED", "renamed.txt", "was.txt").Code);
        Assert.Equal(0, Sync("RENAMED", "renameddir", "wasdir").Code);
        Assert.Equal("content", File.ReadAllText(MirrorPath("renamed.txt")));
        Assert.True(Directory.Exists(MirrorPath("renameddir")));
    }

    [Fact]
    public void RenamedFailsWhenNeitherExistsOrTheOldPathIsMissing()
    {
        Assert.Equal(2, Sync("RENAMED", "none.txt", "was.txt").Code);
        Watched("file.txt");
        // Without an old path, RENAMED exits with 2 and copies nothing, even though the source
        // file exists.
        Assert.Equal(2, Sync("RENAMED", "file.txt").Code);
        Assert.False(File.Exists(MirrorPath("file.txt")));
    }

    [Fact]
    public void OtherEventsAreIgnored()
    {
        Watched("file.txt");
        var (code, output) = Sync("ATTRIBUTES", "file.txt");
        Assert.Equal(0, code);
        Assert.Contains("Ignored event ATTRIBUTES", output);
        Assert.False(File.Exists(MirrorPath("file.txt")));
    }

    [Fact]
    public void ExeRunsAloneWithAlphaFSEmbedded()
    {
        // Precondition: the build output holds no AlphaFS.dll. Copying the exe alone into a new
        // folder means AlphaFS can only come from the embedded resource.
        Assert.False(File.Exists(Path.Combine(Path.GetDirectoryName(Exe), "AlphaFS.dll")));
        var alone = Path.Combine(Directory.CreateDirectory(Path.Combine(root, "alone")).FullName, Path.GetFileName(Exe));
        File.Copy(Exe, alone);
        Watched("file.txt");
        Assert.Equal(0, Run(alone, mirror, "NEW", watch, Path.Combine(watch, "file.txt")).Code);
        Assert.True(File.Exists(MirrorPath("file.txt")));
    }

    [Fact]
    public void EventNameMatchesInAnyCaseAndTrailingSeparatorsAreTrimmed()
    {
        Watched("sub/file.txt", "new");
        Mirrored("sub/file.txt");
        var sep = Path.DirectorySeparatorChar;
        // Lower-case "modified" and trailing separators on both the mirror and watch folders must
        // still map to mirror/sub/file.txt.
        Assert.Equal(0, Run(Exe, mirror + sep, "modified", watch + sep, Path.Combine(watch, "sub", "file.txt")).Code);
        Assert.Equal("new", File.ReadAllText(MirrorPath("sub/file.txt")));
        Directory.CreateDirectory(Path.Combine(watch, "dir"));
        // Here the changed path itself ends in a separator.
        Assert.Equal(0, Run(Exe, mirror + sep, "New", watch + sep, Path.Combine(watch, "dir") + sep).Code);
        Assert.True(Directory.Exists(MirrorPath("dir")));
        // A root target stays a root: with target "/" the mirror path is the path below the watched folder.
        var belowRoot = Path.Combine(mirror.TrimStart(sep), "root.txt");
        // Example: with mirror at /tmp/x/mirror, belowRoot is tmp/x/mirror/root.txt, the watched
        // file is watch/tmp/x/mirror/root.txt, and with target "/" the helper writes
        // /tmp/x/mirror/root.txt.
        Watched(belowRoot);
        Assert.Equal(0, Run(Exe, sep.ToString(), "NEW", watch, Path.Combine(watch, belowRoot)).Code);
        Assert.True(File.Exists(MirrorPath("root.txt")));
    }
}
