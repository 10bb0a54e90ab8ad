/*
 * Drives one fiscal sale on a cash register device, from a job to a printed receipt. Execute
 * validates the job, clears the device with PrepareDevice and plans the job. StartAndRun then
 * opens the sale, Continue sends the items, a receipt discount and the payments, Finish waits for
 * the device to close the sale, and Complete reads the receipt totals. Each step is written to the
 * journal through Save, and Resume uses the saved step, the receipt number and the device's own
 * sale data to go on without resending what the device already holds. Per-job state lives in a
 * private Run passed to every method, while LastReceipt is instance-wide and is overwritten by
 * every successful ReadSale. Most paths end in Done, Attention, Interrupted, Unavailable or
 * CancelSale, and whether that helper clears the journal decides whether the job can be resumed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using BrideTra.Core.Jobs;
using BrideTra.Core.Storage;

namespace BrideTra.Core.Fiscal
{
    /// <summary>
    /// İnPOS cihazında bir fişi uçtan uca süren sürücü.
    ///
    /// Tasarım kuralları:
    ///  * Bir cihaz komutunun sonucu varsayılmaz; durum her seferinde cihazdan (GetState / GetSale) okunur.
    ///  * İlerleme günlüğe yazılır; yarım kalan iş günlükteki adımdan ve cihazın kendi satış verisinden
    ///    sürdürülür.
    ///  * Sonucu belirsiz kalan bir ödeme, yeniden gönderilmeden önce cihaza sorulur.
    /// </summary>
    public sealed class SaleRunner
    {
        /// <summary>
        /// Read by CashierText each time a sale is set up. A null result is treated as empty, and
        /// the default empty name means only footer lines are written, and only when
        /// FooterInCashierName is on.
        /// </summary>
        public Func<string> CashierName { get; set; } = () => "";
        /// <summary>
        /// The deadlines in PrepareDevice, AwaitPayment, Finish and Ask read this function, and so
        /// does the StartedUtc stamp in NewRun; ReadTables stamps ReadAtUtc with DateTime.UtcNow
        /// directly instead.
        /// </summary>
        public Func<DateTime> Clock { get; set; } = () => DateTime.UtcNow;

        // ---------------------------------------------------------------------
        // Çalışma durumu
        // ---------------------------------------------------------------------
        private sealed class Run
        {
            /// <summary>
            /// A fresh Run is built for every call of Execute, Resume, CancelPending and
            /// CancelOpenSale and then passed to every helper; Plan stays null until
            /// JobPlanner.Plan succeeds, so code reached before that uses Plan?. or avoids Plan.
            /// </summary>
            public FiscalJob Job;
            public JobPlan Plan;
            public JobProgress Progress;
            /// <summary>
            /// Starts unset; StartAndRun and ResumeRun copy it from LastReceipt once a new empty
            /// sale is verified, and Resume or CancelPending restore it from the journal. IsSet
            /// decides whether later checks compare sales by receipt number.
            /// </summary>
            public ReceiptRef Receipt = new ReceiptRef();
            public SaleState Sale;
            /// <summary>
            /// Replaced by the totals returned from AddItem or AddItems, or by ReadSale. It starts
            /// empty, so checks made before the first read see zero items and zero paid.
            /// </summary>
            public SaleTotals Totals = new SaleTotals();
            /// <summary>
            /// Holds the last device return code; Ask also stores every connection-error code here,
            /// and Attention and Interrupted report it, clamped to zero or more.
            /// </summary>
            public int LastCode;
            /// <summary>
            /// Set true only when BlockKeys returned 0, so ReleaseKeys in the finally blocks tries
            /// to unblock only keys this run actually blocked.
            /// </summary>
            public bool KeysBlocked;
            /// <summary>Pay.Attention sonucunda kullanıcıya gösterilecek mesaj.</summary>
            public string AttentionMessage;
            /// <summary>
            /// Passed to every _host.Wait, so a cancellation ends the polling loops; Ask also
            /// checks it directly before waiting.
            /// </summary>
            public CancellationToken Token;
            /// <summary>
            /// Collects messages during the run; Done, CancelSale, Attention and Interrupted copy
            /// them into the returned result.
            /// </summary>
            public readonly List<string> Notes = new List<string>();
        }

        // İlerleme adımları (JobProgress.Step).
        public const string StepStarting = "baslatiliyor";   // StartSale komutu gidiyor — sonucu belirsiz
        /// <summary>
        /// Save writes these in order: StepStarting, StepStarted, StepItems, StepDiscount,
        /// StepPayment, then StepInvoice or StepFinishing. SendItems treats StepDiscount as a sign
        /// the discount line may already be on the device, and ResumeRun and CancelPending give
        /// StepStarting special handling.
        /// </summary>
        public const string StepStarted = "baslatildi";      // cihazda boş bir satış var
        public const string StepItems = "kalemler";
        public const string StepDiscount = "indirim";
        public const string StepPayment = "odeme";
        public const string StepInvoice = "fatura";
        public const string StepFinishing = "bitiriliyor";

        /// <summary>
        /// Every device call returns an int code where 0 means success; non-zero codes are sorted
        /// by InposCodes.NeedsReconnect (connection lost) and InposCodes.IsUncertain (the command
        /// may or may not have taken effect).
        /// </summary>
        private readonly IInposDevice _device;
        /// <summary>
        /// Save writes the current JobProgress and Clear drops it. Interrupted never clears it and
        /// Unavailable keeps it for connection errors, while Done, Attention, successful CancelSale
        /// and most failures clear it.
        /// </summary>
        private readonly IJobJournal _journal;
        private readonly IRunnerHost _host;
        private readonly RunnerOptions _options;
        /// <summary>
        /// A table cache shared across jobs. RefreshTables rereads it when the device's Z number
        /// changes, and JobPlanner.Plan reads it to build each plan.
        /// </summary>
        private readonly DeviceTables _tables;
        /// <summary>
        /// Called on every Execute and compared by JobPlanner.Validate against the job before any
        /// device command is sent.
        /// </summary>
        private readonly Func<string> _deviceSerial;

        public SaleRunner(IInposDevice device, IJobJournal journal, IRunnerHost host, RunnerOptions options,
                          DeviceTables tables, Func<string> deviceSerial)
        {
            _device = device;
            _journal = journal;
            _host = host;
            _options = options;
            _tables = tables;
            _deviceSerial = deviceSerial;
        }

        // ---------------------------------------------------------------------
        // Giriş noktaları
        // ---------------------------------------------------------------------
        public JobResult Execute(FiscalJob job, CancellationToken token)
        {
            // Validate returns a message only on a mismatch; the job is then failed with code 0
            // before the device is touched and before anything is written to the journal.
            string mismatch = JobPlanner.Validate(job, _deviceSerial());
            if (mismatch != null) return JobResult.Fail(job.JobId, 0, mismatch, JobOutcome.Failed);
            // Cancel jobs skip device preparation and planning entirely.
            if (job.Kind == "cancel") return CancelOpenSale(job.JobId, token);

            // NewRun sets the step to StepStarting in memory only; nothing reaches the journal
            // until StartAndRun's first Save.
            Run run = NewRun(job, token);
            try
            {
                // May log a cashier in, cancel an unpaid leftover sale, or wait for the device to
                // return to its main menu; a non-null result ends the job here.
                JobResult prepared = PrepareDevice(run);
                if (prepared != null) return prepared;              // cihaz satışa hazır değil

                // Tables are refreshed before planning because Plan reads the sections, acquirers
                // and sale limit from _tables.
                RefreshTables(run);                                 // kısımlar / aracılar (değiştiyse tekrar oku)
                string error;
                run.Plan = JobPlanner.Plan(job, _tables, _options, out error);
                if (run.Plan == null)
                    return JobResult.Fail(job.JobId, 0, error, JobOutcome.Failed);
                // Planner notes are copied into Run.Notes so they appear in whichever result the
                // run returns.
                run.Notes.AddRange(run.Plan.Notes);

                return StartAndRun(run);
            }
            finally
            {
                // Runs on every exit path, including exceptions; when keys were never blocked,
                // KeysBlocked is false and ReleaseKeys returns at once.
                ReleaseKeys(run);
            }
        }

        /// <summary>Yarım kalan işi, kayıttaki adımdan sürdürür.</summary>
        public JobResult Resume(JobProgress progress, CancellationToken token)
        {
            FiscalJob job;
            try
            {
                // The saved JSON is parsed again because Resume receives only the journal record,
                // not the job object.
                job = FiscalJob.Parse(progress.JobJson);
            }
            catch (Exception ex)
            {
                // An unreadable record can never be resumed, so it is dropped; the outcome is
                // NeedsAttention rather than Failed, leaving the device's state to be checked by
                // hand.
                _journal.Clear();
                return JobResult.Fail(progress.JobId, 0, "Yarım kalan iş okunamadı: " + ex.Message,
                                      JobOutcome.NeedsAttention);
            }

            // The receipt is rebuilt from the saved numbers so that ResumeRun compares the
            // device's open sale with the sale this job opened; Plan is left null for ResumeRun to
            // rebuild.
            var run = new Run
            {
                Job = job,
                Progress = progress,
                Token = token,
                Receipt = new ReceiptRef { ReceiptNo = progress.ReceiptNo, ZNo = progress.ZNo, EruNo = progress.EruNo }
            };
            try { return ResumeRun(run); }
            finally { ReleaseKeys(run); }
        }

        /// <summary>Cihazdaki açık satışı iptal eder.</summary>
        public JobResult CancelOpenSale(string jobId, CancellationToken token)
        {
            // The job carries only JobId, used for the ids in results; Plan stays null throughout.
            Run run = NewRun(new FiscalJob { JobId = jobId }, token);
            int code = State(run, out EcrState ecr, out SaleState sale);
            if (code != 0)
                return Unavailable(run, code);

            // Any state other than an open sale means there is nothing to cancel, so the journal
            // is cleared and Done is returned.
            if (ecr != EcrState.Sale && ecr != EcrState.SaleWithInvoice)
            {
                _journal.Clear();
                return new JobResult { JobId = jobId, Outcome = JobOutcome.Done,
                                       Message = "Cihazda açık satış yok." };
            }
            // A sale waiting for invoice data has been fully paid, so it is not cancelled here.
            if (ecr == EcrState.SaleWithInvoice)
            {
                return JobResult.Fail(jobId, 0,
                    "Cihazdaki faturalı satışın bütün ödemesi alınmış, fatura bilgisi bekleniyor; iptal edilemez — cihazdan tamamlayın.",
                    JobOutcome.NeedsAttention);
            }

            // CancelSale reports a successful cancellation as a Failed result (the sale was not
            // printed), so that case is turned into Done with the same message; Attention and
            // Interrupted results pass through unchanged.
            JobResult outcome = CancelSale(run, "Açık satış iptal edildi.");
            if (outcome.Outcome == JobOutcome.Failed)
            {
                _journal.Clear();
                return new JobResult { JobId = jobId, Outcome = JobOutcome.Done, Message = outcome.Message };
            }
            return outcome;
        }

        /// <summary>
        /// Bekleyen bir işi iptal eder (kuyruk ekranındaki "Satışı iptal et"); cihazda bu işin açık,
        /// kartsız ödemeli satışı varsa onu da iptal eder.
        /// </summary>
        public JobResult CancelPending(JobProgress progress, CancellationToken token)
        {
            // A null progress means the job never reached the device, so it is failed with an
            // empty job id and no device call.
            if (progress == null)
                return JobResult.Fail(string.Empty, 0, "İş cihaza gitmemişti; iptal edildi.", JobOutcome.Failed);

            FiscalJob job;
            // If the saved JSON cannot be parsed, a job holding only the id is used so the
            // cancellation can still go ahead.
            try { job = FiscalJob.Parse(progress.JobJson); }
            catch (Exception) { job = new FiscalJob { JobId = progress.JobId }; }

            var run = new Run
            {
                Job = job,
                Progress = progress,
                Token = token,
                Receipt = new ReceiptRef { ReceiptNo = progress.ReceiptNo, ZNo = progress.ZNo, EruNo = progress.EruNo }
            };
            // keepJournal is true, so a device that cannot be read leaves the record in place and
            // the outcome is Interrupted.
            int code = State(run, out EcrState ecr, out SaleState sale);
            if (code != 0) return Unavailable(run, code, keepJournal: true);

            bool belongsToJob = false;
            if (ecr == EcrState.Sale)
            {
                if (ReadSale(run) != 0) return Interrupted(run, "İptal");
                // The open sale counts as this job's when no receipt number was saved, or when it
                // matches the receipt from the GetSale just read; with no saved number, any open
                // sale is taken as this job's.
                belongsToJob = !run.Receipt.IsSet || run.Receipt.SameAs(LastReceipt);
            }

            if (!belongsToJob)
            {
                // Cihazdaki satış bu işin değil (ya da cihazda satış yok): o satışa dokunulmaz.
                if (progress.Step == StepStarting || !progress.PaymentSent)
                {
                    // When the start was never confirmed or no payment was sent, a saved receipt
                    // that the device reports as paid means the sale closed without this client
                    // seeing it, so Complete reports that receipt. Otherwise the job is dropped.
                    if (run.Receipt.IsSet && ReceiptPaid(run, out SaleTotals other) && other.Paid > 0)
                        return Complete(run);     // iş görünmeden kapanmış; sonuç o fişin
                    _journal.Clear();
                    return JobResult.Fail(job.JobId, 0,
                        "İş iptal edildi (cihazda bu işin açık satışı yoktu).", JobOutcome.Failed);
                }
                // A payment was sent and the device no longer shows this job's sale, so Complete
                // reads the outcome from the saved receipt.
                return Complete(run);             // ödeme gönderilmişti; sonuç fişten okunur
            }

            // A card transaction still running cannot be cancelled; Interrupted keeps the journal
            // so the outcome can be picked up later.
            if (sale == SaleState.WaitingForTransactionCompleted)
            {
                return JobResult.Fail(job.JobId, 0,
                    "Cihazda kart işlemi sürüyor; şu an iptal edilemez. İşlem bitince sonuç bildirilecek.",
                    JobOutcome.Interrupted);
            }
            // Run.Totals here comes from the ReadSale above; card or meal-card money already taken
            // leaves the sale open as NeedsAttention instead of cancelling.
            if (run.Totals.Card > 0 || run.Totals.Meal > 0)
            {
                return JobResult.Fail(job.JobId, 0,
                    "Bu satışta kart / yemek kartı ödemesi alındı; iptal için cihazda kart okutulması gerekir. "
                    + "Satışı cihazdan tamamlayın ya da iptal edin.",
                    JobOutcome.NeedsAttention);
            }
            // Only unpaid or cash-only sales reach this point; the message notes when cash
            // collected so far is cancelled along with the receipt.
            return CancelSale(run, "İş iptal edildi; cihazdaki satış iptal edildi"
                + (run.Totals.Cash > 0 ? " (alınan nakit fişle birlikte iptal oldu)." : "."));
        }

        // ---------------------------------------------------------------------
        private Run NewRun(FiscalJob job, CancellationToken token)
        {
            // JobJson is set from RawJson so that Resume and CancelPending can parse the job again
            // from the journal; PaymentIndex and the other counters keep their JobProgress
            // defaults.
            return new Run
            {
                Job = job,
                Token = token,
                Progress = new JobProgress
                {
                    JobId = job.JobId,
                    JobJson = job.RawJson,
                    Step = StepStarting,
                    StartedUtc = Clock()
                }
            };
        }

        /// <summary>
        /// Cihaz fiş kabul eder duruma gelene kadar bekler. Cihazda bizim olmayan, ödemesiz açık bir
        /// satış varsa iptal edilir; ödemeli satış varsa dokunulmaz ve iş bırakılır.
        /// Dönüş null ise cihaz satışa hazır, aksi hâlde bitmiş sonuçtur.
        /// </summary>
        private JobResult PrepareDevice(Run run)
        {
            // The deadline only bounds the Initialization and unknown-state waits; the Login and
            // open-sale branches end through their own checks.
            DateTime deadline = Clock().AddSeconds(_options.BusyRetrySeconds);
            // Login is attempted once per call; if the device is still on the login screen on the
            // next pass, the job fails with Login's code.
            bool loginTried = false;
            // Açık satış varsa işe başlamadan ÖNCE çözülür: ödemeli ya da faturalıysa iş bırakılır,
            // ödemesizse iptal edilip durum yeniden sorulur.
            while (true)
            {
                // keepJournal is false, so a non-connection read error clears the journal and
                // fails the job.
                int code = State(run, out EcrState ecrState, out SaleState saleState);
                if (code != 0) return Unavailable(run, code);

                switch (ecrState)
                {
                    case EcrState.Idle:
                    case EcrState.MainMenu:
                        // Null tells Execute and ResumeRun that the device is ready for a new
                        // sale.
                        return null;

                    case EcrState.Login:
                        if (loginTried)
                        {
                            return JobResult.Fail(run.Job.JobId, (uint)run.LastCode,
                                "Cihazda kasiyer girişi yapılamadı. Cihazdan bir kasiyerle giriş yapıp fişi yeniden gönderin.",
                                JobOutcome.Failed);
                        }
                        loginTried = true;
                        _host.Log("Cihaz kasiyer girişi ekranında; giriş yapılıyor.");
                        // The Login code is kept in LastCode so that a second Login state reports
                        // it.
                        run.LastCode = _device.Login();
                        continue;

                    case EcrState.ZReportRequired:
                        return JobResult.Fail(run.Job.JobId, 0,
                            "Cihaz Z raporu (gün sonu) istiyor. Cihazdan Z raporunu alıp fişi yeniden gönderin.",
                            JobOutcome.Failed);

                    case EcrState.Sale:
                    case EcrState.SaleWithInvoice:
                        // Returns null only when the leftover sale was cancelled and the device
                        // reached MainMenu or Idle; the loop then asks for the state again.
                        JobResult stray = CleanForeignSale(run, ecrState);
                        if (stray != null) return stray;
                        break;          // temizlendi; durum yeniden sorulur

                    case EcrState.SaleWithCardPaymentCanceled:
                        return JobResult.Fail(run.Job.JobId, 0,
                            "Cihaz, iptal edilen bir satıştaki kart ödemesinin iadesi için kart bekliyor. "
                            + "Kartı cihaza okutup iadeyi tamamlayın, sonra fişi yeniden gönderin.",
                            JobOutcome.NeedsAttention);

                    case EcrState.Initialization:
                        // After the deadline Unavailable is called with a fixed code; before it,
                        // the loop reconnects and asks again without pausing.
                        if (Clock() >= deadline) return Unavailable(run, 1);
                        _device.Reconnect(_options.CommandTimeoutMs);
                        continue;

                    default:
                        if (Clock() >= deadline)
                        {
                            return JobResult.Fail(run.Job.JobId, 0,
                                "Cihaz " + InposCodes.StateText(ecrState) + "; satış başlatılamadı. Cihazı ana menüye getirip fişi yeniden gönderin.",
                                JobOutcome.Failed);
                        }
                        _host.Status("Cihaz " + InposCodes.StateText(ecrState) + " — ana menüye dönmesi bekleniyor…");
                        // Polls once a second; a cancelled wait ends the job through Unavailable.
                        if (!_host.Wait(1000, run.Token)) return Unavailable(run, 100);
                        continue;
                }
            }
        }

        /// <summary>
        /// Cihazda bu sunucunun göndermediği açık satış varsa: ödemeli/faturalıysa işi bırak;
        /// ödemesizse iptal et. İptal edilebildiyse null, değilse sonuç.
        /// </summary>
        private JobResult CleanForeignSale(Run run, EcrState ecr)
        {
            // A sale waiting for invoice data has already been paid, so it is never cancelled
            // here.
            if (ecr == EcrState.SaleWithInvoice)
            {
                return JobResult.Fail(run.Job.JobId, 0,
                    "Cihazda ödemesi alınmış, fatura bilgisi bekleyen yarım bir satış var; önce cihazdan tamamlayın.",
                    JobOutcome.NeedsAttention);
            }
            // ReadSale fills Run.Sale and Run.Totals and sets LastReceipt, which the messages
            // below and CancelSale's follow-up use.
            int code = ReadSale(run);
            if (code != 0)
            {
                // Errors that do not need a reconnect become NeedsAttention; connection errors go
                // to Unavailable, which returns Interrupted.
                if (!InposCodes.NeedsReconnect(code))
                    return JobResult.Fail(run.Job.JobId, (uint)code,
                        "Cihazdaki açık satış okunamadı: " + InposCodes.Describe(code), JobOutcome.NeedsAttention);
                return Unavailable(run, code);
            }
            // Any collected amount, a running card transaction or finalized sale data means money
            // may be involved, so the sale is left alone and the job stops.
            if (run.Totals.Paid > 0
                || run.Sale == SaleState.WaitingForTransactionCompleted
                || run.Sale == SaleState.DataFinalized)
            {
                return JobResult.Fail(run.Job.JobId, 0,
                    $"Cihazda ödemesi alınmış açık bir satış var ({LastReceipt}, tahsil edilen {JobPlanner.Money(run.Totals.Paid)}); önce cihazdan "
                    + "tamamlayın ya da iptal edin.", JobOutcome.NeedsAttention);
            }

            _host.Log($"Cihazda yarım kalmış, ödemesiz açık satış ({LastReceipt}, {run.Totals.ItemCount} kalem) iptal ediliyor.");
            code = _device.CancelSale();
            run.LastCode = code;
            // The cancel command's code is not trusted; only a follow-up state of MainMenu or Idle
            // counts as cancelled.
            int stateCode = State(run, out EcrState after, out SaleState _);
            if (stateCode != 0) return Unavailable(run, stateCode);
            if (after == EcrState.MainMenu || after == EcrState.Idle)
            {
                // The note reaches the final result through Run.Notes.
                run.Notes.Add("Cihazdaki ödemesiz yarım satış iptal edildi.");
                return null;
            }
            return JobResult.Fail(run.Job.JobId, (uint)code,
                "Cihazdaki açık satış iptal edilemedi: " + InposCodes.Describe(code) + ". Cihazdan iptal edin.",
                JobOutcome.NeedsAttention);
        }

        // ---------------------------------------------------------------------
        // Kısımlar / aracılar
        // ---------------------------------------------------------------------
        /// <summary>Z no değiştiyse (gün sonu) kısım ve aracı tablolarını yeniden okur.</summary>
        private void RefreshTables(Run run)
        {
            // Example: tables cached for Z 41 and the device reports 41, so nothing is reread; the
            // device reports 42 after a day-end report, so the tables are read again. If the Z
            // query fails, the cached tables are kept as they are.
            uint z = 0;
            if (Ask(run, () => _device.CurrentZ(out z), "Z no") != 0) return;
            if (!_tables.IsEmpty && _tables.ZNo == z) return;
            // ReadTables also sets ZNo itself when its own CurrentZ call succeeds; on a false
            // return the tables are left untouched.
            if (ReadTables(_device, _tables, _host.Log)) _tables.ZNo = z;
        }

        /// <summary>Cihazın etkin kısımlarını, aracılarını ve satış limitini okur; bağlantı koptuysa false döner.</summary>
        public static bool ReadTables(IInposDevice device, DeviceTables tables, Action<string> log)
        {
            // Sections 1 to 8 are queried one by one. A section whose read fails without a
            // connection error is skipped, while a connection error returns false before any table
            // is changed.
            var sections = new List<SectionInfo>();
            for (int no = 1; no <= 8; no++)
            {
                int code = device.SectionData(no, out SectionInfo info);
                if (code != 0)
                {
                    log?.Invoke($"Kısım {no} okunamadı: {InposCodes.Describe(code)}");
                    if (InposCodes.NeedsReconnect(code)) return false;    // eksik tablonun üstüne yazma
                    continue;
                }
                info.No = no;
                sections.Add(info);
            }
            // The section list is replaced as a whole, only after all eight queries have been
            // made.
            tables.Sections.Clear();
            tables.Sections.AddRange(sections);

            // Acquirers and the sale limit keep their earlier values when their own queries fail.
            if (device.ActiveAcquirers(out List<int> acquirers) == 0)
            {
                tables.Acquirers.Clear();
                tables.Acquirers.AddRange(acquirers);
            }
            if (device.SaleLimit(out long limit) == 0) tables.SaleLimit = limit;
            if (device.CurrentZ(out uint z) == 0) tables.ZNo = z;
            tables.ReadAtUtc = DateTime.UtcNow;

            // Only Defined sections are listed in the log line.
            log?.Invoke($"Kısımlar: " + string.Join(", ", tables.Defined.Select(s =>
                                  $"{s.No} {s.Name} {DeviceTables.FormatRate(s.VatRate)}"))
                              + $"; aracılar: {string.Join(",", tables.Acquirers)}; satış limiti {tables.SaleLimit}.");
            return true;
        }

        // ---------------------------------------------------------------------
        // Satış açma
        // ---------------------------------------------------------------------
        private JobResult StartAndRun(Run run)
        {
            FiscalJob job = run.Job;

            // StartSale en fazla iki kez denenir. Komut başarısız görünse de cihaz satış ekranındaysa
            // satış açılmış sayılır; sonuç kesin bir hataysa iş bırakılır.
            Save(run, StepStarting);
            // Keys are blocked and the cashier text is written before the sale opens.
            SetupSale(run);
            bool invoice = run.Plan.Invoice != null;
            _host.Status("Fiş başlatılıyor…");
            bool started = false;
            // Up to two tries. Code 0 ends the loop, a device already showing Sale counts as
            // opened, and a certain error fails the job with the journal cleared. Example: the
            // first try returns an uncertain code and the device is at MainMenu, so StartSale is
            // sent again; a second uncertain code leaves started false.
            for (int attempt = 0; attempt < 2 && !started; attempt++)
            {
                int code = _device.StartSale(invoice);
                run.LastCode = code;
                if (code == 0)
                {
                    started = true;
                    break;
                }
                int state = State(run, out EcrState ecrNow, out SaleState _);
                // If the state cannot be read, the journal stays at StepStarting and the job is
                // Interrupted.
                if (state != 0) return Interrupted(run, "Fiş başlatılırken");
                if (ecrNow == EcrState.Sale)
                {
                    started = true;     // açıldı; doğrula
                    break;
                }
                if (!InposCodes.IsUncertain(code))
                {
                    _journal.Clear();
                    return JobResult.Fail(job.JobId, (uint)code,
                        "Fiş başlatılamadı: " + InposCodes.Describe(code) + " (cihaz " + InposCodes.StateText(ecrNow) + ").",
                        JobOutcome.Failed);
                }
            }
            if (!started)
            {
                _journal.Clear();
                return JobResult.Fail(job.JobId, (uint)run.LastCode,
                    "Fiş başlatılamadı: " + InposCodes.Describe(run.LastCode), JobOutcome.Failed);
            }

            // Doğrula: cihazda gerçekten BOŞ bir satış var mı?
            int readCode = ReadSale(run);
            // Whatever StartSale reported, the new sale is read back so that only an empty sale
            // with nothing paid is used.
            if (readCode != 0)
            {
                // After a lost connection the journal still says StepStarting, so a resume checks
                // again; any other read error cancels the sale.
                return InposCodes.NeedsReconnect(readCode)
                    ? Interrupted(run, "Fiş başlatıldı ama")      // günlükte StepStarting kaldı → sürdürmede tekrar sorulur
                    : CancelSale(run, "Satış bilgisi cihazdan okunamadı; fiş iptal edildi.");
            }
            if (run.Totals.Paid > 0)
                return Attention(run, "Yeni açılan satışta beklenmeyen ödeme var; cihazı kontrol edin.");
            // Items already present are not adopted; the sale is cancelled and the job fails so it
            // can be sent again.
            if (run.Totals.ItemCount > 0)
            {
                // Yeni satışta bu işe ait olmayan kalemler var: satışı iptal edip baştan göndermek,
                // kalemleri üstüne eklemekten daha güvenli.
                return CancelSale(run,
                    "Yeni açılan satışta beklenmeyen kalem vardı; satış iptal edildi, fişi yeniden gönderin.");
            }

            // The receipt number from the verifying GetSale is stored in Run and progress before
            // StepStarted is saved; every later check of whether the device's sale is this job's
            // compares against it.
            run.Receipt = LastReceipt;
            run.Progress.ReceiptNo = run.Receipt.ReceiptNo;
            run.Progress.ZNo = run.Receipt.ZNo;
            run.Progress.EruNo = run.Receipt.EruNo;
            Save(run, StepStarted);
            _host.Log($"Satış başladı: {run.Receipt} ({job.JobId}).");

            return Continue(run);
        }

        /// <summary>Tuşları kilitler ve kasiyer adını (gerekirse fiş altı satırlarıyla) cihaza yazar.</summary>
        private void SetupSale(Run run)
        {
            // Keys are blocked at most once per run; a failure is only logged and the sale goes on
            // with keys unblocked.
            if (_options.BlockKeys && !run.KeysBlocked)
            {
                int code = _device.BlockKeys();
                run.KeysBlocked = code == 0;
                if (code != 0)
                    _host.Log("Tuş kilidi açılamadı: " + InposCodes.Describe(code));
            }
            // An empty text sends nothing to the device.
            string cashier = CashierText(run.Job);
            if (cashier.Length > 0)
            {
                int code = _device.SetCashierName(cashier);
                if (code != 0)
                    _host.Log("Kasiyer adı yazılamadı: " + InposCodes.Describe(code));
            }
        }

        /// <summary>Kasiyer adı alanına yazılacak metin: kasiyer adı ve istenirse fiş altı satırları.</summary>
        public string CashierText(FiscalJob job)
        {
            // Lines are the trimmed cashier name, then the job's footer lines when
            // FooterInCashierName is on. Empty lines are dropped and each remaining line is cut to
            // max characters before joining with newlines. Example: CashierLineLength 10 gives max
            // 16, so a 20-character footer line keeps its first 16 characters.
            var lines = new List<string>();
            string name = (CashierName() ?? string.Empty).Trim();
            if (name.Length > 0) lines.Add(name);
            if (_options.FooterInCashierName) lines.AddRange(job.Footer);
            int max = Math.Max(16, _options.CashierLineLength);
            return string.Join("\n", lines.Where(l => l.Length > 0)
                                          .Select(l => l.Length <= max ? l : l.Substring(0, max)));
        }

        private void ReleaseKeys(Run run)
        {
            // Only keys this run blocked are unblocked.
            if (!run.KeysBlocked) return;
            int code = _device.UnblockKeys();
            if (code == 0)
            {
                run.KeysBlocked = false;
                return;
            }
            // On failure KeysBlocked stays true, so a later ReleaseKeys call on the same Run tries
            // again.
            _host.Log("Tuş kilidi kaldırılamadı (bağlanınca yeniden denenecek): " + InposCodes.Describe(code));
        }

        /// <summary>
        /// İş planına göre kalemleri, indirimi ve ödemeleri gönderip fişi bitirir. Her adımda önce
        /// cihazdaki durum okunur, yalnızca eksik kalan kısım gönderilir.
        /// </summary>
        private JobResult Continue(Run run)
        {
            // Continue is reached both from a freshly started sale and from ResumeRun, so each
            // helper first compares against the device's totals before sending anything.
            JobPlan plan = run.Plan;

            // Kalemler ve indirim; ödeme gönderildiyse bu adımlar geçilmiştir.
            if (!run.Progress.PaymentSent)
            {
                // SendItems and ApplyDiscount return null when their part is complete on the
                // device, and a finished result otherwise.
                JobResult items = SendItems(run);
                if (items != null) return items;

                JobResult discount = ApplyDiscount(run);
                if (discount != null) return discount;

                // Checked only while nothing is paid; for example a plan total of 1500 with the
                // device showing 1490 cancels the sale before any money is asked for.
                if (run.Totals.Paid == 0 && !TotalMatches(run.Totals, plan.Total))
                    return CancelSale(run, "Cihazdaki fiş toplamı (" + JobPlanner.Money(run.Totals.AmountToPay)
                                           + ") ValsavanPos tutarından (" + JobPlanner.Money(plan.Total)
                                           + ") farklı; fiş iptal edildi.");
            }

            // Ödemeler: gönderilmiş ama sonucu bilinmeyen ödeme yeniden gönderilmeden sorgulanır;
            // cihaza ulaşmadığı anlaşılan ödeme yalnızca bir kez yeniden istenir.
            for (int i = run.Progress.PaymentsDone; i < plan.Payments.Count; i++)
            {
                // Starts at PaymentsDone, so payments already confirmed, including those before an
                // interruption, are not sent again.
                bool retried = false;
                bool paid = false;
                while (!paid)
                {
                    // A payment that was in flight when the job was interrupted is only queried,
                    // with sendCode 1001, on the first pass; after a retry it is sent afresh.
                    Pay outcome = run.Progress.PaymentIndex == i && run.Progress.PaymentSent && !retried
                        ? AwaitPayment(run, i, 1001)      // devam eden ödeme — yeniden göndermeden sorgula
                        : SendPayment(run, i);
                    switch (outcome)
                    {
                        case Pay.Taken:
                            paid = true;
                            break;
                        case Pay.NotTaken:
                            return PaymentFailed(run, i);
                        case Pay.NotSent:
                            // A payment that did not reach the device is resent once; a second
                            // miss fails the payment. PaymentIndex is reset so the resend goes
                            // through SendPayment.
                            if (retried) return PaymentFailed(run, i);
                            retried = true;
                            run.Notes.Add($"{i + 1}. ödeme cihaza ulaşmamıştı (cihaz ödeme almadı); yeniden istendi.");
                            run.Progress.PaymentIndex = -1;
                            break;
                        case Pay.SaleEnded:
                            // The device closed the sale during payment, so Finish and Complete
                            // read the outcome from the receipt.
                            return Finish(run);          // cihaz satışı kapattı
                        case Pay.Unreachable:
                            // The journal keeps PaymentSent and PaymentIndex, so a resume queries
                            // this payment instead of sending it again.
                            return Interrupted(run, "Ödeme");
                        default:
                            // AwaitPayment sets AttentionMessage before returning Pay.Attention;
                            // Attention falls back to a generic message if it is null.
                            return Attention(run, run.AttentionMessage);
                    }
                }
            }

            return Finish(run);
        }

        /// <summary>
        /// Example: expected 1500 matches AmountToPay 1500, and also AmountToPay 0 with TotalAmount
        /// 1500; AmountToPay 1400 never matches.
        /// </summary>
        private static bool TotalMatches(SaleTotals totals, long expected)
            => totals.AmountToPay == expected
               || (totals.AmountToPay == 0 && totals.TotalAmount == expected);

        private JobResult SendItems(Run run)
        {
            List<InposItem> items = run.Plan.Items;
            int target = items.Count;
            // The batch size is clamped to 1 through 10; BatchSize 0 gives 1 and 25 gives 10.
            int batch = Math.Max(1, Math.Min(10, _options.BatchSize));
            // Sonucu belirsiz bir gönderimde hiçbir kalem eklenmediyse aynı parti bir kez daha gönderilir.
            int speculativeRetries = 0;
            // These are declared outside the loop because the code after it builds the error from
            // the last chunk and code.
            int sent;
            int code;
            List<InposItem> chunk;

            while (true)
            {
                // The count comes from the device on every pass, so a resumed job continues from
                // however many items the device already holds.
                sent = run.Totals.ItemCount;
                // The discount line is an item too, so one extra item is allowed once the discount
                // is done, in progress, or the total already matches. Example: 5 planned items
                // with the discount applied gives ItemCount 6, which is accepted, while 7 means
                // Attention.
                int discountSlot = run.Plan.ReceiptDiscount > 0
                   && (run.Progress.DiscountDone || run.Progress.Step == StepDiscount || TotalMatches(run.Totals, run.Plan.Total))
                    ? 1 : 0;     // indirim satırı da eklenmişse beklenen kalem sayısına dahil
                if (sent > target + discountSlot)
                    return Attention(run, $"Cihazdaki satışta beklenenden fazla kalem var ({sent} / {target}); cihazı kontrol edin.");
                if (sent >= target)
                {
                    // The device already holds every planned item; the count is recorded and the
                    // discount step may run.
                    run.Progress.ItemsSent = target;
                    return null;
                }

                // The next chunk starts at the device's count, so items the device already took
                // are never resent.
                chunk = items.Skip(sent).Take(batch).ToList();
                run.Progress.ItemsSent = sent;
                // The journal is saved before each chunk is sent.
                Save(run, StepItems);
                _host.Status($"Ürünler gönderiliyor ({sent}/{target})…");

                SaleTotals totals;
                // A single-item chunk uses AddItem; larger chunks use AddItems.
                code = chunk.Count == 1
                    ? _device.AddItem(chunk[0], out totals)
                    : _device.AddItems(chunk, out totals, out _);
                run.LastCode = code;
                // Totals returned with success are used directly; a failure or a success without
                // totals falls back to reading the sale.
                if (code == 0 && totals != null)
                {
                    run.Totals = totals;
                }
                else
                {
                    // Hata ya da cevapsız başarı: gerçek durum cihazdan okunur.
                    int verifyCode = ReadSale(run);
                    if (verifyCode != 0)
                    {
                        if (InposCodes.NeedsReconnect(verifyCode))
                            return Interrupted(run, "Ürünler");
                        return CancelSale(run, "Satış durumu okunamadı: " + InposCodes.Describe(verifyCode));
                    }
                }

                // Any item added resets the retry allowance and sends the next chunk.
                if (run.Totals.ItemCount > sent)
                {
                    speculativeRetries = 0;
                    continue;
                }
                // The loop stops on success without progress, a certain error, or an uncertain
                // error after one resend; the first uncertain code with nothing added resends the
                // same chunk.
                if (code == 0 || !InposCodes.IsUncertain(code) || speculativeRetries != 0)
                    break;
                speculativeRetries++;
            }

            // A success that added nothing is read once more before cancelling, so a lost
            // connection interrupts the job instead of cancelling it.
            if (code == 0 && run.Totals.ItemCount == sent && ReadSale(run) != 0)
                return Interrupted(run, "Ürünler");
            // The message is chosen from the sale state of the last read and names the first item
            // of the failed chunk.
            return CancelSale(run, ItemError(code, run.Sale, chunk[0]));
        }

        private static string ItemError(int code, SaleState sale, InposItem item)
        {
            // The sale state is checked first, so a specific device reason wins over the generic
            // code text.
            switch (sale)
            {
                case SaleState.LimitReachedWithLastItem:
                case SaleState.LimitReachedWithAddedAmount:
                    return "Fiş tutarı cihazın satış limitini aşıyor; fiş iptal edildi. ValsavanPos'ta belge tipi (Fatura / e-Fatura / e-Arşiv) seçip faturalı satış bilgi fişi olarak gönderin.";
                case SaleState.InvalidSectionOfPluItem:
                case SaleState.UndefinedSection:
                    return $"'{item.Name}' için {item.Section}. kısım cihazda tanımlı değil; fiş iptal edildi. Cihazın kısımlarını ya da ValsavanPos'ta "
                           + "ürün grubunun ÖKC bölüm no'sunu düzeltin.";
                case SaleState.InvalidVatRateOfPluItem:
                case SaleState.UndefinedVatRate:
                    return $"{item.Section}. kısmın KDV oranı cihazda geçersiz; fiş iptal edildi. Cihazın kısım KDV'lerini kontrol edin.";
                case SaleState.InvalidAmount:
                    return "Cihaz tutarı geçersiz buldu; fiş iptal edildi.";
                default:
                    return code != 0
                        ? "Ürün cihaza eklenemedi (" + InposCodes.Describe(code) + "); fiş iptal edildi."
                        : $"Cihaz '{item.Name}' ürününü eklemedi; fiş iptal edildi.";
            }
        }

        private JobResult ApplyDiscount(Run run)
        {
            JobPlan plan = run.Plan;
            // No discount in the plan, or a discount already confirmed, needs nothing from the
            // device.
            if (plan.ReceiptDiscount <= 0 || run.Progress.DiscountDone) return null;

            // At most two sends, each preceded by a fresh total check.
            for (int attempt = 0; attempt < 2; attempt++)
            {
                // Already at the planned total, for example after a send whose reply was lost, so
                // the discount is marked done and nothing is resent.
                if (TotalMatches(run.Totals, plan.Total))
                {
                    run.Progress.DiscountDone = true;
                    Save(run, StepDiscount);
                    return null;
                }
                // The device must show exactly the undiscounted lines total. Example: LinesTotal
                // 2000, discount 200, Total 1800: a device total of 2000 sends the discount, 1800
                // finishes, and anything else cancels the sale.
                if (!TotalMatches(run.Totals, plan.LinesTotal))
                    return CancelSale(run, "Cihazdaki ara toplam (" + JobPlanner.Money(run.Totals.AmountToPay)
                                           + ") beklenenden (" + JobPlanner.Money(plan.LinesTotal) + ") farklı; fiş iptal edildi.");

                // Saving StepDiscount before the send lets SendItems count the discount line as an
                // expected extra item after a resume.
                Save(run, StepDiscount);
                _host.Status("Fiş indirimi uygulanıyor…");
                // İndirim, ilk kalemin kısmında tutarsız bir indirim satırı olarak gönderilir.
                var discountLine = new InposItem
                {
                    Name = "",
                    UnitPrice = 0,
                    Multiplier = 1000,
                    DiscountAmount = plan.ReceiptDiscount,
                    Section = plan.Items[0].Section
                };
                // The discount goes as a zero-price line in the first item's section, with a
                // multiplier of 1000 and DiscountAmount set to the receipt discount.
                int code = _device.AddItem(discountLine, out SaleTotals discountTotals);
                run.LastCode = code;
                // Totals returned with success are used directly; the next pass of the loop then
                // checks them.
                if (code == 0 && discountTotals != null)
                {
                    run.Totals = discountTotals;
                }
                else
                {
                    // Without returned totals the sale is read back; a non-connection read error
                    // cancels the sale.
                    int stateCode = ReadSale(run);
                    if (stateCode != 0)
                        return InposCodes.NeedsReconnect(stateCode) ? Interrupted(run, "İndirim")
                                                                    : CancelSale(run, "Satış durumu okunamadı: " + InposCodes.Describe(stateCode));
                    // A certain failure with the total still off cancels the sale; an uncertain
                    // code leaves the next pass to check the total again.
                    if (!InposCodes.IsUncertain(code) && !TotalMatches(run.Totals, plan.Total))
                        return CancelSale(run, "Fiş indirimi uygulanamadı (" + InposCodes.Describe(code) + "); fiş iptal edildi.");
                }
            }
            // After two passes the total is checked one last time; a mismatch cancels the sale.
            if (TotalMatches(run.Totals, plan.Total))
            {
                run.Progress.DiscountDone = true;
                Save(run, StepDiscount);
                return null;
            }
            return CancelSale(run, "Fiş indirimi uygulanamadı; fiş iptal edildi.");
        }

        /// <summary>
        /// Results of AwaitPayment; Continue maps each one to resending, finishing, interrupting or
        /// stopping the job.
        /// </summary>
        private enum Pay { Taken, NotTaken, NotSent, SaleEnded, Unreachable, Attention }

        private Pay SendPayment(Run run, int index)
        {
            // The payment index, the amount paid so far and PaymentSent are saved before the
            // command, so an interrupted run queries this payment instead of paying twice.
            PlannedPayment payment = run.Plan.Payments[index];
            run.Progress.PaymentIndex = index;
            run.Progress.PaidBefore = run.Totals.Paid;
            run.Progress.PaymentSent = true;
            Save(run, StepPayment);

            // The status text depends on the payment type: a card payment asks for the card to be
            // read, cash and meal-card payments show that the amount is being sent.
            _host.Status(payment.Type == InposPaymentType.CreditCard
                ? "Kart ödemesi (" + JobPlanner.Money(payment.Amount) + ") — müşteri kartı cihaza okutsun…"
                : (payment.Type == InposPaymentType.Cash ? "Nakit" : InposCodes.AcquirerName(payment.Acquirer))
                  + " ödemesi (" + JobPlanner.Money(payment.Amount) + ") gönderiliyor…");

            // An acquirer is passed only for meal cards; every other payment type sends 0.
            int sendCode = _device.AddPayment(payment.Type, payment.Amount,
                payment.Type == InposPaymentType.MealCard ? payment.Acquirer : 0);
            run.LastCode = sendCode;
            if (sendCode != 0)
                _host.Log("Ödeme komutu: " + InposCodes.Describe(sendCode) + " — sonuç cihaza soruluyor.");

            // A non-zero send code is logged but not trusted; the device's totals decide whether
            // the payment was taken.
            return AwaitPayment(run, index, sendCode);
        }

        /// <summary>
        /// Cihaz <paramref name="index"/>. ödemeyi aldı mı? Tahsilat, ödeme gönderilmeden önceki tutarı
        /// aştıysa alınmış sayılır. <paramref name="sendCode"/> ödeme komutunun kodudur; 1001, ödemenin
        /// önceden gönderildiğini ve yalnızca sonucunun sorulduğunu belirtir.
        /// </summary>
        private Pay AwaitPayment(Run run, int index, int sendCode)
        {
            // Example: PaidBefore 500 and the device shows Paid 1500, so the payment is taken,
            // PaymentsDone becomes index + 1 and PaidBefore becomes 1500 for the next payment.
            long paidBefore = run.Progress.PaidBefore;
            // The card timeout bounds the waits in the card, finalizing and Initialization states;
            // other device states get extra paper time below.
            DateTime deadline = Clock().AddSeconds(_options.CardTimeoutSeconds);
            // Up to ten extra reads 200 ms apart, about two seconds, before an unchanged total is
            // taken as a missed payment.
            int stableReads = 0;

            while (true)
            {
                int code = State(run, out EcrState ecr, out SaleState sale);
                if (code != 0) return Pay.Unreachable;

                switch (ecr)
                {
                    case EcrState.Sale:
                        // While a card transaction or finalizing is in progress the state is
                        // polled once a second; reaching the deadline sets a fixed code and
                        // returns Unreachable.
                        if (sale == SaleState.WaitingForTransactionCompleted || sale == SaleState.DataFinalized)
                        {
                            if (Clock() >= deadline) { run.LastCode = 100; return Pay.Unreachable; }
                            _host.Status(sale == SaleState.WaitingForTransactionCompleted
                                ? "Kart işlemi sürüyor — müşteri kartı okutsun / şifre girsin…"
                                : "Fiş tamamlanıyor…");
                            if (!_host.Wait(1000, run.Token)) return Pay.Unreachable;
                            continue;
                        }

                        // A non-connection read error is retried every 500 ms without a limit of
                        // its own.
                        code = ReadSale(run);
                        if (code != 0)
                        {
                            if (InposCodes.NeedsReconnect(code)) return Pay.Unreachable;
                            if (!_host.Wait(500, run.Token)) return Pay.Unreachable;
                            continue;
                        }
                        // The open sale carries a different receipt than this job's saved one, so
                        // the device closed this job's sale.
                        if (!LastReceipt.SameAs(run.Receipt) && run.Receipt.IsSet)
                            return Pay.SaleEnded;

                        if (run.Totals.Paid > paidBefore)
                        {
                            run.Progress.PaymentsDone = index + 1;
                            run.Progress.PaidBefore = run.Totals.Paid;
                            run.Progress.PaymentIndex = -1;
                            Save(run, StepPayment);
                            _host.Log($"{index + 1}. ödeme alındı (tahsilat {run.Totals.Paid}).");
                            return Pay.Taken;
                        }
                        if (stableReads < 10)
                        {
                            stableReads++;
                            if (!_host.Wait(200, run.Token)) return Pay.Unreachable;
                            continue;
                        }
                        _host.Log($"{index + 1}. ödeme alınmadı (cihaz: {sale}, tahsilat {run.Totals.Paid}, komut: {InposCodes.Describe(sendCode)}).");
                        // Komutun sonucu belirsizse ödeme cihaza ulaşmamış sayılır; aksi hâlde reddedilmiştir.
                        return InposCodes.IsUncertain(sendCode) ? Pay.NotSent : Pay.NotTaken;

                    // The device cancelled the sale and is waiting for a card to refund a card
                    // payment; Continue turns this into Attention with this message.
                    case EcrState.SaleWithCardPaymentCanceled:
                        // Satış iptal edildi; cihaz kart ödemesinin iadesi için kart bekliyor.
                        run.AttentionMessage = "Satış iptal edildi; cihaz kart ödemesinin iadesi için kart bekliyor. Kartı cihaza okutup iadeyi tamamlayın; fiş basılmadı.";
                        return Pay.Attention;

                    // Any state without an open sale means the sale closed; the receipt decides
                    // the outcome afterwards.
                    case EcrState.Idle:
                    case EcrState.Login:
                    case EcrState.SaleWithInvoice:
                    case EcrState.MainMenu:
                    case EcrState.Reports:
                    case EcrState.ZReportRequired:
                        return Pay.SaleEnded;

                    // The device is reconnected first, then the deadline is checked; the loop
                    // continues without pausing.
                    case EcrState.Initialization:
                        _device.Reconnect(_options.CommandTimeoutMs);
                        if (Clock() >= deadline) return Pay.Unreachable;
                        break;

                    default:
                        // Other states, such as a paper error or slip printing, get extra time
                        // when PaperWaitSeconds exceeds CardTimeoutSeconds. Example: a card
                        // timeout of 60 and a paper wait of 180 allow 180 seconds in total; a
                        // paper wait of 30 adds nothing.
                        if (Clock() >= deadline.AddSeconds(Math.Max(0, _options.PaperWaitSeconds - _options.CardTimeoutSeconds)))
                        {
                            run.LastCode = 100;
                            return Pay.Unreachable;
                        }
                        _host.Status(WaitText(ecr));
                        if (!_host.Wait(1000, run.Token)) return Pay.Unreachable;
                        break;
                }
            }
        }

        /// <summary>
        /// Status text for the states in which the runner is only waiting for the device; every
        /// other state falls back to a generic text.
        /// </summary>
        private static string WaitText(EcrState ecr)
        {
            switch (ecr)
            {
                case EcrState.InsertedCardCheck:
                    return "Cihazda ödeme uygulaması açık — kart işlemi bekleniyor…";
                case EcrState.PaymentApplicationActive:
                    return "Cihazda ödeme uygulaması açık — kart işlemi bekleniyor…";
                case EcrState.MealcardApplicationSelection:
                    return "Cihazda yemek kartı seçimi bekleniyor…";
                case EcrState.PaperError:
                    return "Cihaz yazıcısı hata veriyor / kağıt bitti — kağıt takın, fiş kaldığı yerden sürecek.";
                case EcrState.PrintingMerchantSlip:
                    return "Cihaz işyeri nüshasını basıyor — gerekirse cihazda Giriş tuşuna basın.";
                default:
                    return "Cihaz " + InposCodes.StateText(ecr) + " — bekleniyor…";
            }
        }

        /// <summary>
        /// Called when a payment was refused or not delivered twice; the message names the payment
        /// type and amount.
        /// </summary>
        private JobResult PaymentFailed(Run run, int index)
        {
            PlannedPayment payment = run.Plan.Payments[index];
            string what = (payment.Type == InposPaymentType.CreditCard ? "Kart" : payment.Type == InposPaymentType.Cash ? "Nakit"
                          : InposCodes.AcquirerName(payment.Acquirer)) + " ödemesi (" + JobPlanner.Money(payment.Amount) + ") alınamadı (reddedildi ya da cihazda vazgeçildi).";

            // Card or meal-card money already taken cannot be refunded without a card on the
            // device, so the sale is left open and Attention is returned.
            if (run.Totals.Card > 0 || run.Totals.Meal > 0)
            {
                return Attention(run, what + " Bu satışta daha önce kart / yemek kartı ödemesi alındı; satış "
                                      + "cihazda açık bırakıldı. Kalan ödemeyi cihazdan alın ya da satışı cihazdan "
                                      + "iptal edin (kart iadesi için kart okutulur).");
            }
            // declined: true makes CancelSale report code 0; the message says collected cash was
            // cancelled with the receipt.
            return CancelSale(run, what + (run.Totals.Cash > 0
                                                ? " Alınan nakit fişle birlikte iptal edildi;"
                                                : "") + " Fiş basılmadı, yeniden gönderilebilir.", declined: true);
        }

        // ---------------------------------------------------------------------
        // Bitirme
        // ---------------------------------------------------------------------
        private JobResult Finish(Run run)
        {
            // Fatura adımındaysa o adım günlükte korunur.
            if (run.Progress.Step != StepInvoice) Save(run, StepFinishing);

            // A single deadline counted from entry, the larger of the paper wait and the card
            // timeout.
            DateTime deadline = Clock().AddSeconds(Math.Max(_options.PaperWaitSeconds, _options.CardTimeoutSeconds));
            int invoiceTries = 0;
            DateTime? invoiceSent = null;
            // True when the last invoice send returned an uncertain code; a certain reply only
            // waits for the device to move on.
            bool invoiceUncertain = false;      // son fatura gönderiminin sonucu belirsiz
            while (true)
            {
                // A state read failure keeps the journal, so the job can be resumed.
                int code = State(run, out EcrState ecr, out SaleState sale);
                if (code != 0) return Interrupted(run, "Fiş tamamlanırken");

                switch (ecr)
                {
                    // Any state without an open sale means the sale closed; Complete reads the
                    // receipt to decide the outcome.
                    case EcrState.Idle:
                    case EcrState.Login:
                    case EcrState.MainMenu:
                    case EcrState.Reports:
                    case EcrState.ZReportRequired:
                        return Complete(run);

                    case EcrState.SaleWithInvoice:
                        // The device asks for invoice data but the plan has none, or Plan was
                        // never built, so the job stops as NeedsAttention.
                        if (run.Plan?.Invoice == null)
                        {
                            return Attention(run, "Cihaz fatura bilgisi bekliyor ama iş faturalı değil; satışı cihazdan tamamlayın.");
                        }
                        // Fatura bilgisi gönderildiyse: cevap geldiyse cihazın ilerlemesi beklenir; cevap
                        // belirsizse en erken 10 sn sonra yeniden gönderilir (toplam en fazla 3 deneme).
                        if (invoiceSent.HasValue)
                        {
                            // A definite reply was received, so the invoice is not resent; the
                            // loop just waits for the device.
                            if (!invoiceUncertain) break;       // cevap geldi ama durum değişmedi — bekle
                            // An uncertain send is retried no sooner than 10 seconds later.
                            // Example: sent at second 0, the polls at seconds 1 to 9 only wait and
                            // the send is repeated at second 10 or later.
                            if (Clock() < invoiceSent.Value.AddSeconds(10)) break;
                        }
                        // After three sends the job stops as NeedsAttention with the last code.
                        if (invoiceTries >= 3)
                        {
                            return Attention(run, "Fatura bilgisi cihaza gönderilemedi (" + InposCodes.Describe(run.LastCode)
                                                  + "). Ödeme alındı; satışı cihazdan tamamlayın.");
                        }
                        invoiceTries++;
                        // StepInvoice is saved before sending; on re-entry after a resume the
                        // step-save at the top leaves it in place.
                        Save(run, StepInvoice);
                        _host.Status("Fatura bilgisi gönderiliyor…");
                        run.LastCode = _device.EndSaleWithInvoice(run.Plan.Invoice);
                        invoiceSent = Clock();
                        invoiceUncertain = InposCodes.IsUncertain(run.LastCode);
                        // A certain failure stops the job at once; the payment has been taken, so
                        // the message asks for the sale to be completed on the device.
                        if (run.LastCode != 0 && !invoiceUncertain)
                        {
                            return Attention(run, "Fatura bilgisi cihaza gönderilemedi (" + InposCodes.Describe(run.LastCode)
                                                  + "). Ödeme alındı; satışı cihazdan tamamlayın.");
                        }
                        break;

                    case EcrState.Sale:
                        // An open sale waiting for input after all payments were sent is read back
                        // to see whether anything is still owed.
                        if (sale == SaleState.WaitingForInput)
                        {
                            // Ödemeler bitmiş ama satış açık kaldı: tahsilat ile toplam eşit mi?
                            code = ReadSale(run);
                            // The same receipt with Paid below AmountToPay means the payments fell
                            // short.
                            if (code == 0 && LastReceipt.SameAs(run.Receipt) && run.Totals.Paid < run.Totals.AmountToPay)
                                return Attention(run, "Ödemeler fiş tutarını karşılamadı (tahsil "
                                                      + JobPlanner.Money(run.Totals.Paid) + " / " + JobPlanner.Money(run.Totals.AmountToPay)
                                                      + "); kalan ödemeyi cihazdan alın.");
                            // A different receipt on the device means this job's sale already
                            // closed.
                            if (code == 0 && !LastReceipt.SameAs(run.Receipt))
                                return Complete(run);
                        }
                        break;

                    case EcrState.SaleWithCardPaymentCanceled:
                        return Attention(run, "Cihaz kart ödemesinin iadesi için kart bekliyor; kartı okutup iadeyi tamamlayın ve cihazdaki son fişi kontrol edin.");

                    case EcrState.Initialization:
                        // Reconnects, then falls through to the shared deadline and wait.
                        _device.Reconnect(_options.CommandTimeoutMs);
                        break;
                }

                // Reaching the deadline sets a fixed code and returns Interrupted, keeping the
                // journal.
                if (Clock() >= deadline)
                {
                    run.LastCode = 100;
                    return Interrupted(run, "Fiş tamamlanması beklenirken");
                }
                _host.Status(ecr == EcrState.Sale
                    ? "Fiş basılıyor…"
                    : WaitText(ecr));
                // A cancelled wait leaves the loop and ends as Interrupted.
                if (!_host.Wait(1000, run.Token)) break;
            }
            return Interrupted(run, "Fiş tamamlanırken");
        }

        /// <summary>Satışın basıldığı kesin olunca: iş tamamlandı, tahsilat toplamı ve fiş bilgisi döner.</summary>
        private JobResult Complete(Run run)
        {
            // Without a receipt number the device cannot be asked for this sale's data.
            if (!run.Receipt.IsSet)
                return Attention(run, "Satışın fiş numarası bilinmiyor; cihazdaki son fişi kontrol edin: basıldıysa ValsavanPos'ta ödendi olarak kapatın.");

            // ReceiptTotals retries while the device keeps returning code 101.
            int code = ReceiptTotals(run, out SaleTotals totals);
            if (code != 0 && InposCodes.NeedsReconnect(code))
                return Interrupted(run, "Fiş sonucu okunurken");

            if (code == 0)
            {
                long expectedTotal = run.Plan?.Total ?? 0;
                // Example: AmountToPay 1000 with Paid 1200 is Done; with planned total 1000 and
                // AmountToPay 0, Paid 1000 is also Done.
                if (totals.Paid > 0 && (totals.Paid >= totals.AmountToPay
                                        || (expectedTotal > 0 && totals.Paid >= expectedTotal)))
                    return Done(run, totals);
                // Nothing was paid, so the sale was cancelled on the device and the job can be
                // sent again.
                if (totals.Paid == 0)
                {
                    _journal.Clear();
                    return JobResult.Fail(run.Job.JobId, 0, $"Satış ({run.Receipt}) cihazda ödemesiz kapandı (iptal edildi); fiş basılmadı, "
                                                            + "yeniden gönderilebilir.", JobOutcome.Failed);
                }
                // Partly paid: neither Done nor a clean failure, so the receipt is left to be
                // checked by hand.
                return Attention(run, $"Satış ({run.Receipt}) kapandı ama ödemeler fiş tutarını karşılamıyor (tahsil {JobPlanner.Money(totals.Paid)} / "
                                      + JobPlanner.Money(totals.AmountToPay) + "); cihazdaki fişi kontrol edin.");
            }

            // The receipt could not be read; if no payment was ever sent, no money can have been
            // taken and the job fails cleanly.
            if (!run.Progress.PaymentSent)        // ödeme başlamadan cihaz satışı kapattıysa ödeme alınmamıştır
            {
                _journal.Clear();
                return JobResult.Fail(run.Job.JobId, (uint)code,
                    $"Satış ({run.Receipt}) ödemeye geçmeden cihazda kapandı; fiş basılmadı, yeniden gönderilebilir.",
                    JobOutcome.Failed);
            }
            // A payment was sent but the outcome is unknown, so the job stops as NeedsAttention.
            return Attention(run, $"Fişin sonucu cihazdan okunamadı ({InposCodes.Describe(code)}). Cihazdaki son fişi kontrol edin ({run.Receipt}): "
                                  + "basıldıysa ValsavanPos'ta ödendi olarak kapatın; basılmadıysa ödemeyi iade edip yeniden gönderin.");
        }

        /// <summary>
        /// Code 101 alone is retried, once a second up to 60 times; every other code, or a
        /// cancelled wait, returns at once.
        /// </summary>
        private int ReceiptTotals(Run run, out SaleTotals totals)
        {
            totals = null;
            int retries = 0;
            while (true)
            {
                SaleTotals result = null;
                int code = Ask(run, () => _device.ReceiptData(run.Receipt, out result), "fiş verisi");
                if (code == 0) { totals = result; return code; }
                if (code != 101 || retries >= 60) return code;
                if (!_host.Wait(1000, run.Token)) return code;
                _host.Status("Fiş basılıyor…");
                retries++;
            }
        }

        /// <summary>
        /// A single query with no retry; it returns true only when the device answers 0 with data.
        /// </summary>
        private bool ReceiptPaid(Run run, out SaleTotals totals)
        {
            totals = null;
            if (!run.Receipt.IsSet) return false;
            SaleTotals result = null;
            int code = Ask(run, () => _device.ReceiptData(run.Receipt, out result), "fiş verisi");
            totals = result;
            return code == 0 && result != null;
        }

        // ---------------------------------------------------------------------
        // Yarım kalan işi sürdürme
        // ---------------------------------------------------------------------
        private JobResult ResumeRun(Run run)
        {
            // Every decision below rests on the device's current state, read first with the
            // journal kept if the read fails.
            JobProgress progress = run.Progress;
            int code = State(run, out EcrState ecr, out SaleState saleState);
            if (code != 0) return Unavailable(run, code, keepJournal: true);

            // The plan is rebuilt from the saved job JSON and the current tables.
            RefreshTables(run);
            run.Plan = JobPlanner.Plan(run.Job, _tables, _options, out string error);
            // If the plan fails before any payment, this job's open sale, matched by the saved
            // receipt, is cancelled and any other sale is left as it is. After a payment the job
            // stops as NeedsAttention.
            if (run.Plan == null)
            {
                if (!progress.PaymentSent)
                {
                    // Cihazdaki açık satış yalnızca günlükteki fiş numarasıyla eşleşirse bu işin sayılır
                    // ve iptal edilir; başka bir satışa dokunulmaz.
                    if (ecr == EcrState.Sale && ReadSale(run) == 0 && LastReceipt.SameAs(run.Receipt))
                        return CancelSale(run, error);
                    _journal.Clear();
                    return JobResult.Fail(run.Job.JobId, 0, error, JobOutcome.Failed);
                }
                return Attention(run, "Yarım kalan iş sürdürülemedi (" + error + "); cihazdaki satışı kontrol edin.");
            }

            // The note is added only once planning succeeded, so it reaches every result that
            // copies Run.Notes from here on.
            run.Notes.Add("Bağlantı / program yeniden açıldı; satış kaldığı yerden sürdürüldü.");
            _host.Log($"Yarım iş sürdürülüyor: {run.Job.JobId}, adım {progress.Step}, {run.Receipt}, cihaz {InposCodes.StateText(ecr)}.");

            // Cihazdaki açık satış bu işin mi? Fiş numarası biliniyorsa onunla karşılaştırılır; bilinmiyorsa
            // iş satış başlatılırken kalmış ve satış boşsa bu işin sayılır.
            bool reusable = false;
            if (ecr == EcrState.Sale)
            {
                code = ReadSale(run);
                if (code != 0)
                {
                    if (!InposCodes.NeedsReconnect(code))
                        return Attention(run, "Cihazdaki açık satış okunamadı: " + InposCodes.Describe(code));
                    return Interrupted(run, "Sürdürme");
                }
                // With a saved receipt the open sale must carry the same number. Without one, the
                // job must have stopped at StepStarting and the sale must be empty; for example an
                // empty sale qualifies but one with a single item does not.
                reusable = run.Receipt.IsSet
                    ? LastReceipt.SameAs(run.Receipt)
                    : progress.Step == StepStarting && run.Totals.ItemCount == 0 && run.Totals.Paid == 0;
            }

            if (!progress.PaymentSent)
            {
                if (reusable)
                {
                    // An empty sale opened before the interruption is adopted: its receipt is
                    // saved as StepStarted, so later checks match it.
                    if (!run.Receipt.IsSet)
                    {
                        run.Receipt = LastReceipt;
                        progress.ReceiptNo = run.Receipt.ReceiptNo;
                        progress.ZNo = run.Receipt.ZNo;
                        progress.EruNo = run.Receipt.EruNo;
                        Save(run, StepStarted);
                    }
                    // Money taken on a sale this client had not yet paid means someone used the
                    // device, so the job stops.
                    if (run.Totals.Paid > 0)
                        return Attention(run, "Yarım kalan satışa cihazdan ödeme alınmış; satışı cihazdan tamamlayın.");
                    // Keys are blocked again, but the cashier text is not rewritten for a sale
                    // that is already open.
                    SetupSale(run, cashier: false);
                    return Continue(run);
                }

                // Satış kayboldu — iptal edildi mi, yoksa ödeme alındı da cihaz kapattı mı?
                if (run.Receipt.IsSet && ReceiptPaid(run, out SaleTotals closed) && closed.Paid > 0)
                    return Complete(run);

                // PrepareDevice may cancel a leftover unpaid sale; any non-Interrupted result
                // clears the journal before returning.
                var prepared = PrepareDevice(run);
                if (prepared != null)
                {
                    if (prepared.Outcome != JobOutcome.Interrupted) _journal.Clear();
                    return prepared;
                }
                // The old sale is gone unpaid, so the receipt and item/discount progress are reset
                // and a new sale is started from scratch.
                run.Notes.Add("Önceki yarım satış cihazda kapanmıştı (ödemesiz); fiş yeniden başlatıldı.");
                run.Receipt = new ReceiptRef();
                progress.ReceiptNo = progress.ZNo = progress.EruNo = 0;
                progress.ItemsSent = 0;
                progress.DiscountDone = false;
                return StartAndRun(run);
            }
            // A payment was sent, so the device's current state decides how to finish.
            switch (ecr)
            {
                case EcrState.Sale:
                    // An open sale that is not this job's means this job's sale already closed, so
                    // its receipt is read.
                    if (!reusable) return Complete(run);
                    SetupSale(run, cashier: false);
                    return Continue(run);
                case EcrState.Idle:
                case EcrState.Login:
                case EcrState.MainMenu:
                case EcrState.Reports:
                case EcrState.ZReportRequired:
                    return Complete(run);   // cihaz satışı kapatmış — sonuç fişten okunur
                case EcrState.SaleWithCardPaymentCanceled:
                    return Attention(run, "Cihaz kart ödemesinin iadesi için kart bekliyor; kartı okutup iadeyi tamamlayın ve cihazdaki son fişi kontrol edin.");
                default:
                    // Any other state is left to Finish, which waits for the device to close the
                    // sale.
                    return Finish(run);     // ödeme gönderilmiş; fişin bitmesi beklenir
            }
        }

        private void SetupSale(Run run, bool cashier)
        {
            // Sürdürülen satışta kasiyer adı yeniden yazılmaz; yalnızca tuşlar kilitlenir.
            if (cashier)
            {
                SetupSale(run);
                return;
            }
            // The cashier-free path blocks keys without logging a failure.
            if (_options.BlockKeys && !run.KeysBlocked)
                run.KeysBlocked = _device.BlockKeys() == 0;
        }

        private JobResult Done(Run run, SaleTotals totals)
        {
            // The journal is cleared first; the job is final.
            _journal.Clear();
            FiscalJob job = run.Job;
            // Total uses AmountToPay, or TotalAmount when AmountToPay is 0, the same fallback
            // TotalMatches uses.
            var result = new JobResult
            {
                JobId = job.JobId,
                Outcome = JobOutcome.Done,
                Message = job.Invoice ? "Faturalı satış bilgi fişi basıldı." : "Fiş basıldı.",
                Document = job.Invoice ? job.InvoiceType : "fis",
                ZNo = (int)run.Receipt.ZNo,
                FNo = (int)run.Receipt.ReceiptNo,
                EJNo = (int)run.Receipt.EruNo,
                Total = totals.AmountToPay > 0 ? totals.AmountToPay : totals.TotalAmount,
                Paid = totals.Paid
            };
            if (run.Receipt.DateTime > 0)
            {
                // The receipt time is read as Unix seconds and shown in local time.
                var local = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc).AddSeconds(run.Receipt.DateTime).ToLocalTime();
                result.Date = local.ToString("dd.MM.yyyy");
                result.Time = local.ToString("HH:mm:ss");
            }

            // Payment lines: cash, one line per card acquirer with an amount, then any card amount
            // not assigned to an acquirer; meal cards the same way, then other. Example: Card 1000
            // with acquirers totalling 700 gives a 700 line and a 300 line named KART.
            if (totals.Cash > 0) result.Payments.Add(new ResultPayment { Type = "nakit", Amount = totals.Cash, Name = "NAKİT" });
            foreach (var acquirer in totals.CardAcquirers.Where(a => a.Amount > 0))
                result.Payments.Add(new ResultPayment { Type = "kart", Amount = acquirer.Amount,
                                                        Name = InposCodes.AcquirerName(acquirer.Id), Info = acquirer.Id.ToString() });
            long cardRest = totals.Card - totals.CardAcquirers.Sum(a => a.Amount);
            if (cardRest > 0) result.Payments.Add(new ResultPayment { Type = "kart", Amount = cardRest, Name = "KART" });
            foreach (var acquirer in totals.MealAcquirers.Where(a => a.Amount > 0))
                result.Payments.Add(new ResultPayment { Type = "yemek", Amount = acquirer.Amount,
                                                        Name = InposCodes.AcquirerName(acquirer.Id), Info = acquirer.Id.ToString() });
            long mealRest = totals.Meal - totals.MealAcquirers.Sum(a => a.Amount);
            if (mealRest > 0) result.Payments.Add(new ResultPayment { Type = "yemek", Amount = mealRest, Name = "YEMEK KARTI" });
            if (totals.Other > 0) result.Payments.Add(new ResultPayment { Type = "diger", Amount = totals.Other, Name = "DİĞER" });

            // Change is noted only when cash was taken and more than the planned total was paid;
            // for example total 950 with 1000 paid notes 50.
            if (run.Plan != null && totals.Paid > run.Plan.Total && totals.Cash > 0)
                result.Notes.Add("Para üstü: " + JobPlanner.Money(totals.Paid - run.Plan.Total) + ".");
            result.Notes.AddRange(run.Notes);
            _host.Log($"Fiş tamam: {job.JobId} {run.Receipt} — {totals}.");
            return result;
        }

        /// <summary>Cihaza basılmamış fişi iptal eder: cihazın kendi iptaliyle alınan tüm ödemeler iade olur.</summary>
        private JobResult CancelSale(Run run, string reason, bool declined = false)
        {
            // Any payment already taken is refunded by the device's own cancel, so this runs only
            // before the receipt is printed.
            _host.Status("Satış iptal ediliyor…");
            int code = _device.CancelSale();
            run.LastCode = code;

            // The state is polled up to ten times, 500 ms apart.
            for (int attempt = 0; attempt < 10; attempt++)
            {
                int state = State(run, out EcrState ecr, out SaleState _);
                if (state != 0) return Interrupted(run, "Satış iptal edilirken");
                // Back at the menu means cancelled; the result is Failed so the job can be sent
                // again, with code 0 when the cause was a refused payment.
                if (ecr == EcrState.MainMenu || ecr == EcrState.Idle)
                {
                    _journal.Clear();
                    var outcome = JobResult.Fail(run.Job.JobId, (uint)(declined ? 0 : Math.Max(0, code)), reason, JobOutcome.Failed);
                    outcome.Notes.AddRange(run.Notes);
                    return outcome;
                }
                // İptal edildi ama kart iadesi bekleniyor: bu "iptal edilemedi" değildir.
                if (ecr == EcrState.SaleWithCardPaymentCanceled)
                    return Attention(run, reason + " Satış iptal edildi; cihaz kart ödemesinin iadesi için kart bekliyor — kartı cihaza okutun.");
                // Only an open sale, NotUsable, Error or slip printing are worth waiting on; any
                // other state stops polling and ends in Attention.
                if (ecr != EcrState.Sale && ecr != EcrState.NotUsable && ecr != EcrState.Error
                    && ecr != EcrState.PrintingMerchantSlip)
                    break;
                if (!_host.Wait(500, run.Token)) break;
                // On the fourth poll, with the sale still open and the first cancel uncertain, the
                // cancel is sent once more.
                if (attempt == 3 && ecr == EcrState.Sale && InposCodes.IsUncertain(code))
                {
                    code = _device.CancelSale();
                    run.LastCode = code;
                }
            }
            return Attention(run, reason + " Ancak satış cihazda iptal edilemedi (" + InposCodes.Describe(code)
                                  + "); satışı cihazdan iptal edin.");
        }

        private JobResult Attention(Run run, string message)
        {
            // Attention clears the journal, so this job will not be resumed; the receipt's Z and
            // receipt numbers in the result point to the sale to check.
            _journal.Clear();
            var result = JobResult.Fail(run.Job.JobId, (uint)Math.Max(0, run.LastCode), message ?? "Cihazı kontrol edin.",
                                        JobOutcome.NeedsAttention);
            result.Document = run.Job.Invoice ? run.Job.InvoiceType : "fis";
            result.ZNo = (int)run.Receipt.ZNo;
            result.FNo = (int)run.Receipt.ReceiptNo;
            result.Notes.AddRange(run.Notes);
            return result;
        }

        private JobResult Interrupted(Run run, string where)
        {
            // The journal is left as it is, so Resume continues from the last saved step.
            var result = JobResult.Fail(run.Job.JobId, (uint)Math.Max(0, run.LastCode),
                where + ": cihazla bağlantı kesildi ya da cihaz yanıt vermiyor ("
                + InposCodes.Describe(run.LastCode) + "). Bağlantı gelince fiş kaldığı yerden sürecek.",
                JobOutcome.Interrupted);
            result.Notes.AddRange(run.Notes);
            return result;
        }

        private JobResult Unavailable(Run run, int code, bool keepJournal = false)
        {
            run.LastCode = code;
            // A connection error keeps the journal and returns Interrupted; any other code fails
            // the job, keeping the journal only when keepJournal is set.
            if (InposCodes.NeedsReconnect(code))
                return JobResult.Fail(run.Job.JobId, (uint)code, "Cihaza ulaşılamıyor: " + InposCodes.Describe(code),
                                      JobOutcome.Interrupted);
            if (!keepJournal) _journal.Clear();
            return JobResult.Fail(run.Job.JobId, (uint)code, "Cihaz durumu okunamadı: " + InposCodes.Describe(code),
                                  keepJournal ? JobOutcome.Interrupted : JobOutcome.Failed);
        }

        // ---------------------------------------------------------------------
        // Sorgular & günlük
        // ---------------------------------------------------------------------
        private int State(Run run, out EcrState ecr, out SaleState sale)
        {
            // These defaults are what the caller sees if the query never fills the values.
            EcrState e = EcrState.Initialization;
            SaleState s = SaleState.Idle;
            // Asked with StateTimeoutMs through Ask, so connection errors are retried with
            // reconnects.
            int code = Ask(run, () => _device.GetState(_options.StateTimeoutMs, out e, out s), "durum");
            ecr = e;
            sale = s;
            return code;
        }

        private int ReadSale(Run run)
        {
            SaleState sale = SaleState.Idle;
            SaleTotals totals = null;
            ReceiptRef receipt = null;
            int code = Ask(run, () => _device.GetSale(out sale, out totals, out receipt), "satış");
            if (code == 0)
            {
                // Run and LastReceipt change only on success; null totals or receipt become empty
                // objects, so callers can read them without null checks.
                run.Sale = sale;
                run.Totals = totals ?? new SaleTotals();
                LastReceipt = receipt ?? new ReceiptRef();
            }
            return code;
        }

        /// <summary>Son GetSale cevabındaki fiş numarası.</summary>
        private ReceiptRef LastReceipt { get; set; } = new ReceiptRef();

        /// <summary>
        /// <paramref name="query"/> sorgusunu çalıştırır; bağlantı hatasında ReconnectWaitSeconds süresince
        /// yeniden bağlanıp tekrar dener, sonra son kodu döner.
        /// </summary>
        private int Ask(Run run, Func<int> query, string what)
        {
            // Example: ReconnectWaitSeconds 10; the first failure waits 300 ms and later ones 1500
            // ms, with a Reconnect after each wait, until the 10 seconds run out or the token is
            // cancelled.
            DateTime deadline = Clock().AddSeconds(_options.ReconnectWaitSeconds);
            int reported = 0;
            while (true)
            {
                int code = query();
                // Only connection errors are retried; success or any other code returns at once.
                if (code == 0 || !InposCodes.NeedsReconnect(code))
                    return code;
                run.LastCode = code;
                if (Clock() >= deadline || run.Token.IsCancellationRequested) return code;
                _host.Status("Cihazla bağlantı koptu — yeniden bağlanılıyor (" + what + ")…");
                // Only the first failure is logged; the status line is updated on every retry.
                if (reported == 0) _host.Log("Cihaz sorgusu (" + what + ") başarısız: " + InposCodes.Describe(code) + " — yeniden bağlanılıyor.");
                if (!_host.Wait(reported == 0 ? 300 : 1500, run.Token)) return code;
                // The reconnect timeout is at least 1000 ms.
                _device.Reconnect(Math.Max(1000, _options.CommandTimeoutMs));
                reported++;
            }
        }

        private void Save(Run run, string step)
        {
            // The receipt numbers are copied on every save, so the journal always matches
            // Run.Receipt.
            run.Progress.Step = step;
            run.Progress.ReceiptNo = run.Receipt.ReceiptNo;
            run.Progress.ZNo = run.Receipt.ZNo;
            run.Progress.EruNo = run.Receipt.EruNo;
            _journal.Save(run.Progress);
        }
    }
}
