/*
 * Maps a PostDownloadAction to an immediate system or application action and to its display label.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Windows;

namespace Zalvivia.App.Services;

/// <summary>
/// Post-download system actions. Suspend/hibernate go through PowrProf.dll
/// directly; shutdown/restart go through the stock shutdown.exe.
/// </summary>
public static class SystemPowerActionService
{
    [DllImport("powrprof.dll", SetLastError = true)]
    private static extern bool SetSuspendState(bool hibernate, bool forceCritical, bool disableWakeEvent);

    public static void Execute(PostDownloadAction action)
    {
        // Any value without a case does nothing.
        switch (action)
        {
            case PostDownloadAction.Sleep:
                // forceCritical and disableWakeEvent are both true. The boolean result is ignored,
                // so a refused suspend goes unnoticed here.
                SetSuspendState(hibernate: false, forceCritical: true, disableWakeEvent: true);
                break;
            case PostDownloadAction.Hibernate:
                SetSuspendState(hibernate: true, forceCritical: true, disableWakeEvent: true);
                break;
            case PostDownloadAction.Shutdown:
                // /t 0 sets a zero-second delay, so the machine shuts down or restarts at once.
                RunShutdownExe("/s /t 0");
                break;
            case PostDownloadAction.Restart:
                RunShutdownExe("/r /t 0");
                break;
            case PostDownloadAction.CloseApp:
                // Ends the WPF application only, with no change to system power.
                Application.Current.Shutdown();
                break;
        }
    }

    private static void RunShutdownExe(string args)
    {
        // A failure to start shutdown is swallowed, so Execute never reports it.
        try
        {
            Process.Start(new ProcessStartInfo
            {
                FileName = "shutdown",
                Arguments = args,
                CreateNoWindow = true,
                UseShellExecute = false
            });
        }
        catch
        {
        }
    }

    /// <summary>
    /// Any value not listed, including unknown ones, gets the default label.
    /// </summary>
    public static string GetDisplayName(PostDownloadAction action) => action switch
    {
        PostDownloadAction.Sleep => "Bilgisayarı Uyku Moduna Al",
        PostDownloadAction.Hibernate => "Bilgisayarı Hazırda Beklet",
        PostDownloadAction.Shutdown => "Bilgisayarı Kapat",
        PostDownloadAction.Restart => "Bilgisayarı Yeniden Başlat",
        PostDownloadAction.CloseApp => "Sadece Zalvivia'yı Kapat",
        _ => "Hiçbir Şey Yapma"
    };
}
