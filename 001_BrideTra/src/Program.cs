/*
 * The entry point dispatches on command-line flags. A library check writes a report and exits. A
 * scale flag can force the UI scale. Two developer modes render the window or the tray into a
 * directory and exit. Otherwise the tray agent runs. The normal path holds a named global mutex
 * for a single instance and refuses to run as a 64-bit process. It then loads settings, builds an
 * AgentHost, hooks exception logging into its log, repairs autostart, starts the host and runs
 * TrayApp's message loop. Exit codes are 0 for normal, 1 for a failed library check and 2 for the
 * wrong bitness.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using BrideTra.Core.Config;
using BrideTra.UI;

namespace BrideTra
{
    internal static class Program
    {
        [STAThread]
        private static int Main(string[] args)
        {
            // Destek aracı: kitaplıkları denetler, sonucu dosyaya yazar, çıkar.
            int check = Array.FindIndex(args, a => string.Equals(a, "--kitaplik-denetimi", StringComparison.OrdinalIgnoreCase));
            // The argument right after the flag, if there is one, is taken as the report path;
            // otherwise a fixed file name in the program directory is used.
            if (check >= 0)
                return LibraryCheck(check + 1 < args.Length ? args[check + 1] : Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "BrideTra-kitaplik-denetimi.txt"));

            // Görünüm ölçeği komut satırından zorlanabilir.
            int scaleArg = Array.FindIndex(args, a => string.Equals(a, "--olcek", StringComparison.OrdinalIgnoreCase));
            // The comma is turned into a dot so both "1,5" and "1.5" parse as 1.5 under the
            // invariant culture; unparsable values or values outside 1–4 (for example "5") are
            // ignored and Ui.Scale keeps its value.
            if (scaleArg >= 0 && scaleArg + 1 < args.Length
                && float.TryParse(args[scaleArg + 1].Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out float forced)
                && forced >= 1f && forced <= 4f)
                Ui.Scale = forced;

            // Geliştirme: ana pencereyi/sekmeleri doğal boyutta görsele döker ve çıkar.
            int windows = Array.FindIndex(args, a => string.Equals(a, "--pencere-denemesi", StringComparison.OrdinalIgnoreCase));
            if (windows >= 0)
            {
                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);
                // The next argument is treated as the output directory unless it is another flag
                // starting with "--".
                string dir = windows + 1 < args.Length && !args[windows + 1].StartsWith("--", StringComparison.Ordinal)
                    ? args[windows + 1]
                    : Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "pencere-denemesi");
                // The scale factors are read starting two places after the flag, that is, after
                // the directory argument. Unparsable entries become 0 and are dropped by the 1–4
                // filter, so "--pencere-denemesi out 1,5 x 9" yields just [1.5].
                var factors = args.Skip(windows + 2)
                    .Select(a => float.TryParse(a.Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out float f) ? f : 0f)
                    .Where(f => f >= 1f && f <= 4f)
                    .ToList();
                // If no usable factor was given, the window check renders at 1, 1.25, 1.5 and 2.
                return WindowCheck.Run(dir, factors.Count > 0 ? factors : new System.Collections.Generic.List<float> { 1f, 1.25f, 1.5f, 2f });
            }

            // Geliştirme: tepsi uygulamasının denemesi.
            int tray = Array.FindIndex(args, a => string.Equals(a, "--tepsi-denemesi", StringComparison.OrdinalIgnoreCase));
            if (tray >= 0)
            {
                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);
                string dir = tray + 1 < args.Length && !args[tray + 1].StartsWith("--", StringComparison.Ordinal)
                    ? args[tray + 1]
                    : Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "tepsi-denemesi");
                return TrayCheck.Run(dir);
            }

            // Tek örnek: ikinci açılışta var olanın (gizli olsa bile) penceresini öne getirip çıkıyoruz.
            using (var mutex = new Mutex(true, @"Global\BrideTra", out bool firstInstance))
            {
                // firstInstance is false when another process already owns the mutex. The Global\
                // prefix makes the name visible across all sessions, not only the current one.
                if (!firstInstance)
                {
                    // The running instance is asked through the "PencereyiAc" channel to show its
                    // window, even when it is hidden in the tray. Only if that fails is the user
                    // told to look for the tray icon.
                    if (!SingleInstance.ShowExisting("PencereyiAc"))
                        MessageBox.Show("BrideTra zaten çalışıyor (saatin yanındaki simge).", "BrideTra", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return 0;
                }

                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);

                // According to the message, the inPOS library cannot load into a 64-bit process,
                // so startup stops here with exit code 2 before any settings or host exist.
                if (Environment.Is64BitProcess)
                {
                    MessageBox.Show("BrideTra 32 bit (x86) çalışmalı; inPOS kitaplığı 64 bit süreçte yüklenemez. Programı roxpos.example'dan yeniden indirin.", "BrideTra", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    return 2;
                }

                var settings = AgentSettings.Load();
                using (var host = new AgentHost(settings))
                {
                    // These handlers are attached after the host exists so that UI-thread and
                    // unhandled exceptions end up in the host's log.
                    Application.ThreadException += (s, e) => host.Log.Write("Arayüz hatası: " + e.Exception);
                    AppDomain.CurrentDomain.UnhandledException += (s, e) => host.Log.Write("Beklenmeyen hata: " + e.ExceptionObject);

                    try
                    {
                        // The Run entry is rewritten when it is missing or names another
                        // executable path, for example after the program was moved. A registry
                        // failure is only logged and does not stop startup.
                        if (!AutoStart.IsEnabled() || !AutoStart.PointsTo(Application.ExecutablePath))
                            AutoStart.Enable(Application.ExecutablePath);
                    }
                    catch (Exception ex)
                    {
                        host.Log.Write("Otomatik başlatma ayarlanamadı: " + ex.Message);
                    }

                    host.Start();
                    // --tepsi is the flag the autostart entry passes, so a launch at sign-in opens
                    // straight into the tray.
                    bool startHidden = args.Any(a => string.Equals(a, "--tepsi", StringComparison.OrdinalIgnoreCase));

                    // This listens on the same "PencereyiAc" name that a second instance signals
                    // through ShowExisting. It is disposed only after the message loop ends.
                    using (var windowRequest = SingleInstance.Create("PencereyiAc"))
                    {
                        Application.Run(new TrayApp(host, startHidden, windowRequest, false));
                    }
                    return 0;
                }
            }
        }

        /// <summary>
        /// Builds a plain-text report: a header, one line per required file (missing, or size plus
        /// lowercase hex SHA-256), the load-probe details and verdict, and the inposext.dll
        /// version. ok starts false in a 64-bit process and is cleared by any missing file, a
        /// failed probe or an empty version.
        /// </summary>
        private static int LibraryCheck(string output)
        {
            var sb = new System.Collections.Generic.List<string>
            {
                $"BrideTra {AgentHost.Version} kitaplık denetimi — {DateTime.Now:dd.MM.yyyy HH:mm:ss}",
                $"Bilgisayar: {Environment.MachineName}  Windows: {Environment.OSVersion}  64 bit Windows: {Environment.Is64BitOperatingSystem}",
                $"Süreç: {(Environment.Is64BitProcess ? "64 bit (YANLIŞ — 32 bit olmalı)" : "32 bit (doğru)")}  .NET: {Environment.Version}",
            };
            bool ok = !Environment.Is64BitProcess;
            string dir = AppDomain.CurrentDomain.BaseDirectory;
            foreach (string name in new[] { "InposExt.Net.dll", "inposext.dll", "QtCore4.dll", "QtNetwork4.dll", "libeay32.dll", "BrideTra.Core.dll", "BrideTra.Inpos.dll", "Newtonsoft.Json.dll" })
            {
                string path = Path.Combine(dir, name);
                if (!File.Exists(path)) { ok = false; sb.Add("EKSİK: " + name); continue; }
                using (var sha = System.Security.Cryptography.SHA256.Create())
                using (var fs = File.OpenRead(path))
                    sb.Add($"var: {name} ({new FileInfo(path).Length} bayt, SHA-256 {BitConverter.ToString(sha.ComputeHash(fs)).Replace("-", "").ToLowerInvariant()})");
            }
            var verdict = RuntimeProbe.Run();
            sb.Add("Yükleme denemesi (bağımlılık sırasıyla):");
            sb.AddRange(verdict.Details.Select(d => "  " + d));
            sb.Add("Değerlendirme: " + verdict.Summary);
            if (verdict.OnNetworkDrive)
                sb.Add("Not: " + BrideTra.Core.Util.RuntimeRequirements.NetworkDriveNote(dir));
            // &= keeps earlier failures, so a passing probe cannot undo a missing file.
            ok &= verdict.Ok;
            // The device is only called when the probe verdict is OK; an empty Version string
            // counts as a failed call and its LastError is reported.
            if (verdict.Ok)
            {
                var device = new BrideTra.Inpos.InposExtDevice(() => 1000);
                string version = device.Version;
                if (version.Length > 0) sb.Add("inposext.dll sürümü: " + version);
                else { ok = false; sb.Add("inposext.dll çağrılamadı: " + device.LastError); }
            }
            sb.Add(ok ? "SONUÇ: kurulum tamam (cihaz bağlantısı ayrıca denenmeli)." : "SONUÇ: SORUN VAR (yukarıdaki satırlar).");
            // If the report cannot be written, its full text is shown in a message box together
            // with the write error, and the exit code still reflects the check.
            try { File.WriteAllLines(output, sb); } catch (Exception ex) { MessageBox.Show(string.Join(Environment.NewLine, sb) + Environment.NewLine + Environment.NewLine + "Dosyaya yazılamadı: " + ex.Message, "BrideTra"); }
            return ok ? 0 : 1;
        }
    }
}
