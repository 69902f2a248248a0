/*
 * Runs the updater end to end under Wine and checks what it leaves on disk. Each test builds a
 * fresh install with Case and writes a zip with Zip, whose _update/files.json hashes come from a
 * separate listed set, so a package can be made to fail its check on purpose. It then starts
 * run.sh through Run with Windows-style paths from Win and inspects the files, the backup folder
 * and the JSON markers. All helpers share the fixed paths below, which are derived from this
 * source file's location, and the shared error log is deleted before each run so a later read sees
 * only that run's messages.
 */
using System.Diagnostics;
using System.IO.Compression;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text.Json;
using Xunit;

namespace PoeAutoPricerUpdater.Tests;

/// <summary>
/// Starts the published updater under Wine through run.sh, as the program starts it, on installs
/// and packages under the project's Wine prefix, with the stand-in from stubs/ as the program.
/// The tests of one class run one at a time.
/// </summary>
public class UpdaterTests
{
    /// <summary>
    /// File name every full package must contain; Case and the tests put the StandIn bytes under
    /// it.
    /// </summary>
    private const string Exe = "PoeAutoPricerMVP.exe";
    /// <summary>
    /// The repository root is the parent of the folder holding this source file, so the paths hold
    /// whatever working directory the test host uses.
    /// </summary>
    private static readonly string Repo = Path.GetDirectoryName(TestsDir())!;
    private static readonly string Prefix = Path.Combine(Repo, "out", "wine");
    private static readonly string DriveC = Path.Combine(Prefix, "drive_c");
    /// <summary>
    /// This is the current user's Windows temp folder inside the prefix; the error log and the
    /// PoeAutoPricerUpdate_* folders checked by AssertCleanedUp live here.
    /// </summary>
    private static readonly string Temp = Path.Combine(DriveC, "users", Environment.UserName, "Temp");
    private static readonly string ErrorLog = Path.Combine(Temp, "PoeAutoPricerUpdate_error.log");
    /// <summary>
    /// Read once when the class loads; if the file is absent, every test fails when the type
    /// initializes.
    /// </summary>
    private static readonly byte[] StandIn = File.ReadAllBytes(Path.Combine(Repo, "out", "standin", Exe));
    /// <summary>
    /// These three contents mark where a file came from: the install before update, the package, or
    /// user data that must survive.
    /// </summary>
    private static readonly byte[] Old = "old"u8.ToArray(), New = "new"u8.ToArray(), User = "user"u8.ToArray();

    [Fact]
    public void FullUpdateInstallsWrappedPackageAndKeepsUserData()
    {
        string c = Case("full"), app = c + "/app";
        var listed = new Dictionary<string, byte[]> { [Exe] = StandIn, ["_internal/a.dll"] = New };
        // Entries sit under a v2/ top folder, and settings.json and records/r.json are zipped but
        // left out of the manifest; the asserts expect the top folder stripped and the user's
        // copies of those two files kept.
        Zip(c + "/full.zip", new(listed) { ["settings.json"] = New, ["records/r.json"] = New }, listed, "v2/");

        // Paths are passed in Windows form because the updater runs inside the Wine prefix.
        Assert.Equal(0, Run("-root", Win(app), "-zip", Win(c + "/full.zip"), "-fromversion", "1.0", "-toversion", "2.0"));

        // Single throws unless exactly one backup_before_update_* folder exists.
        string backup = Backup(app);
        Assert.True(File.Exists(backup + "/" + Exe));
        Assert.Equal("old", Text(backup + "/_internal/a.dll"));
        Assert.Equal("new", Text(app + "/_internal/a.dll"));
        Assert.Equal("user", Text(app + "/settings.json"));
        Assert.Equal("user", Text(app + "/records/r.json"));
        Assert.Equal("2.0", Json(app + "/_update/pending.json").GetProperty("to").GetString());
        Assert.Equal("2.0", Json(app + "/_update/started.ok").GetProperty("version").GetString());
        Assert.Equal("2.0", Json(app + "/_update/installer.ok").GetProperty("version").GetString());
        Assert.Contains("--post-update", Text(app + "/standin.log"));
        AssertCleanedUp(app);
    }

