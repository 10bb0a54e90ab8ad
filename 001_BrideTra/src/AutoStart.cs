/*
 * Registers, checks and removes a per-user Windows Run entry so the executable starts at sign-in
 * with the --tepsi argument. IsEnabled only checks that the value exists, while PointsTo also
 * checks the stored command, so callers combine the two before rewriting the entry.
 */
using System;
using Microsoft.Win32;

namespace BrideTra
{
    /// <summary>Bu kullanıcı oturumu açılınca kendini tepside başlatır — her açılışta elle çalıştırmaya gerek kalmasın diye.</summary>
    public static class AutoStart
    {
        private const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
        private const string Name = "BrideTra";

        public static void Enable(string exePath)
        {
            using (var key = Registry.CurrentUser.CreateSubKey(RunKey))
            {
                if (key == null) return;
                // The path is quoted so that a path containing spaces stays one argument, and
                // --tepsi follows it outside the quotes.
                key.SetValue(Name, "\"" + exePath + "\" --tepsi");
            }
        }

        public static void Disable()
        {
            using (var key = Registry.CurrentUser.OpenSubKey(RunKey, true))
            {
                // Passing false means a missing value is not an error, so disabling twice is
                // harmless.
                key?.DeleteValue(Name, false);
            }
        }

        public static bool IsEnabled()
        {
            using (var key = Registry.CurrentUser.OpenSubKey(RunKey))
            {
                return key?.GetValue(Name) != null;
            }
        }

        public static bool PointsTo(string exePath)
        {
            using (var key = Registry.CurrentUser.OpenSubKey(RunKey))
            {
                string value = key?.GetValue(Name) as string;
                // This is a case-insensitive substring test, so a stored command such as
                // "C:\App\BrideTra.exe" --tepsi still matches the bare path C:\app\bridetra.exe.
                return value != null && value.IndexOf(exePath, StringComparison.OrdinalIgnoreCase) >= 0;
            }
        }
    }
}
