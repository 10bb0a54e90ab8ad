/*
 * Unit tests that pin the program's rules without a register or server. Jobs are built by editing
 * the JSON of a one-line bread sale and then go through the parser, the validator and the planner.
 * Option merging, the runtime-library verdict, the listen advice and the cashier-name split are
 * checked with literal inputs. The file-backed stores are reopened from a temporary folder to show
 * what survives. As the asserted messages show, amounts are hundredths of a lira (1000 is 10,00
 * TL) and VAT rates are hundredths of a percent (1000 is %10).
 */
using System;
using System.IO;
using System.Linq;
using BrideTra.Core.Fiscal;
using BrideTra.Core.Jobs;
using BrideTra.Core.Storage;
using BrideTra.Core.Util;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xunit;

namespace BrideTra.Tests
{
    /// <summary>The rules the jobs rest on: reading and planning a job, options, the runtime verdict, advice, stores.</summary>
    public class RuleTests
    {
        /// <summary>
        /// Three sections (rates 100 and 2000, and one with no rate) and two acquirer numbers; the
        /// default sale limit of 0 lets the 10,00 TL bread job through, while 500 refuses it.
        /// </summary>
        static DeviceTables Tables(long saleLimit = 0)
        {
            var tables = new DeviceTables { SaleLimit = saleLimit };
            tables.Sections.Add(new SectionInfo { No = 1, Name = "GIDA", VatRate = 100 });
            tables.Sections.Add(new SectionInfo { No = 2, Name = "GENEL", VatRate = 2000 });
            tables.Sections.Add(new SectionInfo { No = 3 });
            tables.Acquirers.AddRange(new[] { 46, 10002 });
            return tables;
        }

        /// <summary>
        /// Each rule case starts from a valid bread job, so the one edited field is the only reason
        /// for the outcome, and the edited JSON goes through the same parser as real jobs.
        /// </summary>
        static FiscalJob Job(Action<JObject> change)
        {
            var job = JObject.Parse(Jobs.Bread("k1"));
            change(job);
            return FiscalJob.Parse(job.ToString());
        }

        [Fact]
        public void ParseReadsAmountsFractionsAndKeepsTheText()
        {
            // Worked case: 1.5 × 20001 = 30001.5 is rounded to a gross of 30002, and the discount
            // of 1 gives a total of 30001, while the job's stated total of 30000 is kept apart as
            // ExpectedTotal.
            var text = Jobs.Sale("p1", new[] { new object[] { "Peynir", 1.5, 20001, 100 } }, new[] { new object[] { "cash", 30000 } },
                j => { j["discount"] = 1; j["footer"] = new JArray("a", "b"); j["total"] = 30000; });
            var job = FiscalJob.Parse(text);
            Assert.Equal("sale", job.Kind);
            Assert.Equal(30002, job.Lines[0].Gross);
            Assert.Equal(30001, job.Total);
            Assert.Equal(30000, job.ExpectedTotal);
            Assert.Equal(new[] { "a", "b" }, job.Footer);
            Assert.Equal(text, job.RawJson);
            // An unknown payment type is kept as PaymentKind.Other rather than refused at parse
            // time.
            Assert.Equal(PaymentKind.Other, Job(j => j["payments"][0]["type"] = "havale").Payments[0].Kind);

            // Text that is not JSON, a JSON array, and an items field that is not an array must
            // all throw.
            Assert.ThrowsAny<Exception>(() => FiscalJob.Parse("iş değil"));
            Assert.ThrowsAny<Exception>(() => FiscalJob.Parse("[1,2]"));
            Assert.ThrowsAny<Exception>(() => FiscalJob.Parse("{\"jobId\":\"x\",\"items\":\"yok\"}"));
        }

