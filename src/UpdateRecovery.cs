/*
 * Rolls an interrupted application update back at startup, guarded by an exclusive lock file in
 * the install root. BeforeLaunch reads the update marker and skips recovery while the recorded
 * updater still runs. Otherwise it finds the plan and its transaction journal, checks every
 * backup, then restores or deletes each changed file before marking the journal rolled back.
 * StartDetached hands the same job to a temp copy of this executable started as a separate
 * process. Paths pass through Canonical and Inside so they are absolute, extended-length, kept
 * under an expected root and clear of reparse points, and Target limits restorable names to an
 * allow-list.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;

internal static class UpdateRecovery {
    /// <summary>
    /// Turns off legacy path normalization and the long-path block so the extended-length paths
    /// built by Canonical are accepted; BeforeLaunch calls it before touching any path.
    /// </summary>
    public static void ConfigurePaths() {
        AppContext.SetSwitch("Switch.System.IO.UseLegacyPathHandling", false);
        AppContext.SetSwitch("Switch.System.IO.BlockLongPaths", false);
    }
    /// <summary>
    /// Accepts drive paths such as C:\x or C:/x and UNC paths, with or without a \\?\ prefix;
    /// empty, relative, drive-relative (C:x), device (\\.\) and wildcard-bearing paths throw.
    /// Example: C:/App/ becomes C:\App\ through GetFullPath, loses its trailing separator and
    /// returns as \\?\C:\App.
    /// </summary>
    private static string Canonical(string path) {
        if (string.IsNullOrWhiteSpace(path)) {
            throw new IOException("更新记录中的路径为空");
        }
        // The prefix is removed so the checks below and GetFullPath see a plain path, and Extended
        // adds it back; \\?\UNC\srv\share becomes \\srv\share.
        if (path.StartsWith(@"\\?\UNC\", StringComparison.OrdinalIgnoreCase)) {
            path = @"\\" + path.Substring(8);
        } else if (path.StartsWith(@"\\?\", StringComparison.Ordinal)) {
            path = path.Substring(4);
        }
        if (path.StartsWith(@"\\.\", StringComparison.Ordinal) ||
            path.IndexOfAny(new[] { '"', '<', '>', '|', '?', '*', '\0', '\r', '\n' }) >= 0) {
            throw new IOException("更新记录包含无效路径字符");
        }
        if (!path.StartsWith(@"\\", StringComparison.Ordinal) &&
            (path.Length < 3 || !char.IsLetter(path[0]) || path[1] != ':' ||
             (path[2] != '\\' && path[2] != '/'))) {
            throw new IOException("更新记录必须使用完整路径");
        }
        string full = Path.GetFullPath(path);
        // A drive root keeps its backslash, since C: alone would mean the current directory on
        // that drive, so C:\ returns as \\?\C:\.
        string text = full.Length == 3 && full[1] == ':'
            ? full
            : full.TrimEnd(Path.DirectorySeparatorChar);
        return Extended(text);
    }
    public static void LogFailure(string root, Exception error) {
        try {
            string directory = Path.Combine(Canonical(root), "app", "logs");
            Directory.CreateDirectory(directory);
            File.AppendAllText(
                Path.Combine(directory, "update-recovery.log"),
                DateTime.UtcNow.ToString("o") + " stage=startup-recovery root=" + root +
                    Environment.NewLine + error.ToString() + Environment.NewLine
            );
        } catch { }
    }
    private static Dictionary<string, object> Read(string path) {
        JavaScriptSerializer serializer = new JavaScriptSerializer();
        // Caps the JSON text at 32 MiB; a larger marker, plan or journal makes Deserialize throw.
        serializer.MaxJsonLength = 32 * 1024 * 1024;
        return serializer.Deserialize<Dictionary<string, object>>(File.ReadAllText(path));
    }
    /// <summary>
    /// C:\x becomes \\?\C:\x and \\srv\share becomes \\?\UNC\srv\share; an already prefixed path is
    /// returned unchanged.
    /// </summary>
    private static string Extended(string path) {
        if (path.StartsWith(@"\\?\")) return path;
        return path.StartsWith(@"\\")
            ? @"\\?\UNC\" + path.Substring(2)
            : @"\\?\" + path;
    }
    /// <summary>
    /// Returns the canonical path only when it lies strictly under root and neither the file nor
    /// any existing directory up to and including root is a reparse point. A separator is appended
    /// to root first so a sibling such as C:\AppOld does not pass as inside C:\App.
    /// </summary>
    private static string Inside(string root, string path) {
        root = Canonical(root).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        path = Canonical(path);
        if (!path.StartsWith(root, StringComparison.OrdinalIgnoreCase)) {
            throw new IOException("更新恢复路径无效");
        }
        // root.Length - 1 is the root without its trailing separator, so the root directory itself
        // is the last one checked.
        for (DirectoryInfo probe = new FileInfo(path).Directory; probe != null &&
            probe.FullName.Length >= root.Length - 1; probe = probe.Parent) {
            if (probe.Exists && (probe.Attributes & FileAttributes.ReparsePoint) != 0) {
                throw new IOException("更新恢复路径不能经过链接目录");
            }
        }
        if (File.Exists(path) && (File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0) {
            throw new IOException("更新目标不能是链接");
        }
        return path;
    }
    /// <summary>
    /// Maps a journal name such as app/main.js to a destination under root, or throws. Names must
    /// be relative, slash-separated and free of .. segments, and a segment naming user data,
    /// compared case-insensitively, is refused at any depth. The allow-list checks are
    /// case-sensitive.
    /// </summary>
    private static string Target(string root, string name) {
        if (name.Contains(@"\") || name.Contains(":") || name.StartsWith("/") ||
            Array.IndexOf(name.Split('/'), "..") >= 0) {
            throw new IOException("更新文件名无效");
        }
        string[] parts = name.Split('/');
        foreach (string part in parts) {
            string folded = part.ToLowerInvariant();
            if (Array.IndexOf(new[] {
                "data_v06", "projects_v06", "vst", "audioagent_output",
                "settings_v06.json", "account.dat", "account.bak", "presets",
                "logs", "audioagent_boot.json"
            }, folded) >= 0) {
                throw new IOException("不能恢复或覆盖用户数据");
            }
        }
        bool allowed = (name == "AudioAgent.exe" || name == "AudioArk.exe") ||
            (parts.Length == 2 && parts[0] == "app" && Array.IndexOf(new[] {
                ".pyd", ".py", ".js", ".css", ".html", ".lua"
            }, Path.GetExtension(name).ToLowerInvariant()) >= 0);
        if (parts.Length >= 3 && parts[0] == "app" && parts[1] == "video_analysis") {
            allowed = allowed || Array.IndexOf(new[] {
                ".pyd", ".yaml", ".svg", ".ico"
            }, Path.GetExtension(name).ToLowerInvariant()) >= 0;
        }
        // For site-packages paths this assignment replaces the earlier result, so only the package
        // rule and the model prefixes below can allow them. parts[4] is the folder right under
        // site-packages: app/.venv/Lib/site-packages/torch/__init__.py has six parts and is
        // allowed, while a file directly in site-packages is not.
        if (name.StartsWith("app/.venv/Lib/site-packages/", StringComparison.Ordinal) &&
            parts.Length > 5) {
            string packagePart = parts[4];
            string[] roots = { "torch", "torchaudio", "torchvision", "functorch", "torchgen", "nvidia" };
            allowed = Array.IndexOf(roots, packagePart) >= 0 ||
                Regex.IsMatch(
                    packagePart,
                    @"^(torch|torchaudio|torchvision)-[a-zA-Z0-9_.+\-]+\.dist-info$"
                );
        }
        allowed = allowed || name.StartsWith("app/.runtime/model_cache/", StringComparison.Ordinal) ||
            name.StartsWith("app/.runtime/models/opus-mt-", StringComparison.Ordinal);
        if (!allowed) throw new IOException("不允许恢复此文件：" + name);
        // Slashes become the platform separator, and Inside then rejects anything outside root or
        // passing through a link.
        return Inside(root, Path.Combine(root, name.Replace('/', Path.DirectorySeparatorChar)));
    }
    /// <summary>
    /// Lowercase hex without dashes, the same form as the backup_sha256 entries it is compared
    /// with.
    /// </summary>
    private static string Hash(string path) {
        using (SHA256 sha = SHA256.Create())
        using (FileStream stream = File.OpenRead(path)) {
            return BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", "").ToLowerInvariant();
        }
    }
    /// <summary>
    /// Writes UTF-8 to a .recover-part sibling, flushes it to disk, then swaps it in, so a failure
    /// before the swap leaves the old file intact. File.Replace needs an existing destination,
    /// hence the Move branch.
    /// </summary>
    private static void Write(string path, string text) {
        string candidate = path + ".recover-part";
        using (FileStream stream = new FileStream(candidate, FileMode.Create, FileAccess.Write, FileShare.None)) {
            byte[] bytes = Encoding.UTF8.GetBytes(text);
            stream.Write(bytes, 0, bytes.Length);
            stream.Flush(true);
        }
        if (File.Exists(path)) File.Replace(candidate, path, null);
        else File.Move(candidate, path);
    }
    /// <summary>
    /// Strips the extended prefix for handing to a new process: \\?\UNC\srv\share\x.exe becomes
    /// \\srv\share\x.exe and \\?\C:\x.exe becomes C:\x.exe.
    /// </summary>
    public static string ProcessPath(string path) {
        path = Canonical(path);
        return path.StartsWith(@"\\?\UNC\", StringComparison.OrdinalIgnoreCase)
            ? @"\\" + path.Substring(8)
            : path.Substring(4);
    }
    public static string ImportPath(string path) {
        return Canonical(path);
    }
    /// <summary>
    /// A positive pid counts as alive only if that process is running and its start time equals
    /// process_started (FILETIME as text) or, when that is absent, lies within 10 seconds of
    /// started (Unix seconds). Without a positive pid, a marker written in the last 30 seconds
    /// counts as alive.
    /// </summary>
    private static bool UpdaterAlive(Dictionary<string, object> record, string marker) {
        int pid = Convert.ToInt32(record["pid"]);
        if (pid > 0) {
            try {
                using (Process process = Process.GetProcessById(pid)) {
                    object started;
                    if (record.TryGetValue("process_started", out started) && started != null) {
                        return !process.HasExited &&
                            process.StartTime.ToUniversalTime().ToFileTimeUtc().ToString() ==
                                Convert.ToString(started);
                    }
                    double startTime = (process.StartTime.ToUniversalTime() -
                        new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalSeconds;
                    return !process.HasExited &&
                        Math.Abs(startTime - Convert.ToDouble(record["started"])) < 10;
                }
            } catch (ArgumentException) { return false; }
            // A pid that now belongs to a process whose start time cannot be read, or that exited
            // after the lookup, is not the updater either.
            catch (System.ComponentModel.Win32Exception) { return false; }
            catch (InvalidOperationException) { return false; }
        }
        return (DateTime.UtcNow - File.GetLastWriteTimeUtc(marker)).TotalSeconds < 30;
    }
    /// <summary>
    /// FileShare.None lets only one holder open the lock at a time. Returns null when another
    /// process holds it (Win32 error 32 or 33 in the low 16 bits of HResult); other IO errors
    /// propagate, and disposing the stream releases the lock.
    /// </summary>
    private static FileStream Ownership(string root) {
        string path = Inside(root, Path.Combine(root, ".audioagent-update.lock"));
        try {
            return new FileStream(path, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
        } catch (IOException error) {
            int code = error.HResult & 65535;
            if (code == 32 || code == 33) return null;
            throw;
        }
    }
    /// <summary>
    /// Doubles trailing backslashes so the closing quote is not escaped when the child splits its
    /// command line: \\?\C:\ is passed as "\\?\C:\\". Canonical already rejects embedded quotes.
    /// </summary>
    private static string Quote(string value) {
        return "\"" + value + new string('\\', value.Length - value.TrimEnd('\\').Length) + "\"";
    }
    /// <summary>
    /// Returns false when the lock is held, no marker exists or the updater still runs, and true
    /// once the helper is launched. The lock is only probed and released at once, leaving it free
    /// for the started process.
    /// </summary>
    public static bool StartDetached(string root) {
        root = Canonical(root);
        string marker = Path.Combine(root, ".audioagent-update.json");
        using (FileStream exclusive = Ownership(root)) {
            if (exclusive == null) return false;
        }
        if (!File.Exists(marker) || UpdaterAlive(Read(marker), marker)) return false;
        string source = Assembly.GetExecutingAssembly().Location;
        // Each launch copies this executable into a fresh GUID folder under the temp directory,
        // outside the root whose top-level executables Target may restore, and compares hashes
        // before running the copy.
        string copyRoot = Path.Combine(Path.GetTempPath(), "AudioAgent-Recovery");
        string candidate = Inside(
            copyRoot,
            Path.Combine(copyRoot, Guid.NewGuid().ToString("N"), "AudioArk-Recovery.exe")
        );
        Directory.CreateDirectory(Path.GetDirectoryName(candidate));
        File.Copy(source, candidate);
        if (Hash(candidate) != Hash(source)) throw new IOException("更新恢复助手校验失败");
        string fileName = ProcessPath(candidate);
        // The helper receives the quoted root and this process's id.
        ProcessStartInfo info = new ProcessStartInfo(fileName,
            "--recover-update " + Quote(root) + " --wait-restart " + Process.GetCurrentProcess().Id) {
            UseShellExecute = false, CreateNoWindow = true,
            WorkingDirectory = Path.GetDirectoryName(fileName)
        };
        Process.Start(info);
        return true;
    }
    /// <summary>
    /// Holds the lock for the whole run. Returns false when another holder has it or the updater
    /// still runs, and true when there is no marker or recovery finished; bad plans, journals or
    /// backups throw and leave the marker, so the next start tries again.
    /// </summary>
    public static bool BeforeLaunch(string root) {
        ConfigurePaths();
        root = Canonical(root);
        using (FileStream ownership = Ownership(root)) {
            if (ownership == null) return false;
            string marker = Path.Combine(root, ".audioagent-update.json");
            if (!File.Exists(marker)) return true;
            Dictionary<string, object> identity = Read(marker);
            if (UpdaterAlive(identity, marker)) return false;
            string legacy = Path.Combine(Environment.GetFolderPath(
                Environment.SpecialFolder.LocalApplicationData), "AudioAgent", "Updates");
            // The plan must sit under root\Updates, root\.audioagent-updates or the per-user
            // LocalAppData\AudioAgent\Updates folder; the prefix tests only choose which root
            // Inside enforces, so any other location fails against the per-user folder.
            string plan = Canonical(Convert.ToString(identity["plan"]));
            string rootUpdates = Canonical(Path.Combine(root, "Updates")) + Path.DirectorySeparatorChar;
            string hiddenUpdates = Canonical(Path.Combine(root, ".audioagent-updates")) +
                Path.DirectorySeparatorChar;
            string planFile = plan.StartsWith(rootUpdates, StringComparison.OrdinalIgnoreCase)
                ? Inside(Path.Combine(root, "Updates"), plan)
                : plan.StartsWith(hiddenUpdates, StringComparison.OrdinalIgnoreCase)
                    ? Inside(Path.Combine(root, ".audioagent-updates"), plan)
                    : Inside(legacy, plan);
            Dictionary<string, object> record = Read(planFile);
            // A plan recorded for another install root is refused before any file is touched.
            if (!string.Equals(
                Canonical(Convert.ToString(record["root"])), root, StringComparison.OrdinalIgnoreCase
            )) {
                throw new IOException("更新记录属于其他安装目录");
            }
            string session = Path.GetDirectoryName(planFile);
            string workspace = Path.Combine(session, "transaction");
            string journal = Path.Combine(workspace, "journal.json");
            string result = Path.Combine(session, "result.json");
            if (File.Exists(journal)) {
                Dictionary<string, object> state = Read(journal);
                string stateName = Convert.ToString(state["state"]);
                // Only a complete journal whose result.json reports ok counts as finished; a
                // complete journal without that result is still rolled back, and a rolled_back one
                // is left alone.
                bool resultSucceeded = stateName == "complete" && File.Exists(result) &&
                    Convert.ToBoolean(Read(result)["ok"]);
                if (!resultSucceeded && stateName != "rolled_back") {
                    ArrayList changed = (ArrayList)state["changed"];
                    // Checks every entry before changing anything: each name must pass Target, and
                    // each file that existed needs a backup, or an already restored destination,
                    // matching backup_sha256, so a damaged backup aborts with the install
                    // untouched.
                    foreach (object item in changed) {
                        Dictionary<string, object> entry = (Dictionary<string, object>)item;
                        string name = Convert.ToString(entry["path"]);
                        string destination = Target(root, name);
                        if (Convert.ToBoolean(entry["existed"])) {
                            string backup = Inside(workspace,
                                Path.Combine(workspace, "backup", name.Replace('/', Path.DirectorySeparatorChar)));
                            string source = File.Exists(backup) ? backup : destination;
                            if (!File.Exists(source) || Hash(source) != Convert.ToString(entry["backup_sha256"])) {
                                throw new IOException("恢复副本缺失或校验失败：" + name);
                            }
                        }
                    }
                    // Undoes changes last to first, so when a path appears twice its earliest
                    // entry's backup is what remains. A missing backup is accepted when the
                    // destination already has the backed-up hash, which lets a rerun after a
                    // partial rollback continue.
                    for (int index = changed.Count - 1; index >= 0; index--) {
                        Dictionary<string, object> entry = (Dictionary<string, object>)changed[index];
                        string name = Convert.ToString(entry["path"]);
                        string destination = Target(root, name);
                        if (Convert.ToBoolean(entry["existed"])) {
                            string backup = Inside(workspace,
                                Path.Combine(workspace, "backup", name.Replace('/', Path.DirectorySeparatorChar)));
                            string hash = Convert.ToString(entry["backup_sha256"]);
                            if (File.Exists(backup)) {
                                if (Hash(backup) != hash) throw new IOException("恢复副本校验失败");
                                Directory.CreateDirectory(Path.GetDirectoryName(destination));
                                // The copy is flushed to disk before it replaces the destination,
                                // so the destination is never left half written.
                                string temporary = Inside(root, destination + ".recovery-part");
                                File.Copy(backup, temporary, true);
                                using (FileStream stream = new FileStream(
                                    temporary, FileMode.Open, FileAccess.ReadWrite, FileShare.None
                                )) stream.Flush(true);
                                if (File.Exists(destination)) File.Replace(temporary, destination, null);
                                else File.Move(temporary, destination);
                            } else if (!File.Exists(destination) || Hash(destination) != hash) {
                                throw new IOException("恢复副本缺失");
                            }
                        } else if (File.Exists(destination)) {
                            // Files that did not exist before the update are deleted.
                            File.Delete(destination);
                        }
                    }
                    // Written only after every file is restored; the rolled_back state makes later
                    // runs skip the rollback.
                    state["state"] = "rolled_back";
                    Write(journal, new JavaScriptSerializer().Serialize(state));
                    Write(result, "{\"ok\":false,\"error\":\"上次更新中断，已恢复更新前版本，可重新下载更新。\"}");
                }
            }
            // The marker goes last, ending recovery; without a journal it is removed with no files
            // restored.
            File.Delete(marker);
            return true;
        }
    }
}
