/*
 * Builds every per-user file and folder path from one root under the local application data
 * folder, so settings, state, logs and images sit side by side. Each property builds its string
 * again on every read and never touches the disk.
 */
namespace WeatherPC;

/// <summary>ที่อยู่ไฟล์ทั้งหมดของโปรแกรม</summary>
static class AppPaths
{
    /// <summary>LocalAppData ต่อผู้ใช้ — ไม่ต้องการ admin</summary>
    public static readonly string InstallDir = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SkyTale");

    public static string InstalledExe => Path.Combine(InstallDir, "SkyTale.exe");
    public static string SettingsFile => Path.Combine(InstallDir, "appsettings.json");
    public static string StateFile => Path.Combine(InstallDir, "state.json");
    public static string LogsDir => Path.Combine(InstallDir, "logs");
    /// <summary>
    /// ImagesDir falls back to this folder when the setting is blank or whitespace. Otherwise it
    /// expands any %VAR% tokens in the setting.
    /// </summary>
    public static string DefaultImagesDir => Path.Combine(InstallDir, "images");

    /// <summary>โฟลเดอร์รูป: ค่าใน settings ถ้ามี ไม่งั้น default</summary>
    public static string ImagesDir(Settings s)
        => string.IsNullOrWhiteSpace(s.ImagesFolder) ? DefaultImagesDir : Environment.ExpandEnvironmentVariables(s.ImagesFolder);
}
