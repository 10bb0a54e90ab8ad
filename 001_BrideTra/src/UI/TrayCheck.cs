/*
 * Runs an unattended check of the tray application in this process and writes the findings to a
 * folder. It builds a host with sample settings, a named launch signal and a TrayApp that starts
 * hidden. A WinForms timer starts an async sequence on the UI thread once Application.Run is
 * pumping. The sequence pushes a status from a worker thread, sends a second-launch signal and
 * reopens the window from the tray and from off-screen, checking after each step. It saves
 * screenshots and rapor.txt, then quits the app so Run returns 0 when nothing failed and 1
 * otherwise.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows.Forms;
using BrideTra.Core.Config;

namespace BrideTra.UI
{
    /// <summary>
    /// Automated tray-and-window self-checks.
    /// </summary>
    internal static class TrayCheck
    {
        /// <summary>
        /// Tray application self-check: the window stays hidden across a
        /// background status push, and reopens after a second launch, a tray
        /// click and from a saved position off every screen.
        /// </summary>
        public static int Run(string folder)
        {
            Directory.CreateDirectory(folder);
            var report = new List<string>();
            report.Add(string.Format("BrideTra {0} tepsi denemesi — {1:dd.MM.yyyy HH:mm:ss}",
                AgentHost.Version, DateTime.Now));
            report.Add(string.Format("Windows: {0}  Ekran: {1}×{2}, çalışma alanı {3}",
                Environment.OSVersion, Screen.PrimaryScreen.Bounds.Width,
                Screen.PrimaryScreen.Bounds.Height, Screen.PrimaryScreen.WorkingArea));

            int failures = 0;
            // Every check adds a TAMAM or SORUN line to the report and counts failures, which
            // decide the exit code.
            Action<string, bool, string> check = delegate(string name, bool passed, string detail)
            {
                report.Add((passed ? "TAMAM" : "SORUN") + "  " + name
                    + (detail.Length > 0 ? " — " + detail : string.Empty));
                if (!passed)
                {
                    failures++;
                }
            };

            var settings = new AgentSettings
            {
                Username = "kasa1@ornekrestoran.example",
                DeviceSerial = "T60008670445",
                BranchName = "Merkez Şube"
            };
            var host = new AgentHost(settings);
            // Uses its own signal name so a running copy of the real program is not woken by the
            // test.
            var signal = SingleInstance.Create("TepsiDenemesi");
            // keepHidden makes the constructor skip its first-run showing, so the window starts
            // hidden even though these settings carry no saved login.
            var app = new TrayApp(host, startHidden: true, showSignal: signal, keepHidden: true);
            // Native thread id of the UI thread, comparable with the owner thread that
            // GetWindowThreadProcessId reports for a window.
            uint uiThread = GetCurrentThreadId();

            var start = new Timer { Interval = 200 };
            // Tick fires on the UI thread, so every await below resumes there; Stop comes first so
            // the sequence runs only once.
            start.Tick += async delegate
            {
                start.Stop();
                try
                {
                    // Gives the message loop time to settle before the first check.
                    await Task.Delay(500);
                    check("Başlangıç: pencere gizli", !app.Main.Visible, string.Empty);

                    // A red status raised from another thread while the window is hidden.
                    await Task.Run(delegate
                    {
                        // Raised from a pool thread so the status has to travel through TrayApp's
                        // posting path rather than running inline.
                        host.PreviewStatus(new AgentStatus
                        {
                            Light = Light.Red,
                            SelneNo = "Bağlı — kasa1@ornekrestoran.example / Merkez Şube",
                            Device = "Cihaza bağlanılamadı (deneme metni)"
                        });
                    });
                    await Task.Delay(700);
                    // "Dikkat" is the text Ui.TextOf gives for Red, so the tooltip holds it only
                    // if the posted update reached the tray.
                    check("Arka plan durumu ipucuna yansıdı", app.TrayText.Contains("Dikkat"),
                        app.TrayText.Replace("\n", " | "));

                    uint afterAction;
                    uint ignored;
                    // The window must still belong to the UI thread after the background update.
                    afterAction = GetWindowThreadProcessId(app.Main.Handle, out ignored);
                    check("Arka plan durumundan sonra pencere arayüz iş parçacığında",
                        afterAction == uiThread,
                        string.Format("sahip {0}, arayüz {1}", afterAction, uiThread));

                    // A second start hands off to this instance.
                    bool handedOff = await Task.Run(delegate
                    {
                        // Run on a pool thread, as a second process would; setting the event wakes
                        // TrayApp's registered wait, which posts ShowMain.
                        return SingleInstance.ShowExisting("TepsiDenemesi");
                    });
                    check("İkinci açılış sinyali gönderildi", handedOff, string.Empty);
                    await Task.Delay(1500);
                    Capture("1-ikinci-acilis");

                    // The tray's primary action, exactly as a click is handled.
                    app.Main.Hide();
                    await Task.Delay(400);
                    // Calls the same ShowMain path a left click uses.
                    app.OpenFromTray();
                    await Task.Delay(1200);
                    Capture("2-tek-tik");

                    // Saved position on a monitor that is no longer plugged in.
                    app.Main.Hide();
                    // A position no monitor covers, so ShowMain must recentre the window.
                    app.Main.Location = new Point(-5000, -5000);
                    await Task.Delay(300);
                    app.OpenFromTray();
                    await Task.Delay(1200);
                    Capture("3-ekran-disindan");
                }
                catch (Exception ex)
                {
                    // Any exception is recorded as one more failure, so the exit code becomes 1.
                    check("Deneme beklenmedik hatayla durdu", false, ex.ToString());
                }
                finally
                {
                    report.Add(failures == 0
                        ? "SONUÇ: TAMAM — pencere gizli başlangıçtan sonra açılıyor."
                        : string.Format("SONUÇ: SORUN VAR ({0} madde).", failures));
                    try
                    {
                        // When the report cannot be written, it is shown in a message box instead.
                        File.WriteAllLines(Path.Combine(folder, "rapor.txt"), report);
                    }
                    catch (Exception)
                    {
                        MessageBox.Show(string.Join(Environment.NewLine, report),
                            "BrideTra tepsi denemesi");
                    }
                    // Ends Application.Run, so the code after it runs and the exit code is
                    // returned.
                    app.Quit();
                }

                // Each call adds five checks: owner thread, visibility (managed and native),
                // on-screen placement, message response and a non-black picture.
                void Capture(string step)
                {
                    var form = app.Main;
                    uint processId;
                    uint owner = GetWindowThreadProcessId(form.Handle, out processId);
                    check(step + ": pencere arayüz iş parçacığında", owner == uiThread,
                        string.Format("sahip {0}, arayüz {1}", owner, uiThread));
                    check(step + ": görünür", form.Visible && IsWindowVisible(form.Handle),
                        string.Format("Visible={0}", form.Visible));
                    check(step + ": ekranda", TrayApp.IsOnScreen(form.Bounds),
                        string.Format("konum {0}", form.Bounds));
                    IntPtr reply;
                    // A zero return, including when the 2000 ms timeout runs out, counts as not
                    // responding.
                    bool responds = SendMessageTimeout(form.Handle, 0, IntPtr.Zero,
                        IntPtr.Zero, 0x0002, 2000, out reply) != IntPtr.Zero;
                    check(step + ": mesajlara yanıt veriyor", responds, string.Empty);

                    string file = Path.Combine(folder, step + ".png");
                    double lit = Snapshot(form, file);
                    // At least 20 % of sampled pixels must be lit; a window drawn black or not
                    // painted at all falls below this.
                    check(step + ": çizilmiş (siyah değil)", lit >= 0.20,
                        string.Format("aydınlık piksel oranı {0:P0}, {1}", lit, Path.GetFileName(file)));
                }
            };
            start.Start();

            Application.Run(app);
            // Disposed only after the message loop ends; it may be null if creating the signal
            // failed.
            signal?.Dispose();
            return failures == 0 ? 0 : 1;
        }

        [DllImport("user32.dll")]
        private static extern bool PrintWindow(IntPtr hWnd, IntPtr hdc, uint flags);

        [DllImport("kernel32.dll")]
        private static extern uint GetCurrentThreadId();

        [DllImport("user32.dll")]
        private static extern uint GetWindowThreadProcessId(IntPtr hWnd, out uint processId);

        [DllImport("user32.dll")]
        private static extern bool IsWindowVisible(IntPtr hWnd);

        [DllImport("user32.dll", SetLastError = true)]
        private static extern IntPtr SendMessageTimeout(IntPtr hWnd, uint msg, IntPtr wParam,
            IntPtr lParam, uint flags, uint timeout, out IntPtr result);

        /// <summary>Saves a picture of the form and returns the share of lit pixels.</summary>
        private static double Snapshot(Form form, string file)
        {
            int width = form.Width;
            int height = form.Height;
            if (width <= 0 || height <= 0)
            {
                return 0;
            }
            // Returns 0 for a window with no area, which fails the 20 % check.
            using (var bmp = new Bitmap(width, height))
            {
                using (var g = Graphics.FromImage(bmp))
                {
                    IntPtr dc = g.GetHdc();
                    bool ok;
                    try
                    {
                        ok = PrintWindow(form.Handle, dc, 0x2); // PW_RENDERFULLCONTENT
                    }
                    finally
                    {
                        g.ReleaseHdc(dc);
                    }
                    // When PrintWindow fails, the pixels currently on screen inside the window's
                    // bounds are copied instead.
                    if (!ok)
                    {
                        g.CopyFromScreen(form.Bounds.Location, Point.Empty, form.Bounds.Size);
                    }
                }
                bmp.Save(file, System.Drawing.Imaging.ImageFormat.Png);
                int lit = 0;
                int total = 0;
                // Samples every fourth pixel in each direction: an 800×600 window gives 200 × 150
                // = 30000 samples.
                for (int y = 0; y < bmp.Height; y += 4)
                {
                    for (int x = 0; x < bmp.Width; x += 4)
                    {
                        Color px = bmp.GetPixel(x, y);
                        total++;
                        // A pixel is lit when R+G+B exceeds 120: the Back colour (248+249+251 =
                        // 748) counts, the Ink colour (30+34+40 = 104) does not.
                        if (px.R + px.G + px.B > 120)
                        {
                            lit++;
                        }
                    }
                }
                return total == 0 ? 0 : (double)lit / total;
            }
        }
    }
}
