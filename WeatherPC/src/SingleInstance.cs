/*
 * Keeps one running copy per user by holding a byte lock on a temp file, and passes one-line text
 * commands between copies over a named pipe. TryAcquire takes the lock, and the owner then calls
 * Listen, which handles "show" and "quit" on a background thread. Other processes send these
 * through SignalShow or RequestExitAndWait. Both the lock file name and the pipe name include the
 * user name.
 */
using System.Diagnostics;
using System.IO.Pipes;
using System.Text;

namespace WeatherPC;

/// <summary>
/// โปรแกรมเดียวต่อผู้ใช้: ล็อกไฟล์ใน temp (หลุดเองเมื่อ process จบ แม้ crash)
/// และ named pipe รับสัญญาณ "show" (เปิดซ้ำ) กับ "quit" (ตัวติดตั้ง/ถอนการติดตั้งสั่งปิด)
/// </summary>
sealed class SingleInstance : IDisposable
{
    private readonly FileStream lockFile;
    private readonly string name;

    private SingleInstance(FileStream lockFile, string name) => (this.lockFile, this.name) = (lockFile, name);

    public static SingleInstance? TryAcquire() =>
        TryLock(Installer.AppName) is { } fs ? new SingleInstance(fs, Installer.AppName) : null;

    public static void SignalShow() => Send(Installer.AppName, "show");

    /// <summary>ฟังสัญญาณเบื้องหลัง — callback รันบน thread ของ pipe</summary>
    public void Listen(Action onDuplicate, Action onQuit)
    {
        new Thread(() =>
        {
            // One server for good: a signal sent while the one before is read waits for it.
            NamedPipeServerStream? pipe = null;
            while (true)
            {
                try
                {
                    // After an IOException the server is disposed and, after a one-second pause,
                    // rebuilt here.
                    pipe ??= new NamedPipeServerStream(PipeName(name), PipeDirection.In);
                    pipe.WaitForConnection();
                    string? message;
                    // leaveOpen keeps the pipe usable after the reader is disposed, so Disconnect
                    // and the next WaitForConnection still work on it.
                    using (var reader = new StreamReader(pipe, Encoding.UTF8, true, 1024, leaveOpen: true))
                        message = reader.ReadLine();
                    pipe.Disconnect();
                    if (message == "show") onDuplicate();
                    else if (message == "quit") onQuit();
                }
                catch (IOException e)
                {
                    Log.Error("รับสัญญาณจากโปรแกรมอื่นไม่ได้", e);
                    pipe?.Dispose();
                    pipe = null;
                    Thread.Sleep(1000);
                }
            }
        }) { IsBackground = true, Name = "SingleInstance" }.Start();
    }

    /// <summary>สั่งโปรแกรมชื่อนี้ที่รันอยู่ให้ปิด แล้วรอจนปิดหรือหมดเวลา</summary>
    public static void RequestExitAndWait(TimeSpan timeout, string name)
    {
        var clock = Stopwatch.StartNew();
        // If the lock can be taken, no copy is running, so nothing is sent.
        if (IsFree(name)) return;
        // After sending, the loop below checks the lock every 200 ms until it frees or the timeout
        // passes; the time spent sending counts toward the timeout.
        Send(name, "quit");
        while (clock.Elapsed < timeout && !IsFree(name)) Thread.Sleep(200);
    }

    public void Dispose() => lockFile.Dispose();

    private static string LockPath(string name) => Path.Combine(Path.GetTempPath(), $"{name}-{Environment.UserName}.lock");
    private static string PipeName(string name) => $"{name}-{Environment.UserName}";

    private static FileStream? TryLock(string name)
    {
        FileStream? fs = null;
        try
        {
            // FileShare lets other processes open the file, so the exclusion comes only from the
            // lock on its first byte.
            fs = new FileStream(LockPath(name), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.ReadWrite | FileShare.Delete);
            fs.Lock(0, 1);
            return fs;
        }
        catch (IOException)
        {
            fs?.Dispose();
            return null;
        }
    }

    private static bool IsFree(string name)
    {
        // Taking the lock and releasing it at once tests whether another process holds it.
        using var fs = TryLock(name);
        return fs is not null;
    }

    private static void Send(string name, string message)
    {
        try
        {
            using var pipe = new NamedPipeClientStream(".", PipeName(name), PipeDirection.Out);
            // Waits up to 3 seconds for the listening copy; a timeout or IO failure is logged, not
            // thrown.
            pipe.Connect(3000);
            using var writer = new StreamWriter(pipe);
            writer.WriteLine(message);
        }
        catch (Exception e) when (e is IOException or TimeoutException)
        {
            Log.Error($"ส่งสัญญาณ {message} ไปยัง {name} ไม่ได้", e);
        }
    }
}