        [Fact]
        public void ValidateRefusesWhatTheRegisterCannotPrint()
        {
            // Null means the job may be printed; the serial matches despite case and a dash, and
            // an empty register serial lets the later rules answer without a serial message.
            Assert.Null(JobPlanner.Validate(Job(j => { }), Register.Serial));
            Assert.Equal("İş kimliği yok.", JobPlanner.Validate(Job(j => j["jobId"] = ""), ""));
            Assert.StartsWith("Bu fiş T60008670445 sicil nolu", JobPlanner.Validate(Job(j => { }), "T60008679999"));
            Assert.Null(JobPlanner.Validate(Job(j => j["serial"] = "t6000-8670445"), Register.Serial));
            Assert.Equal("Bilinmeyen iş tipi: iade.", JobPlanner.Validate(Job(j => j["kind"] = "iade"), ""));
            Assert.StartsWith("Tutar uyuşmuyor", JobPlanner.Validate(Job(j => j["total"] = 999), ""));
            // Payments: an unknown type labelled as a transfer is refused for the wired inPOS
            // link, paying 500 of 1000 is too little, and a card may not pay 1500 of 1000.
            Assert.StartsWith("inPOS kablolu bağlantıda 'Havale'", JobPlanner.Validate(Job(j => { j["payments"][0]["type"] = "x"; j["payments"][0]["label"] = "Havale"; }), ""));
            Assert.StartsWith("Ödemeler (5,00 TL)", JobPlanner.Validate(Job(j => j["payments"][0]["amount"] = 500), ""));
            Assert.StartsWith("Kart / yemek kartı ödemesi fiş tutarını aşamaz", JobPlanner.Validate(Job(j => { j["payments"][0]["type"] = "card"; j["payments"][0]["amount"] = 1500; }), ""));
            // A discount equal to the whole 1000 total is refused, and so is an invoice job with
            // no customer data.
            Assert.Equal("Fiş indirimi geçersiz.", JobPlanner.Validate(Job(j => j["discount"] = 1000), ""));
            Assert.StartsWith("Bilgi fişi için carinin", JobPlanner.Validate(Job(j => { j["invoice"] = true; j["invoiceType"] = "fatura"; j["invoiceNo"] = "A1"; }), ""));
        }

        [Fact]
        public void PlanChoosesSectionsByVatAndRefusesMealCardsAndLimitsTheRegisterLacks()
        {
            var options = new RunnerOptions();
            // The line asks for section 2 (rate 2000) but carries rate 100, so section 1 is chosen
            // and one note records it; the card payment is planned ahead of the cash one.
            var plan = JobPlanner.Plan(Job(j => { j["items"][0]["section"] = 2; j["payments"] = new JArray(new JObject { ["type"] = "cash", ["amount"] = 400 }, new JObject { ["type"] = "card", ["amount"] = 600 }); }),
                                       Tables(), options, out var error);
            Assert.Null(error);
            Assert.Equal(1, plan.Items[0].Section);
            Assert.Single(plan.Notes);
            Assert.Equal(new[] { InposPaymentType.CreditCard, InposPaymentType.Cash }, plan.Payments.Select(p => p.Type).ToArray());

            // Rate 1000 matches no section, so there is no plan and the error names %10.
            Assert.Null(JobPlanner.Plan(Job(j => j["items"][0]["taxRate"] = 1000), Tables(), options, out error));
            Assert.StartsWith("Cihazda %10 KDV'li kısım yok", error);

            // Sodexo has no open application on this device, while a Multinet card recognised only
            // from its label is sent with acquirer 10002 from the table list.
            var sodexo = Job(j => { j["payments"][0]["type"] = "meal"; j["payments"][0]["provider"] = "Sodexo"; });
            Assert.Null(JobPlanner.Plan(sodexo, Tables(), options, out error));
            Assert.StartsWith("Sodexo yemek kartı uygulaması bu cihazda açık değil", error);
            var multinet = JobPlanner.Plan(Job(j => { j["payments"][0]["type"] = "meal"; j["payments"][0]["label"] = "MULTINET kart"; }), Tables(), options, out error);
            Assert.Equal(10002, multinet.Payments[0].Acquirer);

            // With a sale limit of 500 the 1000 sale is refused, yet an e-invoice job with an
            // 11-digit tax number still gets a plan, with invoice type 1 and number type 0.
            Assert.Null(JobPlanner.Plan(Job(j => { }), Tables(saleLimit: 500), options, out error));
            Assert.StartsWith("Fiş tutarı (10,00 TL) cihazın satış limitini", error);
            var invoice = JobPlanner.Plan(Job(j => { j["invoice"] = true; j["invoiceType"] = "e-fatura"; j["invoiceNo"] = "X"; j["customer"] = new JObject { ["taxNo"] = "12345678901" }; }),
                                          Tables(saleLimit: 500), options, out error);
            Assert.Equal(1, invoice.Invoice.InvoiceType);
            Assert.Equal(0, invoice.Invoice.NoType);
        }

        [Fact]
        public void RunnerOptionsTakeOnlyWellTypedKeys()
        {
            var options = new RunnerOptions();
            // Only values of the expected JSON type are taken: the strings "3" and "false" are
            // ignored, leaving BatchSize at 10 and FooterInCashierName true as a new instance had
            // them.
            options.Apply(JObject.Parse("{\"commandTimeoutMs\":7000,\"batchSize\":\"3\",\"blockKeys\":false,\"footerInCashierName\":\"false\"}"));
            // A whole-valued float is accepted, and a later Apply leaves keys it lacks as they
            // were.
            options.Apply(JObject.Parse("{\"stateTimeoutMs\":2500.0}"));
            Assert.Equal(7000, options.CommandTimeoutMs);
            Assert.Equal(2500, options.StateTimeoutMs);
            Assert.Equal(10, options.BatchSize);
            Assert.False(options.BlockKeys);
            Assert.True(options.FooterInCashierName);
        }

