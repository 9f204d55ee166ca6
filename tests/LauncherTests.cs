using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.ExceptionServices;
using Xunit;

// The launcher's members are private: each test calls them by reflection on the built AudioAgent.exe.
public class LauncherTests : IDisposable
{
    private static readonly Type Launcher = Type.GetType("AudioAgentLauncher, AudioAgent", true);
    private static readonly Type Recovery = Type.GetType("UpdateRecovery, AudioAgent", true);
    private static readonly string Stubs = Path.GetFullPath(Path.Combine(
        AppDomain.CurrentDomain.BaseDirectory, "..", "..", "..", "..", "stubs", "app"));
    private static readonly string[] KitModules = {
        "component_update", "update_config", "update_process", "update_repair"
    };
    private readonly string root = Path.Combine(Path.GetTempPath(), "audioagent-test-" + Guid.NewGuid().ToString("N"));

    public LauncherTests()
    {
        Directory.CreateDirectory(Path.Combine(root, "app"));
    }

    public void Dispose()
    {
        Directory.Delete(root, true);
    }

    private static object Call(Type type, string name, params object[] args)
    {
        try
        {
            return type.GetMethod(name, BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Static).Invoke(null, args);
        }
        catch (TargetInvocationException error)
        {
            ExceptionDispatchInfo.Capture(error.InnerException).Throw();
            throw;
        }
    }

    private static int Run(string exe, string arguments)
    {
        var info = new ProcessStartInfo("mono", "\"" + exe + "\" " + arguments) { UseShellExecute = false };
        using (var process = Process.Start(info))
        {
            Assert.True(process.WaitForExit(60000));
            return process.ExitCode;
        }
    }

    // The early exits of the modes under Mono. --check-layout stops without pythonw.exe and writes
    // no log; --prepare-upgrade logs its start and stops at Integrity's path check; --repair-update
    // stops at BeforeLaunch.
    [Theory]
    [InlineData("--check-layout", false, 3, false)]
    [InlineData("--prepare-upgrade", true, 6, true)]
    [InlineData("--repair-update ROOT", true, 8, false)]
    public void ModesExitEarlyWhereMonoStops(string mode, bool layout, int code, bool logged)
    {
        File.WriteAllText(Path.Combine(root, "app", "audioagent_unified_desktop.py"), "");
        if (layout)
        {
            Directory.CreateDirectory(Path.Combine(root, "app", ".runtime", "python312"));
            File.WriteAllText(Path.Combine(root, "app", ".runtime", "python312", "pythonw.exe"), "");
        }
        var exe = Path.Combine(root, "AudioAgent.exe");
        File.Copy(Launcher.Assembly.Location, exe);
        Assert.Equal(code, Run(exe, mode.Replace("ROOT", "\"" + root + "\"")));
        Assert.Equal(logged, File.Exists(Path.Combine(root, "app", "logs", "launcher-startup.log")));
    }

    // The startup log gets a stage line, and a log over 128 KiB replaces the older backup.
    [Theory]
    [InlineData(128 * 1024, false)]
    [InlineData(128 * 1024 + 1, true)]
    public void StartupMarkAppendsAndRotatesOver128KiB(int size, bool rotated)
    {
        var app = Path.Combine(root, "app");
        var log = Path.Combine(app, "logs", "launcher-startup.log");
        Directory.CreateDirectory(Path.GetDirectoryName(log));
        var old = new string('x', size - 1) + "\n";
        File.WriteAllText(log, old);
        File.WriteAllText(log + ".1", "older backup");
        Call(Launcher, "StartupMark", app, "icon-ready");
        var lines = File.ReadAllLines(log);
        Assert.Contains(" stage=icon-ready elapsed_ms=", lines.Last());
        Assert.Equal(rotated ? 1 : 2, lines.Length);
        Assert.Equal(rotated ? old : "older backup", File.ReadAllText(log + ".1"));
    }

