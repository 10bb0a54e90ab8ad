/*
 * Drives SaleRunner and DeviceSession through InposExtDevice against a fresh Register for each
 * test, optionally seeded through its state object. Jobs built with Jobs.Sale or Jobs.Bread are
 * run by Run, which connects first. Other tests open sales directly on the device to set up
 * half-finished or foreign sales before the runner meets them. Results are checked on the
 * JobResult and on the register's recorded state. Amounts are whole hundredths, so a change of 450
 * shows as 4,50 TL.
 */
using System.Linq;
using System.Threading;
using BrideTra.Core.Fiscal;
using BrideTra.Core.Jobs;
using BrideTra.Core.Storage;
using Newtonsoft.Json.Linq;
using Xunit;

namespace BrideTra.Tests
{
    /// <summary>SaleRunner and DeviceSession driving the register stand-in through InposExtDevice.</summary>
    public class RegisterTests
    {
        /// <summary>
        /// Connect returns 0 on success; each call builds a fresh runner from the register.
        /// </summary>
        static JobResult Run(Register register, string json)
        {
            Assert.Equal(0, register.Connect());
            return register.Runner().Execute(FiscalJob.Parse(json), CancellationToken.None);
        }

        /// <summary>
        /// The receipt counter is seeded at 41, so this receipt is 42. The total is 2 x 1000 + 8550
        /// = 10550. Card 5000 plus cash 6000 pays 11000, leaving 450 change. Payments come back
        /// cash first, even though the job lists the card first.
        /// </summary>
        [Fact]
        public void CashAndCardWithChangeIsPrintedWithTheRegistersReceiptNumber()
        {
            using (var register = new Register(s => s["ReceiptCounter"] = 41))
            {
                var result = Run(register, Jobs.Sale("j1", new[] { new object[] { "Ekmek", 2, 1000, 100 }, new object[] { "Deterjan", 1, 8550, 2000 } },
                                                     new[] { new object[] { "card", 5000 }, new object[] { "cash", 6000 } }));
                Assert.Equal(JobOutcome.Done, result.Outcome);
                Assert.Equal(42, result.FNo);
                Assert.Equal(10550, result.Total);
                Assert.Equal(11000, result.Paid);
                Assert.Contains("Para üstü: 4,50 TL.", result.Notes);
                Assert.Equal(new[] { "nakit", "kart" }, result.Payments.Select(p => p.Type));
                // Ecr holds 1 after every finished or cancelled sale in these tests.
                Assert.Equal(1, (int)register.State["Ecr"]);
            }
        }

        /// <summary>
        /// A meal payment's label comes back as that payment's Name.
        /// </summary>
        [Fact]
        public void MealCardGoesToItsAcquirer()
        {
            using (var register = new Register())
            {
                var result = Run(register, Jobs.Sale("j2", new[] { new object[] { "Menü", 1, 15000, 1000 } }, new object[0][],
                    j => j["payments"] = new JArray(new JObject { ["type"] = "meal", ["amount"] = 15000, ["label"] = "Multinet" })));
                Assert.Equal(JobOutcome.Done, result.Outcome);
                var meal = Assert.Single(result.Payments);
                Assert.Equal("Multinet", meal.Name);
                Assert.Equal("10002", meal.Info);
            }
        }

        /// <summary>
        /// 3 x 1000 = 3000, less the 500 receipt discount, gives a total of 2500, which the cash
        /// covers exactly.
        /// </summary>
        [Fact]
        public void ReceiptDiscountLowersWhatIsCollected()
        {
            using (var register = new Register())
            {
                var result = Run(register, Jobs.Sale("j3", new[] { new object[] { "Ekmek", 3, 1000, 100 } }, new[] { new object[] { "cash", 2500 } },
                    j => j["discount"] = 500));
                Assert.Equal(JobOutcome.Done, result.Outcome);
                Assert.Equal(2500, result.Total);
            }
        }

