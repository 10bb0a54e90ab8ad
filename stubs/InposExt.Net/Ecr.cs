// Stand-in for the inPOS SDK's managed wrapper (InposExt.Net.dll) and the fiscal register behind
// it, for running BrideTra where neither can be had. The register keeps its state in a JSON file
// (INPOS_STUB_STATE, default: inpos-register.json in the temp folder), so an open sale survives a
// restart as on a real register. The SDK's native library (inposext.dll) is called for its
// version, so a missing or foreign native file fails here as it would with the real wrapper.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using Newtonsoft.Json;

namespace InposExt.Net
{
    public sealed class Item
    {
        public string Name { get; set; } = "";
        public uint Multiplier { get; set; } = 1000;
        public long UnitPrice { get; set; }
        public long Discount { get; set; }
        public int Section { get; set; }
        public int Vat { get; set; }
        public long Amount => UnitPrice * Multiplier / 1000 - Discount;
    }

    public sealed class Payment
    {
        public int Type { get; set; }
        public long Amount { get; set; }
        public int Acquirer { get; set; }
    }

    public sealed class ReceiptId
    {
        public uint ReceiptNo { get; set; }
        public uint ZNo { get; set; }
        public uint EruNo { get; set; }
        public uint DateTime { get; set; }
    }

    public sealed class Totals
    {
        public int ItemCount { get; set; }
        public long TotalAmount { get; set; }
        public long TotalVat { get; set; }
        public long AmountToPay { get; set; }
        public long Cash { get; set; }
        public long Card { get; set; }
        public long Meal { get; set; }
        public Dictionary<int, long> CardAcquirers { get; set; } = new Dictionary<int, long>();
        public Dictionary<int, long> MealAcquirers { get; set; } = new Dictionary<int, long>();
        public long Paid => Cash + Card + Meal;
    }

    public sealed class Invoice
    {
        public int Type { get; set; }
        public string CustomerNo { get; set; } = "";
        public string InvoiceNo { get; set; } = "";
        public int NoType { get; set; }
        public int SlipCount { get; set; } = 1;
    }

    public sealed class Section
    {
        public string Name { get; set; } = "";
        public int Vat { get; set; }
    }

    /// <summary>The register's memory, as written to the state file.</summary>
    public sealed class Register
    {
        public string Serial { get; set; } = "T60008670445";
        public int ApplicationNo { get; set; } = 1;
        public List<Section> Sections { get; set; } = new List<Section>
        {
            new Section { Name = "GIDA", Vat = 100 }, new Section { Name = "GENEL", Vat = 2000 },
            new Section { Name = "TEMEL GIDA", Vat = 1000 }, new Section(), new Section(), new Section(), new Section(), new Section()
        };
        public List<int> Acquirers { get; set; } = new List<int> { 46, 62, 10002, 10004 };
        public long SaleLimit { get; set; } = 1000000;
        public uint ZNo { get; set; } = 1;
        public uint ReceiptCounter { get; set; }
        public uint EruCounter { get; set; }
        public int Ecr { get; set; } = 1;
        public int SaleState { get; set; }
        public bool KeysBlocked { get; set; }
        public string Cashier { get; set; } = "";
        public OpenSale Sale { get; set; }
        public List<Closed> Receipts { get; set; } = new List<Closed>();
    }

    public sealed class OpenSale
    {
        public bool Invoice { get; set; }
        public ReceiptId Receipt { get; set; }
        public List<Item> Items { get; set; } = new List<Item>();
        public long ReceiptDiscount { get; set; }
        public List<Payment> Payments { get; set; } = new List<Payment>();
    }

    public sealed class Closed
    {
        public ReceiptId Receipt { get; set; }
        public Totals Totals { get; set; }
    }

    /// <summary>One connection to one register. Codes: 0 ok, 2 connection, 4 invalid argument,
    /// 6 wrong register mode, 7 wrong sale state, 8 refused, 10 pairing, 100 timeout.</summary>
    public sealed class Ecr : IDisposable
    {
        // Register modes and sale states, by the SDK's numbers.
        const int Idle = 1, LoginMode = 4, InSale = 5, SaleWithInvoice = 6, MainMenu = 7, SaleWithCardPaymentCanceled = 13;
        const int WaitingForInput = 1, LimitReached = 7, UndefinedSection = 12, UndefinedVatRate = 13, InvalidAmount = 14;

