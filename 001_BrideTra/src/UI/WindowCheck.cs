/*
 * Renders each window at each requested UI scale off screen, saves one PNG per window and scale,
 * and writes a text report whose issue total decides the return code. Run sets Ui.Scale, builds an
 * AgentHost from fixed settings, and hands each window's factory and fill-in action to Capture.
 * Capture shows the form, checks it against the primary screen's working area, walks its controls
 * through Inspect, and saves the bitmap. Every problem line counts as one issue, and all of them
 * append to the single shared report list, so report order follows scale order and then window
 * order.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using BrideTra.Core.Config;
using BrideTra.Core.Link;
using BrideTra.Core.Util;

namespace BrideTra.UI
{
    /// <summary>
    /// Sürüm öncesi görsel denetim: her pencereyi verilen ölçeklerde gerçek
    /// WinForms yerleşimiyle çizdirir, PNG olarak kaydeder ve şunları raporlar:
    /// (1) pencere ekranın çalışma alanından büyük mü, (2) bir denetim üstünün
    /// içine sığıyor mu, (3) düğme/etiket metni denetimin boyutuna sığıyor mu.
    /// </summary>
    internal static class WindowCheck
    {
        /// <summary>
        /// Returns 0 when no window at any scale produced a problem line and 1 otherwise. The
        /// report is written to rapor.txt in folder only after every scale has run.
        /// </summary>
        public static int Run(string folder, IList<float> scales)
        {
            Directory.CreateDirectory(folder);
            var report = new List<string>();
            report.Add("BrideTra " + AgentHost.Version + " pencere denemesi — " + DateTime.Now.ToString("dd.MM.yyyy HH:mm:ss"));
            report.Add("Ekran: " + Screen.PrimaryScreen.Bounds.Width + "×" + Screen.PrimaryScreen.Bounds.Height
                + ", çalışma alanı " + Screen.PrimaryScreen.WorkingArea.Width + "×" + Screen.PrimaryScreen.WorkingArea.Height
                + ", gerçek ölçek " + Detect().ToString("0.##"));
            int issues = 0;
            foreach (var scale in scales)
            {
                // This is set before the host and every form of this pass are constructed. A fresh
                // host is created for each scale and disposed once its windows are captured.
                Ui.Scale = scale;
                var settings = new AgentSettings { Username = "kasa1@magaza.example", DeviceSerial = "T60008670445", BranchName = "Merkez Şube" };
                using (var host = new AgentHost(settings))
                {
                    // Runs before any form is built, with a verdict that sets all three
                    // requirement flags.
                    host.PreviewRequirements(new RuntimeVerdict
                    {
                        NeedsVc2010 = true, NeedsVc2013 = true, OnNetworkDrive = true,
                        Summary = "önizleme",
                    });
                    var status = new AgentStatus
                    {
                        Light = Light.Red,
                        SelneNo = "Bağlı — kasa1@magaza.example / Merkez Şube (uzun şube adı denemesi)",
                        Device = "Bu bilgisayarda Microsoft Visual C++ 2010 x86 ve 2013 x86 çalışma zamanı eksik. "
                            + "'Gerekenleri kur' düğmesine basın (internet gerekir) ya da program klasöründeki gereksinimleri-kur.bat'ı çalıştırın.",
                        Activity = "Kart ödemesi (1.234,56 TL) — müşteri kartı cihaza okutsun…",
                        LastJob = "14:32 Fiş basıldı. Fiş 1234",
                    };
                    // Each entry holds the base name used for the file and report line, a factory
                    // that makes a new form, and an action that runs after the form is shown to
                    // fill it with content.
                    var shots = new List<Tuple<string, Func<Form>, Action<Form>>>();
                    shots.Add(Tuple.Create<string, Func<Form>, Action<Form>>("ana-pencere",
                        () => new MainForm(host, () => { }) { AllowClose = true },
                        f => ((MainForm)f).ShowStatus(status)));
                    shots.Add(Tuple.Create<string, Func<Form>, Action<Form>>("giris",
                        () => new LoginForm(host),
                        f => { }));
                    shots.Add(Tuple.Create<string, Func<Form>, Action<Form>>("giris-sube",
                        () => new LoginForm(host),
                        f => ((LoginForm)f).ShowBranches(new[]
                        {
                            new BranchOption { Id = "1", Name = "Merkez Şube" },
                            new BranchOption { Id = "2", Name = "Kadıköy Moda Caddesi Şubesi" },
                        }, "Şube seçip yeniden 'Giriş yap'a basın.")));
                    shots.Add(Tuple.Create<string, Func<Form>, Action<Form>>("cihaz-sec",
                        () => new DeviceSelectForm(host, false),
                        f => ((DeviceSelectForm)f).ShowDevices(new[]
                        {
                            new WiredDevice { Serial = "T60008670445", Name = "Kasa 1", Ip = "192.168.1.20", Port = 59000 },
                            new WiredDevice { Serial = "T60008670446", Name = "Bar kasası (üst kat)", Ip = "192.168.1.21", Port = 59000 },
                        }, string.Empty)));
                    foreach (var s in shots)
                    {
                        issues += Capture(folder, report, scale, s.Item1, s.Item2, s.Item3);
                    }
                    for (int tab = 0; tab < 5; tab++)
                    {
                        // The lambda reads index, so each capture selects the tab of its own
                        // iteration; the names run from teknik-1 to teknik-5.
                        int index = tab;
                        issues += Capture(folder, report, scale, "teknik-" + (tab + 1),
                            () => new TechForm(host), f => ((TechForm)f).SelectTab(index));
                    }
                }
            }
            report.Add(issues == 0 ? "SONUÇ: kesik / taşan yok." : "SONUÇ: " + issues + " sorun (yukarıda KESİK / TAŞIYOR satırları).");
            File.WriteAllLines(Path.Combine(folder, "rapor.txt"), report);
            return issues == 0 ? 0 : 1;
        }

        /// <summary>
        /// Returns the number of problem lines for one window. If creating, showing or preparing
        /// the form throws, a single HATA line is recorded and no PNG is saved.
        /// </summary>
        private static int Capture(string folder, List<string> report, float scale, string name, Func<Form> create, Action<Form> prepare)
        {
            var found = new List<string>();
            // The report label uses the current culture, while the file name below uses the
            // invariant culture. For scale 1.25 these give "%125" and "name-125.png".
            string pct = "%" + (scale * 100f).ToString("0");
            try
            {
                using (var form = create())
                {
                    form.StartPosition = FormStartPosition.Manual;
                    form.Location = new Point(-32000, -32000); // ekranın dışı: görünmez
                    form.ShowInTaskbar = false;
                    // The form must be shown before prepare runs. The first DoEvents handles
                    // messages raised by showing and filling the form, PerformLayout forces
                    // layout, and the second DoEvents handles what that layout raised, so the
                    // sizes read afterwards reflect the prepared content.
                    form.Show();
                    prepare(form);
                    Application.DoEvents();
                    form.PerformLayout();
                    Application.DoEvents();
                    Rectangle work = Screen.PrimaryScreen.WorkingArea;
                    // This compares the outer window size, borders included, against the working
                    // area, which excludes the taskbar.
                    if (form.Width > work.Width || form.Height > work.Height)
                    {
                        found.Add("TAŞIYOR: pencere " + form.Width + "×" + form.Height + ", ekranın çalışma alanı " + work.Width + "×" + work.Height);
                    }
                    Inspect(form, found, name);
                    // Each dimension is clamped to at least 1, because a Bitmap cannot be created
                    // with a zero width or height.
                    using (var bmp = new Bitmap(Math.Max(1, form.Width), Math.Max(1, form.Height)))
                    {
                        form.DrawToBitmap(bmp, new Rectangle(Point.Empty, form.Size));
                        bmp.Save(Path.Combine(folder, name + "-" + (scale * 100f).ToString("0", CultureInfo.InvariantCulture) + ".png"), ImageFormat.Png);
                    }
                    // "tamam" is appended only when this window found nothing; any problem lines
                    // follow below this header, indented.
                    report.Add(pct + " " + name + ": " + form.ClientSize.Width + "×" + form.ClientSize.Height + (found.Count == 0 ? " — tamam" : string.Empty));
                    form.Hide();
                    var main = form as MainForm;
                    // AllowClose is set again right before Close so that the MainForm can actually
                    // close.
                    if (main != null) { main.AllowClose = true; }
                    form.Close();
                }
            }
            catch (Exception e)
            {
                found.Add("HATA: " + e.GetType().Name + ": " + e.Message);
                report.Add(pct + " " + name + ":");
            }
            report.AddRange(found.Select(i => "   " + i));
            return found.Count;
        }

        /// <summary>
        /// Walks the visible controls depth first and builds a slash-separated path such as
        /// "giris/Panel/Button(Giriş yap)". Hidden controls and all of their descendants are
        /// skipped.
        /// </summary>
        private static void Inspect(Control parent, List<string> issues, string path)
        {
            foreach (Control c in parent.Controls)
            {
                if (!c.Visible) { continue; }
                string here = path + "/" + Describe(c);
                var scroller = parent as ScrollableControl;
                bool scrolling = scroller != null && scroller.AutoScroll;
                // Alanın dışına mı taşıyor?
                bool overflow = !scrolling && (c.Right > parent.ClientSize.Width + 1 || c.Bottom > parent.ClientSize.Height + 1);
                // Children of a TabControl or SplitContainer are exempt from this bounds check.
                if (overflow && !(parent is TabControl) && !(parent is SplitContainer))
                {
                    issues.Add("KESİK: " + here + " (" + c.Right + "×" + c.Bottom + ") üstün içine sığmıyor ("
                        + parent.ClientSize.Width + "×" + parent.ClientSize.Height + ")");
                }
                // Metni denetimdeki sığmıyor mu? (düz düğme/etiket)
                if (c is Button || c is Label || c is CheckBox)
                {
                    string text = c.Text;
                    if (text.Length > 0)
                    {
                        // When MaximumSize has a width, the preferred size is measured with that
                        // width as the constraint so the text can wrap; otherwise it is measured
                        // without a constraint. The comparison then allows 2 pixels of slack.
                        Size need = c.GetPreferredSize(c.MaximumSize.Width > 0 ? new Size(c.MaximumSize.Width, 0) : Size.Empty);
                        if (need.Width > c.Width + 2 || need.Height > c.Height + 2)
                        {
                            issues.Add("KESİK: " + here + " metni sığmıyor (gereken " + need.Width + "×" + need.Height
                                + ", var " + c.Width + "×" + c.Height + ")");
                        }
                    }
                }
                // Recursion continues into every visible child, including ones already reported.
                Inspect(c, issues, here);
            }
        }

        /// <summary>
        /// Produces the type name plus the text in parentheses. Text longer than 24 characters is
        /// cut to its first 24 characters and followed by "…".
        /// </summary>
        private static string Describe(Control c)
        {
            string name = c.GetType().Name;
            string text = (c.Text ?? string.Empty).Replace("\n", " ");
            return name + (text.Length > 0 ? "(" + (text.Length > 24 ? text.Substring(0, 24) + "…" : text) + ")" : string.Empty);
        }

        /// <summary>
        /// Divides the desktop's horizontal DPI by 96; for example, 144 DPI gives 1.5. The result
        /// is used only in the report header.
        /// </summary>
        private static float Detect()
        {
            using (var graphics = Graphics.FromHwnd(IntPtr.Zero))
            {
                return graphics.DpiX / 96f;
            }
        }
    }
}