        /// <summary>
        /// SaleLimit is seeded at 1000 while the item costs 2000000, and the invoice sale still
        /// completes. The result gives the invoice type as its Document.
        /// </summary>
        [Fact]
        public void InvoiceSaleIsFinishedWithItsInvoiceData()
        {
            using (var register = new Register(s => s["SaleLimit"] = 1000))
            {
                var result = Run(register, Jobs.Sale("j4", new[] { new object[] { "Buzdolabı", 1, 2000000, 2000 } }, new[] { new object[] { "card", 2000000 } }, j =>
                {
                    j["invoice"] = true;
                    j["invoiceType"] = "e-arsiv";
                    j["invoiceNo"] = "GIB2026000000001";
                    j["customer"] = new JObject { ["taxNo"] = "1234567890" };
                }));
                Assert.Equal(JobOutcome.Done, result.Outcome);
                Assert.Equal("e-arsiv", result.Document);
                Assert.Equal("Faturalı satış bilgi fişi basıldı.", result.Message);
            }
        }

        /// <summary>
        /// With no open sale, CancelOpenSale only reports that. A cancel job closes an open sale
        /// that has no payment yet.
        /// </summary>
        [Fact]
        public void CancelJobAndTechnicianCancelCloseTheOpenSaleOrSayThereIsNone()
        {
            using (var register = new Register())
            {
                Assert.Equal(0, register.Connect());
                var runner = register.Runner();
                Assert.Equal("Cihazda açık satış yok.", runner.CancelOpenSale("t1", CancellationToken.None).Message);

                Assert.Equal(0, register.Device.StartSale(false));
                var cancel = runner.Execute(FiscalJob.Parse("{\"jobId\":\"c1\",\"kind\":\"cancel\",\"serial\":\"" + Register.Serial + "\"}"), CancellationToken.None);
                Assert.Equal(JobOutcome.Done, cancel.Outcome);
                Assert.Equal("Açık satış iptal edildi.", cancel.Message);
                Assert.Equal(1, (int)register.State["Ecr"]);

                // A card payment cannot go back by itself: the register waits for the card.
                Assert.Equal(0, register.Device.StartSale(false));
                Assert.Equal(0, register.Device.AddItem(new InposItem { Name = "Çay", UnitPrice = 500, Section = 1 }, out _));
                Assert.Equal(0, register.Device.AddPayment(InposPaymentType.CreditCard, 200, 0));
                // Once a card payment has been added, cancelling needs someone at the register, so
                // the outcome is NeedsAttention rather than Failed.
                var card = runner.CancelOpenSale("t2", CancellationToken.None);
                Assert.Equal(JobOutcome.NeedsAttention, card.Outcome);
                Assert.Contains("kart bekliyor", card.Message);
            }
        }

        [Fact]
        public void CancelPendingCancelsOnlyThisJobsUnpaidSale()
        {
            using (var register = new Register())
            {
                Assert.Equal(0, register.Connect());
                var runner = register.Runner();
                Assert.Equal(0, register.Device.StartSale(false));
                register.Device.GetSale(out _, out _, out var mine);
                // ReceiptNo and ZNo are copied from the open sale; CancelPending uses them to
                // recognise the sale as this job's.
                var own = new JobProgress { JobId = "p1", JobJson = Jobs.Bread("p1"), Step = SaleRunner.StepItems, ReceiptNo = mine.ReceiptNo, ZNo = mine.ZNo };
                var result = runner.CancelPending(own, CancellationToken.None);
                Assert.StartsWith("İş iptal edildi; cihazdaki satış iptal edildi", result.Message);
                Assert.Equal(1, (int)register.State["Ecr"]);

                // Another sale is open: the pending job had not reached the register, so that sale stays.
                Assert.Equal(0, register.Device.StartSale(false));
                // ReceiptNo 999 matches no open sale, so the open sale is left and Ecr shows 5,
                // the value seen whenever a sale stays open.
                var other = new JobProgress { JobId = "p2", JobJson = Jobs.Bread("p2"), Step = SaleRunner.StepItems, ReceiptNo = 999, ZNo = mine.ZNo };
                Assert.Equal("İş iptal edildi (cihazda bu işin açık satışı yoktu).", runner.CancelPending(other, CancellationToken.None).Message);
                Assert.Equal(5, (int)register.State["Ecr"]);
            }
        }

