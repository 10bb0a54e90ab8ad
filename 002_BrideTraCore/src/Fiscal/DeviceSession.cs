/*
 * Manages one session with a fiscal device behind IInposDevice. Connect validates the chosen
 * serial and port, opens the link and checks that the device reports the same serial. It then
 * caches the device tables through ReadInfo. KeepAlive later probes the device state and tries one
 * Reconnect before marking the session dead. ConnectError turns failure codes into Turkish user
 * messages kept in LastError, using the classifiers, texts and acquirer lookups of InposCodes,
 * while the other classes only hold sale, receipt, item, invoice and section data.
 */
using System;
using System.Linq;

namespace BrideTra.Core.Fiscal
{
    /// <summary>
    /// Cihazla kurulan oturum. Kopunca Reconnect denenir.
    /// </summary>
    public sealed class DeviceSession
    {
        /// <summary>
        /// Falls back to a delegate that does nothing, so a null logger is allowed and every call
        /// site can invoke _log without a check.
        /// </summary>
        private readonly Action<string> _log;
        /// <summary>
        /// Invoked on every Connect and Reconnect rather than once, so the timeout can change
        /// between calls; when null is passed the delegate returns 3000 ms.
        /// </summary>
        private readonly Func<int> _connectTimeoutMs;
        /// <summary>
        /// The same instance lives as long as the session; ReadInfo fills it, and MealApps,
        /// BankApps and Describe read from it.
        /// </summary>
        public DeviceTables Tables { get; } = new DeviceTables();
        /// <summary>
        /// Stays empty until a Connect passes all checks; it then holds the trimmed upper-case
        /// serial that was requested, not the text the device reported.
        /// </summary>
        public string Serial { get; private set; } = string.Empty;
        public string SdkVersion { get; private set; } = string.Empty;
        /// <summary>
        /// Set by each failing path of Connect and KeepAlive and cleared by a successful Connect;
        /// read it after a non-Ok code or a false result.
        /// </summary>
        public string LastError { get; private set; } = string.Empty;

        public DeviceSession(IInposDevice device, Action<string> log, Func<int> connectTimeoutMs = null)
        {
            Device = device;
            _log = log ?? (_ => { });
            _connectTimeoutMs = connectTimeoutMs ?? (() => 3000);
        }

        public IInposDevice Device { get; }
        public bool Connected { get; private set; }
        public ConnectionPlan Plan { get; private set; }

        /// <summary>
        /// Bilgisayarın IP/port'unda dinleyen cihaza, seçilen pos cihazının sicil numarasını yollayarak bağlanır. Cihaz önce
        /// inposgmp3.exe ile bu bilgisayara eşlenmiş olmalı.
        /// </summary>
        public int Connect(ConnectionPlan plan, string serial)
        {
            // Closing any earlier session first also resets Connected to false, so every early
            // return below leaves the session disconnected.
            Disconnect();
            // Plan is stored before validation so ConnectError and Describe can still name the
            // address when this attempt fails.
            Plan = plan;
            // Example: " ab12cd34ef56 " becomes "AB12CD34EF56" and passes the 12-character check;
            // null becomes an empty string and gets the "no device selected" message.
            serial = (serial ?? string.Empty).Trim().ToUpperInvariant();
            if (serial.Length != 12)
            {
                LastError = serial.Length == 0
                    ? "Cihaz seçilmedi (SelneNo panelindeki inPOS cihazının sicil no'su gerekli)."
                    : $"Sicil no 12 karakter olmalı ({serial}).";
                return InposCodes.InvalidArgument;
            }

            // Only 1 to 65535, the valid TCP port range, is accepted; 0 means no port was
            // configured.
            if (plan.Port <= 0 || plan.Port > 65535)
            {
                LastError = "Port tanımlı değil (SelneNo panelinde kasa bilgisayarının IP + port'u).";
                return InposCodes.InvalidArgument;
            }

            // Application number, serial, listen address and port come from the plan, and the
            // timeout is read fresh from the delegate.
            var code = Device.Connect(plan.ApplicationNo, serial, plan.ListenIp, plan.Port, _connectTimeoutMs());
            if (code != InposCodes.Ok)
            {
                LastError = ConnectError(code, plan, serial);
                return code;
            }

            // Okunan sicil seçileninkiyle uyuşmuyorsa yanlış cihaza bağlanmışız demektir — bağlantıyı kes ve uyar
            if (Device.SerialNo(out var actualSerial) == InposCodes.Ok
                && actualSerial.Length > 0
                && !string.Equals(actualSerial.Trim(), serial, StringComparison.OrdinalIgnoreCase))
            {
                // The serial check only runs when SerialNo succeeds and returns text, so a failed
                // or empty read lets the connection stand. The device is closed directly because
                // Connected is still false and Disconnect would skip Close.
                Device.Close();
                LastError = $"Bağlanan cihazın sicil no'su {actualSerial}, bu bilgisayar için seçilen {serial}. Doğru cihazı seçin.";
                return InposCodes.InvalidArgument;
            }

            Serial = serial;
            try
            {
                // Reading Version is guarded so a throwing getter cannot undo a good connection;
                // the version then shows as empty.
                SdkVersion = Device.Version ?? string.Empty;
            }
            catch (Exception)
            {
                SdkVersion = string.Empty;
            }

            // Connected is set before ReadInfo so the session already counts as open while tables
            // are read; nothing from ReadInfo changes the Ok that is returned.
            Connected = true;
            LastError = string.Empty;
            ReadInfo();
            _log($"Bağlandı: inPOS {Serial} ({plan}, uygulama no {plan.ApplicationNo}, SDK {SdkVersion}).");
            return InposCodes.Ok;
        }

