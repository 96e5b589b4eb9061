/*
 * Entry point that chooses one of three paths from the arguments: --uninstall runs the
 * uninstaller, a single-file copy outside the install folder installs itself, and otherwise the
 * tray app starts. Only one tray instance runs, so a second launch asks the first to show itself
 * and exits.
 */
using System;
using System.Linq;
using System.Windows.Forms;
using WeatherPC.Art;

namespace WeatherPC;

static class Program
{
    [STAThread]
    static int Main(string[] args)
    {
        ApplicationConfiguration.Initialize();

        if (args.Contains("--uninstall"))
        {
            Installer.RunUninstall();
            return 0;
        }

        // A copy run from outside the install folder (e.g. from Downloads) is a single-file
        // distribution: show the setup wizard, which installs and relaunches — unless --silent.
        if (Installer.IsSingleFile && !Installer.IsInstalledCopy)
        {
            if (!args.Contains("--silent"))
            {
                using var setup = new SetupForm();
                // The exit code is 0 only when the wizard closes with OK.
                return setup.ShowDialog() == DialogResult.OK ? 0 : 1;
            }
            try { Installer.InstallAndLaunch(); }
            catch (Exception ex) { Log.Error("ติดตั้งไม่สำเร็จ", ex); return 1; }
            return 0;
        }

        using SingleInstance? instance = SingleInstance.TryAcquire();
        // Null means another process already holds the instance.
        if (instance == null) { SingleInstance.SignalShow(); return 0; }

        Application.SetUnhandledExceptionMode(UnhandledExceptionMode.CatchException);
        Application.ThreadException += (_, e) => Log.Error("ข้อผิดพลาดที่ไม่คาดคิด", e.Exception);
        AppDomain.CurrentDomain.UnhandledException += (_, e) => Log.Error("ข้อผิดพลาดร้ายแรง", e.ExceptionObject as Exception);
        System.Threading.Tasks.TaskScheduler.UnobservedTaskException += (_, e) =>
        {
            Log.Error("ข้อผิดพลาดใน task", e.Exception);
            e.SetObserved();
        };

        int categoryIdx = Array.IndexOf(args, "--category");
        // The value after --category is used only if it is one of WeatherArt.Categories, so
        // "--category xyz" with an unknown name gives null.
        string? category = categoryIdx >= 0 && categoryIdx + 1 < args.Length && WeatherArt.Categories.Contains(args[categoryIdx + 1])
            ? args[categoryIdx + 1] : null;
        // InstallAndLaunch passes --installed or --updated to the new exe. If both were given,
        // --installed wins.
        string? notice = args.Contains("--installed") ? "ติดตั้งเรียบร้อย — wallpaper จะเปลี่ยนตามสภาพอากาศให้เอง คลิกขวาที่ไอคอนนี้เพื่อดูเมนู"
                       : args.Contains("--updated") ? "อัปเดตเป็นเวอร์ชันใหม่แล้ว"
                       : null;
        Application.Run(new TrayApp(instance, forcedCategory: category, startupMessage: notice));
        return 0;
    }
}
