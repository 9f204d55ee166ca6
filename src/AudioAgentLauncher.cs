/*
 * Starts the AudioArk desktop by checking the install and launching a bundled pythonw on a desktop
 * script, and also works as an update recovery and repair tool when given a mode flag. Main sends
 * --recover-update, --repair-update and --online-update to RecoverUpdate; otherwise it runs update
 * recovery, checks files against the embedded AudioAgent.Integrity list, publishes AudioArk.exe,
 * moves unlisted ui_resources files aside, probes the C++ runtime and spawns Python. Integrity,
 * RetireUi and RepairKitIntegrity all read that one list, which has a "relative/path|lowercase
 * sha256 hex" entry on each line. Each failure returns its own exit code.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Security.Cryptography;
using System.Windows.Forms;
using System.Runtime.InteropServices;

internal static class AudioAgentLauncher
{
    /// <summary>
    /// Started when the type is initialized, which happens when Main runs, so elapsed_ms in the
    /// startup log is measured roughly from process start.
    /// </summary>
    private static readonly Stopwatch StartupClock = Stopwatch.StartNew();
    /// <summary>
    /// LoadLibraryEx is only used to check that msvcp140.dll can be loaded; the module is freed
    /// again straight away.
    /// </summary>
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
    private static extern IntPtr LoadLibraryEx(string name, IntPtr reserved, uint flags);
    [DllImport("kernel32.dll")]
    private static extern bool FreeLibrary(IntPtr module);
    /// <summary>
    /// SHChangeNotify tells Explorer about changed items so that it reloads cached icons.
    /// </summary>
    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    private static extern void SHChangeNotify(uint events, uint flags, string item1, IntPtr item2);
    /// <summary>
    /// Appends one line with the UTC time, pid, stage and elapsed time to
    /// app\logs\launcher-startup.log. Every error is swallowed, so logging can never stop a launch.
    /// </summary>
    private static void StartupMark(string app, string stage)
    {
        try
        {
            var directory = Path.Combine(app, "logs");
            Directory.CreateDirectory(directory);
            var path = Path.Combine(directory, "launcher-startup.log");
            // Above 128 KiB (131072 bytes) the log becomes launcher-startup.log.1, replacing any
            // older .1, so at most two log files exist.
            if (File.Exists(path) && new FileInfo(path).Length > 128 * 1024)
            {
                var old = path + ".1";
                if (File.Exists(old)) File.Delete(old);
                File.Move(path, old);
            }
            File.AppendAllText(path,
                DateTime.UtcNow.ToString("o") + " pid=" + Process.GetCurrentProcess().Id + " stage=" + stage + " elapsed_ms=" + StartupClock.ElapsedMilliseconds + Environment.NewLine);
        }
        catch { }
    }

    /// <summary>
    /// Returns true only if every line of the resource names a file inside app whose SHA-256
    /// matches. A missing resource, a line without exactly one '|', a path outside app, a missing
    /// file or a different hash returns false. An empty resource returns true.
    /// </summary>
    private static bool Integrity(string app)
    {
        app = UpdateRecovery.ImportPath(app);
        using (var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("AudioAgent.Integrity"))
        {
            if (stream == null) return false;
            using (var reader = new StreamReader(stream))
            {
                string line;
                while ((line = reader.ReadLine()) != null)
                {
                    var parts = line.Split('|');
                    if (parts.Length != 2) return false;
                    var relative = parts[0].Replace('/', Path.DirectorySeparatorChar);
                    var path = Path.GetFullPath(Path.Combine(app, relative));
                    // The added separator keeps a sibling such as "app2" from matching the "app"
                    // prefix. An entry like "../x" resolves outside app and fails here.
                    if (!path.StartsWith(Path.GetFullPath(app) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase) || !File.Exists(path)) return false;
                    using (var sha = SHA256.Create()) using (var file = File.OpenRead(path))
                    {
                        // The 32 hash bytes become "AB-CD-…" text; removing the dashes and
                        // lowercasing gives 64 hex characters. This is compared case-sensitively
                        // with the stored value.
                        var actual = BitConverter.ToString(sha.ComputeHash(file)).Replace("-", "").ToLowerInvariant();
                        if (actual != parts[1]) return false;
                    }
                }
            }
        }
        return true;
    }

    private static void RetireUi(string root, string app)
    {
        root = UpdateRecovery.ImportPath(root);
        app = UpdateRecovery.ImportPath(app);
        var authorized = new System.Collections.Generic.HashSet<string>(StringComparer.OrdinalIgnoreCase);
        using (var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("AudioAgent.Integrity"))
        {
            using (var reader = new StreamReader(stream))
            {
                string entry;
                while ((entry = reader.ReadLine()) != null) authorized.Add(entry.Split('|')[0]);
            }
        }
        foreach (var stale in Directory.GetFiles(app, "ui_resources*.pyd", SearchOption.TopDirectoryOnly))
        {
            if (authorized.Contains(Path.GetFileName(stale))) continue;
            // A stale file that is a link stops the whole retirement with an IOException instead
            // of being moved.
            if ((File.GetAttributes(stale) & FileAttributes.ReparsePoint) != 0) throw new IOException("旧界面文件不能是链接。");
            var retired = Path.Combine(root, "Updates", "RetiredUI");
            var guard = new DirectoryInfo(retired);
            // Checks RetiredUI and each existing parent folder, and refuses if any of them is a
            // link.
            while (guard != null) { if (guard.Exists && (guard.Attributes & FileAttributes.ReparsePoint) != 0) throw new IOException("更新目录不能经过链接。"); guard = guard.Parent; }
            Directory.CreateDirectory(retired);
            // The GUID prefix keeps retired copies with the same name from colliding.
            var target = Path.Combine(retired, Guid.NewGuid().ToString("N") + "-" + Path.GetFileName(stale));
            // Retries a locked move up to 50 times with 100 ms pauses, which is about 4.9 s in
            // total, before the last IOException is rethrown.
            for (int attempt = 0; ; attempt++)
            {
                try { File.Move(stale, target); break; }
                catch (IOException) { if (attempt == 49) throw; System.Threading.Thread.Sleep(100); }
            }
        }
    }

    /// <summary>
    /// Asks Explorer to refresh icons at most once per launcher assembly version. The marker is
    /// written only after the notifications, so a failed attempt is tried again on the next launch.
    /// </summary>
    private static void RefreshIcon(string root, string app)
    {
        try
        {
            var directory = Path.Combine(app, ".runtime", "branding");
            Directory.CreateDirectory(directory);
            var marker = Path.Combine(directory, "explorer-icon-version.txt");
            var version = Assembly.GetExecutingAssembly().GetName().Version.ToString();
            if (File.Exists(marker) && File.ReadAllText(marker) == version) return;
            // 0x2000 and 0x1000 are the update-item and update-directory events; flag 0x5 sends a
            // path and flushes. The final call reports a file-association change so that the icon
            // cache is reloaded.
            SHChangeNotify(0x2000, 0x5, Assembly.GetExecutingAssembly().Location, IntPtr.Zero);
            SHChangeNotify(0x1000, 0x5, root, IntPtr.Zero);
            SHChangeNotify(0x08000000, 0, null, IntPtr.Zero);
            File.WriteAllText(marker, version);
        }
        catch { /* Icon cache refresh is best-effort; it must never block launch. */ }
    }

    /// <summary>
    /// Copies the running AudioAgent.exe to root\AudioArk.exe, writing a temporary file first and
    /// then replacing or moving it into place. Nothing happens when this executable has a different
    /// name or product, or is AudioArk.exe itself. A target that is a link or belongs to another
    /// product throws.
    /// </summary>
    private static void PublishEntry(string root)
    {
        var current = Assembly.GetExecutingAssembly().Location;
        if (Path.GetFileName(current) != "AudioAgent.exe" || FileVersionInfo.GetVersionInfo(current).ProductName != "AudioArk") return;
        var target = Path.Combine(root, "AudioArk.exe");
        if (string.Equals(Path.GetFullPath(current), Path.GetFullPath(target), StringComparison.OrdinalIgnoreCase)) return;
        if (File.Exists(target) && ((File.GetAttributes(target) & FileAttributes.ReparsePoint) != 0
            || FileVersionInfo.GetVersionInfo(target).ProductName != "AudioArk")) throw new IOException("AudioArk.exe 不是可替换的官方入口，请保留原目录并检查文件。");
        // AudioAgent.exe is a locked process image and Windows may refuse to
        // replace it. AudioArk.exe is its official, replaceable file-name alias.
        var temporary = target + ".entry-part";
        if (File.Exists(temporary) && (File.GetAttributes(temporary) & FileAttributes.ReparsePoint) != 0) throw new IOException("启动入口临时文件不能是链接。");
        File.Copy(current, temporary, true);
        // File.Replace with no backup swaps the new copy over the existing target; when there is
        // no target, a plain move is enough.
        if (File.Exists(target)) File.Replace(temporary, target, null); else File.Move(temporary, target);
    }

    /// <summary>
    /// Requires the four update_* cp312 pyd files in the kit folder to match their hashes in the
    /// integrity list. A mismatch throws, and so does any of the four that the list does not name.
    /// Names are removed once checked, so later duplicate lines are ignored.
    /// </summary>
    private static void RepairKitIntegrity(string kit)
    {
        var expected = new System.Collections.Generic.HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var stem in new[] { "component_update", "update_config", "update_process", "update_repair" })
            expected.Add(stem + ".cp312-win_amd64.pyd");
        using (var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("AudioAgent.Integrity"))
        using (var reader = new StreamReader(stream))
        {
            string line;
            while ((line = reader.ReadLine()) != null)
            {
                var item = line.Split('|');
                if (item.Length != 2 || !expected.Contains(item[0])) continue;
                var path = Path.Combine(kit, item[0]);
                using (var sha = SHA256.Create())
                using (var file = File.OpenRead(path))
                {
                    if (BitConverter.ToString(sha.ComputeHash(file)).Replace("-", "").ToLowerInvariant() != item[1])
                        throw new IOException("修复工具文件不完整，请重新解压官方修复包。");
                }
                expected.Remove(item[0]);
            }
        }
        if (expected.Count != 0) throw new IOException("修复工具缺少正式组件。");
    }

    /// <summary>
    /// Throws if any running process has its main module under root\app\. Processes whose module
    /// cannot be read are skipped.
    /// </summary>
    private static void RequireClosed(string root)
    {
        var app = Path.GetFullPath(Path.Combine(root, "app")) + Path.DirectorySeparatorChar;
        foreach (var process in Process.GetProcesses())
        using (process)
        {
            string path = null;
            try { path = process.MainModule.FileName; }
            catch (System.ComponentModel.Win32Exception) { continue; }
            catch (InvalidOperationException) { continue; }
            if (path != null && path.StartsWith(app, StringComparison.OrdinalIgnoreCase)) throw new IOException("原软件仍有进程运行，请完全退出 AudioArk 后再执行修复。");
        }
    }

    /// <summary>
    /// args are [mode], [mode, root] or [mode, root, "--wait-restart", pid]. A single argument
    /// opens a folder picker, and cancelling returns 0. Returns 0 on success, 7 while an update is
    /// still running or the old process has not exited, and 8 on any exception, including a pid
    /// that is not a number.
    /// </summary>
    private static int RecoverUpdate(string[] args, bool install = false, bool online = false)
    {
        string root = null;
        bool choosing = args.Length == 1;
        try
        {
            if (choosing)
            {
                using (var dialog = new FolderBrowserDialog())
                {
                    dialog.Description = "选择报错的 AudioArk 安装文件夹（包含 app 和启动程序）。请先关闭软件。";
                    dialog.ShowNewFolderButton = false;
                    if (dialog.ShowDialog() != DialogResult.OK) return 0;
                    root = dialog.SelectedPath;
                }
            }
            else root = args[1];
            if (!Directory.Exists(Path.Combine(root, "app"))) throw new IOException("请选择包含 app 文件夹的安装目录。");
            // The repair check for running processes is done before waiting on the old pid.
            if (install) RequireClosed(root);
            if (args.Length == 4 && args[2] == "--wait-restart")
            {
                try
                {
                    // Waits up to 30 s for the restarting process. ArgumentException, raised when
                    // that pid no longer exists, means it has already exited.
                    using (var original = Process.GetProcessById(int.Parse(args[3])))
                        if (!original.WaitForExit(30000)) return 7;
                }
                catch (ArgumentException) { }
            }
            if (!UpdateRecovery.BeforeLaunch(root))
            {
                if (choosing) MessageBox.Show("更新程序仍在运行，请等待完成后重试。", "AudioArk 更新恢复");
                return 7;
            }
            if (install)
            {
                var kit = UpdateRecovery.ImportPath(AppDomain.CurrentDomain.BaseDirectory);
                RepairKitIntegrity(kit);
                var external = UpdateRecovery.ImportPath(Path.Combine(root, "app", ".runtime", "python312", "python.exe"));
                var startup = new ProcessStartInfo(UpdateRecovery.ProcessPath(external));
                var site = UpdateRecovery.ImportPath(Path.Combine(root, "app", ".venv", "Lib", "site-packages"));
                // Under -c, sys.argv[1..3] are kit, root and site. The kit path is inserted last
                // so that it comes before site-packages and its update_repair is the one imported.
                // -B avoids writing .pyc files and -X utf8 turns on UTF-8 mode.
                startup.Arguments = "-B -X utf8 -c \"import sys;sys.path.insert(0,sys.argv[3]);sys.path.insert(0,sys.argv[1]);import update_repair;update_repair." +
                    (online ? "run_online" : "run") + "(sys.argv[1],sys.argv[2])\" \"" + kit.TrimEnd('\\') + "\" \"" + root.TrimEnd('\\') + "\" \"" + site + "\"";
                startup.WorkingDirectory = Path.GetPathRoot(UpdateRecovery.ProcessPath(root));
                startup.UseShellExecute = false;
                using (var mending = Process.Start(startup))
                {
                    mending.WaitForExit();
                    if (mending.ExitCode != 0) throw new IOException("修复安装未完成，请保留原目录。具体原因见 Updates 中最新 repair 文件夹的日志。");
                }
                if (choosing) MessageBox.Show("修复和升级已完成。请从原文件夹的 AudioArk.exe 打开，资料库仍使用原存放位置。", "AudioArk 更新修复");
                return 0;
            }
            if (choosing) MessageBox.Show("更新恢复已完成。请从原文件夹重新打开软件，再检查更新。\n原素材、工程、设置和更新缓存均已保留。", "AudioArk 更新恢复");
            if (args.Length == 4 && args[2] == "--wait-restart")
            {
                // Prefers the published AudioArk.exe entry and falls back to AudioAgent.exe.
                var executable = Path.Combine(root, File.Exists(Path.Combine(root, "AudioArk.exe")) ? "AudioArk.exe" : "AudioAgent.exe");
                var restart = new ProcessStartInfo(UpdateRecovery.ProcessPath(executable));
                restart.WorkingDirectory = UpdateRecovery.ProcessPath(root);
                restart.UseShellExecute = false;
                Process.Start(restart);
            }
            return 0;
        }
        catch (Exception ex)
        {
            if (root != null) UpdateRecovery.LogFailure(root, ex);
            // Message boxes appear only in interactive or wait-restart runs; other command-line
            // callers get exit code 8 alone.
            if (choosing || args.Length == 4) MessageBox.Show("更新恢复未完成：\n" + ex.Message + "\n请保留安装目录与更新缓存。具体原因见 app\\logs\\update-recovery.log。", "AudioArk 更新恢复");
            return 8;
        }
    }

    [STAThread]
    private static int Main(string[] args)
    {
        UpdateRecovery.ConfigurePaths();
        if (args.Length >= 1 && args[0] == "--recover-update") return RecoverUpdate(args);
        if (args.Length >= 1 && args[0] == "--repair-update") return RecoverUpdate(args, true);
        if (args.Length >= 1 && args[0] == "--online-update") return RecoverUpdate(args, true, true);
        var root = AppDomain.CurrentDomain.BaseDirectory;
        var app = Path.Combine(root, "app");
        var python = Path.Combine(app, ".runtime", "python312", "pythonw.exe");
        var script = Path.Combine(app, "audioagent_unified_desktop.py");
        if (!Environment.Is64BitOperatingSystem)
        {
            MessageBox.Show("AudioArk 需要 64 位 Windows。", "AudioArk 2.0.9"); return 2;
        }
        // --check-layout skips logging, update recovery and every message box, and returns 0 after
        // integrity passes. --prepare-upgrade also skips update recovery and the icon refresh,
        // shows no dialogs, and returns 0 after PublishEntry and RetireUi.
        var checkOnly = args.Length == 1 && args[0] == "--check-layout";
        var prepareUpgrade = args.Length == 1 && args[0] == "--prepare-upgrade";
        if (!checkOnly) StartupMark(app, "launcher-entry");
        if (!checkOnly && !prepareUpgrade)
        {
            try
            {
                // When StartDetached returns true, this launcher exits with 0 without starting the
                // desktop.
                if (UpdateRecovery.StartDetached(root)) return 0;
                if (!UpdateRecovery.BeforeLaunch(root))
                {
                    MessageBox.Show("更新正在进行，请稍后重新打开。安装完成后会自动启动 AudioArk。", "AudioArk 更新");
                    return 7;
                }
                StartupMark(app, "update-recovery");
                RefreshIcon(root, app);
                StartupMark(app, "icon-ready");
            }
            catch (Exception setupFailure)
            {
                UpdateRecovery.LogFailure(root, setupFailure);
                MessageBox.Show("上次更新未完成，恢复暂时失败：\n" + setupFailure.Message + "\n请保留当前文件夹及更新缓存后重试。\n具体原因已记录到 app\\logs\\update-recovery.log。", "AudioArk 更新恢复");
                return 8;
            }
        }
        // Exit codes: 2 for a 32-bit OS, 3 for missing Python or script, 6 for integrity failure,
        // 9 for publish or retire failure, 5 for a missing C++ runtime and 4 for a failed spawn.
        if (!File.Exists(python) || !File.Exists(script))
        {
            if (!checkOnly) MessageBox.Show("请先完整解压 AudioArk 文件夹，再双击 AudioArk.exe。请勿只复制启动程序。", "AudioArk 2.0.9"); return 3;
        }
        try
        {
            if (!Integrity(app))
            {
                if (!checkOnly) MessageBox.Show("程序文件缺失或已被修改，请重新解压官方用户包。您的素材和工程不会被删除。", "AudioArk 2.0.9"); return 6;
            }
        }
        catch (Exception ex)
        {
            if (!checkOnly && !prepareUpgrade) MessageBox.Show("程序文件无法读取，请稍后重新打开：\n" + ex.Message, "AudioArk 2.0.9");
            return 6;
        }
        if (checkOnly) return 0;

        StartupMark(app, "integrity-verified");
        try { PublishEntry(root); RetireUi(root, app); }
        catch (Exception ex)
        {
            if (!prepareUpgrade) MessageBox.Show("旧界面文件仍被占用，请稍后重新打开：\n" + ex.Message, "AudioArk 更新");
            return 9;
        }
        if (prepareUpgrade) return 0;

        // Flag 0x800 limits the search to System32, so only a system-installed runtime passes this
        // check.
        var msvcp = LoadLibraryEx("msvcp140.dll", IntPtr.Zero, 0x00000800);
        if (msvcp == IntPtr.Zero)
        {
            MessageBox.Show("这台电脑缺少 Microsoft Visual C++ x64 运行组件。\n请打开同目录的“使用说明.txt”，通过其中的微软官方链接安装，然后重新启动 AudioArk。", "AudioArk 2.0.9"); return 5;
        }
        FreeLibrary(msvcp);
        StartupMark(app, "native-runtime-ready");
        try
        {
            // --start-minimized is passed on when it appears anywhere in the arguments. The
            // launcher does not wait for the desktop process.
            var startInfo = new ProcessStartInfo(python, "\"" + script + "\"" + (Array.IndexOf(args, "--start-minimized") >= 0 ? " --start-minimized" : ""));
            startInfo.WorkingDirectory = app;
            startInfo.UseShellExecute = false;
            startInfo.CreateNoWindow = true;
            startInfo.EnvironmentVariables["PYTHONDONTWRITEBYTECODE"] = "1";
            Process.Start(startInfo);
            StartupMark(app, "desktop-spawned");
            return 0;
        }
        catch (Exception ex)
        {
            MessageBox.Show("无法启动 AudioArk：\n" + ex.Message, "AudioArk 2.0.9"); return 4;
        }
    }
}