        [DllImport("inposext.dll", EntryPoint = "inposext_version")]
        static extern IntPtr NativeVersion();

        static string _logDirectory;
        readonly string _path;
        TcpListener _listener;
        TcpClient _link;
        int _applicationNo, _port;
        string _listenIp;

        /// <summary>Loads the native library; throws as the real wrapper does when it cannot.</summary>
        public Ecr()
        {
            Version = Marshal.PtrToStringAnsi(NativeVersion()) ?? "";
            _path = Environment.GetEnvironmentVariable("INPOS_STUB_STATE");
            if (string.IsNullOrEmpty(_path)) _path = Path.Combine(Path.GetTempPath(), "inpos-register.json");
        }

        public string Version { get; }
        public int LastError { get; private set; }

        public static void SetLogDirectory(string folder) => _logDirectory = folder;

        /// <summary>Listens on listenIp:port; the register connects there and pairs if the application no is its own.</summary>
        public int Connect(int applicationNo, string serial, string listenIp, int port, int timeoutMs)
        {
            Close();
            _applicationNo = applicationNo; _listenIp = listenIp; _port = port;
            Log($"Connect {listenIp}:{port} app {applicationNo} serial {serial}");
            try
            {
                var address = IPAddress.Parse(listenIp);
                _listener = new TcpListener(address, port);
                _listener.Start();
                var to = IPAddress.Any.Equals(address) ? IPAddress.Loopback : address;
                _link = new TcpClient();
                var pending = _listener.AcceptTcpClientAsync();
                _link.Connect(to, port);
                if (!pending.Wait(Math.Max(1, timeoutMs))) { Close(); return Fail(100); }
                pending.Result.Close();
            }
            catch (Exception e) when (e is SocketException || e is FormatException || e is ArgumentException)
            {
                Close();
                return Fail(2);
            }
            if (Read().ApplicationNo != applicationNo) { Close(); return Fail(10); }
            return 0;
        }

        public int Reconnect(int timeoutMs) => _listenIp == null ? Fail(1) : Connect(_applicationNo, "", _listenIp, _port, timeoutMs);

        public void Close()
        {
            _link?.Close();
            _listener?.Stop();
            _link = null;
            _listener = null;
        }

        public void Dispose() => Close();

        public int GetState(int timeoutMs, out int ecr, out int sale)
        {
            ecr = 0; sale = 0;
            if (_link == null) return Fail(2);
            var r = Read();
            ecr = r.Ecr; sale = r.SaleState;
            return 0;
        }

        public int GetSale(int timeoutMs, out int state, out Totals totals, out ReceiptId receipt)
        {
            state = 0; totals = null; receipt = null;
            if (_link == null) return Fail(2);
            var r = Read();
            if (r.Sale == null) return Fail(6);
            state = r.SaleState; totals = TotalsOf(r.Sale); receipt = r.Sale.Receipt;
            return 0;
        }

        public int ReceiptData(ReceiptId receipt, int timeoutMs, out Totals totals)
        {
            totals = null;
            if (_link == null) return Fail(2);
            var closed = Read().Receipts.LastOrDefault(c => c.Receipt.ReceiptNo == receipt.ReceiptNo && c.Receipt.ZNo == receipt.ZNo);
            if (closed == null) return Fail(4);
            totals = closed.Totals;
            return 0;
        }

        public int Login(int timeoutMs) => Change(r => r.Ecr != LoginMode ? 6 : 0, r => r.Ecr = Idle);
        public int SetCashierName(string name, int timeoutMs) => Change(r => 0, r => r.Cashier = name ?? "");
        public int BlockKeys(int timeoutMs) => Change(r => 0, r => r.KeysBlocked = true);
        public int UnblockKeys(int timeoutMs) => Change(r => 0, r => r.KeysBlocked = false);

        public int StartSale(bool invoice, int timeoutMs) => Change(r => r.Ecr != Idle && r.Ecr != MainMenu ? 6 : 0, r =>
        {
            r.ReceiptCounter++;
            r.EruCounter++;
            r.Sale = new OpenSale
            {
                Invoice = invoice,
                Receipt = new ReceiptId { ReceiptNo = r.ReceiptCounter, ZNo = r.ZNo, EruNo = r.EruCounter, DateTime = (uint)DateTimeOffset.UtcNow.ToUnixTimeSeconds() }
            };
            r.Ecr = InSale;
            r.SaleState = WaitingForInput;
        });

