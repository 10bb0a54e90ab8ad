/*
 * Provides two WinForms windows over one shared AgentHost: a plain status window for everyday use
 * and a tabbed technical window for service work. MainForm reads the host's Status, Settings and
 * Requirements in ShowStatus, which runs once in its constructor and again after each login,
 * device selection and install attempt. TechForm builds five tabs whose buttons hand device,
 * journal and settings work to the host, mostly through awaited _host.Run calls. Every result
 * lands in one shared read-only output box through Write, which moves the call to the UI thread
 * when it comes from another thread. Settings edits take effect only through settings.Save().
 */
namespace BrideTra.UI
{
    using System;
    using System.Drawing;
    using System.IO;
    using System.Linq;
    using System.Windows.Forms;
    using BrideTra.Core.Config;
    using BrideTra.Core.Link;

    /// <summary>
    /// Tek işlevli pencere: eczacı her seferinde bunu görür. Her zaman aynı sıra —
    /// önce ne oldu, sonra sıradaki tek düğme, ağır şey (teknik ekran) en son ve birkaç tık derinde.
    /// </summary>
    internal sealed class MainForm : Form
    {
        /// <summary>
        /// The host is the only source of state for this window; the form keeps no copy of the
        /// settings or status between ShowStatus calls.
        /// </summary>
        private readonly AgentHost _host;
        private readonly Panel _dot;
        private readonly Label _headline;
        /// <summary>
        /// Value labels for the four status grid rows and the network-drive warning; ShowStatus
        /// overwrites all of them each time it runs.
        /// </summary>
        private readonly Label _selneno, _device, _activity, _last, _network;
        private readonly Button _login, _select, _install;
        /// <summary>
        /// Last traffic light seen by ShowStatus; the dot's Paint handler reads it, so it must be
        /// set before _dot is invalidated.
        /// </summary>
        private Light _light;

        public MainForm(AgentHost host, Action openTech)
        {
            _host = host;
            Text = "BrideTra — inPOS ÖKC bağlantısı (kablolu)";
            Ui.AutoSizeForm(this);
            StartPosition = FormStartPosition.CenterScreen;
            FormBorderStyle = FormBorderStyle.FixedSingle;
            MaximizeBox = false;

            var panel = Ui.Column(520, Ui.Px(20, 16, 20, 12));
            Controls.Add(panel);

            var status = new FlowLayoutPanel { AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, WrapContents = false, Margin = Padding.Empty };
            _dot = new Panel { Size = Ui.Px(18, 18), Margin = Ui.Px(0, 6, 10, 0) };
            // The dot is drawn rather than coloured as a background, so it shows as a smoothed
            // circle one pixel inside the panel's size.
            _dot.Paint += (_, e) =>
            {
                e.Graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
                using (var brush = new SolidBrush(Ui.ColorOf(_light)))
                {
                    e.Graphics.FillEllipse(brush, 0, 0, _dot.Width - 1, _dot.Height - 1);
                }
            };
            _headline = Ui.Label("Başlıyor…", Ui.Title);
            status.Controls.Add(_dot);
            status.Controls.Add(_headline);
            panel.Controls.Add(status);

            var grid = Ui.Grid();
            _selneno = Value();
            _device = Value();
            _activity = Value();
            _last = Value();
            Ui.Row(grid, "SelneNo", _selneno);
            Ui.Row(grid, "Cihaz", _device);
            Ui.Row(grid, "Durum", _activity);
            Ui.Row(grid, "Son fiş", _last);
            panel.Controls.Add(grid);

            _network = Ui.Label(string.Empty, Ui.Bold, Ui.Warn, 500);
            _network.Visible = false;
            panel.Controls.Add(_network);

            _login = Ui.Button("SelneNo'a giriş yap", (_, __) => OpenLogin(), primary: true);
            _select = Ui.Button("Cihaz seç", (_, __) => OpenDevices());
            // The install handler is async so the UI stays responsive while the installer runs;
            // InstallAsync itself guards against a second click by disabling the button.
            _install = Ui.Button("Gerekenleri kur", async (_, __) => await InstallAsync(), primary: true);
            _install.Visible = false;
            // The install button sits first in the row but stays hidden until ShowStatus sees that
            // the runtime is missing.
            panel.Controls.Add(Ui.Buttons(_install, _login, _select));
            panel.Controls.Add(Ui.Buttons(
                Ui.Button("Yeniden bağlan", (_, __) => _host.Reconnect()),
                Ui.Button("Teknik ekran", (_, __) => openTech())));
            panel.Controls.Add(Ui.Label(
                "Bu pencereyi kapatabilirsiniz; program saatin yanındaki simgede çalışmaya devam eder.",
                color: Ui.Muted, width: 500));

            // Fills the labels from the host's current status at once, so the window never shows
            // the empty placeholders.
            ShowStatus(host.Status);
        }