    [Fact]
    public void PatchUpdateBacksUpListsAddedAndDeletesListedFiles()
    {
        string c = Case("patch"), app = c + "/app";
        File.WriteAllText(c + "/keep.txt", "outside");
        // Delete list with CRLF lines: a file inside the install, one outside it through ..\ and a
        // user record; only the first is removed (with a backup copy), and the list file itself is
        // gone afterwards.
        File.WriteAllText(c + "/x.delete.txt", "old.txt\r\n..\\keep.txt\r\nrecords/r.json\r\n");
        var listed = new Dictionary<string, byte[]> { ["_internal/a.dll"] = New, ["newdir/b.txt"] = New };
        Zip(c + "/patch.zip", new(listed) { ["settings.json"] = New }, listed);

        // Kind and mandatory values appear here and below in several spellings ("Partial",
        // "patch", "true", "True"), and each run is expected to succeed.
        Assert.Equal(0, Run("-root", Win(app), "-zip", Win(c + "/patch.zip"), "-packagekind", "Partial",
            "-deletelist", Win(c + "/x.delete.txt"), "-toversion", "2.1"));

        string backup = Backup(app);
        Assert.Equal("old", Text(backup + "/_internal/a.dll"));
        Assert.Equal("new", Text(app + "/_internal/a.dll"));
        Assert.Equal("new", Text(app + "/newdir/b.txt"));
        // The backup records the folders and files the patch created, with backslash separators;
        // the patch-failure test shows such additions removed again.
        var added = Json(backup + "/_patch_added.json");
        Assert.Equal(["newdir"], Strings(added.GetProperty("dirs")));
        Assert.Equal(["newdir\\b.txt"], Strings(added.GetProperty("files")));
        Assert.Equal("user", Text(app + "/settings.json"));
        Assert.False(File.Exists(app + "/old.txt"));
        Assert.Equal("old", Text(backup + "/old.txt"));
        Assert.True(File.Exists(c + "/keep.txt"));
        Assert.True(File.Exists(app + "/records/r.json"));
        Assert.False(File.Exists(c + "/x.delete.txt"));
        Assert.Equal("2.1", Json(app + "/_update/installer.ok").GetProperty("version").GetString());
        AssertCleanedUp(app);
    }

    [Fact]
    public void FullUpdateFailingItsCheckMovesOldEntriesBackAndRestartsOldExe()
    {
        string c = Case("fullfail"), app = c + "/app";
        // Manifest text before the run, to prove it is restored after the failed check.
        string manifest = Text(app + "/_update/files.json");
        var files = new Dictionary<string, byte[]> { [Exe] = StandIn, ["_internal/a.dll"] = New };
        // The zip holds new a.dll but the manifest hashes the old bytes, so the package fails its
        // check.
        Zip(c + "/full.zip", files, new(files) { ["_internal/a.dll"] = Old });

        Assert.Equal(0, Run("-root", Win(app), "-zip", Win(c + "/full.zip"), "-toversion", "2.0", "-mandatory", "true"));

        Assert.Equal("old", Text(app + "/_internal/a.dll"));
        Assert.Equal(manifest, Text(app + "/_update/files.json"));
        Assert.True(File.Exists(app + "/" + Exe));
        // The backup folder remains but is empty once the old entries are moved back.
        Assert.Empty(Directory.GetFileSystemEntries(Backup(app)));
        AssertFailure(app, "full", "2.0", true);
        // The old program restarts asynchronously, so its log is polled for the --update-failed
        // argument.
        WaitFor(() => File.Exists(app + "/standin.log") && Text(app + "/standin.log").Contains("--update-failed"));
        AssertCleanedUp(app);
    }

    [Fact]
    public void PatchUpdateFailingItsCheckUndoesCopiesAndDeletions()
    {
        string c = Case("patchfail"), app = c + "/app";
        string manifest = Text(app + "/_update/files.json");
        File.WriteAllText(c + "/x.delete.txt", "old.txt");
        var files = new Dictionary<string, byte[]> { ["_internal/a.dll"] = New, ["newdir/sub/b.txt"] = New };
        Zip(c + "/patch.zip", files, new(files) { ["_internal/a.dll"] = Old });

        Assert.Equal(0, Run("-root", Win(app), "-zip", Win(c + "/patch.zip"), "-packagekind", "patch",
            "-deletelist", Win(c + "/x.delete.txt"), "-toversion", "2.1", "-mandatory", "True"));

        Assert.Equal("old", Text(app + "/_internal/a.dll"));
        Assert.Equal("old", Text(app + "/old.txt"));
        Assert.False(Directory.Exists(app + "/newdir"));
        Assert.Equal(manifest, Text(app + "/_update/files.json"));
        // The backup keeps the saved manifest under _update_saved even though the install's copy
        // is restored.
        Assert.True(File.Exists(Backup(app) + "/_update_saved/files.json"));
        AssertFailure(app, "patch", "2.1", false);
        AssertCleanedUp(app);
    }