        /// <summary>Cihaz tablolarını okuyup önbelleğe alır.</summary>
        public void ReadInfo()
        {
            // Fills the session's shared Tables object from the device and passes the session
            // logger along.
            SaleRunner.ReadTables(Device, Tables, _log);
        }

        public void Disconnect()
        {
            // Close runs only for an open session, so repeated Disconnect calls log once and do
            // not close the device again.
            if (Connected)
            {
                Device.Close();
                _log("Cihaz bağlantısı kapatıldı.");
            }

            Connected = false;
        }

        /// <summary>
        /// Oturumun yasadigini kontrol eder. Sadece cihaz durumu okunur. Yanıt yoksa Reconnect ile baglanti tazelenir.
        /// </summary>
        public bool KeepAlive(int stateTimeoutMs, out EcrState state)
        {
            // Assigned first because the out parameter must be set on the early return;
            // Initialization is also the state that counts as not alive.
            state = EcrState.Initialization;
            if (!Connected)
            {
                return false;
            }

            // The third output of GetState is discarded. An Ok code with Initialization state is
            // treated like no answer and also leads to the reconnect below.
            var code = Device.GetState(stateTimeoutMs, out state, out _);
            if (code == InposCodes.Ok && state != EcrState.Initialization)
            {
                return true;
            }

            _log($"Cihaz yanıt vermiyor ({InposCodes.Describe(code)}) — yeniden bağlanılıyor.");
            // Only one reconnect is tried. The assignment inside the next condition keeps code
            // equal to the step that failed, so ConnectError describes the real failure: a failed
            // Reconnect reports its own code, a failed state read after a good reconnect reports
            // the read's code.
            code = Device.Reconnect(_connectTimeoutMs());
            // After reconnecting, any state is accepted as long as GetState returns Ok.
            if (code == InposCodes.Ok && (code = Device.GetState(stateTimeoutMs, out state, out _)) == InposCodes.Ok)
            {
                return true;
            }

            // The session is marked closed without calling Close; later KeepAlive calls return
            // false at once until Connect runs again.
            Connected = false;
            LastError = ConnectError(code, Plan, Serial);
            return false;
        }

        /// <summary>Yemek kartı odemelerinde kullanılabilen aracı numaralari (10000'den büyük olanlar).</summary>
        public System.Collections.Generic.IEnumerable<int> MealApps => Tables.MealAcquirers;
        /// <summary>Banka odemelerinde kullanılabilen aracı numaraları (1-9999).</summary>
        public System.Collections.Generic.IEnumerable<int> BankApps => Tables.BankAcquirers;

        /// <summary>
        /// Checks run in a fixed order and the first match wins: connection or timeout codes get a
        /// network and firewall hint, pairing codes a re-pairing hint, NoResponse a library load
        /// hint, InvalidArgument the serial and address, anything else the generic Describe text. A
        /// null plan interpolates as empty text, and ApplicationNo is read with the
        /// null-conditional operator.
        /// </summary>
        public static string ConnectError(int code, ConnectionPlan plan, string serial)
        {
            if (code == InposCodes.Connection || code == InposCodes.OperationTimeout)
            {
                return $"Cihaz bağlanmadı: program {plan} adresinde cihazı bekliyor. Cihaz açık ve ağa bağlı mı, bu bilgisayarın IP:port'una " +
                       "inposgmp3.exe ile eşlendi mi, Windows güvenlik duvarı bu porta izin veriyor mu?";
            }

            if (InposCodes.IsPairing(code))
            {
                return $"{InposCodes.Describe(code)}. inposgmp3.exe ile cihazı bu bilgisayara ({plan}, uygulama no {plan?.ApplicationNo}) yeniden eşleyin.";
            }

            if (code == InposCodes.NoResponse)
            {
                return "inPOS kitaplığı çalıştırılamadı (inposext.dll / Visual C++ 2010 x86 çalışma zamanı).";
            }

            if (code == InposCodes.InvalidArgument)
            {
                return $"Bağlantı bilgisi geçersiz (sicil {serial}, adres {plan}).";
            }

            return $"Cihaza bağlanılamadı: {InposCodes.Describe(code)}";
        }