        [Fact]
        public void RuntimeVerdictNamesTheFirstProblem()
        {
            // Local marks a file in the program folder; the 2013 runtime probe is not local and
            // fails with error 126.
            DllProbe Local(string name, bool exists = true, int error = 0) => new DllProbe { Name = name, Local = true, Exists = exists, Error = error };
            var vc2013 = new DllProbe { Name = "msvcr120.dll", Error = 126 };
            // The order of checks: the first flag gives the 64 bit message even with a sound
            // probe, a missing local file comes before the runtime need, the runtime need before
            // inposext.dll's error 193, and that error is named while QtCore4.dll's error 5 is
            // not.
            Assert.StartsWith("Program 64 bit", RuntimeRequirements.Evaluate(new[] { Local("a.dll") }, true, false).Summary);
            Assert.StartsWith("Program klasöründe eksik dosya: inposext.dll", RuntimeRequirements.Evaluate(new[] { vc2013, Local("inposext.dll", exists: false) }, false, false).Summary);
            var runtime = RuntimeRequirements.Evaluate(new[] { vc2013, Local("inposext.dll", error: 193) }, false, false);
            Assert.True(runtime.NeedsVc2013 && !runtime.NeedsVc2010);
            Assert.Contains("2013 x86", runtime.Summary);
            Assert.Equal("inposext.dll bozuk ya da 32 bit değil. Paketi yeniden açın.", RuntimeRequirements.Evaluate(new[] { Local("QtCore4.dll", error: 5), Local("inposext.dll", error: 193) }, false, false).Summary);
            Assert.True(RuntimeRequirements.Evaluate(new[] { Local("inposext.dll") }, false, true).Ok);
        }

        [Fact]
        public void ListenAdviceAndCashierName()
        {
            // No advice when the panel's IP is one of the machine's addresses; an empty IP or a
            // subnet the machine has no address in gets a message.
            Assert.Null(ListenAdvice.Explain("192.168.1.20", 59000, new[] { "192.168.1.20" }));
            Assert.StartsWith("Panelde kasa bilgisayarının IP'si boş", ListenAdvice.Explain("", 59000, null));
            var other = ListenAdvice.Explain("10.0.0.5", 59000, new[] { "192.168.1.20", "10.211.55.3" });
            Assert.Contains("10.0.0.x ağında IP'si yok", other);
            Assert.Contains("Parallels", other);
            // The cashier is the trimmed part before the @, but a name starting with @ comes back
            // unchanged rather than empty.
            Assert.Equal("kasa1", AgentHost.CashierOf(" kasa1@magaza.example "));
            Assert.Equal("@kasa", AgentHost.CashierOf("@kasa"));
        }

        [Fact]
        public void StoresKeepTheOpenJobAndAnswerRepeatedJobsFromTheirResult()
        {
            // The open-job journal keeps only the latest save and is read back through a new
            // instance.
            var dir = Paths.Temp();
            var journal = new FileJobJournal(dir);
            Assert.Null(journal.Load());
            journal.Save(new JobProgress { JobId = "a", ItemsSent = 2 });
            journal.Save(new JobProgress { JobId = "a", ItemsSent = 3 });
            Assert.Equal(3, new FileJobJournal(dir).Load().ItemsSent);
            // A damaged journal file makes Load return null rather than throw.
            File.WriteAllText(Path.Combine(dir, "acik-is.json"), "{bozuk");
            Assert.Null(journal.Load());
            journal.Clear();

            // After reopening, Find answers only the finished job, the interrupted one stays
            // unreported, and Recent lists the newest first.
            var store = new ResultStore(dir);
            store.Add(new JobResult { JobId = "a", Outcome = JobOutcome.Done, FNo = 1 });
            store.Add(new JobResult { JobId = "b", Outcome = JobOutcome.Interrupted });
            store.MarkReported("a");
            var reopened = new ResultStore(dir);
            Assert.Equal(1, reopened.Find("a").FNo);
            Assert.Null(reopened.Find("b"));
            Assert.Equal(new[] { "b" }, reopened.Unreported().Select(r => r.JobId));
            Assert.Equal(new[] { "b", "a" }, reopened.Recent(5).Select(r => r.JobId));
        }
    }
}
