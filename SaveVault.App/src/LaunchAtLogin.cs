using System.Runtime.Versioning;
using Microsoft.Win32;

namespace SaveVault.App;

/// <summary>
/// Starts the app at login through a "Save Vault" value under the user's Run key.
/// </summary>
[SupportedOSPlatform("windows")]
public static class LaunchAtLogin
{
    private const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
    private const string ValueName = "Save Vault";

    public static bool IsEnabled
    {
        get
        {
            using var key = Registry.CurrentUser.OpenSubKey(RunKey);
            return key?.GetValue(ValueName) is not null;
        }
    }

    public static void SetEnabled(bool enabled, string execPath)
    {
        using var key = Registry.CurrentUser.CreateSubKey(RunKey);
        if (enabled) key.SetValue(ValueName, $"\"{execPath}\"");
        else key.DeleteValue(ValueName, false);
    }
}