        /// <summary>
        /// A serial other than the register's fails with InvalidArgument, and the error names the
        /// real serial. Application number 7 fails as a pairing error. Neither attempt leaves the
        /// session connected.
        /// </summary>
        [Fact]
        public void ConnectingToAnotherRegisterOrWithAnotherApplicationNoFails()
        {
            using (var register = new Register())
            {
                Assert.Equal(InposCodes.InvalidArgument, register.Connect("T60008670999"));
                Assert.Contains("Bağlanan cihazın sicil no'su T60008670445", register.Session.LastError);
                Assert.Equal(InposCodes.Gmp3Pairing, register.Connect(applicationNo: 7));
                Assert.Contains("yeniden eşleyin", register.Session.LastError);
                Assert.False(register.Session.Connected);
            }
        }

        /// <summary>
        /// An open sale without payment is cancelled before the job runs, and a note says so. One
        /// with a card payment is left alone, so the job stops with NeedsAttention and the sale
        /// stays open.
        /// </summary>
        [Fact]
        public void UnpaidForeignSaleIsCancelledBeforeAJobButAPaidOneIsLeft()
        {
            using (var register = new Register())
            {
                Assert.Equal(0, register.Connect());
                Assert.Equal(0, register.Device.StartSale(false));
                Assert.Equal(0, register.Device.AddItem(new InposItem { Name = "Çay", UnitPrice = 500, Section = 1 }, out _));
                var first = register.Runner().Execute(FiscalJob.Parse(Jobs.Bread("f1")), CancellationToken.None);
                Assert.Equal(JobOutcome.Done, first.Outcome);
                Assert.Contains("Cihazdaki ödemesiz yarım satış iptal edildi.", first.Notes);

                Assert.Equal(0, register.Device.StartSale(false));
                Assert.Equal(0, register.Device.AddItem(new InposItem { Name = "Çay", UnitPrice = 500, Section = 1 }, out _));
                Assert.Equal(0, register.Device.AddPayment(InposPaymentType.CreditCard, 200, 0));
                var second = register.Runner().Execute(FiscalJob.Parse(Jobs.Bread("f2")), CancellationToken.None);
                Assert.Equal(JobOutcome.NeedsAttention, second.Outcome);
                Assert.Equal(5, (int)register.State["Ecr"]);
            }
        }

        /// <summary>
        /// A section the register lacks is replaced and noted, and the sale still goes through.
        /// </summary>
        [Fact]
        public void AnUndefinedSectionIsReplacedAndTheSaleLimitFailsTheReceipt()
        {
            using (var register = new Register(s => s["SaleLimit"] = 5000))
            {
                var section = Run(register, Jobs.Sale("s1", new[] { new object[] { "Ekmek", 1, 1000, 100 } }, new[] { new object[] { "cash", 1000 } },
                    j => j["items"][0]["section"] = 5));
                Assert.Equal(JobOutcome.Done, section.Outcome);
                Assert.Contains(section.Notes, n => n.Contains("5. kısım cihazda tanımlı değil"));

                // The register's own limit check, with the planner's tables not yet read.
                register.Session.Tables.SaleLimit = 0;
                // Replacing 1000 with 6000 in the bread job's text puts the receipt above the
                // seeded limit of 5000, so the job fails.
                var limit = register.Runner().Execute(FiscalJob.Parse(Jobs.Bread("s2").Replace("1000", "6000")), CancellationToken.None);
                Assert.Equal(JobOutcome.Failed, limit.Outcome);
                Assert.StartsWith("Fiş tutarı cihazın satış limitini aşıyor", limit.Message);
            }
        }
    }
}