    // The entry copy is published and an older copy of the product replaced, but a file of another
    // product at that name is refused and left as it is.
    [Fact]
    public void PublishEntryCopiesAndReplacesOnlyTheProductsOwnEntry()
    {
        var entry = Path.Combine(root, "AudioArk.exe");
        var current = File.ReadAllBytes(Launcher.Assembly.Location);
        Call(Launcher, "PublishEntry", root);
        Assert.Equal(current, File.ReadAllBytes(entry));
        File.WriteAllBytes(entry, current.Concat(new byte[] { 1, 2, 3 }).ToArray());
        Call(Launcher, "PublishEntry", root);
        Assert.Equal(current, File.ReadAllBytes(entry));

        var other = File.ReadAllBytes(typeof(LauncherTests).Assembly.Location);
        File.WriteAllBytes(entry, other);
        Assert.Throws<IOException>(() => Call(Launcher, "PublishEntry", root));
        Assert.Equal(other, File.ReadAllBytes(entry));
        Assert.False(File.Exists(entry + ".entry-part"));
    }

    // The repair kit's four modules must match the manifest, and none may be missing.
    [Theory]
    [InlineData(null, true)]
    [InlineData("update_process", true)]
    [InlineData("update_config", false)]
    public void RepairKitIntegrityRequiresAllFourModulesUnchanged(string broken, bool present)
    {
        var kit = Path.Combine(root, "kit");
        Directory.CreateDirectory(kit);
        foreach (var stem in KitModules)
        {
            var name = stem + ".cp312-win_amd64.pyd";
            if (stem == broken && !present) continue;
            File.Copy(Path.Combine(Stubs, name), Path.Combine(kit, name));
            if (stem == broken) File.AppendAllText(Path.Combine(kit, name), "changed");
        }
        if (broken == null) Call(Launcher, "RepairKitIntegrity", kit);
        else Assert.ThrowsAny<IOException>(() => Call(Launcher, "RepairKitIntegrity", kit));
    }

    // No repair while a process runs from app/.
    [Fact]
    public void RequireClosedRefusesWhileAProcessRunsFromApp()
    {
        var sleep = Path.Combine(root, "app", "sleep");
        File.Copy("/bin/sleep", sleep);
        using (var running = Process.Start(sleep, "60"))
        {
            try
            {
                System.Threading.Thread.Sleep(300);
                var error = Assert.Throws<IOException>(() => Call(Launcher, "RequireClosed", root));
                Assert.Contains("仍有进程运行", error.Message);
            }
            finally
            {
                running.Kill();
                running.WaitForExit();
            }
        }
        Call(Launcher, "RequireClosed", root);
    }

    // The journal's names pass Target's rules only for the files an update may restore. A name
    // that passes them stops under Mono at Canonical's refusal of the non-Windows root.
    [Theory]
    [InlineData("app/../AudioAgent.exe", "更新文件名无效")]
    [InlineData(@"app\main.py", "更新文件名无效")]
    [InlineData("app/C:main.py", "更新文件名无效")]
    [InlineData("/app/main.py", "更新文件名无效")]
    [InlineData("app/Data_V06/main.py", "不能恢复或覆盖用户数据")]
    [InlineData("app/.runtime/model_cache/x/LOGS/a.bin", "不能恢复或覆盖用户数据")]
    [InlineData("app/main.exe", "不允许恢复此文件：app/main.exe")]
    [InlineData("app/ui/main.py", "不允许恢复此文件：app/ui/main.py")]
    [InlineData("app/video_analysis/a/b.txt", "不允许恢复此文件：app/video_analysis/a/b.txt")]
    [InlineData("app/.venv/Lib/site-packages/numpy/x.py", "不允许恢复此文件：app/.venv/Lib/site-packages/numpy/x.py")]
    [InlineData("app/.venv/Lib/site-packages/torch-x.dist-info", "不允许恢复此文件：app/.venv/Lib/site-packages/torch-x.dist-info")]
    [InlineData("AudioAgent.exe", "更新记录必须使用完整路径")]
    [InlineData("AudioArk.exe", "更新记录必须使用完整路径")]
    [InlineData("app/ui.JS", "更新记录必须使用完整路径")]
    [InlineData("app/video_analysis/a/b.yaml", "更新记录必须使用完整路径")]
    [InlineData("app/.venv/Lib/site-packages/torch/lib/x.dll", "更新记录必须使用完整路径")]
    [InlineData("app/.venv/Lib/site-packages/torchaudio-2.3.0+cpu.dist-info/RECORD", "更新记录必须使用完整路径")]
    [InlineData("app/.runtime/model_cache/x/a.bin", "更新记录必须使用完整路径")]
    [InlineData("app/.runtime/models/opus-mt-en-zh/a.bin", "更新记录必须使用完整路径")]
    public void TargetAllowsOnlyRestorableFiles(string name, string message)
    {
        Assert.Equal(message, Assert.Throws<IOException>(() => Call(Recovery, "Target", root, name)).Message);
    }