        /// <summary>Cihaz durum özeti.</summary>
        public string Describe()
        {
            var t = Tables;
            var lines = new System.Collections.Generic.List<string>
            {
                $"Cihaz: inPOS (M530)  Sicil: {Serial}  SDK: {SdkVersion}",
                $"Bağlantı: program {Plan} adresinde dinliyor, uygulama no {Plan?.ApplicationNo}   Z no: {t.ZNo}   " +
                $"Satış limiti: {JobPlanner.Money(t.SaleLimit)}",
                "Kısımlar:"
            };
            // A section with an empty name and VAT rate 0 is listed as undefined, which is exactly
            // the case DeviceTables.Defined leaves out; any other section has its name
            // left-aligned in 20 characters before the formatted rate.
            lines.AddRange(t.Sections.Select(s => s.Name.Length == 0 && s.VatRate == 0
                ? $"  {s.No}. (tanımsız)"
                : $"  {s.No}. {s.Name,-20} KDV {DeviceTables.FormatRate(s.VatRate)}"));
            // Bank acquirers are listed by name only, while meal acquirers on the next line also
            // show their numeric id in parentheses; an empty list prints "yok".
            lines.Add("Banka uygulamaları: " + (t.BankAcquirers.Any() ? string.Join(", ", t.BankAcquirers.Select(InposCodes.AcquirerName)) : "yok"));
            lines.Add("Yemek kartları: " + (t.MealAcquirers.Any() ? string.Join(", ", t.MealAcquirers.Select(a => $"{InposCodes.AcquirerName(a)} ({a})")) : "yok"));
            return string.Join(Environment.NewLine, lines);
        }
    }

    /// <summary>
    /// Paid is computed on each read rather than stored, so it always matches the four payment
    /// fields, e.g. Cash 500 and Card 1000 with Meal and Other at 0 give 1500.
    /// </summary>
    public sealed class SaleTotals
    {
        public int ItemCount { get; set; }
        public long TotalAmount { get; set; }
        public long TotalVat { get; set; }
        public long AmountToPay { get; set; }
        public long Cash { get; set; }
        public long Card { get; set; }
        public long Meal { get; set; }
        public long Other { get; set; }
        public long Paid => Cash + Card + Meal + Other;
        public System.Collections.Generic.List<AcquirerAmount> CardAcquirers { get; } = new System.Collections.Generic.List<AcquirerAmount>();
        public System.Collections.Generic.List<AcquirerAmount> MealAcquirers { get; } = new System.Collections.Generic.List<AcquirerAmount>();

        public SaleTotals Copy()
        {
            // MemberwiseClone copies the scalar fields, but the copy shares the same CardAcquirers
            // and MealAcquirers list instances, so adding to one copy's list shows in both.
            return (SaleTotals)MemberwiseClone();
        }

        public override string ToString()
        {
            return $"kalem {ItemCount}, toplam {TotalAmount}, tahsil {AmountToPay}, nakit {Cash}, kart {Card}, yemek {Meal}, diğer {Other}";
        }
    }

    public sealed class AcquirerAmount
    {
        public int Id { get; set; }
        public long Amount { get; set; }
    }

    /// <summary>Bir fişin kimlik bilgileri.</summary>
    public sealed class ReceiptRef
    {
        public uint ReceiptNo { get; set; }
        public uint ZNo { get; set; }
        public uint EruNo { get; set; }
        public uint DateTime { get; set; }
        /// <summary>
        /// A reference counts as set when either the receipt number or the Z number is nonzero.
        /// </summary>
        public bool IsSet => ReceiptNo != 0 || ZNo != 0;
        public bool SameAs(ReceiptRef other)
        {
            // Only receipt and Z numbers are compared, so EruNo and DateTime are ignored; a null
            // argument gives false.
            return other != null && other.ReceiptNo == ReceiptNo && other.ZNo == ZNo;
        }

        public override string ToString()
        {
            return $"Z {ZNo} / Fiş {ReceiptNo}";
        }
    }

