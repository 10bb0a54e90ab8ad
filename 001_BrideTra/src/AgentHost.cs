/*
 * Runs one worker loop that, on each pass and in a fixed order, checks runtime requirements,
 * restores the saved login, picks and connects the fiscal device, resumes any half-finished
 * receipt, re-sends unacknowledged results, polls the remote API for configuration and the next
 * job, prints the job through the sale runner and reports the result. UI-facing methods either
 * change Settings and post work to the queue, or wrap work in Run so that it executes between loop
 * steps. Queued actions run only inside Drain and Idle, so a queued Disconnect or client disposal
 * takes effect at a step boundary. Status text and the light colour live in one lock-guarded
 * object, and each change raises StatusChanged with a copy of it. Start creates the API client
 * before launching the thread, and Dispose cancels the loop and waits briefly for it to end.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using BrideTra.Core.Config;
using BrideTra.Core.Fiscal;
using BrideTra.Core.Jobs;
using BrideTra.Core.Link;
using BrideTra.Core.Storage;
using BrideTra.Core.Util;
using BrideTra.Inpos;

namespace BrideTra
{
    /// <summary>
    /// The bridge's core. One background thread owns the selneNo session and the fiscal printer, the
    /// UI only talks to it through a work queue — so the printer is never driven from
    /// two places at once and the UI thread never waits on the network.
    /// </summary>
    public sealed class AgentHost : IRunnerHost, IDisposable
    {
        public static readonly string Version = Assembly.GetExecutingAssembly().GetName().Version.ToString(3);

        /// <summary>
        /// Passed to DeviceSession through a lambda as the listen time in milliseconds, which is 10
        /// seconds per attempt.
        /// </summary>
        private const int ListenMs = 10000;

        /// <summary>
        /// Work for the agent thread, filled from any thread. A null entry is a wake marker: Idle
        /// returns as soon as it takes one, and Drain discards it.
        /// </summary>
        private readonly BlockingCollection<Action> _queue = new BlockingCollection<Action>();
        /// <summary>
        /// Cancelling this ends Loop. Idle and IRunnerHost.Wait both watch its token.
        /// </summary>
        private readonly CancellationTokenSource _stop = new CancellationTokenSource();
        private readonly AgentStatus _status = new AgentStatus();
        /// <summary>
        /// Guards _status. It is held for every read and write, and StatusChanged is raised outside
        /// it with a copy.
        /// </summary>
        private readonly object _statusLock = new object();
        /// <summary>
        /// Filled from the poll's config by ApplyConfig. Device and runner read it through lambdas
        /// or the shared instance, so new timeouts take effect without rebuilding them.
        /// </summary>
        private readonly RunnerOptions _options = new RunnerOptions();

        private Thread _thread;
        /// <summary>
        /// Replaced by LoginAsync from the UI thread and used by the loop. An old client is
        /// disposed only through the queue.
        /// </summary>
        private SelneNoApi _api;
        /// <summary>
        /// Set on each successful connect, so the first keep-alive check comes 30 seconds after
        /// connecting.
        /// </summary>
        private DateTime _lastKeepAlive = DateTime.MinValue;
        /// <summary>
        /// Once set, Step stops trying to log in and shows the red login message until a full
        /// LoginAsync clears it.
        /// </summary>
        private bool _loginInvalid;
        /// <summary>
        /// Reset on each new connection, so the device keys are unblocked once per connection.
        /// </summary>
        private bool _keysChecked;
        /// <summary>
        /// The last address advice written to the log. EnsureDevice logs advice only when its text
        /// changes.
        /// </summary>
        private string _lastAdvice;
        /// <summary>
        /// Seconds that Step idles after a failed connect: 1, then 2, then 3 on every later
        /// failure, and back to 1 after a success.
        /// </summary>
        private int _deviceBackoff = 1;   // s

        public AgentHost(AgentSettings settings)
        {
            Settings = settings;
            Log = new FileLog(Path.Combine(AgentSettings.DataDirectory, "gunluk"));
            Journal = new FileJobJournal(AgentSettings.DataDirectory);
            Results = new ResultStore(AgentSettings.DataDirectory);

            // The timeout lambda reads _options on each command, so a CommandTimeoutMs from a
            // later poll applies to the next command.
            Device = new InposExtDevice(() => _options.CommandTimeoutMs);
            Session = new DeviceSession(Device, m => Log.Write("[cihaz] " + m), () => ListenMs);
            // The runner shares the session's tables and reads the serial through a lambda, so it
            // sees values refreshed after a reconnect. CashierName reads Settings.Username at use
            // time, so a new login changes the cashier without rebuilding the runner.
            Runner = new SaleRunner(Device, Journal, this, _options, Session.Tables, () => Session.Serial)
            {
                CashierName = () => CashierOf(Settings.Username),
            };
        }

        // ------------------------------------------------------------ host API

        public AgentSettings Settings { get; }
        public FileLog Log { get; }
        public FileJobJournal Journal { get; }
        public ResultStore Results { get; }
        public InposExtDevice Device { get; }
        public DeviceSession Session { get; }
        public SaleRunner Runner { get; }

        /// <summary>
        /// Returns the live instance, not a copy, so the caller sees later updates from
        /// ApplyConfig.
        /// </summary>
        public RunnerOptions Options => _options;

        /// <summary>
        /// Resultado de la última comprobación de requisitos de instalación.
        /// </summary>
        public RuntimeVerdict Requirements { get; private set; } = new RuntimeVerdict { Ok = true };

        /// <summary>
        /// Aplica un veredicto ya calculado sin repetir la comprobación.
        /// </summary>
        internal void PreviewRequirements(RuntimeVerdict verdict) => Requirements = verdict;

        /// <summary>
        /// Vuelve a medirlo y lo anuncia solo cuando cambia, para no llenar el registro con el mismo
        /// aviso cada pocos segundos.
        /// </summary>
        public RuntimeVerdict CheckRequirements()
        {
            // Requirements starts as Ok, so the first failing probe is always logged.
            var before = Requirements;
            var verdict = RuntimeProbe.Run();
            Requirements = verdict;
            // A failure is logged only on a change: OK to failing, or failing with a different
            // summary. A recovery is logged once on the way back to OK. Repeated identical results
            // stay silent.
            if (!verdict.Ok && (before.Ok || before.Summary != verdict.Summary))
                Log.Write("Kitaplık denetimi: " + verdict.Summary + " — " + string.Join("; ", verdict.Details));
            else if (verdict.Ok && !before.Ok)
                Log.Write("Kitaplık denetimi: sorun giderildi (" + string.Join("; ", verdict.Details) + ").");
            return verdict;
        }

        // ------------------------------------------------- panel-facing

        public event Action<AgentStatus> StatusChanged;
        public event Action<string, string, bool> Notify;   // title, body, important

        /// <summary>
        /// Returns a copy taken under the lock, so callers on other threads never see a
        /// half-applied update.
        /// </summary>
        public AgentStatus Status { get { lock (_statusLock) return _status.Copy(); } }

        public void Start()
        {
            // Created before the thread starts because every Step reads _api.
            _api = NewApi();
            // IsBackground lets the process exit even if the loop is blocked in a device or
            // network call.
            _thread = new Thread(Loop) { IsBackground = true, Name = "BrideTra" };
            _thread.Start();
            Log.Write("BrideTra " + Version + " başladı (" + Environment.MachineName
                      + ", " + (Environment.Is64BitProcess ? "64" : "32") + " bit).");
        }

        /// <summary>Run a job on the agent thread and await the result.</summary>
        public Task<T> Run<T>(Func<T> action)
        {
            // The queued wrapper moves the action's result or exception into the task, so a
            // failure reaches the awaiting caller instead of the loop's catch-all. The task
            // completes only when the agent thread takes the item in Drain or Idle.
            var tcs = new TaskCompletionSource<T>();
            _queue.Add(() => { try { tcs.SetResult(action()); } catch (Exception ex) { tcs.SetException(ex); } });
            return tcs.Task;
        }

        public async Task<LoginResult> LoginAsync(string username, string password, string branchId)
        {
            // A separate client, so a failed or unfinished login leaves the loop's session
            // untouched.
            var api = NewApi();
            LoginResult result;
            try
            {
                result = await api.LoginAsync(Settings.TenantHost, username, password, branchId, CancellationToken.None)
                                  .ConfigureAwait(false);
            }
            catch
            {
                // The new client is disposed before rethrowing, so a failed login does not leave a
                // client behind.
                api.Dispose();
                throw;
            }

            // When a branch must be chosen, nothing is saved and the caller is expected to call
            // again with a branchId.
            if (result.RequiresBranchSelection)
            {
                api.Dispose();
                return result;
            }

            // Credentials are saved protected, and the loop's SilentLogin unprotects them after a
            // later session loss.
            Settings.Username = username.Trim();
            Settings.PasswordProtected = Secrets.Protect(password);
            Settings.BranchId = result.BranchId;
            Settings.BranchName = result.BranchName;
            // Any temporary listen override from the technician screen is turned off, so the
            // panel's settings apply after re-login.
            ClearOverride("yeniden giriş");
            Settings.Save();
            // Clears the flag that was blocking the loop after a rejected stored login.
            _loginInvalid = false;

            // The new client replaces the loop's client only after a full login; a login that
            // needs a branch choice changes nothing. The old client is disposed on the agent
            // thread, which may still be using it.
            var old = _api;
            _api = api;
            if (old != null) _queue.Add(old.Dispose);
            Log.Write("SelneNo girişi: " + Settings.Username + " / " + Settings.BranchName + ".");
            // Ends a running Idle early, so the loop picks up the new session at once instead of
            // after up to 30 seconds.
            Wake();
            return result;
        }

        public Task<List<WiredDevice>> DevicesAsync()
        {
            // Before Start, _api is null and this returns an empty list instead of calling the
            // API.
            return _api != null ? _api.DevicesAsync(CancellationToken.None) : Task.FromResult(new List<WiredDevice>());
        }

        /// <summary>Es una cuenta de la empresa SelneNo — ve la pestaña Teknik.</summary>
        public bool Technician
        {
            get
            {
                // A missing or rejected login always hides the technician tab, whatever the client
                // says.
                if (!Settings.HasLogin || _loginInvalid) return false;
                // The client's flag is used when a client exists. Otherwise the answer falls back
                // to a suffix check on the saved username.
                return _api?.Technician ?? Settings.Username.EndsWith("@vendor.example", StringComparison.OrdinalIgnoreCase);
            }
        }

        public void SelectDevice(WiredDevice device)
        {
            Settings.DeviceSerial = device.Serial;
            Settings.DeviceName = device.Name;
            Settings.DeviceIp = device.Ip;           // viene de la API; no se escribe a mano
            // A port of zero or less from the API falls back to 59000, the same default
            // CurrentPlan uses.
            Settings.DevicePort = device.Port > 0 ? device.Port : 59000;
            ClearOverride("cihaz seçildi");
            Settings.Save();

            // Queued, not called directly, because the session belongs to the agent thread. The
            // next EnsureDevice then connects with the new endpoint and serial.
            _queue.Add(() => Session.Disconnect());  // reconnect on the new endpoint
            Log.Write($"Cihaz seçildi: {device.Serial} {device.Name} (kasa PC'si " + $"{device.Ip}:{device.Port}).");
        }

        private void ClearOverride(string reason)
        {
            // == true treats a null Override the same as a disabled one.
            if (Settings.Override?.Enabled == true)
            {
                Settings.Override.Enabled = false;
                Log.Write("Teknik ekrandaki geçici bağlantı kapatıldı (" + reason + "); paneldeki ayar kullanılıyor.");
            }
        }

        public void SignOut()
        {
            // Empty credentials make the loop show the not-logged-in message. The refresh token is
            // cleared as well, so no stored credential is left.
            Settings.Username = string.Empty;
            Settings.PasswordProtected = string.Empty;
            Settings.RefreshTokenProtected = string.Empty;
            Settings.Save();
            // Null-conditional because SignOut may come before Start.
            _api?.SignOut();
            Log.Write("SelneNo oturumu kapatıldı.");
            Wake();
        }

        public void Reconnect()
        {
            // Runs on the agent thread. The next EnsureDevice sees the session disconnected and
            // connects again.
            _queue.Add(() => Session.Disconnect());
        }

        /// <summary>Vista previa: anuncia un estado sin cambiar el estado real.</summary>
        internal void PreviewStatus(AgentStatus status) => StatusChanged?.Invoke(status);

        // ------------------------------------------------------------ the loop

        private void Loop()
        {
            // El directorio de registro de la SDK de inPOS se fija una sola vez, antes del primer uso.
            InposExtDevice.PrepareLogDirectory(Path.Combine(AgentSettings.DataDirectory, "sdk-gunluk"));

            // The runtime check runs once here before the first step. A network-drive install only
            // adds a log note and does not stop the loop.
            if (CheckRequirements().OnNetworkDrive)
                Log.Write(RuntimeRequirements.NetworkDriveNote(AppDomain.CurrentDomain.BaseDirectory));

            var token = _stop.Token;
            while (!token.IsCancellationRequested)
            {
                // OperationCanceledException (for example from Idle's TryTake once _stop is
                // cancelled) ends the loop. Any other exception is logged, and the loop pauses 10
                // seconds before the next step.
                try { Step(token); }
                catch (OperationCanceledException) { break; }
                catch (Exception ex)
                {
                    Log.Write("Beklenmeyen hata: " + ex);
                    Idle(10);
                }
            }
            // Runs on the agent thread as the loop exits, so the device connection is released by
            // the thread that owns it.
            Session.Disconnect();
        }

        private void Step(CancellationToken token)
        {
            // Queued UI actions such as a disconnect or an old-client disposal run before this
            // step decides anything.
            Drain();

            // A failed runtime check blocks everything else, the device connect included. It is
            // probed again every 15 seconds.
            if (!Requirements.Ok)
            {
                // Sin esto la SDK se quedaba callada y en Teknik solo ponía "Cihaz yanıt vermiyor",
                // dando a entender que el cable o el equipo estaba mal. Es un problema de la runtime.
                SetDevice(Requirements.Summary, Light.Red);
                if (!Settings.HasLogin) SetSelneNo("SelneNo girişi yapılmadı.");
                Idle(15);
                CheckRequirements();
                return;
            }

            if (!Settings.HasLogin || _loginInvalid)
            {
                SetSelneNo(_loginInvalid
                    ? "Giriş geçersiz (şifre değişmiş ya da kullanıcı kapalı) — yeniden giriş yapın."
                    : "SelneNo girişi yapılmadı.", Light.Red);
                Idle(5);
                return;
            }

            // A lost session triggers one silent login with the stored password. On failure the
            // loop waits 30 seconds before trying again.
            if (!_api.HasSession && !SilentLogin())
            {
                Idle(30);
                return;
            }

            // No device chosen yet. AutoSelectDevice either picks the only device and continues in
            // this same step, or shows why it cannot and the step idles 15 seconds.
            if (Settings.DeviceSerial.Length == 0 && !AutoSelectDevice(token))
            {
                Idle(15);
                return;
            }

            // Cargar la SDK antes que cualquier otra cosa del inPOS: si su instalación está rota la
            // DllImport lanza, y eso tiene que hacerse visible en Teknik en lugar de parecer "el equipo
            // no responde".
            if (!EnsureDevice())
            {
                Idle(_deviceBackoff);
                // Grows by one second per failed attempt up to 3: waits of 1, 2, 3, 3, 3 seconds.
                _deviceBackoff = Math.Min(_deviceBackoff + 1, 3);
                return;
            }
            _deviceBackoff = 1;

            // A receipt that was interrupted is the one thing that must not wait for selneNo.
            var pending = Journal.Load();
            if (pending != null)
            {
                SetActivity("Yarım kalan fiş sürdürülüyor…", Light.Yellow);
                // The step ends after the resume, so the next pass checks the journal again before
                // any new job is taken.
                Finish(Runner.Resume(pending, token), fromApi: true);
                return;
            }

            // Runs once after each connect, because EnsureDevice clears _keysChecked. A nonzero
            // code is only logged, and the flag stays set.
            if (!_keysChecked)
            {
                _keysChecked = true;
                var rc = Device.UnblockKeys();
                if (rc != 0)
                    Log.Write("Cihaz tuşları açılamadı: " + InposCodes.Describe(rc));
            }

            // Unacknowledged results are sent before the poll, so the server gets earlier outcomes
            // before it hands out another job.
            FlushResults(token);

            PollReply polled;
            // The device state from StateJson goes with every poll. An ApiException is handled by
            // HandleApiError, which may idle. Other exceptions reach Loop's catch-all.
            try { polled = _api.PollAsync(StateJson(), token).GetAwaiter().GetResult(); }
            catch (ApiException ex) { HandleApiError(ex); return; }

            // Config and device settings from the poll are applied even when the poll says jobs
            // are not allowed.
            ApplyConfig(polled.Config);
            UpdateDevice(polled.Device);

            if (!polled.Allowed)
            {
                SetSelneNo(polled.Message.Length > 0 ? polled.Message : "SelneNo bu cihaza iş göndermiyor.", Light.Red);
                // The wait is at least 60 seconds: a NextPollSeconds of 20 waits 60, and 120 waits
                // 120.
                Idle(Math.Max(polled.NextPollSeconds, 60));
                return;
            }

            SetSelneNo("Bağlı — " + Settings.Username + " / " + Settings.BranchName);

            if (polled.JobJson != null)
            {
                // One job per step, then the next pass starts at once without the keep-alive or
                // idle below.
                RunJob(polled.JobJson, token);
                return;
            }

            KeepAlive();
            SetActivity("Fiş bekleniyor.", Light.Green);

            // When NextPollSeconds is zero or less, the loop starts the next step at once.
            if (polled.NextPollSeconds > 0) Idle(polled.NextPollSeconds);
        }

        private void ApplyConfig(JObject config)
        {
            // Null config is passed through, and the ?[] below copes with it too.
            _options.Apply(config);

            // An explicit applicationNo from the panel wins over the locally saved one.
            var app = config?["applicationNo"];
            // Only a positive JSON integer that differs from the saved value counts. A string "3",
            // 0 or the same number is ignored. With 3 reported and 1 saved, 3 is saved and the
            // session is disconnected, so the next EnsureDevice connects with ApplicationNo 3.
            if (app != null && app.Type == JTokenType.Integer && app.Value<int>() > 0 && app.Value<int>() != Settings.ApplicationNo)
            {
                Log.Write($"SelneNo uygulama no'yu {app.Value<int>()} olarak bildirdi (önceki {Settings.ApplicationNo}); yeniden bağlanılıyor.");
                Settings.ApplicationNo = app.Value<int>();
                Settings.Save();
                // Called directly because ApplyConfig runs on the agent thread.
                Session.Disconnect();
            }
        }

        private void RunJob(string json, CancellationToken token)
        {
            FiscalJob job;
            // A job that cannot be parsed is only logged. No result is stored or reported for it.
            try { job = FiscalJob.Parse(json); }
            catch (Exception ex) { Log.Write("İş okunamadı: " + ex.Message); return; }

            // A job ID that already has a stored result is not printed again. The stored result is
            // reported again, so a server that missed the reply gets it.
            var already = Results.Find(job.JobId);
            if (already != null)
            {
                Log.Write($"İş {job.JobId} daha önce sonuçlandı; fiş yeniden basılmadı, sonuç tekrar bildirildi.");
                Report(already, token);
                return;
            }

            Log.Write($"İş alındı: {job.JobId} ({job.Lines.Count} kalem, {JobPlanner.Money(job.Total)}"
                      + (job.Invoice ? ", " + job.InvoiceType : string.Empty) + ").");
            SetActivity("Fiş basılıyor…", Light.Yellow);

            // Execute blocks on the agent thread until the receipt finishes. The UI stays
            // responsive because it talks to this thread only through the queue.
            Finish(Runner.Execute(job, token), fromApi: true);
        }

        private void Finish(JobResult result, bool fromApi)
        {
            Log.Write($"Sonuç {result.JobId}: {SelneNoApi.OutcomeName(result.Outcome)} — {result.Message} "
                      + (result.FNo > 0 ? $"(Z {result.ZNo} / Fiş {result.FNo})" : string.Empty)
                      + " " + string.Join(" ", result.Notes));

            // Only LastJob is set here. The SetActivity calls below raise StatusChanged with it.
            lock (_statusLock)
                _status.LastJob = $"{DateTime.Now:HH:mm} {result.Message}{(result.FNo > 0 ? $" Fiş {result.FNo}" : string.Empty)}";

            switch (result.Outcome)
            {
                case JobOutcome.Done: SetActivity("Fiş basıldı.", Light.Green); break;
                // An interrupted job drops the device connection, so the next step connects again
                // and resumes from the journal.
                case JobOutcome.Interrupted: Session.Disconnect(); SetActivity(result.Message, Light.Red);
                    Notify?.Invoke("Cihaz bağlantısı", result.Message, true); break;
                default: SetActivity(result.Message, Light.Red);
                    // Every outcome other than Done and Interrupted lands here. NeedsAttention
                    // gets its own notification title.
                    Notify?.Invoke(result.Outcome == JobOutcome.NeedsAttention ? "Cihazda yarım fiş" : "Fiş basılamadı",
                                   result.Message, true); break;
            }

            // With fromApi false, the result is shown but neither stored nor reported.
            if (!fromApi) return;

            // Stored before reporting, so a failed send stays on disk for FlushResults to retry.
            Results.Add(result);
            Report(result, _stop.Token);
        }

        private void Report(JobResult result, CancellationToken token)
        {
            try
            {
                // The live session serial is preferred, and the saved serial is used while no
                // device is connected.
                _api.ReportAsync(result, Session.Serial.Length > 0 ? Session.Serial : Settings.DeviceSerial, token)
                    .GetAwaiter().GetResult();
                // Marked only after the API call returns, so a failed send leaves the result
                // unreported for the next flush.
                Results.MarkReported(result.JobId);
            }
            catch (ApiException ex)
            {
                // Keep it on disk; it is re-sent on the next poll or on startup.
                Log.Write($"Sonuç gönderilemedi ({ex.Status}): {ex.Message} — sonra yeniden denenecek.");
                // Signing out makes the next step go through SilentLogin if the client then
                // reports no session. Only ApiException is caught here, and other exceptions reach
                // Loop.
                if (ex.AuthLost) _api.SignOut();
            }
        }

        /// <summary>Post any stored result that was not acknowledged (network was down last time).</summary>
        private void FlushResults(CancellationToken token)
        {
            // Interrupted results are never re-sent here, even if they were stored and not
            // acknowledged.
            foreach (var r in Results.Unreported().Where(r => r.Outcome != JobOutcome.Interrupted))
                Report(r, token);
        }

        private bool SilentLogin()
        {
            // An empty result, meaning no usable stored password, marks the login invalid, and the
            // loop stops retrying until the user logs in again.
            var password = Secrets.Unprotect(Settings.PasswordProtected);
            if (password.Length == 0) { _loginInvalid = true; return false; }

            try
            {
                // Uses the loop's own client and the stop token, so Dispose can cancel a login in
                // progress.
                var result = _api.LoginAsync(Settings.TenantHost, Settings.Username, password, Settings.BranchId,
                                             _stop.Token).GetAwaiter().GetResult();
                // A stored branch no longer accepted as-is is treated as an invalid login rather
                // than a network problem.
                if (result.RequiresBranchSelection) { _loginInvalid = true; return false; }
                SetSelneNo("Bağlı — " + Settings.Username + " / " + Settings.BranchName);
                return true;
            }
            catch (ApiException ex)
            {
                // 400, 401 and 403 are treated as a rejection of the stored credentials: the loop
                // stops retrying and the user is told. Any other status counts as a connection
                // problem, and Step tries again after 30 seconds.
                if (ex.Status == 400 || ex.Status == 401 || ex.Status == 403)
                {
                    _loginInvalid = true;
                    Log.Write("Kayıtlı bilgilerle giriş reddedildi: " + ex.Message);
                    Notify?.Invoke("SelneNo girişi", "Giriş reddedildi; programa yeniden giriş yapın. Bu arada fiş basılmaz.", true);
                }
                else
                {
                    SetSelneNo("SelneNo'a ulaşılamıyor: " + ex.Message, Light.Red);
                }
                return false;
            }
        }

        private void HandleApiError(ApiException ex)
        {
            // A lost authorization signs out and returns without waiting, so the next step tries
            // SilentLogin at once.
            if (ex.AuthLost)
            {
                _api.SignOut();
                return;
            }

            if (ex.Status == 404)
            {
                SetSelneNo("SelneNo sunucusunda kablolu ÖKC desteği bulunamadı.", Light.Red);
                // A 404 waits 60 seconds, and any other error waits 15 seconds.
                Idle(60);
                return;
            }

            SetSelneNo("SelneNo'a ulaşılamıyor: " + ex.Message, Light.Red);
            Idle(15);
        }

        private bool AutoSelectDevice(CancellationToken token)
        {
            List<WiredDevice> devices;
            // Errors go through HandleApiError, which may already idle, and Step then idles 15
            // seconds more.
            try { devices = _api.DevicesAsync(token).GetAwaiter().GetResult(); }
            catch (ApiException ex) { HandleApiError(ex); return false; }

            // Only when exactly one device is listed is it chosen automatically. Zero or several
            // leave the choice to the user.
            if (devices.Count == 1)
            {
                Log.Write("Panelde tek kablolu inPOS cihazı tanımlı; otomatik seçildi.");
                SelectDevice(devices[0]);
                // SelectDevice queued a Disconnect. Draining runs it now, so the connect later in
                // this step uses the new endpoint.
                Drain();
                return true;
            }

            SetDevice(devices.Count == 0
                ? "Panelde bu şubeye tanımlı kablolu inPOS cihazı yok (Ayarlar → POS Entegrasyonu → inPOS → Bağlantı tipi: Kablolu (GMP3))."
                : $"Panelde {devices.Count} kablolu inPOS cihazı var; 'Cihaz seç' ile bu bilgisayara bağlı olanı seçin.", Light.Red);
            return false;
        }

        private bool EnsureDevice()
        {
            // An open session skips the whole connect path, so this costs nothing on most steps.
            if (Session.Connected) return true;

            var plan = CurrentPlan();
            // No address advice is given while a technician override is active, since the override
            // sets the listen address itself.
            var advice = Settings.Override?.Enabled == true ? null
                : ListenAdvice.Explain(Settings.DeviceIp, plan.Port, LocalAddresses().ToList());

            // The light is yellow when advice is shown and green otherwise, because waiting for
            // the device is not an error.
            SetDevice($"Cihaz bekleniyor: program {plan} adresinde dinliyor{OverrideNote()}…"
                      + (advice != null ? Environment.NewLine + advice : string.Empty),
                      advice != null ? Light.Yellow : Light.Green);

            if (advice != null && advice != _lastAdvice)
            {
                _lastAdvice = advice;
                Log.Write("Adres uyarısı: " + advice);
            }

            var rc = Session.Connect(plan, Settings.DeviceSerial);
            // With advice pending, result code 2 returns quietly, so the status keeps the address
            // advice instead of an error.
            if (rc == 2 && advice != null)
                return false;            // keep repeating the advice instead of wrong-device errors

            if (rc != 0)
            {
                // La SDK devuelve 1001 cuando EcrOpen ni siquiera se ha llamado: el equipo puede estar
                // bien y no conectarse nunca por culpa de la instalación. Se comprueba aquí para que
                // Teknik muestre la causa en vez de "cihaz yanıt vermiyor".
                if (rc == 1001)
                {
                    Log.Write("inPOS kitaplığı çağrılamadı: " + Device.LastError);
                    // Code 1001 is followed by a new runtime probe. If the probe fails, its
                    // summary replaces the device error in the status.
                    if (!CheckRequirements().Ok)
                    {
                        SetDevice(Requirements.Summary, Light.Red);
                        return false;
                    }
                }
                SetDevice(Session.LastError, Light.Red);
                return false;
            }

            // A fresh connection counts as proof of life, so the first keep-alive waits 30
            // seconds.
            _lastKeepAlive = DateTime.UtcNow;
            // Makes Step unblock the device keys again on this new connection.
            _keysChecked = false;
            // No light is given, so Update turns a red light green when the login is valid too.
            SetDevice($"Bağlı — inPOS {Session.Serial} ({plan}){OverrideNote()}");
            return true;
        }

        private void KeepAlive()
        {
            // Keep-alives are sent at most once every 30 seconds, however often Step calls this.
            if ((DateTime.UtcNow - _lastKeepAlive).TotalSeconds < 30) return;
            _lastKeepAlive = DateTime.UtcNow;

            EcrState state;
            // The state timeout comes from the polled options, so the server can change it.
            if (!Session.KeepAlive(_options.StateTimeoutMs, out state))
            {
                Log.Write("Cihaz yanıt vermiyor: " + Session.LastError);
                SetDevice("Cihaz yanıt vermiyor — yeniden bağlanılıyor.", Light.Red);
                return;
            }

            // A negative ZNo means the info tables have not been read yet, and the comparison is
            // skipped. For example, with a stored ZNo of 41 and the device reporting 42, the
            // tables are read again.
            if (Session.Tables.ZNo >= 0 && Device.CurrentZ(out var z) == InposCodes.Ok && z != Session.Tables.ZNo)
                Session.ReadInfo();     // Z closed on the device since we last looked
        }

        private string OverrideNote() =>
            Settings.Override != null && Settings.Override.Enabled ? " — teknik ekrandaki geçici ayar" : string.Empty;

        /// <summary>
        /// Dove e in che modo è in ascolto il bridge in questo momento.
        /// </summary>
        public ConnectionPlan CurrentPlan()
        {
            var over = Settings.Override;
            if (over != null && over.Enabled)
            {
                return new ConnectionPlan
                {
                    ListenIp = string.IsNullOrWhiteSpace(over.ListenIp) ? "0.0.0.0" : over.ListenIp.Trim(),
                    Port = over.Port,
                    ApplicationNo = Settings.ApplicationNo,
                };
            }
            return new ConnectionPlan
            {
                ListenIp = IsLocalAddress(Settings.DeviceIp) ? Settings.DeviceIp.Trim() : "0.0.0.0",
                Port = Settings.DevicePort > 0 ? Settings.DevicePort : 59000,
                ApplicationNo = Settings.ApplicationNo,
            };
        }

        /// <summary>Validates whether <paramref name="ip"/> belongs to this machine.</summary>
        public static bool IsLocalAddress(string ip)
        {
            // Only IPv4 addresses can match, so an IPv6 string or an unparseable value returns
            // false.
            if (!IPAddress.TryParse((ip ?? string.Empty).Trim(), out var address) || address.AddressFamily != AddressFamily.InterNetwork)
                return false;
            // Compares against every interface address, including interfaces that are down. Any
            // enumeration error counts as not local.
            try { return NetworkInterface.GetAllNetworkInterfaces().SelectMany(n => n.GetIPProperties().UnicastAddresses).Any(a => a.Address.Equals(address)); }
            catch (Exception) { return false; }
        }

        public static IEnumerable<string> LocalAddresses()
        {
            try
            {
                // Unlike IsLocalAddress, this keeps only interfaces that are up and leaves out
                // loopback. Distinct and ToList give a finished list, so an error is caught here
                // and not later during enumeration.
                return NetworkInterface.GetAllNetworkInterfaces()
                    .Where(n => n.OperationalStatus == OperationalStatus.Up)
                    .SelectMany(n => n.GetIPProperties().UnicastAddresses)
                    .Where(a => a.Address.AddressFamily == AddressFamily.InterNetwork && !IPAddress.IsLoopback(a.Address))
                    .Select(a => a.Address.ToString()).Distinct().ToList();
            }
            catch (Exception) { return new List<string>(); }
        }

        private void UpdateDevice(WiredDevice device)
        {
            // A missing device or one without a serial is ignored, so the saved address stays.
            if (device == null || device.Serial.Length == 0) return;

            // The panel owns the printer's address: follow it when it changes.
            if (device.Ip == Settings.DeviceIp && device.Port == Settings.DevicePort) return;

            // A changed address is saved, any override is dropped, and the session is
            // disconnected, so the next step connects at the new address.
            Log.Write($"Panelde bağlantı ayarı değişti: {device.Ip}:{device.Port}.");
            Settings.DeviceIp = device.Ip;
            Settings.DevicePort = device.Port;
            ClearOverride("panelde bağlantı değişti");
            Settings.Save();
            Session.Disconnect();
        }

        /// <summary>
        /// Builds the state document sent with every poll, read from the live session and the saved
        /// settings.
        /// </summary>
        private JObject StateJson()
        {
            var tables = Session.Tables;

            return new JObject
            {
                ["serial"] = Session.Serial.Length > 0 ? Session.Serial : Settings.DeviceSerial,
                ["agent"] = new JObject
                {
                    ["name"] = "BrideTra",
                    ["version"] = Version,
                    ["machine"] = Environment.MachineName,
                    ["windowsUser"] = Environment.UserName,
                },
                ["device"] = new JObject
                {
                    ["paired"] = Session.Connected,
                    ["brand"] = "inPOS",
                    ["model"] = "M530",
                    ["serial"] = Session.Serial,
                    ["version"] = "SDK " + Session.SdkVersion,
                    ["hashExpireDate"] = string.Empty,
                    ["connection"] = Session.Plan?.ToString() ?? string.Empty,
                    ["applicationNo"] = Settings.ApplicationNo,
                    ["zNo"] = tables.ZNo,
                    ["saleLimit"] = tables.SaleLimit,
                    ["taxRates"] = new JArray(tables.AvailableRates()),
                    ["departments"] = new JArray(tables.Defined.Select(s => (object)new JObject
                    {
                        ["index"] = s.No,
                        ["name"] = s.Name,
                        ["taxRate"] = s.VatRate,
                    })),
                    ["bankApps"] = new JArray(tables.BankAcquirers.Select(a => (object)new JObject
                    {
                        ["name"] = InposCodes.AcquirerName(a),
                        ["bkmId"] = (int)a,
                    })),
                    ["mealApps"] = new JArray(tables.MealAcquirers.Select(a => (object)new JObject
                    {
                        ["name"] = InposCodes.AcquirerName(a),
                        ["bkmId"] = (int)a,
                    })),
                    ["lastError"] = Session.LastError,
                },
            };
        }

        /// <summary>The cashier name: the part of the user name before '@'.</summary>
        public static string CashierOf(string username)
        {
            // Returns the part before '@': "ayse@shop" gives "ayse". At position 0 the whole name
            // is kept, so "@shop" stays "@shop". Null gives an empty string.
            var name = (username ?? string.Empty).Trim();
            var at = name.IndexOf('@');
            return at > 0 ? name.Substring(0, at) : name;
        }

        // ---------------------------------------------------------- helpers

        void IRunnerHost.Status(string message) => SetActivity(message, Light.Yellow);
        /// <summary>
        /// The runner's messages share the agent log with a "[fiş]" prefix, and its status messages
        /// always show a yellow light.
        /// </summary>
        void IRunnerHost.Log(string message) => Log.Write("[fiş] " + message);

        bool IRunnerHost.Wait(int milliseconds, CancellationToken token)
        {
            // WaitOne returns true when the stop token fires, so the result is true only when the
            // full time passed without a stop. A disposed token also gives false.
            try { return !token.WaitHandle.WaitOne(milliseconds); }
            catch (ObjectDisposedException) { return false; }
        }

        private void SetSelneNo(string text, Light? light = null) => Update(s => s.SelneNo = text, light);
        private void SetDevice(string text, Light? light = null) => Update(s => s.Device = text, light);
        private void SetActivity(string text, Light? light = null) => Update(s => s.Activity = text, light);

        private void Update(Action<AgentStatus> change, Light? light)
        {
            AgentStatus snapshot;
            lock (_statusLock)
            {
                change(_status);
                // Without a light, a red light returns to green only if the device is connected
                // and the login is present and valid. With a light, the light is set as given.
                if (light == null && Session.Connected && Settings.HasLogin && !_loginInvalid && _status.Light == Light.Red)
                    _status.Light = Light.Green;
                else if (light != null) _status.Light = light.Value;
                snapshot = _status.Copy();
            }
            // Raised outside the lock with a copy, so handlers cannot block updates or change the
            // shared status.
            StatusChanged?.Invoke(snapshot);
        }

        private void Drain()
        {
            while (_queue.TryTake(out var work)) work?.Invoke();
        }

        /// <summary>
        /// Wait up to <paramref name="seconds"/>, running panel actions as they arrive. Taking from the
        /// queue *is* the wait, so it cannot be a plain Thread.Sleep.
        /// </summary>
        private void Idle(int seconds)
        {
            // A fixed deadline, so time spent running queued actions counts toward the wait.
            var until = DateTime.UtcNow.AddSeconds(seconds);
            while (DateTime.UtcNow < until && !_stop.IsCancellationRequested)
            {
                var wait = (int)Math.Max(1, (until - DateTime.UtcNow).TotalMilliseconds);
                // Each take waits at most one second. Passing the stop token makes a cancel during
                // the wait throw OperationCanceledException, which ends Loop.
                if (_queue.TryTake(out var work, Math.Min(wait, 1000), _stop.Token))
                {
                    work?.Invoke();
                    // A queued null (Wake) ends the wait at once; other actions run and the wait
                    // continues to its deadline.
                    if (work == null) return;
                }
            }
        }

        private void Wake()
        {
            // BlockingCollection accepts a null item, which Idle takes as the wake marker.
            _queue.Add(null);
        }

        private SelneNoApi NewApi()
        {
            // Every client, from Start or LoginAsync, uses the same base URL and a client name
            // that includes the version.
            return new SelneNoApi(Settings.ApiBaseUrl, "Windows · BrideTra v" + Version);
        }

        public void Dispose()
        {
            // Cancelling wakes Idle and Wait. The join gives the loop up to 3 seconds to
            // disconnect the device before the client is disposed.
            _stop.Cancel();
            try { _thread?.Join(3000); } catch (Exception) { }
            _api?.Dispose();
        }
    }
}