    [Fact]
    public void RunningParentIsEndedAfterItsWaitBeforeInstalling()
    {
        string c = Case("parent"), app = c + "/app";
        Put(c + "/parent", Exe, StandIn);
        Put(c + "/parent", "_update/pending.json", "{\"to\":\"1.0\",\"stamp\":\"s\"}"u8.ToArray());
        // The parent is started directly with wine64 in the same prefix; WINEDEBUG=-all silences
        // Wine's debug output.
        var info = new ProcessStartInfo("/usr/lib/wine/wine64") { ArgumentList = { Win(c + "/parent/" + Exe), "--post-update" } };
        info.Environment["WINEPREFIX"] = Prefix;
        info.Environment["WINEDEBUG"] = "-all";
        using var parent = Process.Start(info)!;
        string started = c + "/parent/_update/started.ok";
        // Waits for the closing brace so a partly written started.ok is never parsed.
        WaitFor(() => File.Exists(started) && Text(started).EndsWith('}'));
        // GetRawText keeps the numeric pid as plain text for the command line.
        string pid = Json(started).GetProperty("pid").GetRawText();
        var files = new Dictionary<string, byte[]> { [Exe] = StandIn, ["_internal/a.dll"] = New };
        Zip(c + "/full.zip", files, files);

        // With a one-second wait, the updater must end the still-running parent before installing;
        // the parent then has 10 seconds to exit.
        Assert.Equal(0, Run("-parentpid", pid, "-parentwaitseconds", "1", "-root", Win(app),
            "-zip", Win(c + "/full.zip"), "-toversion", "2.0"));

        Assert.True(parent.WaitForExit(10_000));
        Assert.Equal("new", Text(app + "/_internal/a.dll"));
        Assert.True(File.Exists(app + "/_update/installer.ok"));
    }

    [Fact]
    public void RefusedInputLeavesInstallUnchangedAndLogsTheError()
    {
        string c = Case("refused"), app = c + "/app";
        // Fingerprint of the untouched install that every refused case must leave as it is.
        string before = Snapshot(app);
        var noExe = new Dictionary<string, byte[]> { ["_internal/a.dll"] = New };
        Zip(c + "/noexe.zip", noExe, noExe);
        Zip(c + "/dots.zip", new() { [Exe] = StandIn, ["../evil.txt"] = New }, []);
        // A file named _internal, where the install has a folder of that name.
        Zip(c + "/conflict.zip", new() { ["_internal"] = New }, []);
        (string[] Args, string Message)[] cases =
        [
            (["-root", Win(c + "/missing"), "-zip", Win(c + "/noexe.zip")], "找不到安装目录"),
            (["-root", Win(app), "-zip", Win(c + "/missing.zip")], "找不到更新包"),
            (["-root", Win(app), "-zip", Win(c + "/noexe.zip")], "更新包缺少 " + Exe),
            (["-root", Win(app), "-zip", Win(c + "/dots.zip")], "更新包含非法路径"),
            // A patch with a file where the install has a folder is refused before any copy.
            (["-root", Win(app), "-zip", Win(c + "/conflict.zip"), "-packagekind", "patch"], "补丁路径类型冲突"),
        ];
        // Refusals still exit with 0; the reason shows only in the error log, and the tree must
        // match the snapshot.
        foreach (var (args, message) in cases)
        {
            File.Delete(ErrorLog);
            Assert.Equal(0, Run(args));
            Assert.Contains(message, Text(ErrorLog));
            Assert.Equal(before, Snapshot(app));
            AssertCleanedUp(app);
        }
    }

    /// <summary>
    /// The parameter is filled in at build time with this file's path; callers pass nothing.
    /// </summary>
    private static string TestsDir([CallerFilePath] string file = "") => Path.GetDirectoryName(file)!;

    /// <summary>
    /// Makes a new folder C:\t\name holding an install of the stand-in in app\.
    /// </summary>
    private static string Case(string name)
    {
        string c = Path.Combine(DriveC, "t", name);
        // Removes a previous run's folder so leftovers cannot change the outcome.
        if (Directory.Exists(c)) Directory.Delete(c, true);
        var old = new Dictionary<string, byte[]> { [Exe] = StandIn, ["_internal/a.dll"] = Old };
        var install = new Dictionary<string, byte[]>(old)
        {
            ["settings.json"] = User, ["records/r.json"] = User, ["old.txt"] = Old, ["_update/files.json"] = Manifest(old)
        };
        foreach (var (rel, data) in install) Put(c + "/app", rel, data);
        File.Delete(ErrorLog);
        return c;
    }

