using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using Microsoft.Win32;

namespace WeatherPC;

/// <summary>
/// Single-file distribution: the exe can deploy itself — copy to the install folder, register
/// auto-start, a Start-menu shortcut and an Add/Remove-Programs entry.
/// </summary>
static class Installer
{
    internal const string AppName = "SkyTale";
    const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
    const string UninstallKey = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\SkyTale";

    // Pre-rename identity — kept for migration only (old installs registered themselves under these).
    const string LegacyName = "weatherPC";
    const string LegacyUninstallKey = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\weatherPC";

    /// <summary>
    /// Single-file bundles report an empty Assembly.Location, so an empty location is what marks
    /// the single-file build here.
    /// </summary>
    public static bool IsSingleFile => string.IsNullOrEmpty(typeof(Installer).Assembly.Location);
    public static bool IsInstalledCopy => string.Equals(
        Path.GetFullPath(Environment.ProcessPath!), Path.GetFullPath(AppPaths.InstalledExe),
        StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// In a single-file build, auto-start always points at the installed exe, even when the running
    /// copy is elsewhere, such as a downloaded one.
    /// </summary>
    static string? LaunchPath => IsSingleFile ? AppPaths.InstalledExe : Environment.ProcessPath;

    public static bool AutoStart
    {
        get
        {
            using RegistryKey? key = Registry.CurrentUser.OpenSubKey(RunKey);
            return key?.GetValue(AppName) is string;
        }
        set
        {
            using RegistryKey key = Registry.CurrentUser.CreateSubKey(RunKey)!;
            if (value) key.SetValue(AppName, $"\"{LaunchPath}\"");
            else key.DeleteValue(AppName, throwOnMissingValue: false);
        }
    }

    // ── Upgrade from the old weatherPC identity ───────────────────────────────────────────
    // Everything below lived under "weatherPC" before the SkyTale rename. See MigrateLegacy().

    static string LegacyDir => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), LegacyName);

    public static bool HasLegacy
    {
        get
        {
            using RegistryKey? k = Registry.CurrentUser.OpenSubKey(LegacyUninstallKey);
            // Either the uninstall key or the data folder is enough to count as a legacy install.
            return k != null || Directory.Exists(LegacyDir);
        }
    }

    public static bool LegacyAutoStart
    {
        get
        {
            using RegistryKey? k = Registry.CurrentUser.OpenSubKey(RunKey);
            return k?.GetValue(LegacyName) is string;
        }
    }

    /// <summary>
    /// Carry settings, downloaded images and — most important — the auto-start setting over from
    /// the pre-rename "weatherPC" install, then delete it. Returns the legacy auto-start state if
    /// there was a legacy install, or null if there wasn't one.
    /// </summary>
    static bool? MigrateLegacy()
    {
        if (!HasLegacy) return null;
        // Read before the Run value is deleted below, or a legacy auto-start would always come
        // back as false.
        bool wasAutoStart = LegacyAutoStart;

        // Stop the legacy instance before its files are moved below.
        SingleInstance.RequestExitAndWait(TimeSpan.FromSeconds(15), LegacyName);

        using (RegistryKey run = Registry.CurrentUser.CreateSubKey(RunKey)!)
            run.DeleteValue(LegacyName, throwOnMissingValue: false);
        Registry.CurrentUser.DeleteSubKeyTree(LegacyUninstallKey, throwOnMissingSubKey: false);

        TryIO(() => File.Delete(Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.Programs), "weatherPC.lnk")));

        if (Directory.Exists(LegacyDir))
        {
            Directory.CreateDirectory(AppPaths.InstallDir);
            // JSON escapes backslashes, so a path is stored with them doubled: C:\A\weatherPC
            // appears in the file as C:\\A\\weatherPC.
            string JsonEscaped(string path) => path.Replace("\\", "\\\\");   // the paths are embedded in state.json

            // Move (not copy): images can be hundreds of MB.
            bool moved = true;
            foreach (string item in new[] { "images", "appsettings.json", "state.json" })
            {
                string from = Path.Combine(LegacyDir, item), to = Path.Combine(AppPaths.InstallDir, item);
                // An item already present in the new folder wins. The legacy copy is left in place
                // and goes when the legacy folder is deleted.
                if (Directory.Exists(from) && !Directory.Exists(to))
                    moved &= TryIO(() => Directory.Move(from, to));
                else if (File.Exists(from) && !File.Exists(to))
                    moved &= TryIO(() => File.Move(from, to));
            }

            // state.json records absolute paths, so they have to follow the move.
            if (File.Exists(AppPaths.StateFile))
            {
                // Plain text replace over the whole file, so only paths written in that escaped
                // form are rewritten.
                string patched = File.ReadAllText(AppPaths.StateFile).Replace(JsonEscaped(LegacyDir), JsonEscaped(AppPaths.InstallDir));
                File.WriteAllText(AppPaths.StateFile, patched);
            }

            // Delete the legacy dir last and retry while a file in it is still locked. An item that
            // could not be moved keeps the whole folder in place.
            for (int attempt = 0; moved && attempt < 10 && Directory.Exists(LegacyDir); attempt++)
            {
                TryIO(() => Directory.Delete(LegacyDir, recursive: true));
                if (Directory.Exists(LegacyDir)) System.Threading.Thread.Sleep(500);
            }
        }

        Log.Info("ย้ายจาก weatherPC มาเป็น SkyTale แล้ว (รูป ค่าที่ตั้งไว้ และการเริ่มพร้อม Windows ยังเหมือนเดิม)");
        return wasAutoStart;
    }

    public static bool IsInstalled
    {
        get
        {
            using RegistryKey? key = Registry.CurrentUser.OpenSubKey(UninstallKey);
            return key != null;
        }
    }

    static string ShortcutPath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.Programs), "SkyTale.lnk");

    /// <summary>Create a Start-menu shortcut via WScript.Shell COM (late-bound, no interop to ship).</summary>
    static void CreateShortcut()
    {
        Type shellType = Type.GetTypeFromProgID("WScript.Shell")
            ?? throw new COMException("WScript.Shell is not available");
        object shell = Activator.CreateInstance(shellType)!;
        try
        {
            dynamic sc = shell.GetType().InvokeMember("CreateShortcut",
                System.Reflection.BindingFlags.InvokeMethod, null, shell, new object[] { ShortcutPath })!;
            sc.TargetPath = AppPaths.InstalledExe;
            sc.WorkingDirectory = AppPaths.InstallDir;
            sc.Description = "SkyTale — wallpaper นิทานท้องฟ้า";
            // ",0" selects the first icon resource in the exe.
            sc.IconLocation = AppPaths.InstalledExe + ",0";
            sc.Save();
            Marshal.FinalReleaseComObject(sc);
        }
        finally
        {
            Marshal.FinalReleaseComObject(shell);
        }
    }

    static void RegisterUninstaller()
    {
        using RegistryKey key = Registry.CurrentUser.CreateSubKey(UninstallKey)!;
        string exe = AppPaths.InstalledExe;
        key.SetValue("DisplayName", "SkyTale — wallpaper นิทานท้องฟ้า");
        key.SetValue("DisplayVersion", typeof(Installer).Assembly.GetName().Version?.ToString(3) ?? "1.0.0");
        key.SetValue("Publisher", "priritro.com");
        key.SetValue("URLInfoAbout", "https://www.priritro.com");
        key.SetValue("DisplayIcon", exe);
        key.SetValue("InstallLocation", AppPaths.InstallDir);
        // The flag must match the one checked in Program.Main.
        key.SetValue("UninstallString", $"\"{exe}\" --uninstall");
        key.SetValue("NoModify", 1, RegistryValueKind.DWord);
        key.SetValue("NoRepair", 1, RegistryValueKind.DWord);
        try
        {
            // EstimatedSize is in KB, so a 52,428,800-byte exe gives 51200. A missing exe throws
            // FileNotFoundException, which is an IOException and is ignored.
            key.SetValue("EstimatedSize", (int)(new FileInfo(exe).Length / 1024), RegistryValueKind.DWord);
        }
        catch (IOException)
        {
        }
    }

    /// <summary>
    /// The single-file copy installs itself: carry over a legacy install, stop a running copy,
    /// copy the exe into the install folder, register it, then start the installed exe.
    /// </summary>
    public static void InstallAndLaunch(bool? autoStart = null)
    {
        bool update = IsInstalled || HasLegacy;
        bool? legacyAutoStart = MigrateLegacy();

        // The running installed exe cannot be overwritten until it has quit.
        SingleInstance.RequestExitAndWait(TimeSpan.FromSeconds(15), AppName);
        Directory.CreateDirectory(AppPaths.InstallDir);
        File.Copy(Environment.ProcessPath!, AppPaths.InstalledExe, overwrite: true);

        AutoStart = autoStart ?? legacyAutoStart ?? true;
        // The program works without a shortcut, so a missing WScript.Shell (or no COM at all) is only logged.
        try { CreateShortcut(); }
        catch (Exception ex) when (ex is COMException or NotImplementedException) { Log.Error("สร้าง shortcut ใน Start menu ไม่ได้", ex); }
        RegisterUninstaller();

        Process.Start(AppPaths.InstalledExe, update ? "--updated" : "--installed");
        Log.Info($"{(update ? "อัปเดต" : "ติดตั้ง")} SkyTale ที่ {AppPaths.InstallDir} แล้ว (เริ่มพร้อม Windows: {(AutoStart ? "เปิด" : "ปิด")})");
    }

    public static void RunUninstall()
    {
        if (MessageBox.Show("ถอนการติดตั้ง SkyTale ใช่ไหม?", AppName,
                MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;

        // Button2 is the default, so pressing Enter keeps the images.
        bool deleteImages = MessageBox.Show(
            "ลบรูปภาพในโฟลเดอร์ images ด้วยไหม?\n(ถ้าเลือก \"No\" รูปจะยังอยู่ที่ " + AppPaths.DefaultImagesDir + ")",
            AppName, MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2) == DialogResult.Yes;

        // Tell the running instance to exit and wait for it,
        // so nothing is written to the state directory while it is being cleaned.
        SingleInstance.RequestExitAndWait(TimeSpan.FromSeconds(15), AppName);

        AutoStart = false;
        Registry.CurrentUser.DeleteSubKeyTree(UninstallKey, throwOnMissingSubKey: false);

        TryIO(() => File.Delete(ShortcutPath));
        foreach (string file in new[] { AppPaths.SettingsFile, AppPaths.StateFile })
            TryIO(() => File.Delete(file));
        TryIO(() => Directory.Delete(AppPaths.LogsDir, recursive: true));
        if (deleteImages)
            TryIO(() => Directory.Delete(AppPaths.DefaultImagesDir, recursive: true));

        // Only the installed single-file copy removes its exe. Any other build or location leaves
        // the exe in place.
        if (IsSingleFile && IsInstalledCopy)
        {
            // Cannot delete our own exe — delegate cleanup of it to a detached cmd.
            string cmd = $"/c ping 127.0.0.1 -n 3 > nul & del /f /q \"{AppPaths.InstalledExe}\" & rmdir \"{AppPaths.InstallDir}\"";
            Process.Start(new ProcessStartInfo("cmd.exe", cmd) { CreateNoWindow = true, UseShellExecute = false, WindowStyle = ProcessWindowStyle.Hidden });
        }

        MessageBox.Show("ถอนการติดตั้ง SkyTale เรียบร้อยแล้ว", AppName,
            MessageBoxButtons.OK, MessageBoxIcon.Information);
    }

    /// <summary>
    /// Only IO and access errors are swallowed, and give false. Any other exception propagates to
    /// the caller.
    /// </summary>
    static bool TryIO(Action action)
    {
        try { action(); return true; }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return false; }
    }
}