        /// <summary>Adds the items in order, stopping at the first one the register refuses.</summary>
        public int AddItems(IList<Item> items, int timeoutMs, out Totals totals, out int added)
        {
            totals = null; added = 0;
            if (_link == null) return Fail(2);
            var r = Read();
            int code = 0;
            foreach (var item in items)
            {
                code = Add(r, item);
                if (code != 0) break;
                added++;
            }
            Write(r);
            if (r.Sale != null) totals = TotalsOf(r.Sale);
            return code == 0 ? 0 : Fail(code);
        }

        int Add(Register r, Item item)
        {
            if (r.Ecr != InSale || r.Sale == null) return 6;
            if (r.Sale.Payments.Count > 0) return 7;
            var sale = r.Sale;
            long due = sale.Items.Sum(i => i.Amount) - sale.ReceiptDiscount;
            if (item.UnitPrice == 0 && item.Discount > 0)
            {
                // A discount line: lowers what is due on the receipt, never to zero.
                if (item.Discount >= due) { r.SaleState = InvalidAmount; return 8; }
                sale.ReceiptDiscount += item.Discount;
                sale.Items.Add(new Item { Name = "INDIRIM", Section = item.Section });
                r.SaleState = WaitingForInput;
                return 0;
            }
            var section = item.Section >= 1 && item.Section <= 8 ? r.Sections[item.Section - 1] : null;
            if (section == null || section.Name.Length == 0 && section.Vat == 0) { r.SaleState = UndefinedSection; return 8; }
            if (section.Vat < 0 || section.Vat >= 10000) { r.SaleState = UndefinedVatRate; return 8; }
            if (item.Multiplier == 0 || item.UnitPrice <= 0 || item.Discount < 0 || item.Amount <= 0) { r.SaleState = InvalidAmount; return 8; }
            if (!sale.Invoice && r.SaleLimit > 0 && due + item.Amount > r.SaleLimit) { r.SaleState = LimitReached; return 8; }
            sale.Items.Add(new Item { Name = item.Name, Multiplier = item.Multiplier, UnitPrice = item.UnitPrice, Discount = item.Discount, Section = item.Section, Vat = section.Vat });
            r.SaleState = WaitingForInput;
            return 0;
        }

        /// <summary>Cash 1 may exceed what is due (change); card 0 and meal card 2 may not. Paid in full,
        /// a plain sale prints and closes; an invoice sale waits for EndSaleWithInvoice.</summary>
        public int AddPayment(int type, long amount, int acquirer, int timeoutMs) => Change(r =>
        {
            if (r.Ecr != InSale || r.Sale == null) return 6;
            var totals = TotalsOf(r.Sale);
            if (totals.ItemCount == 0) return 7;
            long rest = totals.AmountToPay - totals.Paid;
            if (amount <= 0 || type < 0 || type > 2 || type != 1 && amount > rest) return 4;
            if (type == 2 && (acquirer <= 10000 || !r.Acquirers.Contains(acquirer))) return 4;
            return 0;
        }, r =>
        {
            int bank = type == 0 ? r.Acquirers.FirstOrDefault(a => a > 0 && a < 10000) : acquirer;
            r.Sale.Payments.Add(new Payment { Type = type, Amount = amount, Acquirer = type == 1 ? 0 : bank });
            var totals = TotalsOf(r.Sale);
            if (totals.Paid < totals.AmountToPay) return;
            if (r.Sale.Invoice) r.Ecr = SaleWithInvoice;
            else CloseSale(r, totals);
        });

        public int EndSaleWithInvoice(Invoice invoice, int timeoutMs) => Change(r =>
        {
            if (r.Ecr != SaleWithInvoice) return 6;
            if (invoice == null || invoice.Type < 0 || invoice.Type > 2 || invoice.InvoiceNo.Length == 0 || invoice.InvoiceNo.Length > 16
                || invoice.CustomerNo.Length != (invoice.NoType == 1 ? 10 : 11)) return 4;
            return 0;
        }, r => CloseSale(r, TotalsOf(r.Sale)));

