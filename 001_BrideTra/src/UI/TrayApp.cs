/*
 * Runs the program from the notification area. The tray icon shows the current traffic-light
 * state, its tooltip and balloons. A left click, the menu, a balloon click or a signal from a
 * later launch brings the main window forward. Status and notification events from the host can
 * arrive on any thread, so they go through Ui_, which runs them on the thread that built the form.
 * Quit tears down the tray icon, window and host and ends the message loop. Dispose releases the
 * signal wait and the icons built in the constructor.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Threading;
using System.Windows.Forms;

namespace BrideTra.UI
{
    /// <summary>
    /// The tray application: keeps running in the notification area and
    /// opens the main window and the technician screen.
    /// </summary>
    internal sealed class TrayApp : ApplicationContext
    {
        private const string App = "BrideTra";

        private readonly AgentHost _host;
        private readonly NotifyIcon _tray;
        private readonly MainForm _main;
        private readonly SynchronizationContext _ui;
        private readonly int _uiThread;
        private readonly RegisteredWaitHandle _showWait;
        /// <summary>
        /// One icon per Light value, built once in the constructor and reused for both the tray and
        /// the window; Dispose releases them.
        /// </summary>
        private readonly System.Collections.Generic.Dictionary<Light, Icon> _icons =
            new System.Collections.Generic.Dictionary<Light, Icon>();
        /// <summary>
        /// Last light shown; the icons are swapped only when a status brings a different one.
        /// </summary>
        private Light _light;
        /// <summary>
        /// False until ShowMain has placed the window once, so the first showing is always centred.
        /// </summary>
        private bool _placed;

        public TrayApp(AgentHost host, bool startHidden, EventWaitHandle showSignal = null, bool keepHidden = false)
        {
            _host = host;
            // Later compared in Ui_ to decide whether an update can run inline or must be posted.
            _uiThread = System.Threading.Thread.CurrentThread.ManagedThreadId;

            foreach (Light light in Enum.GetValues(typeof(Light)))
            {
                _icons[light] = Ui.DotIcon(light, 32);
            }

            _main = new MainForm(host, OpenTech);
            // Windows Forms may create its handle on a worker thread, which
            // binds the window to that thread for good.
            _main.Icon = _icons[Light.Gray];
            // Reading Handle forces the window to be created now, on the thread running this
            // constructor.
            var _ = _main.Handle;

            // Read after the form exists, so posts through _ui run on this same thread's message
            // loop.
            _ui = SynchronizationContext.Current ?? new WindowsFormsSynchronizationContext();

            var menu = new ContextMenuStrip();
            menu.Items.Add("Aç", null, delegate { ShowMain(); });
            menu.Items.Add("Teknik ekran…", null, delegate { OpenTech(); });
            menu.Items.Add(new ToolStripSeparator());
            menu.Items.Add("Çıkış", null, delegate { Exit(); });

            _tray = new NotifyIcon
            {
                Icon = _icons[Light.Gray],
                Text = "BrideTra — başlıyor",
                Visible = true,
                ContextMenuStrip = menu
            };
            _tray.MouseClick += delegate(object s, MouseEventArgs e)
            {
                if (e.Button == MouseButtons.Left)
                {
                    ShowMain();
                }
            };
            // Balloon clicks open the window too.
            _tray.BalloonTipClicked += delegate { ShowMain(); };

            host.StatusChanged += OnStatus;
            host.Notify += OnNotify;

            // A later launch asks the running program to come to the front
            // instead of starting a second, confusing icon.
            if (showSignal != null)
            {
                // The callback runs on a thread-pool thread each time the auto-reset event is set;
                // the -1 timeout waits forever and false keeps it registered for every later
                // launch.
                _showWait = ThreadPool.RegisterWaitForSingleObject(showSignal,
                    delegate { Ui_(ShowMain); }, null, -1, false);
            }

            if (keepHidden)
            {
                return;
            }
            // The window stays hidden only when startHidden is asked for, a login is saved and a
            // device serial is set; missing any of these shows it.
            if (!startHidden || !host.Settings.HasLogin || host.Settings.DeviceSerial.Length == 0)
            {
                // First run: show the window so the cashier can set up.
                ShowMain();
            }
        }

        /// <summary>The tray icon's tooltip.</summary>
        internal string TrayText { get { return _tray.Text; } }

        /// <summary>The main window, for self-checks that inspect it.</summary>
        internal MainForm Main { get { return _main; } }

        /// <summary>What a tray click or a second launch does: bring the window forward.</summary>
        internal void OpenFromTray()
        {
            ShowMain();
        }

        /// <summary>
        /// May be raised off the UI thread, so all work is handed to Ui_.
        /// </summary>
        private void OnStatus(AgentStatus status)
        {
            Ui_(delegate
            {
                if (status.Light != _light)
                {
                    _light = status.Light;
                    _tray.Icon = _icons[_light];
                    _main.Icon = _icons[_light];
                }
                _tray.Text = TipOf(status);
                _main.ShowStatus(status);
            });
        }

        /// <summary>
        /// Example: a Red status whose Device is "No link\nretrying" gives "BrideTra — Dikkat\nNo
        /// link"; only the first line of the detail is kept. Yellow uses Activity instead, and
        /// Green or Gray get no second line.
        /// </summary>
        internal static string TipOf(AgentStatus status)
        {
            string tip = "BrideTra — " + Ui.TextOf(status.Light);
            string detail = status.Light == Light.Red ? status.Device : string.Empty;
            if (detail.Length == 0 && status.Light == Light.Yellow)
            {
                detail = status.Activity ?? string.Empty;
            }
            detail = (detail ?? string.Empty).Split('\n').FirstOrDefault()?.Trim() ?? string.Empty;
            if (detail.Length > 0)
            {
                tip += "\n" + detail;
            }
            // Longer tips are cut to 62 characters plus an ellipsis, so the result is never over
            // 63 characters.
            return tip.Length <= 63 ? tip : tip.Substring(0, 62) + "…";
        }

        private void OnNotify(string title, string text, bool error)
        {
            // The balloon is asked to stay 8000 ms; errors get the warning icon.
            Ui_(delegate { _tray.ShowBalloonTip(8000, title, text,
                error ? ToolTipIcon.Warning : ToolTipIcon.Info); });
        }

        /// <summary>
        /// Called from the tray, the menu, balloon clicks, the launch signal (through Ui_) and
        /// OpenFromTray.
        /// </summary>
        private void ShowMain()
        {
            if (!_main.Visible)
            {
                _main.Show();
            }
            if (_main.WindowState == FormWindowState.Minimized)
            {
                _main.WindowState = FormWindowState.Normal;
            }
            // Off every monitor — a detached second screen, a dock removed,
            // the resolution lowered — the last spot is worthless, so the
            // window comes back to the middle of the main screen.
            if (!_placed || !IsOnScreen(_main.Bounds))
            {
                // Example: a 1920×1040 working area at 0,0 and an 800×600 window give (560, 220);
                // Math.Max keeps the corner inside the area when the window is larger than it.
                var area = Screen.PrimaryScreen.WorkingArea;
                _main.Location = new System.Drawing.Point(
                    area.Left + Math.Max(0, (area.Width - _main.Width) / 2),
                    area.Top + Math.Max(0, (area.Height - _main.Height) / 2));
                _placed = true;
            }
            // Raise above other windows without leaving topmost set: a window
            // that stays above the cashier's other programs is a nuisance.
            _main.TopMost = true;
            _main.TopMost = false;
            _main.BringToFront();
            _main.Activate();
            // Goes further than Activate: the later launch called AllowSetForegroundWindow before
            // signalling, which lets this call take the foreground.
            SetForegroundWindow(_main.Handle);
        }

        [System.Runtime.InteropServices.DllImport("user32.dll")]
        private static extern bool SetForegroundWindow(IntPtr hWnd);

        /// <summary>Whether the title bar of a window placed at these bounds is reachable.</summary>
        internal static bool IsOnScreen(System.Drawing.Rectangle bounds)
        {
            // Only the top strip, at most 40 px high and never narrower or shorter than 1 px, is
            // tested.
            var title = new System.Drawing.Rectangle(bounds.Left, bounds.Top,
                Math.Max(1, bounds.Width), Math.Min(40, Math.Max(1, bounds.Height)));
            return System.Linq.Enumerable.Any(Screen.AllScreens, delegate(Screen s)
            {
                var area = System.Drawing.Rectangle.Intersect(s.WorkingArea, title);
                // Needs at least 120 × 20 px of overlap on one monitor, less only when the strip
                // itself is smaller; a window at (-5000, -5000) meets no working area, Intersect
                // gives an empty rectangle, and the result is false.
                return area.Width >= Math.Min(120, title.Width) && area.Height >= Math.Min(20, title.Height);
            });
        }

        private void OpenTech()
        {
            if (!_host.Technician)
            {
                // The message is only owned by the main window when it is visible, so it never
                // hangs off a hidden window.
                Ui.Error(_main.Visible ? _main : null,
                    _host.Settings.HasLogin
                        ? "Teknik ekran yalnız SelneNo ekibinin (@selneno.com) girişiyle açılır."
                        : "Teknik ekran için önce SelneNo ekibinden (@selneno.com) bir kullanıcıyla giriş yapın.");
                return;
            }
            _host.Log.Write("Teknik ekran açıldı (" + _host.Settings.Username + ").");
            new TechForm(_host) { Icon = _icons[_light] }.Show();
        }

        private void Exit()
        {
            // The second button, No, is the default, so pressing Enter keeps the program running.
            var answer = MessageBox.Show(
                "Programdan çıkarsanız bu bilgisayara bağlı inPOS'a SelneNo'tan fiş ve ödeme gönderilemez.\n\nÇıkmak istiyor musunuz?",
                App, MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2);
            if (answer != DialogResult.Yes)
            {
                return;
            }
            _host.Log.Write("Kullanıcı programdan çıktı.");
            Quit();
        }

        internal void Quit()
        {
            // The icon is hidden first so it does not linger in the notification area after exit.
            _tray.Visible = false;
            _main.AllowClose = true;
            _main.Close();
            _host.Dispose();
            // Application.Run then returns to its caller.
            ExitThread();          // ends Application.Run
        }

        private void Ui_(Action action)
        {
            // On the UI thread the action runs at once and its exceptions reach the caller.
            if (Thread.CurrentThread.ManagedThreadId == _uiThread)
            {
                action();
                return;
            }
            // Off that thread it is queued to the message loop, and a failure is logged rather
            // than thrown into the loop.
            _ui.Post(delegate
            {
                try
                {
                    action();
                }
                catch (Exception ex)
                {
                    _host.Log.Write("Arayüz güncellenemedi: " + ex.Message);
                }
            }, null);
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                // Unregistering stops launch signals from posting ShowMain after teardown.
                _showWait?.Unregister(null);
                _tray.Dispose();
                foreach (Icon icon in _icons.Values)
                {
                    icon.Dispose();
                }
            }
            base.Dispose(disposing);
        }
    }
}