    /// <summary>Cihaza girilecek bir satış kalemi.</summary>
    public sealed class InposItem
    {
        public string Name { get; set; } = string.Empty;
        /// <summary>
        /// Quantity in thousandths: the default 1000 means one unit.
        /// </summary>
        public uint Multiplier { get; set; } = 1000;
        public long UnitPrice { get; set; }
        public long DiscountAmount { get; set; }
        public int Section { get; set; }
        /// <summary>
        /// Integer arithmetic truncates: UnitPrice 333 with Multiplier 1500 gives 499500 / 1000 =
        /// 499, and with DiscountAmount 20 the result is 479.
        /// </summary>
        public long Amount => UnitPrice * Multiplier / 1000 - DiscountAmount;
    }

    /// <summary>Faturalı satış bilgileri.</summary>
    public sealed class InvoiceData
    {
        public int InvoiceType { get; set; }
        public string CustomerNo { get; set; } = string.Empty;
        public string InvoiceNo { get; set; } = string.Empty;
        public int NoType { get; set; }
        public int SlipCount { get; set; } = 1;
        public bool PrintDeliveryNote { get; set; }
    }

    /// <summary>Cihazın kısım tablosundaki bir satır.</summary>
    public sealed class SectionInfo
    {
        public int No { get; set; }
        public int VatRate { get; set; }
        public string Name { get; set; } = string.Empty;
    }

    /// <summary>inPOS hata kodları.</summary>
    public static class InposCodes
    {
        public const int Ok = 0;
        public const int NotInitialized = 1;
        public const int Connection = 2;
        public const int NullArgument = 3;
        public const int InvalidArgument = 4;
        public const int MessageParsing = 5;
        public const int InvalidEcrState = 6;
        public const int InvalidSaleState = 7;
        public const int InvalidOperation = 8;
        public const int NoPaper = 9;
        public const int Gmp3Pairing = 10;
        public const int Gmp3Encryption = 11;
        public const int Gmp3Packet = 12;
        public const int Gmp3ApplicationHash = 13;
        public const int ExternalPrinter = 14;
        public const int ReportPrinting = 15;
        public const int PayloadSize = 16;
        public const int TsmConnection = 17;
        public const int OperationTimeout = 100;
        public const int SaleNotFinished = 101;
        /// <summary>inPOS kitaplığından yanıt alınamadı.</summary>
        public const int NoResponse = 1001;

        /// <summary>
        /// Marks results where the command may or may not have reached the device. The set matches
        /// NeedsReconnect plus MessageParsing, the case where a reply arrived but could not be
        /// read.
        /// </summary>
        public static bool IsUncertain(int code)
        {
            // komutun cihaza gidip gitmediğini kesin bilemeyiz
            return code == Connection || code == NotInitialized || code == OperationTimeout || code == NoResponse
                || code == MessageParsing || code == Gmp3Packet || code == Gmp3Encryption;
        }

        /// <summary>
        /// The same codes as IsUncertain without MessageParsing.
        /// </summary>
        public static bool NeedsReconnect(int code)
        {
            return code == Connection || code == NotInitialized || code == OperationTimeout || code == NoResponse
                   || code == Gmp3Packet || code == Gmp3Encryption;
        }

        /// <summary>Eslesme/sifreleme bozuldu — tekrar gondermek ise yaramaz, kisi cihazi yeniden eslemeli.</summary>
        public static bool IsPairing(int code)
        {
            // For these codes Describe's texts point to re-pairing or renewing the application
            // pairing.
            return code == Gmp3Pairing || code == Gmp3ApplicationHash;
        }

        public static string Describe(int code)
        {
            // Unknown codes fall through to a message carrying the number, so codes outside this
            // list still display.
            switch (code)
            {
                case Ok: return "Başarılı";
                case NotInitialized: return "Cihaz bağlantısı kurulmadı (Initialize)";
                case Connection: return "Cihazla bağlantı yok / koptu";
                case NullArgument: return "Eksik parametre";
                case InvalidArgument: return "Geçersiz parametre";
                case MessageParsing: return "Cihaz yanıtı çözülemedi";
                case InvalidEcrState: return "Cihaz bu işlem için uygun ekranda değil";
                case InvalidSaleState: return "Satış bu işlem için uygun durumda değil";
                case InvalidOperation: return "Cihaz işlemi kabul etmedi";
                case NoPaper: return "Yazıcıda kağıt yok";
                case Gmp3Pairing: return "GMP3 eşleme hatası (inposgmp3.exe ile yeniden eşleyin)";
                case Gmp3Encryption: return "GMP3 şifreleme hatası";
                case Gmp3Packet: return "GMP3 paket hatası";
                case Gmp3ApplicationHash: return "Uygulama doğrulanamadı (App Hash) — cihazdaki harici uygulama eşlemesini yenileyin";
                case ExternalPrinter: return "Harici yazıcı hatası";
                case ReportPrinting: return "Rapor basılamadı";
                case PayloadSize: return "Veri boyutu hatası";
                case TsmConnection: return "TSM bağlantı hatası";
                case OperationTimeout: return "Cihaz zamanında yanıt vermedi";
                case SaleNotFinished: return "Fiş basımı henüz bitmedi";
                case NoResponse: return "inPOS kitaplığından yanıt alınamadı";
                default: return $"inPOS hata kodu {code}";
            }
        }