        /// <summary>Cancels the open sale. Unpaid or cash only, it closes with nothing paid; with a card or
        /// meal-card payment it waits for the card to be read for the refund (done on the keypad).</summary>
        public int CancelSale(int timeoutMs) => Change(r => r.Ecr != InSale || r.Sale == null ? 6 : 0, r =>
        {
            if (r.Sale.Payments.Any(p => p.Type != 1)) { r.Ecr = SaleWithCardPaymentCanceled; return; }
            r.Sale.Payments.Clear();
            CloseSale(r, TotalsOf(r.Sale));
        });

        void CloseSale(Register r, Totals totals)
        {
            r.Receipts.Add(new Closed { Receipt = r.Sale.Receipt, Totals = totals });
            if (r.Receipts.Count > 200) r.Receipts.RemoveAt(0);
            r.Sale = null;
            r.Ecr = Idle;
            r.SaleState = 0;
            Log($"receipt {r.Receipts.Last().Receipt.ReceiptNo} closed, paid {totals.Paid}");
        }

        public int SectionData(int no, int timeoutMs, out Section section)
        {
            section = null;
            if (_link == null) return Fail(2);
            if (no < 1 || no > 8) return Fail(4);
            section = Read().Sections[no - 1];
            return 0;
        }

        public int ActiveAcquirers(int timeoutMs, out List<int> ids)
        {
            ids = null;
            if (_link == null) return Fail(2);
            ids = Read().Acquirers.ToList();
            return 0;
        }

        public int SerialNo(int timeoutMs, out string serial)
        {
            serial = null;
            if (_link == null) return Fail(2);
            serial = Read().Serial;
            return 0;
        }

        public int CurrentZ(int timeoutMs, out uint z)
        {
            z = 0;
            if (_link == null) return Fail(2);
            z = Read().ZNo;
            return 0;
        }

        public int SaleLimit(int timeoutMs, out long limit)
        {
            limit = 0;
            if (_link == null) return Fail(2);
            limit = Read().SaleLimit;
            return 0;
        }

        static Totals TotalsOf(OpenSale sale)
        {
            var t = new Totals
            {
                ItemCount = sale.Items.Count,
                TotalAmount = sale.Items.Sum(i => i.Amount),
                TotalVat = sale.Items.Sum(i => i.Amount * i.Vat / (10000 + i.Vat)),
                Cash = sale.Payments.Where(p => p.Type == 1).Sum(p => p.Amount),
                Card = sale.Payments.Where(p => p.Type == 0).Sum(p => p.Amount),
                Meal = sale.Payments.Where(p => p.Type == 2).Sum(p => p.Amount)
            };
            t.AmountToPay = t.TotalAmount - sale.ReceiptDiscount;
            foreach (var g in sale.Payments.Where(p => p.Type == 0 && p.Acquirer > 0).GroupBy(p => p.Acquirer)) t.CardAcquirers[g.Key] = g.Sum(p => p.Amount);
            foreach (var g in sale.Payments.Where(p => p.Type == 2).GroupBy(p => p.Acquirer)) t.MealAcquirers[g.Key] = g.Sum(p => p.Amount);
            return t;
        }

        /// <summary>Checks a command against the register's state and, when it is allowed, applies it.</summary>
        int Change(Func<Register, int> check, Action<Register> apply)
        {
            if (_link == null) return Fail(2);
            var register = Read();
            int code = check(register);
            if (code != 0) return Fail(code);
            apply(register);
            Write(register);
            return 0;
        }

        int Fail(int code)
        {
            LastError = code;
            Log("error " + code);
            return code;
        }

        static readonly JsonSerializerSettings Json = new JsonSerializerSettings { ObjectCreationHandling = ObjectCreationHandling.Replace };

        Register Read() => File.Exists(_path) ? JsonConvert.DeserializeObject<Register>(File.ReadAllText(_path), Json) ?? new Register() : new Register();

        void Write(Register r)
        {
            var temp = _path + "." + System.Diagnostics.Process.GetCurrentProcess().Id + ".tmp";
            File.WriteAllText(temp, JsonConvert.SerializeObject(r, Formatting.Indented));
            if (File.Exists(_path)) File.Delete(_path);
            File.Move(temp, _path);
        }

        static void Log(string line)
        {
            if (_logDirectory == null) return;
            try { File.AppendAllText(Path.Combine(_logDirectory, "libinposext_" + DateTime.Now.ToString("yyyyMMdd") + ".txt"), DateTime.Now.ToString("HH:mm:ss.fff ") + line + Environment.NewLine); }
            catch (IOException) { }
        }
    }
}