    // Only drive-absolute or UNC paths without device prefixes or invalid characters pass.
    [Theory]
    [InlineData(" ", "更新记录中的路径为空")]
    [InlineData(@"\\.\C:\AudioArk", "更新记录包含无效路径字符")]
    [InlineData(@"\\?\C:\Audio*Ark", "更新记录包含无效路径字符")]
    [InlineData(@"AudioArk\app", "更新记录必须使用完整路径")]
    [InlineData(@"C:AudioArk", "更新记录必须使用完整路径")]
    public void CanonicalRefusesPathsThatAreNotFull(string path, string message)
    {
        Assert.Equal(message, Assert.Throws<IOException>(() => Call(Recovery, "Canonical", path)).Message);
    }

    // A live updater is its pid with its own start time, or, without a pid, a fresh marker.
    [Fact]
    public void UpdaterAliveCountsOnlyTheUpdatersOwnProcessOrAFreshMarker()
    {
        var marker = Path.Combine(root, ".audioagent-update.json");
        File.WriteAllText(marker, "{}");
        Func<Dictionary<string, object>, bool> alive = record => (bool)Call(Recovery, "UpdaterAlive", record, marker);
        var self = Process.GetCurrentProcess();
        var started = self.StartTime.ToUniversalTime();
        var seconds = (started - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalSeconds;
        Assert.True(alive(new Dictionary<string, object> { { "pid", self.Id }, { "process_started", started.ToFileTimeUtc().ToString() } }));
        Assert.False(alive(new Dictionary<string, object> { { "pid", self.Id }, { "process_started", started.AddSeconds(1).ToFileTimeUtc().ToString() } }));
        Assert.True(alive(new Dictionary<string, object> { { "pid", self.Id }, { "started", seconds + 5 } }));
        Assert.False(alive(new Dictionary<string, object> { { "pid", self.Id }, { "started", seconds + 15 } }));
        int gone;
        using (var exited = Process.Start("true")) { exited.WaitForExit(); gone = exited.Id; }
        Assert.False(alive(new Dictionary<string, object> { { "pid", gone }, { "started", seconds } }));
        Assert.True(alive(new Dictionary<string, object> { { "pid", 0 } }));
        File.SetLastWriteTimeUtc(marker, DateTime.UtcNow.AddSeconds(-31));
        Assert.False(alive(new Dictionary<string, object> { { "pid", 0 } }));
    }

    // The detached recovery gets the root quoted so that a trailing backslash stays its own.
    [Theory]
    [InlineData(@"\\?\C:\", @"""\\?\C:\\""")]
    [InlineData(@"\\?\UNC\srv\share", @"""\\?\UNC\srv\share""")]
    public void QuoteDoublesTrailingBackslashes(string value, string quoted)
    {
        Assert.Equal(quoted, Call(Recovery, "Quote", value));
    }

    // The journal is written whole, over an old one or as a new file, with no part left.
    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public void WriteLeavesTheNewTextAndNoPartFile(bool existed)
    {
        var journal = Path.Combine(root, "journal.json");
        if (existed) File.WriteAllText(journal, "{\"state\":\"committing\",\"changed\":[]}");
        Call(Recovery, "Write", journal, "{\"state\":\"rolled_back\"}");
        Assert.Equal("{\"state\":\"rolled_back\"}", File.ReadAllText(journal));
        Assert.False(File.Exists(journal + ".recover-part"));
    }
}
