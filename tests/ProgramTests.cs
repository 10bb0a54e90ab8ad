/*
 * Runs the program's own classes together against the Register and Cloud test servers. AgentHost
 * signs in, picks the device, and prints and resumes jobs. The tests also cover the main, tray and
 * technician windows and the command-line checks, which are reached through Program.Main by
 * reflection. The tests share the on-disk data directory, so most tests that start a host first
 * clear the journal, results and settings files. Until polls a condition while waiting, and Find
 * locates controls by their caption.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;
using BrideTra.Core.Config;
using BrideTra.Core.Fiscal;
using BrideTra.Core.Storage;
using BrideTra.UI;
using Newtonsoft.Json.Linq;
using Xunit;

namespace BrideTra.Tests
{
    /// <summary>The program's own classes as Program joins them, against both stand-ins.</summary>
    public class ProgramTests
    {
        /// <summary>
        /// Program directory: the checked library files and the installer batch file are expected
        /// here.
        /// </summary>
        static readonly string Dir = AppDomain.CurrentDomain.BaseDirectory;

        /// <summary>
        /// Program.Main is non-public, so it is found by reflection. args is wrapped in a
        /// one-element object array so that the whole string array is passed as its single
        /// parameter. The boxed return value is the exit code.
        /// </summary>
        static int Main(params string[] args)
            => (int)typeof(AgentHost).Assembly.GetType("BrideTra.Program").GetMethod("Main", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, new object[] { args });

        /// <summary>
        /// Deletes the journal, results and settings files so that no open job, stored result or
        /// saved login from an earlier test reaches this one. File.Delete does nothing when the
        /// file is not there.
        /// </summary>
        static void ClearData()
        {
            foreach (var file in new[] { "acik-is.json", "sonuclar.json", "ayarlar.json" })
                File.Delete(Path.Combine(AgentSettings.DataDirectory, file));
        }

        /// <summary>
        /// Polls done every 200 ms until it holds or the given number of seconds (default 40) runs
        /// out. It then checks once more, so a condition met right at the deadline still passes;
        /// false means it timed out.
        /// </summary>
        static bool Until(Func<bool> done, int seconds = 40)
        {
            var watch = Stopwatch.StartNew();
            while (!done() && watch.Elapsed.TotalSeconds < seconds) Thread.Sleep(200);
            return done();
        }

        /// <summary>
        /// Only a login is given. The device serial starts empty and must be chosen by the agent,
        /// and the receipt goes through a fresh Register, so the first receipt has fNo 1.
        /// </summary>
        [Fact]
        public void AgentSignsInPicksTheDevicePrintsTheJobAndAnswersItAgainFromTheStoredResult()
        {
            ClearData();
            using (var register = new Register())
            using (var cloud = new Cloud(register.Port))
            {
                var settings = Cashier(cloud);
                cloud.Drop(Jobs.Bread("ajan-1", "card"));
                using (var host = new AgentHost(settings))
                {
                    host.Start();
                    Assert.True(Until(() => cloud.Result("ajan-1") != null), host.Log.Tail(30));
                    var result = JObject.Parse(cloud.Result("ajan-1"));
                    Assert.Equal("basildi", (string)result["outcome"]);
                    Assert.Equal(1, (int)result["fNo"]);
                    Assert.Equal(Register.Serial, settings.DeviceSerial);
                    Assert.False(host.Technician);

                    // The server hands out the same job id again: it is answered, not printed twice.
                    File.Delete(Path.Combine(cloud.Data, "results", "ajan-1.json"));
                    // With the stored result removed, cloud.Result reads null again, so the wait
                    // below sees only the answer to this second delivery.
                    cloud.Drop(Jobs.Bread("ajan-1", "card"));
                    Assert.True(Until(() => cloud.Result("ajan-1") != null), host.Log.Tail(30));
                    Assert.Contains("daha önce sonuçlandı", host.Log.Tail(50));
                    // ReceiptCounter still at 1 shows that the second delivery printed nothing.
                    Assert.Equal(1, (int)register.State["ReceiptCounter"]);
                }
            }
        }

        /// <summary>
        /// Cashier login against the given Cloud; the password is kept only in its protected form.
        /// </summary>
        static AgentSettings Cashier(Cloud cloud)
            => new AgentSettings { ApiBaseUrl = cloud.Url, Username = "kasa1@magaza.example", PasswordProtected = Secrets.Protect("kasa1234") };

        [Fact]
        public void AgentResumesTheInterruptedReceiptOnceTheDeviceIsBackAndReportsIt()
        {
            ClearData();
            using (var register = new Register())
            {
                // The program stopped while the card part was being paid: the sale holds its items and the card.
                var json = Jobs.Sale("yarim-1", new[] { new object[] { "Ekmek", 1, 1000, 100 }, new object[] { "Süt", 1, 2500, 100 } },
                                     new[] { new object[] { "card", 2000 }, new object[] { "cash", 1500 } });
                // The half-done sale is built on the device by hand. Items of 1000 and 2500 make
                // 3500; the 2000 card part is paid and the 1500 cash part is left.
                Assert.Equal(0, register.Connect());
                Assert.Equal(0, register.Device.StartSale(false));
                Assert.Equal(0, register.Device.AddItem(new InposItem { Name = "Ekmek", UnitPrice = 1000, Section = 1 }, out _));
                Assert.Equal(0, register.Device.AddItem(new InposItem { Name = "Süt", UnitPrice = 2500, Section = 1 }, out _));
                Assert.Equal(0, register.Device.AddPayment(InposPaymentType.CreditCard, 2000, 0));
                // The open sale's receipt, Z and EruNo numbers go into the journal so that the
                // agent can match that sale to this job.
                register.Device.GetSale(out _, out _, out var receipt);
                // Closes the test's own session so that the agent opens the device itself.
                register.Session.Disconnect();
                // The journal records items and discount as done and the payment at index 0, the
                // card, as sent, so only the cash part remains.
                new FileJobJournal(AgentSettings.DataDirectory).Save(new JobProgress { JobId = "yarim-1", JobJson = json, Step = SaleRunner.StepPayment,
                    ReceiptNo = receipt.ReceiptNo, ZNo = receipt.ZNo, EruNo = receipt.EruNo, ItemsSent = 2, DiscountDone = true, PaymentIndex = 0, PaymentSent = true });

                using (var cloud = new Cloud(register.Port))
                using (var host = new AgentHost(Cashier(cloud)))
                {
                    host.Start();
                    Assert.True(Until(() => cloud.Result("yarim-1") != null), host.Log.Tail(30));
                    var result = JObject.Parse(cloud.Result("yarim-1"));
                    Assert.Equal("basildi", (string)result["outcome"]);
                    Assert.Equal((int)receipt.ReceiptNo, (int)result["fNo"]);
                    // fNo equals the interrupted receipt's number, and the card total stays 2000,
                    // so the card was not charged again. A null journal shows the job was closed
                    // out.
                    Assert.Equal(2000, (long)register.State["Receipts"].Last["Totals"]["Card"]);
                    Assert.Null(host.Journal.Load());
                }
            }
        }

        [Fact]
        public void ReconnectOpensTheDeviceAgainAndSignOutAsksForALogin()
        {
            ClearData();
            using (var register = new Register())
            using (var cloud = new Cloud(register.Port))
            using (var host = new AgentHost(Cashier(cloud)))
            using (var main = new MainForm(host, () => { }))
            {
                // Returns the whole log as lines; seen records how long the log was before the
                // click, so only later lines are searched.
                string[] Log() => host.Log.Tail(int.MaxValue).Split('\n');
                main.Show();
                host.Start();
                Assert.True(Until(() => host.Session.Connected), host.Log.Tail(30));
                int seen = Log().Length;
                ((Button)Find(main, "Yeniden bağlan")).PerformClick();
                // Singleline lets .* span lines, so the close message must come before a new
                // connection message, in that order.
                Assert.True(Until(() => Regex.IsMatch(string.Join("\n", Log().Skip(seen)), "bağlantısı kapatıldı.*Bağlandı: inPOS", RegexOptions.Singleline)), host.Log.Tail(30));

                // SignOut must remove the saved login from disk as well, since AgentSettings.Load
                // reads it back from there.
                host.SignOut();
                Assert.False(AgentSettings.Load().HasLogin);
                Assert.True(Until(() => host.Status.SelneNo == "SelneNo girişi yapılmadı."), host.Log.Tail(30));
                // ShowStatus is called directly to refresh the window before looking for the login
                // button.
                main.ShowStatus(host.Status);
                Assert.NotNull(Find(main, "SelneNo'a giriş yap"));
                // AllowClose is set before the using block disposes the form.
                main.AllowClose = true;
            }
        }

        /// <summary>
        /// The first call, without a branch, only asks for one and saves nothing. The second passes
        /// a username with a leading space; it must be saved trimmed, with the password protected
        /// and the branch name readable through AgentSettings.Load.
        /// </summary>
        [Fact]
        public async System.Threading.Tasks.Task LoginThroughTheHostSavesTheUserAndItsBranch()
        {
            ClearData();
            using (var cloud = new Cloud())
            using (var host = new AgentHost(new AgentSettings { ApiBaseUrl = cloud.Url }))
            {
                Assert.True((await host.LoginAsync("teknik@selneno.example", "teknik1234", null)).RequiresBranchSelection);
                Assert.False(host.Settings.HasLogin);
                await host.LoginAsync(" teknik@selneno.example", "teknik1234", "kadikoy");
                Assert.Equal("teknik@selneno.example", host.Settings.Username);
                Assert.Equal("teknik1234", Secrets.Unprotect(host.Settings.PasswordProtected));
                Assert.Equal("Kadıköy Şubesi", AgentSettings.Load().BranchName);
                Assert.True(host.Technician);
                // This technician's branch has no devices, so the list is empty.
                Assert.Empty(await host.DevicesAsync());
            }
        }

        [Fact]
        public void LibraryCheckPassesWithTheStandInsAndNamesAMissingFile()
        {
            var dir = Paths.Temp();
            // A complete install exits with 0, and the report's last line is the success line.
            Assert.Equal(0, Main("--kitaplik-denetimi", Path.Combine(dir, "ok.txt")));
            Assert.StartsWith("SONUÇ: kurulum tamam", File.ReadAllLines(Path.Combine(dir, "ok.txt")).Last());
            Assert.Contains("inposext.dll sürümü: stand-in 1.0", File.ReadAllText(Path.Combine(dir, "ok.txt")));

            // Renaming the Qt library makes it missing for the second run. finally restores the
            // name so that later tests which run the program still find it.
            var qt = Path.Combine(Dir, "QtNetwork4.dll");
            File.Move(qt, qt + ".yok");
            try
            {
                Assert.Equal(1, Main("--kitaplik-denetimi", Path.Combine(dir, "eksik.txt")));
                var report = File.ReadAllText(Path.Combine(dir, "eksik.txt"));
                Assert.Contains("EKSİK: QtNetwork4.dll", report);
                Assert.Contains("Program klasöründe eksik dosya: QtNetwork4.dll", report);
                Assert.Contains("SONUÇ: SORUN VAR", report);
            }
            finally { File.Move(qt + ".yok", qt); }
        }

        /// <summary>
        /// Without a saved login, the window shows even when asked to start hidden. With a login
        /// and a device serial, it stays hidden and the tray shows the starting text.
        /// </summary>
        [Fact]
        public void TrayShowsTheWindowOnFirstRunAndStaysHiddenAtSignIn()
        {
            ClearData();
            using (var host = new AgentHost(new AgentSettings()))
            {
                var first = new TrayApp(host, startHidden: true);
                Assert.True(first.Main.Visible);
                first.Quit();
            }
            using (var host = new AgentHost(new AgentSettings { Username = "kasa1", PasswordProtected = "x", DeviceSerial = Register.Serial }))
            {
                var hidden = new TrayApp(host, startHidden: true);
                Assert.False(hidden.Main.Visible);
                Assert.Equal("BrideTra — başlıyor", hidden.TrayText);
                hidden.Quit();
            }
        }

        /// <summary>
        /// The host here is not a technician. Saving the settings connects straight to the
        /// Register's port, with no Cloud started, and the status button then reads the register's
        /// state.
        /// </summary>
        [Fact]
        public void TechnicianScreenIsRefusedToOthersAndReadsTheRegistersState()
        {
            ClearData();
            using (var register = new Register())
            using (var host = new AgentHost(new AgentSettings { Username = "kasa1@magaza.example", PasswordProtected = "x", DeviceSerial = Register.Serial, DeviceIp = "127.0.0.1", DevicePort = register.Port }))
            using (var tech = new TechForm(host))
            {
                Assert.False(host.Technician);
                host.Start();
                tech.Show();
                // The output box is the first child of the group captioned "Sonuç".
                var output = Find(tech, "Sonuç").Controls[0];
                // DoEvents handles pending window messages so that the box's text is updated while
                // the test thread waits in Until.
                bool Shows(string text) { Application.DoEvents(); return output.Text.Contains(text); }
                ((Button)Find(tech, "Kaydet ve bağlan")).PerformClick();
                Assert.True(Until(() => Shows("Bağlandı.")), output.Text);
                ((Button)Find(tech, "Cihaz durumu (ecr / satış)")).PerformClick();
                Assert.True(Until(() => Shows("Idle (satışa hazır)")), output.Text);
            }
        }

        /// <summary>
        /// The install control is hidden by default. PreviewRequirements with a missing runtime
        /// flagged makes it visible after ShowStatus, and the batch file must be present in the
        /// program directory.
        /// </summary>
        [Fact]
        public void MainWindowOffersTheInstallerOnlyWhenARuntimeIsMissing()
        {
            using (var host = new AgentHost(new AgentSettings()))
            using (var main = new MainForm(host, () => { }))
            {
                Control Install() => Find(main, "Gerekenleri kur");
                main.Show();
                Assert.False(Install().Visible);
                host.PreviewRequirements(new BrideTra.Core.Util.RuntimeVerdict { NeedsVc2010 = true });
                main.ShowStatus(host.Status);
                Assert.True(Install().Visible);
                Assert.True(File.Exists(Path.Combine(Dir, "gereksinimleri-kur.bat")));
                main.AllowClose = true;
            }
        }

        /// <summary>
        /// Depth-first search: each child is checked, then its own children, before the next
        /// sibling. Select is lazy, so FirstOrDefault stops at the first match and returns null
        /// when nothing matches.
        /// </summary>
        static Control Find(Control parent, string text)
            => parent.Controls.Cast<Control>().Select(c => c.Text == text ? c : Find(c, text)).FirstOrDefault(c => c != null);

        /// <summary>
        /// The scale argument 1 appears as %100 in the report lines and as -100 in the capture file
        /// names.
        /// </summary>
        [Fact]
        public void WindowCheckWritesEveryWindowAtTheGivenScale()
        {
            var dir = Paths.Temp();
            Main("--pencere-denemesi", dir, "1");
            var report = File.ReadAllText(Path.Combine(dir, "rapor.txt"));
            Assert.Contains("%100 ana-pencere:", report);
            Assert.Contains("%100 teknik-5:", report);
            Assert.DoesNotContain("HATA", report);
            Assert.True(File.Exists(Path.Combine(dir, "cihaz-sec-100.png")));
        }

        [Fact]
        public void TrayCheckWithAForcedScaleWritesItsReportAndCaptures()
        {
            var dir = Paths.Temp();
            // The scale is given with a comma, "1,5", and must be read as 1.5.
            int code = Main("--olcek", "1,5", "--tepsi-denemesi", dir);
            Assert.Equal(1.5f, Ui.Scale);
            // Ui.Scale is static, so it is set back to 1 to keep later tests from running scaled.
            Ui.Scale = 1f;
            var report = File.ReadAllLines(Path.Combine(dir, "rapor.txt"));
            Assert.Contains(report, l => l.StartsWith("TAMAM  Başlangıç: pencere gizli"));
            Assert.Contains(report, l => l.StartsWith("TAMAM  İkinci açılış sinyali gönderildi"));
            Assert.Contains(report, l => l.StartsWith("TAMAM  3-ekran-disindan: ekranda"));
            Assert.StartsWith("SONUÇ:", report.Last());
            // The exit code follows the report's last line: 0 only for the success result, 1
            // otherwise.
            Assert.Equal(report.Last().StartsWith("SONUÇ: TAMAM") ? 0 : 1, code);
            // Exactly three screenshots are expected.
            Assert.Equal(3, Directory.GetFiles(dir, "*.png").Length);
        }
    }
}
