/*
 * Sets the desktop wallpaper to a file path through SystemParametersInfoW and throws if the call
 * fails.
 */
using System.ComponentModel;
using System.Runtime.InteropServices;

namespace WeatherPC;

/// <summary>ตั้งภาพพื้นหลังผ่าน SystemParametersInfo (บันทึกค่า + แจ้งทุกหน้าต่าง)</summary>
static class Wallpaper
{
    const uint SPI_SETDESKWALLPAPER = 0x0014, SPIF_UPDATEINIFILE = 0x01, SPIF_SENDCHANGE = 0x02;

    public static void Set(string path)
    {
        // SetLastError on the import lets Marshal.GetLastWin32Error report why the call failed,
        // wrapped in a Win32Exception.
        if (!SystemParametersInfo(SPI_SETDESKWALLPAPER, 0, path, SPIF_UPDATEINIFILE | SPIF_SENDCHANGE))
            throw new Win32Exception(Marshal.GetLastWin32Error());
    }

    [DllImport("user32.dll", EntryPoint = "SystemParametersInfoW", CharSet = CharSet.Unicode, SetLastError = true)]
    static extern bool SystemParametersInfo(uint action, uint param, string value, uint flags);
}