        public bool AllowClose { get; set; }

        /// <summary>
        /// Refreshes the whole window from one status snapshot plus the host's live settings and
        /// requirement check; callers run it after anything that may have changed login, device or
        /// runtime state.
        /// </summary>
        public void ShowStatus(AgentStatus status)
        {
            _light = status.Light;
            // Invalidating makes the dot repaint with the new _light; without it the colour would
            // lag until the next unrelated repaint.
            _dot.Invalidate();
            _headline.Text = Ui.TextOf(status.Light);
            _selneno.Text = status.SelneNo;
            _device.Text = status.Device;
            _activity.Text = status.Activity;
            // An empty LastJob shows as a dash, so the row never appears blank.
            _last.Text = status.LastJob.Length > 0 ? status.LastJob : "—";

            var settings = _host.Settings;
            _login.Text = settings.HasLogin ? "Kullanıcıyı değiştir" : "SelneNo'a giriş yap";
            // Device selection needs a login, so the button stays disabled until settings report
            // one.
            _select.Enabled = settings.HasLogin;

            var verdict = _host.Requirements;
            _install.Visible = verdict.NeedsRuntime;
            _network.Visible = verdict.OnNetworkDrive;
            // The warning text is built only when the program folder is on a network drive;
            // otherwise it is cleared along with hiding the label.
            _network.Text = verdict.OnNetworkDrive
                ? Core.Util.RuntimeRequirements.NetworkDriveNote(AppDomain.CurrentDomain.BaseDirectory)
                : string.Empty;
        }

        /// <summary>
        /// Runs the bundled batch installer, waits for it, then re-checks requirements and reports
        /// the outcome. The outer finally re-enables the button and refreshes status on every path
        /// after the script was found, including a failed start.
        /// </summary>
        private async System.Threading.Tasks.Task InstallAsync()
        {
            var script = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "gereksinimleri-kur.bat");
            // When the script is missing, the button is left enabled and nothing is started; the
            // message tells the user which runtimes to install by hand.
            if (!File.Exists(script))
            {
                Ui.Error(this, "gereksinimleri-kur.bat program klasöründe yok. " +
                    "Microsoft Visual C++ 2010 x86 ve 2013 x86 çalışma zamanlarını Microsoft'un sitesinden kurun (\"latest supported Visual C++ redistributable\").");
                return;
            }