    private static void Put(string dir, string rel, byte[] data)
    {
        string path = Path.Combine(dir, rel);
        // Creates any missing parent folders, e.g. app/records for records/r.json.
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllBytes(path, data);
    }

    /// <summary>
    /// Produces {"files":{"rel":{"sha256":"HEX"}}} with upper-case hex digests, keyed by the
    /// relative paths as given.
    /// </summary>
    private static byte[] Manifest(Dictionary<string, byte[]> files) => JsonSerializer.SerializeToUtf8Bytes(new
    {
        files = files.ToDictionary(f => f.Key, f => new { sha256 = Convert.ToHexString(SHA256.HashData(f.Value)) })
    });

    /// <summary>
    /// Writes a package of the files under top, with an _update/files.json made from listed.
    /// </summary>
    private static void Zip(string path, Dictionary<string, byte[]> files, Dictionary<string, byte[]> listed, string top = "")
    {
        using var zip = ZipFile.Open(path, ZipArchiveMode.Create);
        // The manifest entry is added last, replacing any files.json in files, and is placed under
        // top like the rest.
        foreach (var (rel, data) in new Dictionary<string, byte[]>(files) { ["_update/files.json"] = Manifest(listed) })
        {
            using var stream = zip.CreateEntry(top + rel).Open();
            stream.Write(data);
        }
    }

    /// <summary>
    /// Example: DriveC/t/full/app becomes C:\t\full\app; only paths under DriveC map correctly.
    /// </summary>
    private static string Win(string path) => "C:\\" + Path.GetRelativePath(DriveC, path).Replace('/', '\\');

    private static int Run(params string[] args)
    {
        // run.sh goes first, then the updater arguments unchanged in order.
        var info = new ProcessStartInfo("bash") { ArgumentList = { Path.Combine(Repo, "run.sh") } };
        foreach (string arg in args) info.ArgumentList.Add(arg);
        info.Environment["POE_UPDATER_NO_UI"] = "1";
        using var process = Process.Start(info)!;
        // Fails the test if run.sh takes longer than five minutes.
        Assert.True(process.WaitForExit(300_000));
        return process.ExitCode;
    }

    private static void WaitFor(Func<bool> condition)
    {
        // Polls every 200 ms and fails after 60 seconds.
        var deadline = DateTime.Now.AddSeconds(60);
        while (!condition()) { Assert.True(DateTime.Now < deadline); Thread.Sleep(200); }
    }

    private static string Text(string path) => File.ReadAllText(path);

    private static JsonElement Json(string path) => JsonDocument.Parse(Text(path)).RootElement;

    private static IEnumerable<string?> Strings(JsonElement array) => array.EnumerateArray().Select(e => e.GetString());

    private static string Backup(string app) => Directory.GetDirectories(app, "backup_before_update_*").Single();

    /// <summary>
    /// Sorted relative paths, with a SHA-256 for files and bare names for folders, so equal strings
    /// mean the same tree and contents; backup folders are left out of the comparison.
    /// </summary>
    private static string Snapshot(string dir) => string.Join("\n",
        Directory.GetFileSystemEntries(dir, "*", SearchOption.AllDirectories)
            .Select(p => Path.GetRelativePath(dir, p))
            .Where(rel => !rel.StartsWith("backup_before_update_"))
            .Order()
            .Select(rel => File.Exists(Path.Combine(dir, rel))
                ? rel + " " + Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(Path.Combine(dir, rel))))
                : rel));

    private static void AssertFailure(string app, string kind, string version, bool mandatory)
    {
        // Failure record the updater writes after a rejected package; reason, kind, version and
        // mandatory must match the run.
        var failure = Json(app + "/_update/last_failure.json");
        Assert.Equal("verify", failure.GetProperty("reason").GetString());
        Assert.Equal(kind, failure.GetProperty("kind").GetString());
        Assert.Equal(version, failure.GetProperty("version").GetString());
        Assert.Equal(mandatory, failure.GetProperty("mandatory").GetBoolean());
        // A failed update must not leave pending.json behind.
        Assert.False(File.Exists(app + "/_update/pending.json"));
    }

    private static void AssertCleanedUp(string app)
    {
        Assert.False(File.Exists(app + "/_update/installing.json"));
        // No PoeAutoPricerUpdate_* working folder may remain in the prefix's temp folder.
        Assert.Empty(Directory.GetDirectories(Temp, "PoeAutoPricerUpdate_*"));
    }
}