        public static string StateText(EcrState state)
        {
            // Unlisted enum values fall back to the enum member name.
            switch (state)
            {
                case EcrState.Initialization: return "bağlantı bekliyor";
                case EcrState.Idle: return "satışa hazır";
                case EcrState.NotUsable: return "kullanılamaz (servis / yazıcı)";
                case EcrState.Error: return "hata ekranında";
                case EcrState.Login: return "kasiyer girişi ekranında";
                case EcrState.Sale: return "satışta";
                case EcrState.SaleWithInvoice: return "faturalı satış bilgisi bekliyor";
                case EcrState.MainMenu: return "ana menüde";
                case EcrState.Reports: return "raporlar menüsünde";
                case EcrState.ZReportRequired: return "Z raporu istiyor";
                case EcrState.PrintingMerchantSlip: return "işyeri nüshası basıyor";
                case EcrState.InsertedCardCheck: return "takılı kart kontrolünde";
                case EcrState.PaymentApplicationActive: return "ödeme uygulamasında";
                case EcrState.SaleWithCardPaymentCanceled: return "kart ödemesi iptali için kart bekliyor";
                case EcrState.MealcardApplicationSelection: return "yemek kartı seçiminde";
                default: return state.ToString();
            }
        }

        public static string AcquirerName(int id)
        {
            // The meal table is searched before the bank table; an id in neither gets a generic
            // label, e.g. 99999 gives "Aracı 99999".
            return MealAcquirers.TryGetValue(id, out var meal)
                ? meal
                : Banks.TryGetValue(id, out var bank) ? bank : $"Aracı {id}";
        }

        /// <summary>Yemek kartı aracı no → adı.</summary>
        public static readonly System.Collections.Generic.IReadOnlyDictionary<int, string> MealAcquirers =
            new System.Collections.Generic.Dictionary<int, string>
            {
                [10001] = "MetropolCard",
                [10002] = "Multinet",
                [10003] = "Setcard",
                [10004] = "Sodexo",
                [10005] = "Edenred",
                [10006] = "TokenFlex",
                [10007] = "Paycell",
                [10008] = "iWallet"
            };

        /// <summary>Banka aracı no → adı.</summary>
        public static readonly System.Collections.Generic.IReadOnlyDictionary<int, string> Banks =
            new System.Collections.Generic.Dictionary<int, string>
            {
                [1] = "Merkez Bankası",
                [10] = "Ziraat Bankası",
                [12] = "Halkbank",
                [15] = "Vakıfbank",
                [32] = "TEB",
                [46] = "Akbank",
                [59] = "Şekerbank",
                [62] = "Garanti BBVA",
                [64] = "İş Bankası",
                [67] = "Yapı Kredi",
                [111] = "QNB",
                [134] = "Denizbank",
                [135] = "Anadolubank",
                [203] = "Albaraka Türk",
                [205] = "Kuveyt Türk"
            };

        /// <summary>Yemek sağlayıcı adından aracı no tahmini — bulunamazsa 0.</summary>
        public static int MealAcquirerOf(string providerOrLabel)
        {
            // Null becomes empty, and invariant lower-casing keeps the match independent of
            // culture rules such as the Turkish dotless i.
            var key = (providerOrLabel ?? string.Empty).Trim().ToLowerInvariant();
            // Input shorter than three characters after trimming returns 0 without any matching.
            if (key.Length < 3) return 0;
            // Fragments are tried in array order and the first one contained in the key wins;
            // several fragments map to the same id, and FirstOrDefault yields 0 when none match.
            return new[] { ("metropol", 10001), ("multinet", 10002), ("setcard", 10003), ("sodexo", 10004), ("pluxee", 10004),
                ("edenred", 10005), ("ticket", 10005), ("tokenflex", 10006), ("token", 10006), ("paycell", 10007), ("iwallet", 10008) }
                .Where(a => key.Contains(a.Item1)).Select(a => a.Item2).FirstOrDefault();
        }
    }
}
