/*
 * Installs a zip update into an existing installation, as either a full replacement or a patch,
 * and rolls the installation back if the update fails. Main writes an install lock and calls Run.
 * Run waits for the old program to exit and extracts the package into a timestamped temp work
 * folder. It backs up everything it will replace into a backup_before_update_ folder under the
 * install root, copies the new files, checks them against _update/files.json, and launches the new
 * executable with --post-update. The new process must write a matching _update/started.ok and keep
 * it for three seconds. Otherwise CompleteFailure stops it, undoes the changes from the backup,
 * records the failure and relaunches with --update-failed. Marker files under _update are the
 * state this program shares with the installed program.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.IO.Compression;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace PoeAutoPricerUpdater;

internal static class Program
{
    /// <summary>
    /// Top-level names of user data; full installs skip them when copying, and patch copies,
    /// restores and deletions skip any path whose first segment is one of them.
    /// </summary>
    private static readonly string[] Preserve =
    [
        "settings.json", "records", "stats", "diagnostics", "pricebook.latest.json",
        "price_rules.json", "pricebook_server.json", "calibration"
    ];

    /// <summary>
    /// Case-insensitive, matching how Windows compares file names.
    /// </summary>
    private static readonly HashSet<string> PreserveSet = new(Preserve, StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Adds the backup's own bookkeeping names, so walking a backup folder in RestorePatchBackup
    /// never copies the added-file list or the saved _update copy back into the install root.
    /// </summary>
    private static readonly HashSet<string> ProtectedHeads = new(
        Preserve.Concat(["_patch_added.json", "_update_saved"]),
        StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Names moved into the backup before a full install; the empty entry stands for the executable
    /// name taken from the options.
    /// </summary>
    private static readonly string[] FullMoveNames =
        ["", "_internal", "WgcCaptureHelper", "price_rules.template.json", "_update"];

    /// <summary>
    /// Set by Run as soon as the work folder path is chosen, so Main can still delete that folder
    /// when Run throws before returning it.
    /// </summary>
    private static string CurrentWork = "";
    /// <summary>
    /// Prefers the TEMP variable and falls back to Path.GetTempPath when it is unset or empty.
    /// </summary>
    private static string TempDir =>
        Environment.GetEnvironmentVariable("TEMP") is { Length: > 0 } value
            ? value
            : Path.GetTempPath();
    private static string ErrorLogPath => Path.Combine(TempDir, "PoeAutoPricerUpdate_error.log");

    /// <summary>
    /// Always returns 0, even on failure; failures are reported through the message box, the temp
    /// log and _update/last_failure.json instead. The finally block tries to remove the work
    /// folder, the delete list and the install lock on every path.
    /// </summary>
    private static int Main(string[] args)
    {
        var options = Options.Parse(args);
        string installRoot = "";
        // Captured once so that every rewrite of the lock in Run keeps the same started_at value.
        long installStartedAt = EpochSeconds();
        string updateWork = "";

        try
        {
            // If the root does not exist, this throws before installRoot is assigned, and
            // RemoveInstallLock then returns early on the empty string.
            installRoot = ResolveDirectory(options.Root);
            WriteInstallLock(installRoot, options.ToVersion, installStartedAt);
            updateWork = Run(options, installRoot, installStartedAt);
            return 0;
        }
        catch (Exception ex)
        {
            // Run returns the work path on its normal paths; after an exception, the value set in
            // CurrentWork is the only record of it.
            updateWork = CurrentWork;
            AppendLog($"[{DateTime.Now}] {ex.Message}");
            ShowError("自动更新失败: " + ex.Message + "\r\n日志: " + ErrorLogPath);
            return 0;
        }
        finally
        {
            // Run returns "" when the parent never exits; CurrentWork is also still "" then,
            // because no work folder was created.
            RemoveUpdateWork(updateWork.Length > 0 ? updateWork : CurrentWork);
            RemoveUsedDeleteList(options.DeleteList);
            RemoveInstallLock(installRoot);
        }
    }

    /// <summary>
    /// Setting POE_UPDATER_NO_UI to 1 suppresses the dialog; any failure to show it is swallowed.
    /// </summary>
    private static void ShowError(string text)
    {
        if (Environment.GetEnvironmentVariable("POE_UPDATER_NO_UI") == "1")
        {
            return;
        }

        try
        {
            MessageBox(0, text, "PoeAutoPricerMVP", 0x00010000);
        }
        catch
        {
        }
    }

    [DllImport("user32.dll", EntryPoint = "MessageBoxW", CharSet = CharSet.Unicode)]
    private static extern int MessageBox(nint hWnd, string text, string caption, uint type);

    /// <summary>
    /// Errors while logging are swallowed so they cannot hide the error being reported.
    /// </summary>
    private static void AppendLog(string line)
    {
        try { File.AppendAllText(ErrorLogPath, line + "\r\n", new UTF8Encoding(false)); } catch { }
    }

    private static long EpochSeconds() => DateTimeOffset.UtcNow.ToUnixTimeSeconds();

    /// <summary>
    /// Returns the temp work folder for Main to delete, or "" when nothing was extracted.
    /// </summary>
    private static string Run(Options o, string lockRoot, long lockStartedAt)
    {
        // Waits ParentWaitSeconds for the old program, then kills it and waits another 10 seconds.
        // If it is still running, the failure is recorded and the app is relaunched before any
        // install file, work folder or backup is touched.
        if (o.ParentPid > 0)
        {
            WaitForExit(o.ParentPid, o.ParentWaitSeconds * 1000);
            if (IsAlive(o.ParentPid))
            {
                try { Process.GetProcessById(o.ParentPid).Kill(); } catch { }
                WaitForExit(o.ParentPid, 10000);
                if (IsAlive(o.ParentPid))
                {
                    string root = ResolveDirectory(o.Root);
                    bool patch = IsPatchKind(o.PackageKind);
                    WriteFailure(root, o.ToVersion, patch ? "patch" : "full",
                        "parent_alive", o.Mandatory, "旧程序没有退出，未改动安装文件");
                    try { StartInstalled(root, o.ExeName, "--update-failed"); } catch { }
                    return "";
                }
            }
        }

        string rootPath = ResolveDirectory(o.Root);
        string zipPath = ResolveFile(o.Zip);
        // Second-resolution stamp shared by the work folder, the backup folder, pending.json and
        // the started.ok check.
        string stamp = DateTime.Now.ToString("yyyyMMdd_HHmmss");
        string work = Path.Combine(TempDir, "PoeAutoPricerUpdate_" + stamp);
        CurrentWork = work;
        string extract = Path.Combine(work, "extract");
        Directory.CreateDirectory(extract);
        ExtractPackage(zipPath, extract);

        bool isPatch = IsPatchKind(o.PackageKind);
        string kind = isPatch ? "patch" : "full";
        // When the executable is not at the archive root, the first subfolder in case-insensitive
        // name order that contains it becomes the package root; only one level down is searched.
        string packageRoot = extract;
        if (!File.Exists(Path.Combine(packageRoot, o.ExeName)))
        {
            foreach (string child in SortedDirs(extract))
            {
                if (File.Exists(Path.Combine(child, o.ExeName)))
                {
                    packageRoot = child;
                    break;
                }
            }
        }

        // Only full packages must carry the executable; a patch may omit it and then copies from
        // the extract root.
        if (!isPatch && !File.Exists(Path.Combine(packageRoot, o.ExeName)))
        {
            throw new InvalidOperationException("更新包缺少 " + o.ExeName);
        }

        // The backup lives inside the install root and is created for both kinds; it is left in
        // place after success and after rollback.
        string backup = Path.Combine(rootPath, "backup_before_update_" + stamp);
        Directory.CreateDirectory(backup);
        var movedNames = new List<string>();
        List<PatchEntry>? patchEntries = null;

        // The patch entries are listed once, with all path and type checks done by ToList, before
        // any file changes. The added list is built from what does not exist yet and is saved
        // first, so Undo knows which new files and folders to delete.
        if (isPatch)
        {
            patchEntries = GetPatchCopyEntries(packageRoot, rootPath).ToList();
            var (addedDirs, addedFiles) = GetPatchAddedList(patchEntries, rootPath);
            WriteJsonAtomically(Path.Combine(backup, "_patch_added.json"), JsonObject(
                ("dirs", JsonArray(addedDirs)),
                ("files", JsonArray(addedFiles))));
        }

        try
        {
            if (isPatch)
            {
                // An existing _update folder is copied into the backup first, because the patch
                // may overwrite files in it and Undo restores it from _update_saved.
                string saved = Path.Combine(rootPath, "_update");
                if (Directory.Exists(saved))
                {
                    string savedBackup = Path.Combine(backup, "_update_saved");
                    Directory.CreateDirectory(savedBackup);
                    RestorePatchBackup(saved, savedBackup);
                }
                CopyPatchTree(rootPath, backup, patchEntries!);
                // The delete list is optional and runs after copying; each file it removes is
                // first copied into the backup.
                if (o.DeleteList.Length > 0 && File.Exists(o.DeleteList))
                {
                    RemovePatchDeletions(o.DeleteList, rootPath, backup);
                }
            }
            else
            {
                // Full install: each listed name that exists is moved, not copied, into the
                // backup, and recorded so that Undo moves back only those names.
                foreach (string name in FullMoveNames)
                {
                    string leaf = name.Length == 0 ? o.ExeName : name;
                    string source = Path.Combine(rootPath, leaf);
                    if (File.Exists(source) || Directory.Exists(source))
                    {
                        MovePath(source, Path.Combine(backup, leaf));
                        movedNames.Add(leaf);
                    }
                }
                // Moving _update into the backup also takes installing.json with it, so the lock
                // is rewritten. It is rewritten again after the copy, because the package's own
                // _update folder replaces the whole existing one.
                WriteInstallLock(rootPath, o.ToVersion, lockStartedAt);
                CopyUpdateTree(packageRoot, rootPath);
                WriteInstallLock(rootPath, o.ToVersion, lockStartedAt);
            }
        }
        catch (Exception ex)
        {
            // Any copy error rolls back and relaunches the old version; if the rollback itself
            // fails, CompleteFailure rethrows to Main.
            CompleteFailure(isPatch, backup, rootPath, o.ExeName, o.ToVersion, kind,
                "copy", o.Mandatory, ex.Message, null, movedNames);
            return work;
        }

        // Checks the installed tree against the manifest that is now in the install root; a
        // non-empty result is the error message.
        string error = VerifyFiles(rootPath);
        if (error.Length > 0)
        {
            CompleteFailure(isPatch, backup, rootPath, o.ExeName, o.ToVersion, kind,
                "verify", o.Mandatory, error, null, movedNames);
            return work;
        }

        // pending.json is written before launch. Stale started.ok and installer.ok files are
        // removed so that only markers written for this launch can count.
        WritePending(rootPath, o.FromVersion, o.ToVersion, stamp, backup, work, zipPath, kind);
        foreach (string marker in new[] { "started.ok", "installer.ok" })
        {
            string path = Path.Combine(rootPath, "_update", marker);
            if (File.Exists(path)) File.Delete(path);
        }

        Process? proc;
        try
        {
            proc = StartInstalled(rootPath, o.ExeName, "--post-update");
        }
        catch (Exception ex)
        {
            CompleteFailure(isPatch, backup, rootPath, o.ExeName, o.ToVersion, kind,
                "start", o.Mandatory, ex.Message, null, movedNames);
            return work;
        }

        // If the new process is still running when the first wait ends without a valid marker, it
        // gets one more 60-second wait.
        bool started = WaitStarted(proc, rootPath, o.ToVersion, stamp, o.StartupWaitSeconds);
        bool alive = false;
        try { proc.Refresh(); alive = !proc.HasExited; } catch { alive = false; }
        if (!started && alive)
        {
            started = WaitStarted(proc, rootPath, o.ToVersion, stamp, 60);
        }

        if (!started)
        {
            CompleteFailure(isPatch, backup, rootPath, o.ExeName, o.ToVersion, kind,
                "start", o.Mandatory, "新版本没有正常启动", proc, movedNames);
            return work;
        }

        // Success is recorded with the new process id; pending.json is left in place.
        WriteJsonAtomically(Path.Combine(rootPath, "_update", "installer.ok"), JsonObject(
            ("version", JsonStr(o.ToVersion)), ("stamp", JsonStr(stamp)), ("pid", proc.Id.ToString())));
        return work;
    }

    /// <summary>
    /// Case-insensitive; any other value, including empty, selects a full install.
    /// </summary>
    private static bool IsPatchKind(string kind)
    {
        string value = kind.ToLowerInvariant();
        return value is "patch" or "incremental" or "partial";
    }

    /// <summary>
    /// A missing pid (ArgumentException) counts as exited; a Win32Exception from querying the
    /// process counts as still running, so callers keep waiting or try to kill it.
    /// </summary>
    private static bool IsAlive(int pid)
    {
        try
        {
            using var process = Process.GetProcessById(pid);
            return !process.HasExited;
        }
        catch (ArgumentException) { return false; }
        catch (Win32Exception) { return true; }
        catch (InvalidOperationException) { return false; }
    }

    /// <summary>
    /// Polls every 100 ms; a negative timeout is clamped to 0, which leaves at most one check. For
    /// example, 5000 ms allows about 50 polls.
    /// </summary>
    private static void WaitForExit(int pid, int milliseconds)
    {
        var deadline = DateTime.UtcNow.AddMilliseconds(Math.Max(milliseconds, 0));
        while (IsAlive(pid) && DateTime.UtcNow < deadline)
        {
            Thread.Sleep(100);
        }
    }

    /// <summary>
    /// Runs the executable from the install root with it as the working directory; a null result
    /// from Process.Start becomes an exception.
    /// </summary>
    private static Process StartInstalled(string rootPath, string exeName, string argument)
    {
        var info = new ProcessStartInfo
        {
            FileName = Path.Combine(rootPath, exeName),
            WorkingDirectory = rootPath,
            Arguments = argument,
            UseShellExecute = true
        };
        return Process.Start(info) ?? throw new InvalidOperationException("无法启动 " + exeName);
    }

    /// <summary>
    /// Kills the process and waits up to 5 seconds for it to exit; all errors are ignored because
    /// this runs on the failure path.
    /// </summary>
    private static void StopProcess(Process? proc)
    {
        if (proc is null) return;
        try
        {
            if (!proc.HasExited) { try { proc.Kill(); } catch { } proc.WaitForExit(5000); }
        }
        catch { }
    }

    /// <summary>
    /// The marker counts only if its version, stamp and pid all match this launch; an empty stamp,
    /// an unreadable file or bad JSON gives false. The pid may be stored as a string or a number.
    /// </summary>
    private static bool TestStarted(string rootPath, string version, string stamp, int pid)
    {
        string marker = Path.Combine(rootPath, "_update", "started.ok");
        if (!File.Exists(marker)) return false;
        try
        {
            using var doc = JsonDocument.Parse(File.ReadAllText(marker, Encoding.UTF8));
            JsonElement root = doc.RootElement;
            return stamp.Length > 0
                   && JsonText(root, "version") == version
                   && JsonText(root, "stamp") == stamp
                   && int.TryParse(JsonText(root, "pid"), out int p)
                   && p == pid;
        }
        catch { return false; }
    }

    /// <summary>
    /// Returns "" for a missing property or a non-object; numbers come back as raw text, so 1234
    /// becomes "1234".
    /// </summary>
    private static string JsonText(JsonElement obj, string name)
    {
        if (obj.ValueKind != JsonValueKind.Object || !obj.TryGetProperty(name, out JsonElement item)) return "";
        return item.ValueKind switch
        {
            JsonValueKind.String => item.GetString() ?? "",
            JsonValueKind.Number => item.GetRawText(),
            _ => ""
        };
    }

    /// <summary>
    /// Polls every 200 ms and fails as soon as the process exits. A valid marker must stay valid
    /// for 3 seconds without a break, and stableAt resets whenever it is missing. The deadline is
    /// ignored while a stable window is open: with seconds=30 and the marker appearing at 29 s, the
    /// result is true at about 32 s. Values below 1 become 1.
    /// </summary>
    private static bool WaitStarted(Process proc, string rootPath, string version, string stamp, int seconds)
    {
        var deadline = DateTime.Now.AddSeconds(Math.Max(seconds, 1));
        DateTime? stableAt = null;
        while (true)
        {
            try
            {
                proc.Refresh();
                if (proc.HasExited) return false;
            }
            catch { return false; }

            if (TestStarted(rootPath, version, stamp, proc.Id))
            {
                if ((stableAt ??= DateTime.Now).AddSeconds(3) <= DateTime.Now) return true;
            }
            else stableAt = null;

            if (stableAt is null && DateTime.Now >= deadline) return false;
            Thread.Sleep(200);
        }
    }

    private static string ResolveDirectory(string path)
    {
        // Trailing separators are removed, so "C:\App\" becomes "C:\App"; IsInside and
        // Path.Combine then work from one form of the root.
        string full = Path.TrimEndingDirectorySeparator(Path.GetFullPath(path));
        if (!Directory.Exists(full))
        {
            throw new DirectoryNotFoundException("找不到安装目录: " + path);
        }
        return full;
    }

    private static string ResolveFile(string path)
    {
        string full = Path.GetFullPath(path);
        if (!File.Exists(full))
        {
            throw new FileNotFoundException("找不到更新包: " + path);
        }
        return full;
    }

    /// <summary>
    /// Case-insensitive order makes the package-root search deterministic.
    /// </summary>
    private static IEnumerable<string> SortedDirs(string dir) =>
        Directory.GetDirectories(dir).OrderBy(Path.GetFileName, StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// A missing file or folder gives null; other errors, such as access denied, propagate.
    /// </summary>
    private static FileAttributes? TryAttributes(string path)
    {
        try { return File.GetAttributes(path); } catch (FileNotFoundException) { return null; } catch (DirectoryNotFoundException) { return null; }
    }

    private static bool IsReparse(FileAttributes? attributes) =>
        attributes is not null && (attributes.Value & FileAttributes.ReparsePoint) != 0;

    /// <summary>
    /// The appended backslash stops "C:\App" from matching "C:\AppOther\x". The root itself does
    /// not count as inside.
    /// </summary>
    private static bool IsInside(string rootPath, string candidate)
    {
        string root = Path.GetFullPath(rootPath);
        if (!root.EndsWith('\\')) root += "\\";
        string path = Path.GetFullPath(candidate);
        return path.StartsWith(root, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Walks from the path up to the drive root and throws if any existing component is a reparse
    /// point such as a symbolic link or junction; components that do not exist yet are skipped.
    /// </summary>
    private static void AssertNoReparsePath(string path)
    {
        string current = Path.GetFullPath(path);
        while (!string.IsNullOrEmpty(current))
        {
            if (IsReparse(TryAttributes(current)))
            {
                throw new InvalidOperationException("更新路径不可经过链接: " + current);
            }
            string? parent = Path.GetDirectoryName(current);
            if (parent is null || parent == current) break;
            current = parent;
        }
    }

    /// <summary>
    /// Rejects empty paths, rooted paths, colons (drive letters or alternate streams), "." and ".."
    /// segments, and empty segments from doubled or trailing separators. It also rejects segments
    /// ending in spaces or dots, which Windows would silently trim, so "a\b." fails. It then
    /// requires containment under the root and no links on the way.
    /// </summary>
    private static void AssertSafeRelativePath(string rootPath, string relative)
    {
        string value = relative.Replace('/', '\\');
        if (value.Length == 0 || Path.IsPathRooted(value) || value.Contains(':'))
        {
            throw new InvalidOperationException("非法更新路径: " + relative);
        }
        string[] parts = value.Split('\\');
        if (parts.Contains("..") || parts.Contains(".") || parts.Contains("")
            || parts.Any(p => p != p.TrimEnd(' ', '.')))
        {
            throw new InvalidOperationException("非法更新路径: " + relative);
        }
        string candidate = Path.Combine(rootPath, value);
        if (!IsInside(rootPath, candidate))
        {
            throw new InvalidOperationException("更新路径越界: " + relative);
        }
        AssertNoReparsePath(candidate);
    }

    /// <summary>
    /// Only the first segment is checked: "records\x.json" is protected, "data\records" is not.
    /// </summary>
    private static bool IsPatchProtected(string relative)
    {
        string value = relative.Replace('/', '\\');
        string head = value.Split('\\')[0];
        return head.StartsWith("backup_before_update_", StringComparison.OrdinalIgnoreCase)
               || ProtectedHeads.Contains(head);
    }

    /// <summary>
    /// Every entry is checked before it is written: rooted, colon and ".." names throw, and
    /// IsInside checks the resolved target again. Names ending in a separator are folders, names
    /// made only of separators are skipped, and existing files are overwritten.
    /// </summary>
    private static void ExtractPackage(string zipPath, string extract)
    {
        string extractRoot = Path.GetFullPath(extract);
        using ZipArchive archive = ZipFile.OpenRead(zipPath);
        foreach (ZipArchiveEntry entry in archive.Entries)
        {
            string name = entry.FullName.Replace('/', '\\');
            if (name.Length == 0) continue;
            bool dir = name.EndsWith('\\');
            string clean = name.TrimEnd('\\');
            if (clean.Length == 0) continue;
            if (Path.IsPathRooted(clean) || clean.Contains(':') || clean.Split('\\').Contains(".."))
            {
                throw new InvalidOperationException("更新包含非法路径: " + entry.FullName);
            }
            string target = Path.GetFullPath(Path.Combine(extractRoot, clean));
            if (!IsInside(extractRoot, target))
            {
                throw new InvalidOperationException("更新包路径越界: " + entry.FullName);
            }
            if (dir)
            {
                Directory.CreateDirectory(target);
            }
            else
            {
                Directory.CreateDirectory(Path.GetDirectoryName(target)!);
                entry.ExtractToFile(target, true);
            }
        }
    }

    /// <summary>
    /// FullName is the source path on disk; Relative is the backslash-separated path under the
    /// install root.
    /// </summary>
    private readonly record struct PatchEntry(string FullName, string Relative, bool IsDir);

    /// <summary>
    /// Lazy, recursive and in case-insensitive name order, with each folder yielded before its
    /// contents. A protected name is skipped with its whole subtree. A link, an unsafe path, or a
    /// file-versus-folder mismatch with what already exists at the target throws. Callers
    /// materialise the result first so every check runs before anything is written.
    /// </summary>
    private static IEnumerable<PatchEntry> GetPatchCopyEntries(string source, string rootPath, string relative = "")
    {
        AssertNoReparsePath(source);
        foreach (FileSystemInfo entry in new DirectoryInfo(source).GetFileSystemInfos().OrderBy(i => i.Name, StringComparer.OrdinalIgnoreCase))
        {
            string name = relative.Length > 0 ? relative + "\\" + entry.Name : entry.Name;
            if (IsPatchProtected(name)) continue;

            if ((entry.Attributes & FileAttributes.ReparsePoint) != 0)
            {
                throw new InvalidOperationException("补丁含链接: " + name);
            }
            AssertSafeRelativePath(rootPath, name);
            bool isDir = (entry.Attributes & FileAttributes.Directory) != 0;
            string target = Path.Combine(rootPath, name);
            bool existingDir = Directory.Exists(target);
            bool existingFile = File.Exists(target);
            if ((existingDir || existingFile) && existingDir != isDir)
            {
                throw new InvalidOperationException("补丁路径类型冲突: " + name);
            }
            yield return new PatchEntry(entry.FullName, name, isDir);
            if (isDir)
            {
                foreach (PatchEntry child in GetPatchCopyEntries(entry.FullName, rootPath, name))
                {
                    yield return child;
                }
            }
        }
    }

    /// <summary>
    /// An entry counts as added only if nothing exists at its target now. Because folders come
    /// before their contents, a new folder's files are listed as well: a patch adding
    /// "plugins\x.dll" to a root with no plugins folder gives dirs ["plugins"] and files
    /// ["plugins\x.dll"].
    /// </summary>
    private static (List<string> Dirs, List<string> Files) GetPatchAddedList(
        IEnumerable<PatchEntry> entries, string rootPath)
    {
        var dirs = new List<string>();
        var files = new List<string>();
        foreach (PatchEntry entry in entries)
        {
            AssertSafeRelativePath(rootPath, entry.Relative);
            string target = Path.Combine(rootPath, entry.Relative);
            if (File.Exists(target) || Directory.Exists(target)) continue;
            if (entry.IsDir) dirs.Add(entry.Relative);
            else files.Add(entry.Relative);
        }
        return (dirs, files);
    }

    /// <summary>
    /// Folders are only created. An existing file is copied to the same relative path in the backup
    /// before it is overwritten; new files are not backed up, because the added list covers them.
    /// </summary>
    private static void CopyPatchTree(string rootPath, string backup, IEnumerable<PatchEntry> entries)
    {
        foreach (PatchEntry entry in entries)
        {
            if (IsPatchProtected(entry.Relative)) continue;
            AssertNoReparsePath(entry.FullName);
            AssertSafeRelativePath(rootPath, entry.Relative);
            string target = Path.Combine(rootPath, entry.Relative);
            if (entry.IsDir)
            {
                if (!Directory.Exists(target)) Directory.CreateDirectory(target);
                continue;
            }
            if (File.Exists(target))
            {
                AssertSafeRelativePath(backup, entry.Relative);
                string saved = Path.Combine(backup, entry.Relative);
                Directory.CreateDirectory(Path.GetDirectoryName(saved)!);
                File.Copy(target, saved, true);
            }
            File.Copy(entry.FullName, target, true);
        }
    }

    /// <summary>
    /// Reads one relative path per line. Blank, rooted, "." or ".." lines and preserved names are
    /// skipped silently, while other unsafe paths throw and so trigger rollback. Only existing
    /// files are deleted, each copied into the backup first; folders are ignored.
    /// </summary>
    private static void RemovePatchDeletions(string listPath, string rootPath, string backup)
    {
        foreach (string rawLine in File.ReadAllLines(listPath, Encoding.UTF8))
        {
            string line = rawLine.Trim().Replace('/', '\\');
            if (line.Length == 0 || Path.IsPathRooted(line)) continue;
            string[] parts = line.Split('\\');
            if (parts.Contains("..") || parts.Contains(".")) continue;
            if (PreserveSet.Contains(parts[0]) || IsPatchProtected(line)) continue;
            AssertSafeRelativePath(rootPath, line);
            AssertSafeRelativePath(backup, line);
            string target = Path.Combine(rootPath, line);
            if (!File.Exists(target)) continue;
            string saved = Path.Combine(backup, line);
            Directory.CreateDirectory(Path.GetDirectoryName(saved)!);
            File.Copy(target, saved, true);
            File.Delete(target);
        }
    }

    /// <summary>
    /// Copies every file under the source folder over the matching path in the target, creating
    /// folders as needed. It serves both to snapshot _update before a patch and to restore files on
    /// rollback. Protected top-level names in the source are skipped.
    /// </summary>
    private static void RestorePatchBackup(string backup, string rootPath)
    {
        if (!Directory.Exists(backup)) return;
        foreach (PatchEntry entry in GetPatchCopyEntries(backup, rootPath).ToList())
        {
            if (entry.IsDir || entry.Relative == "_patch_added.json") continue;
            AssertSafeRelativePath(rootPath, entry.Relative);
            string target = Path.Combine(rootPath, entry.Relative);
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            File.Copy(entry.FullName, target, true);
        }
    }

    /// <summary>
    /// A missing list, a list of the wrong shape, or an entry naming protected data throws. Undo
    /// then stops and the backup is kept for manual recovery.
    /// </summary>
    private static (List<string> Dirs, List<string> Files) ReadPatchAddedList(
        string backup, string rootPath)
    {
        string path = Path.Combine(backup, "_patch_added.json");
        AssertNoReparsePath(path);
        if (!File.Exists(path))
        {
            throw new InvalidOperationException("缺少补丁新增清单，保留备份");
        }

        using var doc = JsonDocument.Parse(File.ReadAllText(path, Encoding.UTF8));
        JsonElement root = doc.RootElement;
        if (root.ValueKind != JsonValueKind.Object
            || !root.TryGetProperty("files", out JsonElement filesElem)
            || !root.TryGetProperty("dirs", out JsonElement dirsElem)
            || filesElem.ValueKind != JsonValueKind.Array
            || dirsElem.ValueKind != JsonValueKind.Array)
        {
            throw new InvalidOperationException("补丁新增清单无效");
        }
        var files = filesElem.EnumerateArray().Select(x => x.GetString() ?? "").ToList();
        var dirs = dirsElem.EnumerateArray().Select(x => x.GetString() ?? "").ToList();
        foreach (string rel in files.Concat(dirs))
        {
            if (IsPatchProtected(rel))
            {
                throw new InvalidOperationException("补丁清单含用户数据: " + rel);
            }
            AssertSafeRelativePath(rootPath, rel);
        }
        return (dirs, files);
    }

    /// <summary>
    /// Full-install copy of the top level: preserved names are skipped, a same-named existing
    /// folder is deleted wholesale and then copied fresh, and files are overwritten. Only top-level
    /// names are compared with the preserve list.
    /// </summary>
    private static void CopyUpdateTree(string source, string destination)
    {
        foreach (FileSystemInfo entry in new DirectoryInfo(source).GetFileSystemInfos()
                     .OrderBy(i => i.Name, StringComparer.OrdinalIgnoreCase))
        {
            if (PreserveSet.Contains(entry.Name)) continue;
            string target = Path.Combine(destination, entry.Name);
            if ((entry.Attributes & FileAttributes.Directory) != 0)
            {
                if (Directory.Exists(target)) Directory.Delete(target, true);
                CopyDirectory(entry.FullName, target);
            }
            else
            {
                File.Copy(entry.FullName, target, true);
            }
        }
    }

    /// <summary>
    /// Plain recursive copy with no filtering; existing files are overwritten.
    /// </summary>
    private static void CopyDirectory(string source, string target)
    {
        Directory.CreateDirectory(target);
        foreach (string file in Directory.GetFiles(source))
        {
            File.Copy(file, Path.Combine(target, Path.GetFileName(file)), true);
        }
        foreach (string dir in Directory.GetDirectories(source))
        {
            CopyDirectory(dir, Path.Combine(target, Path.GetFileName(dir)));
        }
    }

    /// <summary>
    /// Creates the destination's parent first; a file move replaces any existing file at the
    /// destination.
    /// </summary>
    private static void MovePath(string from, string to)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(to)!);
        if (Directory.Exists(from)) { Directory.Move(from, to); return; }
        File.Move(from, to, true);
    }

    /// <summary>
    /// Returns "" on success or the first error message; any exception becomes its message. Every
    /// manifest entry must be a regular, non-link file inside the root whose SHA-256 matches the
    /// lowercase hex in the manifest, and a missing or empty sha256 counts as a mismatch. Files the
    /// manifest does not list are not checked.
    /// </summary>
    private static string VerifyFiles(string rootPath)
    {
        try
        {
            string manifest = Path.Combine(rootPath, "_update", "files.json");
            if (!File.Exists(manifest)) return "缺少 _update/files.json";
            using var doc = JsonDocument.Parse(File.ReadAllText(manifest, Encoding.UTF8));
            if (doc.RootElement.ValueKind != JsonValueKind.Object
                || !doc.RootElement.TryGetProperty("files", out JsonElement files)
                || files.ValueKind != JsonValueKind.Object) return "更新清单无效";
            foreach (JsonProperty file in files.EnumerateObject())
            {
                string rel = file.Name;
                string clean = rel.Replace('/', '\\');
                if (clean.Length == 0 || Path.IsPathRooted(clean)) return "非法路径 " + rel;
                string[] parts = clean.Split('\\');
                if (parts.Contains("..") || parts.Contains(".")) return "非法路径 " + rel;
                string target = Path.Combine(rootPath, clean);
                if (!IsInside(rootPath, target)) return "非法路径 " + rel;
                string resolved = Path.GetFullPath(target);
                if (!File.Exists(resolved)) return "缺少 " + rel;
                if (IsReparse(TryAttributes(resolved))) return "非法路径 " + rel;
                string expected = "";
                if (file.Value.ValueKind == JsonValueKind.Object
                    && file.Value.TryGetProperty("sha256", out JsonElement hash)
                    && hash.ValueKind == JsonValueKind.String)
                {
                    expected = (hash.GetString() ?? "").ToLowerInvariant();
                }
                // ReadWrite sharing lets the hash read files that another process holds open for
                // writing.
                using var stream = new FileStream(resolved, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
                string actual = Convert.ToHexString(SHA256.HashData(stream)).ToLowerInvariant();
                if (expected.Length == 0 || actual != expected) return rel + " 与清单不一致";
            }
            return "";
        }
        catch (Exception ex) { return ex.Message; }
    }

    /// <summary>
    /// Patch rollback order: delete added files, restore backed-up files, restore _update from
    /// _update_saved, then remove added folders deepest first and only while they are empty. For
    /// "a" and "a\b", "a\b" goes first. Full rollback moves each recorded name back after deleting
    /// whatever the update put there, except "calibration".
    /// </summary>
    private static void Undo(bool isPatch, string backup, string rootPath, IEnumerable<string> movedNames)
    {
        if (isPatch)
        {
            var (addedDirs, addedFiles) = ReadPatchAddedList(backup, rootPath);
            foreach (string file in addedFiles)
            {
                AssertSafeRelativePath(rootPath, file);
                string target = Path.Combine(rootPath, file);
                if (File.Exists(target)) File.Delete(target);
            }
            RestorePatchBackup(backup, rootPath);
            string saved = Path.Combine(backup, "_update_saved");
            if (Directory.Exists(saved))
            {
                string update = Path.Combine(rootPath, "_update");
                AssertNoReparsePath(update);
                Directory.CreateDirectory(update);
                RestorePatchBackup(saved, update);
            }
            foreach (string dir in addedDirs.OrderByDescending(x => x.Split('\\').Length))
            {
                AssertSafeRelativePath(rootPath, dir);
                string target = Path.Combine(rootPath, dir);
                if (Directory.Exists(target) && !Directory.EnumerateFileSystemEntries(target).Any())
                    Directory.Delete(target);
            }
            return;
        }

        if (!Directory.Exists(backup)) return;
        foreach (string leaf in movedNames)
        {
            if (leaf.Length == 0 || leaf == "calibration") continue;
            string source = Path.Combine(backup, leaf);
            if (!File.Exists(source) && !Directory.Exists(source)) continue;
            string target = Path.Combine(rootPath, leaf);
            if (Directory.Exists(target)) Directory.Delete(target, true);
            else if (File.Exists(target)) File.Delete(target);
            MovePath(source, target);
        }
    }

    /// <summary>
    /// The new process is stopped before Undo so its files are released. If rollback fails, the
    /// failure is recorded as "rollback" and rethrown, and the markers and relaunch below are
    /// skipped.
    /// </summary>
    private static void CompleteFailure(bool isPatch, string backup, string rootPath,
        string exeName, string version, string kind, string reason, string mandatory,
        string message, Process? proc, IEnumerable<string> movedNames)
    {
        StopProcess(proc);
        try
        {
            Undo(isPatch, backup, rootPath, movedNames);
        }
        catch (Exception rollbackError)
        {
            WriteFailure(rootPath, version, kind, "rollback", mandatory, rollbackError.Message);
            throw;
        }
        // Clears this attempt's markers so the restored program does not treat the failed launch
        // as pending or started.
        foreach (string marker in new[] { "pending.json", "started.ok", "installer.ok" })
        {
            string path = Path.Combine(rootPath, "_update", marker);
            if (File.Exists(path)) File.Delete(path);
        }
        WriteFailure(rootPath, version, kind, reason, mandatory, message);
        try { StartInstalled(rootPath, exeName, "--update-failed"); } catch { }
    }

    /// <summary>
    /// mandatory is true only for exactly "1" or "true". The message goes only to the temp log, not
    /// into the JSON, and a failure to write the record is itself logged.
    /// </summary>
    private static void WriteFailure(string rootPath, string version, string kind,
        string reason, string mandatory, string message)
    {
        bool mand = mandatory == "1" || mandatory == "true";
        string json = JsonObject(
            ("at", EpochSeconds().ToString()),
            ("kind", JsonStr(kind)),
            ("mandatory", mand ? "true" : "false"),
            ("reason", JsonStr(reason)),
            ("version", JsonStr(version)));
        AppendLog($"[{DateTime.Now}] {reason} {message}");
        try
        {
            AssertSafeRelativePath(rootPath, "_update\\last_failure.json");
            WriteUtf8NoBom(Path.Combine(rootPath, "_update", "last_failure.json"), json);
        }
        catch (Exception ex) { AppendLog("无法写入安装目录失败记录: " + ex.Message); }
    }

    /// <summary>
    /// String values are escaped by JsonStr; installer_pid is written as a bare number.
    /// </summary>
    private static void WritePending(string rootPath, string from, string to, string stamp,
        string backup, string work, string zipPath, string kind)
    {
        string json = JsonObject(
            ("backup", JsonStr(backup)),
            ("from", JsonStr(from)),
            ("kind", JsonStr(kind)),
            ("stamp", JsonStr(stamp)),
            ("to", JsonStr(to)),
            ("work", JsonStr(work)),
            ("zip", JsonStr(zipPath)),
            ("installer_pid", Environment.ProcessId.ToString()));
        string path = Path.Combine(rootPath, "_update", "pending.json");
        WriteUtf8NoBom(path, json);
    }

    /// <summary>
    /// installing.json holds this process id, the fixed start time and the target version; Main's
    /// finally removes it.
    /// </summary>
    private static void WriteInstallLock(string rootPath, string version, long startedAt)
    {
        string json = JsonObject(
            ("installer_pid", Environment.ProcessId.ToString()),
            ("started_at", startedAt.ToString()),
            ("to", JsonStr(version)));
        WriteUtf8NoBom(Path.Combine(rootPath, "_update", "installing.json"), json);
    }

    private static void RemoveInstallLock(string rootPath)
    {
        if (rootPath.Length == 0) return;
        try
        {
            string path = Path.Combine(rootPath, "_update", "installing.json");
            if (File.Exists(path)) File.Delete(path);
        }
        catch { }
    }

    /// <summary>
    /// Creates the parent folder when needed and overwrites any existing file.
    /// </summary>
    private static void WriteUtf8NoBom(string path, string text)
    {
        string? parent = Path.GetDirectoryName(path);
        if (!string.IsNullOrEmpty(parent) && !Directory.Exists(parent)) Directory.CreateDirectory(parent);
        File.WriteAllText(path, text, new UTF8Encoding(false));
    }

    /// <summary>
    /// Writes a uniquely named temp file next to the target, then replaces or moves it into place,
    /// so readers never see a partly written file. The finally block removes the temp file if it is
    /// still there.
    /// </summary>
    private static void WriteJsonAtomically(string path, string json)
    {
        AssertNoReparsePath(path);
        string temp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            WriteUtf8NoBom(temp, json);
            if (File.Exists(path))
            {
                File.Replace(temp, path, null);
            }
            else
            {
                File.Move(temp, path);
            }
        }
        finally
        {
            if (File.Exists(temp)) File.Delete(temp);
        }
    }

    private static string JsonStr(string value)
    {
        var sb = new StringBuilder("\"");
        foreach (char c in value ?? "")
        {
            switch (c)
            {
                case '"': sb.Append("\\\""); break;
                case '\\': sb.Append("\\\\"); break;
                case '\n': sb.Append("\\n"); break;
                case '\r': sb.Append("\\r"); break;
                case '\t': sb.Append("\\t"); break;
                default:
                    if (c < 0x20) sb.Append("\\u").Append(((int)c).ToString("x4"));
                    else sb.Append(c);
                    break;
            }
        }
        sb.Append('"');
        return sb.ToString();
    }

    private static string JsonArray(IEnumerable<string> items) =>
        "[" + string.Join(",", items.Select(JsonStr)) + "]";

    /// <summary>
    /// Keys are escaped here, but values must already be JSON text: strings go through JsonStr and
    /// numbers or booleans are passed raw. For example, (("a", JsonStr("x")), ("n", "5")) gives
    /// {"a":"x","n":5}.
    /// </summary>
    private static string JsonObject(params (string Key, string Value)[] fields) =>
        "{" + string.Join(",", fields.Select(f => JsonStr(f.Key) + ":" + f.Value)) + "}";

    /// <summary>
    /// Deletes the folder only if its name starts with PoeAutoPricerUpdate_ and it lies under TEMP;
    /// all errors are ignored.
    /// </summary>
    private static void RemoveUpdateWork(string workPath)
    {
        if (string.IsNullOrEmpty(workPath)) return;
        try
        {
            string name = Path.GetFileName(workPath.TrimEnd('\\'));
            if (!name.StartsWith("PoeAutoPricerUpdate_", StringComparison.Ordinal)) return;
            string tempRoot = Path.GetFullPath(TempDir);
            if (!tempRoot.EndsWith('\\')) tempRoot += "\\";
            string full = Path.GetFullPath(workPath);
            if (!full.StartsWith(tempRoot, StringComparison.OrdinalIgnoreCase)) return;
            if (Directory.Exists(full)) Directory.Delete(full, true);
        }
        catch { }
    }

    /// <summary>
    /// Deletes only files whose names end in ".delete.txt" (case-sensitive); errors are ignored.
    /// </summary>
    private static void RemoveUsedDeleteList(string listPath)
    {
        if (string.IsNullOrEmpty(listPath)) return;
        try
        {
            if (!Path.GetFileName(listPath).EndsWith(".delete.txt", StringComparison.Ordinal)) return;
            if (File.Exists(listPath)) File.Delete(listPath);
        }
        catch { }
    }
}