            _install.Enabled = false;
            try
            {
                try
                {
                    using (var process = System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
                    {
                        FileName = script,
                        UseShellExecute = true,             // yönetici izni penceresi açılsın
                        WorkingDirectory = AppDomain.CurrentDomain.BaseDirectory,
                    }))
                    {
                        // Process.Start may return no process object, in which case there is
                        // nothing to wait for and the requirement check follows at once.
                        if (process != null)
                        {
                            // WaitForExit blocks, so it runs on a pool thread; awaiting it keeps
                            // the window painting while the installer and its elevation prompt are
                            // open.
                            await System.Threading.Tasks.Task.Run(() => process.WaitForExit());
                        }
                    }

                    // Requirements are checked again only after the installer exits, so the
                    // verdict reflects what it actually installed.
                    var verdict = await _host.Run(() => _host.CheckRequirements());
                    if (verdict.Ok) Ui.Info(this, "inPOS kitaplığı artık yükleniyor; program cihaza bağlanmayı deniyor.");
                    else Ui.Error(this, verdict.Summary);
                }
                catch (Exception exception)
                {
                    // Both a failed start and a failure in the follow-up check end here, with the
                    // exception's message shown to the user.
                    Ui.Error(this, "Kurulum başlatılamadı: " + exception.Message);
                }
            }
            finally
            {
                _install.Enabled = true;
                ShowStatus(_host.Status);
            }
        }

        private void OpenLogin()
        {
            // A successful login leads straight into device selection; a cancelled login skips it.
            // In both cases the status is refreshed afterwards.
            using (var form = new LoginForm(_host)) if (form.ShowDialog(this) == DialogResult.OK) OpenDevices();
            ShowStatus(_host.Status);
        }

        private void OpenDevices()
        {
            // The dialog is modal and disposed on return; the status refresh that follows picks up
            // any device the user chose.
            using (var form = new DeviceSelectForm(_host, load: true)) form.ShowDialog(this);
            ShowStatus(_host.Status);
        }

        /// <summary>
        /// Ana pencere kapatma düğmesiyle kapatılmaz: saatin yanında görünmeye devam eder.
        /// Tamamen kapatmak için simgedeki "Çıkış".
        /// </summary>
        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            // Only a close started by the user is turned into a hide; when AllowClose is set, or
            // the reason is something else such as Windows shutting down, the form closes
            // normally.
            if (!AllowClose && e.CloseReason == CloseReason.UserClosing)
            {
                e.Cancel = true;
                Hide();
                return;
            }
            base.OnFormClosing(e);
        }

        /// <summary>
        /// Shared factory so every value label in the grid has the same fixed width.
        /// </summary>
        private static Label Value() { return Ui.Label(string.Empty, width: 430); }
    }

    /// <summary>
    /// Teknik ekran: durum/günlük/elle test ayrı sekmelerde, ekrana göre boyutlanır ve
    /// küçültülebilir. Eczacının değil, servisi açan kişinin ekranı.
    /// </summary>
    internal sealed class TechForm : Form
    {
        /// <summary>
        /// Output box shared by all tabs; Write is the only code that appends to it.
        /// </summary>
        private readonly AgentHost _host;
        private readonly TextBox _output;

        public TechForm(AgentHost host)
        {
            _host = host;
            Text = "BrideTra — Teknik ekran";
            // Scaling is left off and sizes come from Ui.Px instead, so the window size and
            // minimum size are set directly in those units.
            AutoScaleMode = AutoScaleMode.None;
            Font = Ui.Base;
            BackColor = Ui.Back;
            StartPosition = FormStartPosition.CenterScreen;
            // The requested size is capped by FitScreen so the window fits on small screens.
            ClientSize = FitScreen(Ui.Px(820, 620));
            MinimumSize = Ui.Px(640, 480);

            _output = new TextBox { Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Both, WordWrap = false, Font = Ui.Mono, Dock = DockStyle.Fill, BackColor = Color.White };

            var tabs = new TabControl { Dock = DockStyle.Fill };
            tabs.TabPages.Add(ConnectionTab());
            tabs.TabPages.Add(DeviceTab());
            tabs.TabPages.Add(TestTab());
            tabs.TabPages.Add(LogTab());
            tabs.TabPages.Add(SettingsTab());

            var split = new SplitContainer { Dock = DockStyle.Fill, Orientation = Orientation.Horizontal };
            // The splitter is placed on Load, once the docked split has its final height. For
            // example, if Ui.Px(120) is 120 and the split is 600 high, 55% gives 330, which lies
            // between 120 and 480, so the tabs get 330 and the output box the rest.
            Load += (_, __) => split.SplitterDistance = Math.Max(Ui.Px(120), Math.Min(split.Height - Ui.Px(120), (int)(split.Height * 0.55)));
            // TabCount and SelectTab rely on this layout: the split is the form's first control
            // and the tab control is the first control in Panel1.
            split.Panel1.Controls.Add(tabs);
            var outputBox = new GroupBox { Text = "Sonuç", Dock = DockStyle.Fill, Padding = Ui.Px(6, 6, 6, 6) };
            outputBox.Controls.Add(_output);
            split.Panel2.Controls.Add(outputBox);
            Controls.Add(split);
        }

        private TabPage ConnectionTab()
        {
            var page = Page("Bağlantı");
            // The form starts from the saved override, or from a fresh LocalConnection when none
            // has been stored.
            var current = _host.Settings.Override ?? new LocalConnection();
            var grid = Ui.Grid();
            var ip = new ComboBox { Width = Ui.Px(180), DropDownStyle = ComboBoxStyle.DropDown, Font = Ui.Base };
            ip.Items.Add("0.0.0.0");
            ip.Items.AddRange(AgentHost.LocalAddresses().Cast<object>().ToArray());
            // An active override supplies the IP; otherwise the field shows the address of the
            // host's current connection plan.
            ip.Text = current.Enabled ? current.ListenIp : _host.CurrentPlan().ListenIp;
            // The override port is used only when the override is enabled and the port is
            // positive; otherwise the plan's port is shown.
            var port = Ui.Text((current.Enabled && current.Port > 0 ? current.Port : _host.CurrentPlan().Port).ToString(), width: 80);
            var use = new CheckBox { Text = "Paneldeki ayar yerine bunu kullan (geçici)", Checked = current.Enabled, AutoSize = true };
            Ui.Row(grid, "Dinlenen IP", ip);
            Ui.Row(grid, "Port", port);
            Ui.Row(grid, string.Empty, use);
            Body(page).Controls.Add(Ui.Buttons(
                Ui.Button("Kaydet ve bağlan", (_, __) =>
                {
                    var settings = _host.Settings;
                    settings.Override = new LocalConnection
                    {
                        Enabled = use.Checked,
                        ListenIp = ip.Text.Trim().Length > 0 ? ip.Text.Trim() : "0.0.0.0",
                        Port = int.TryParse(port.Text, out var n) ? n : 59000,
                    };
                    settings.Save();
                    Write("Geçici bağlantı " + (use.Checked ? "açık" : "kapalı") + ": " + _host.CurrentPlan());
                    // Saving is followed by an immediate connect attempt against the plan, which
                    // may now include the new override.
                    Connect();
                }, primary: true),
                Ui.Button("Cihaz durumu (ecr / satış)", (_, __) => State())));
            Body(page).Controls.Add(grid);
            var help = Ui.Label(
                "inPOS'ta yön terstir: program bu IP:port'ta dinler, cihaz bağlanır. " +
                "Cihaz bu adrese inposgmp3.exe ile (uygulama no " + _host.Settings.ApplicationNo + ") eşlenmiş olmalı; " +
                "Windows güvenlik duvarı porta izin vermeli. 0.0.0.0 = tüm ağ kartları. İş bitince geçici ayarı kapatın.",
                color: Ui.Muted);
            help.MaximumSize = new Size(Ui.Px(740), 0);
            Body(page).Controls.Add(help);
            return page;
        }

        /// <summary>
        /// async void, so it returns to the caller at the first await; progress and outcome arrive
        /// only through Write.
        /// </summary>
        private async void Connect()
        {
            Write("Cihaz bekleniyor: " + _host.CurrentPlan() + " (sicil " + _host.Settings.DeviceSerial + ") …");
            var connected = await _host.Run(() => _host.Session.Connect(_host.CurrentPlan(), _host.Settings.DeviceSerial));
            // A return code of 0 counts as connected; any other value is shown as is, with the
            // session error and, when not empty, the device error on a second line.
            if (connected == 0)
            {
                Write("Bağlandı." + Environment.NewLine + _host.Session.Describe());
            }
            else
            {
                Write("Bağlanamadı (" + connected + "): " + _host.Session.LastError +
                    (_host.Device.LastError.Length > 0 ? Environment.NewLine + _host.Device.LastError : string.Empty));
            }
        }

        private async void State()
        {
            var text = await _host.Run(() =>
            {
                Core.Fiscal.EcrState ecr;
                Core.Fiscal.SaleState sale;
                // The state query uses the configured timeout; a non-zero code means there was no
                // usable answer and ends the report there.
                var code = _host.Device.GetState(_host.Options.StateTimeoutMs, out ecr, out sale);
                if (code != 0)
                {
                    return "Yanıt yok: " + Core.Fiscal.InposCodes.Describe(code) +
                        (_host.Device.LastError.Length > 0 ? " — " + _host.Device.LastError : string.Empty);
                }
                var result = "Yazarkasa: " + ecr + " (" + Core.Fiscal.InposCodes.StateText(ecr) + "), satış: " + sale + ".";
                Core.Fiscal.SaleTotals totals;
                Core.Fiscal.ReceiptRef rec;
                Core.Fiscal.SaleState saleState;
                // Open-sale details are read only while the register is in the Sale state, and are
                // added only when that read also returns 0.
                if (ecr == Core.Fiscal.EcrState.Sale && _host.Device.GetSale(out saleState, out totals, out rec) == 0)
                {
                    result += " Açık satış " + rec + ": " + totals + ".";
                }
                return result;
            });
            Write(text);
        }

        private TabPage DeviceTab()
        {
            var page = Page("Cihaz");
            Body(page).Controls.Add(Ui.Buttons(Ui.Button("Cihaz bilgisini oku", async (_, __) =>
            {
                Write(await _host.Run(() =>
                {
                    // Reading info requires an existing connection; this tab never connects on its
                    // own, unlike the test tab.
                    if (!_host.Session.Connected) return "Cihaz bağlı değil. Önce Bağlantı sekmesinden bağlanın.";
                    _host.Session.ReadInfo();
                    return _host.Session.Describe();
                }));
            }, primary: true)));
            var note = Ui.Label(
                "Kısım tablosu (1–8, KDV), banka ve yemek kartı uygulamaları ve satış limiti cihazdan okunur. " +
                "Kalem, SelneNo'un gönderdiği kısım no'suyla (ürün grubunun ÖKC bölüm no'su) satılır; kısmın KDV'si ürünün KDV'si değilse KDV'si tutan kısım seçilir.",
                color: Ui.Muted);
            note.MaximumSize = new Size(Ui.Px(740), 0);
            Body(page).Controls.Add(note);
            return page;
        }

        private TabPage TestTab()
        {
            var page = Page("Test fişi");
            // Opens with the 1,00 TL cash sample, so a job can be run without typing one.
            var jobBox = new TextBox { Multiline = true, ScrollBars = ScrollBars.Vertical, Font = Ui.Mono, Width = Ui.Px(740), Height = Ui.Px(150), Text = SampleJob(100, "cash") };
            Body(page).Controls.Add(Ui.Buttons(
                Ui.Button("Örnek: 1,00 TL nakit", (_, __) => jobBox.Text = SampleJob(100, "cash")),
                Ui.Button("Örnek: 1,00 TL kart", (_, __) => jobBox.Text = SampleJob(100, "card")),
                Ui.Button("Dosyadan yükle…", (_, __) =>
                {
                    using (var dialog = new OpenFileDialog { Filter = "İş dosyası (*.json)|*.json|Tümü|*.*" })
                    {
                        // The chosen file replaces the box's text as is; it is parsed only when
                        // the user runs it.
                        if (dialog.ShowDialog(this) == DialogResult.OK) jobBox.Text = File.ReadAllText(dialog.FileName);
                    }
                })));
            Body(page).Controls.Add(jobBox);
            Body(page).Controls.Add(Ui.Buttons(
                Ui.Button("Cihazda çalıştır", (_, __) => RunJob(jobBox.Text), primary: true),
                Ui.Button("Cihazdaki açık satışı iptal et", (_, __) => CancelOpen())));
            var note = Ui.Label(
                "Dikkat: bu gerçek mali fiştir. Tutarlar kuruş (100 = 1,00 TL), KDV ×100 (1000 = %10); section = kısım no (boşsa KDV'ye göre).",
                color: Ui.Muted);
            note.MaximumSize = new Size(Ui.Px(740), 0);
            Body(page).Controls.Add(note);
            return page;
        }

        /// <summary>
        /// Parses the job, asks for confirmation, then runs it on the device. Parse errors and the
        /// Yes/No answer stop it before any device call.
        /// </summary>
        private async void RunJob(string text)
        {
            Core.Jobs.FiscalJob job;
            try { job = Core.Jobs.FiscalJob.Parse(text); }
            catch (Exception exception) { Write("İş okunamadı: " + exception.Message); return; }

            var confirm = MessageBox.Show(this,
                job.Lines.Count + " kalem, " + Core.Fiscal.JobPlanner.Money(job.Total) + " cihazda GERÇEK MALİ FİŞ olarak basılacak. Devam?",
                "Test fişi", MessageBoxButtons.YesNo, MessageBoxIcon.Question);
            if (confirm != DialogResult.Yes) return;

            Write("Test fişi gönderiliyor: " + job.JobId);
            var result = await _host.Run(() =>
            {
                // If the journal still holds an unfinished job, the test is refused, so the
                // half-finished job is not overtaken by a new receipt.
                if (_host.Journal.Load() != null)
                {
                    return Core.Fiscal.JobResult.Fail(job.JobId, 0, "Yarım kalmış bir SelneNo işi var; önce o sürdürülmeli (ana döngü sürdürüyor).", Core.Fiscal.JobOutcome.Failed);
                }
                if (!_host.Session.Connected)
                {
                    // Unlike the device tab, this path connects on demand. A failed connect
                    // returns a Failed result carrying the connect code as its error number.
                    var connected = _host.Session.Connect(_host.CurrentPlan(), _host.Settings.DeviceSerial);
                    if (connected != 0)
                    {
                        return Core.Fiscal.JobResult.Fail(job.JobId, (uint)connected, "Cihaza bağlanılamadı: " + _host.Session.LastError, Core.Fiscal.JobOutcome.Failed);
                    }
                }
                // Runs with no cancellation token, so the job can be stopped only by the runner
                // itself.
                var fiscal = _host.Runner.Execute(job, System.Threading.CancellationToken.None);
                // An interrupted test receipt is left for the main loop to resume; the added note
                // records that its result is not sent to SelneNo.
                if (fiscal.Outcome == Core.Fiscal.JobOutcome.Interrupted)
                {
                    fiscal.Notes.Add("Test fişi yarıda kaldı; ana döngü cihaza bağlanınca sürdürecek (sonuç SelneNo'a gönderilmez, günlükte görünür).");
                }
                return fiscal;
            });
            // The result is shown in the same JSON that would go to SelneNo, for inspection only.
            Write(SelneNoApi.ResultJson(result, _host.Session.Serial).ToString(Newtonsoft.Json.Formatting.Indented));
        }

        private async void CancelOpen()
        {
            if (MessageBox.Show(this, "Cihazdaki açık satış iptal edilecek (kartla ödeme alınmışsa cihaz kart iadesi için kart ister). Devam?", "Açık satış", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes) return;
            // The cancel id carries the time of day, for example teknik-iptal-140509 at 14:05:09;
            // only the returned message is shown.
            Write((await _host.Run(() => _host.Runner.CancelOpenSale("teknik-iptal-" + DateTime.Now.ToString("HHmmss"), System.Threading.CancellationToken.None))).Message);
        }

        private string SampleJob(long amount, string payment)
        {
            // Builds a one-item, one-payment job in which the payment equals the item total. For
            // example, amount 100 gives 1 × 100 kuruş = 1,00 TL at tax rate 1000 (10%), paid fully
            // in the given type.
            var sample = new Newtonsoft.Json.Linq.JObject
            {
                ["jobId"] = "test-" + DateTime.Now.ToString("yyyyMMdd-HHmmss"),
                ["brand"] = "inpos",
                ["serial"] = _host.Settings.DeviceSerial,
                ["items"] = new Newtonsoft.Json.Linq.JArray { new Newtonsoft.Json.Linq.JObject
                {
                    ["title"] = "Test ürün", ["quantity"] = 1, ["unitAmount"] = amount, ["taxRate"] = 1000,
                } },
                ["payments"] = new Newtonsoft.Json.Linq.JArray { new Newtonsoft.Json.Linq.JObject { ["type"] = payment, ["amount"] = amount } },
                ["footer"] = new Newtonsoft.Json.Linq.JArray { "SelneNo test fişi" },
            };
            // Indented so the sample is readable and editable in the test box.
            return sample.ToString(Newtonsoft.Json.Formatting.Indented);
        }

        private TabPage LogTab()
        {
            var page = Page("Günlük");
            Body(page).Controls.Add(Ui.Buttons(
                Ui.Button("Son 200 satır", (_, __) => Write(_host.Log.Tail(200)), primary: true),
                Ui.Button("Günlük klasörünü aç", (_, __) => System.Diagnostics.Process.Start("explorer.exe", AgentSettings.DataDirectory)),
                Ui.Button("Son sonuçlar", (_, __) => Write(string.Join(Environment.NewLine, _host.Results.Recent(20).Select(r =>
                    r.JobId + "  " + SelneNoApi.OutcomeName(r.Outcome) + "  Z " + r.ZNo + " Fiş " + r.FNo + "  " + r.Message))))));
            var note = Ui.Label("Program günlüğü: " + AgentSettings.DataDirectory + "\\gunluk — inPOS kitaplığının günlükleri (libinposext_*.txt): " +
                AgentSettings.DataDirectory + "\\sdk-gunluk (20 MB'ı aşan eski günlük açılışta silinir).", color: Ui.Muted);
            note.MaximumSize = new Size(Ui.Px(740), 0);
            Body(page).Controls.Add(note);
            return page;
        }

        private TabPage SettingsTab()
        {
            var page = Page("Ayarlar");
            var settings = _host.Settings;
            var grid = Ui.Grid();
            // The fields start from the saved settings and change nothing until Kaydet is pressed.
            var api = Ui.Text(settings.ApiBaseUrl, width: 360);
            var tenant = Ui.Text(settings.TenantHost, width: 360);
            var appNo = Ui.Text(settings.ApplicationNo.ToString(), width: 80);
            // The checkbox reflects the current auto-start state, not a stored setting.
            var auto = new CheckBox { Text = "Windows açılınca başlat", Checked = AutoStart.IsEnabled(), AutoSize = true };
            Ui.Row(grid, "API adresi", api);
            Ui.Row(grid, "Firma alan adı", tenant);
            Ui.Row(grid, "inPOS uygulama no", appNo);
            Ui.Row(grid, string.Empty, auto);
            Body(page).Controls.Add(grid);
            Body(page).Controls.Add(Ui.Buttons(
                Ui.Button("Kaydet", (_, __) =>
                {
                    settings.ApiBaseUrl = api.Text.Trim();
                    settings.TenantHost = tenant.Text.Trim();
                    // The application number changes only for a positive integer that differs from
                    // the current one; only then is the host told to reconnect, before the
                    // settings are saved.
                    if (int.TryParse(appNo.Text.Trim(), out var no) && no > 0 && no != settings.ApplicationNo)
                    {
                        settings.ApplicationNo = no;
                        _host.Reconnect();
                    }
                    // API address and tenant host are saved as typed after trimming; the message
                    // below tells the user to restart for an API change.
                    settings.Save();
                    // The auto-start box writes the Run entry when ticked and removes it when unticked.
                    if (auto.Checked) AutoStart.Enable(Application.ExecutablePath);
                    else AutoStart.Disable();
                    Write("Ayarlar kaydedildi. API adresi değiştiyse programı yeniden başlatın.");
                }, primary: true),
                Ui.Button("SelneNo oturumunu kapat", (_, __) => { _host.SignOut(); Write("Oturum kapatıldı; ana pencereden yeniden giriş yapılmalı."); })));
            // Signing out acts through the host at once; the login itself is redone from the main
            // window.
            var note = Ui.Label("Uygulama no: test cihazlarında 1. Üretimde inPOS SDK ekibinin SelneNo'a verdiği 5 haneli no; " +
                "cihazdaki harici uygulama eşlemesiyle aynı olmalı (değişirse cihaz inposgmp3.exe ile yeniden eşlenir).", color: Ui.Muted);
            note.MaximumSize = new Size(Ui.Px(740), 0);
            Body(page).Controls.Add(note);
            return page;
        }

        /// <summary>
        /// Each page holds one scrolling top-down flow panel and keeps it in Tag, so Body can find
        /// it without searching the page's controls.
        /// </summary>
        private static TabPage Page(string title)
        {
            var page = new TabPage(title) { Padding = Ui.Px(12, 12, 12, 12), BackColor = Ui.Back };
            var flow = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, WrapContents = false, AutoScroll = true };
            page.Controls.Add(flow);
            page.Tag = flow;
            return page;
        }

        /// <summary>
        /// Valid only for pages built by Page; any other TabPage has no flow panel in its Tag.
        /// </summary>
        private static FlowLayoutPanel Body(TabPage page) { return (FlowLayoutPanel)page.Tag; }

        private static Size FitScreen(Size wanted)
        {
            // Without a primary screen, the wanted size itself serves as the work area, so only
            // the margins can shrink it.
            var area = Screen.PrimaryScreen?.WorkingArea ?? new Rectangle(0, 0, wanted.Width, wanted.Height);
            // Keeps margins of Ui.Px(40) across and Ui.Px(60) down. For example, if Px returns its
            // input, a 1024×600 work area turns the wanted 820×620 into 820×540.
            return new Size(Math.Min(wanted.Width, area.Width - Ui.Px(40)), Math.Min(wanted.Height, area.Height - Ui.Px(60)));
        }

        /// <summary>
        /// Reaches the tabs by position, so it breaks if the constructor's control order changes.
        /// </summary>
        internal int TabCount { get { return ((TabControl)((SplitContainer)Controls[0]).Panel1.Controls[0]).TabCount; } }
        internal void SelectTab(int index) { ((TabControl)((SplitContainer)Controls[0]).Panel1.Controls[0]).SelectedIndex = index; }

        /// <summary>Farklı iş parçacıklarından güvenli yazı: yazıyı UI iş parçacığı kurar.</summary>
        private void Write(string text)
        {
            // A call from a worker thread is posted to the UI thread and returns at once without
            // waiting for the text to appear.
            if (InvokeRequired)
            {
                BeginInvoke(new Action<string>(Write), text);
                return;
            }
            // Each entry gets an HH:mm:ss time stamp and its own line, and is appended so earlier
            // output stays visible.
            _output.AppendText("[" + DateTime.Now.ToString("HH:mm:ss") + "] " + text + Environment.NewLine);
        }
    }
}
