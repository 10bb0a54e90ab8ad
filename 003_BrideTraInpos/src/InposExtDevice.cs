/*
 * Adapts the InposExt.Net.Ecr wrapper to IInposDevice. Each command runs inside Call, which turns
 * a wrapper or native library that cannot be loaded into InposCodes.NoResponse and a reason in
 * LastError. The Ecr object is created on first use and thrown away after a load failure, so the
 * next command tries to load it again. SDK types such as Totals, ReceiptId, Item and Section are
 * copied into the program's own SaleTotals, ReceiptRef and SectionInfo. Commands that take no
 * timeout argument use the current value of the constructor's delegate.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BrideTra.Core.Fiscal;

namespace BrideTra.Inpos
{
    /// <summary>
    /// inPOS SDK'sı (InposExt.Net.dll → inposext.dll) üzerinden kablolu inPOS cihazı.
    /// SDK hiç çağrılamıyorsa (sarmalayıcı ya da yerel kitaplık yok / yanlış türde) komutlar
    /// InposCodes.NoResponse döner, Version boş kalır ve LastError nedenini söyler; dışarıya istisna çıkmaz.
    /// </summary>
    public sealed class InposExtDevice : IInposDevice
    {
        /// <summary>SDK günlükleri bu boyutu aşınca eskileri açılışta silinir.</summary>
        private const long LogLimitBytes = 20L * 1024 * 1024;

        /// <summary>
        /// This is read again for every command, so a changed setting takes effect without a new
        /// device; a null delegate means 5000 ms.
        /// </summary>
        private readonly Func<int> _commandTimeoutMs;
        // Typed object: a missing wrapper must not fail the loading of this class, only the call.
        private object _ecr;

        public InposExtDevice(Func<int> commandTimeoutMs)
        {
            _commandTimeoutMs = commandTimeoutMs ?? (() => 5000);
        }

        public string LastError { get; private set; } = string.Empty;

        /// <summary>
        /// The getter goes through Call, so a library that cannot be loaded gives an empty string
        /// instead of an exception. The first read also creates the Ecr object.
        /// </summary>
        public string Version
        {
            get
            {
                string version = string.Empty;
                Call(() => { version = Ecr.Version; return InposCodes.Ok; });
                return version;
            }
        }

        /// <summary>
        /// SDK'nın günlük klasörünü (libinposext_*.txt) hazırlar; klasör 20 MB'ı aşmışsa eski günlükler silinir.
        /// </summary>
        public static void PrepareLogDirectory(string folder)
        {
            try
            {
                Directory.CreateDirectory(folder);
                // The logs are sorted newest first, so Skip(1) below keeps only the most recent
                // one.
                var logs = new DirectoryInfo(folder).GetFiles("libinposext_*.txt").OrderByDescending(f => f.LastWriteTimeUtc).ToList();
                // The limit applies to all matching logs together. For example, five files
                // totalling 25 MB leave only the newest, while 15 MB in total deletes nothing.
                if (logs.Sum(f => f.Length) > LogLimitBytes)
                {
                    foreach (var old in logs.Skip(1)) old.Delete();
                }
                SetSdkLogDirectory(folder);
            }
            catch (Exception)
            {
                // Günlük klasörü hazırlanamazsa SDK günlüksüz çalışır.
            }
        }

        /// <summary>
        /// This is kept in its own method so that a wrapper that cannot be loaded fails when this
        /// method is compiled and called, inside the caller's try, instead of when
        /// PrepareLogDirectory is compiled.
        /// </summary>
        private static void SetSdkLogDirectory(string folder) => InposExt.Net.Ecr.SetLogDirectory(folder);

        /// <summary>
        /// Ecr is only reached from inside Call lambdas, so an exception from loading the wrapper
        /// or from the constructor is always caught there.
        /// </summary>
        private InposExt.Net.Ecr Ecr => (InposExt.Net.Ecr)(_ecr ?? (_ecr = new InposExt.Net.Ecr()));

        private int Timeout => _commandTimeoutMs();

        public int Connect(int applicationNo, string serial, string listenIp, int port, int timeoutMs)
            => Call(() => Ecr.Connect(applicationNo, serial, listenIp, port, timeoutMs));

        public int Reconnect(int timeoutMs) => Call(() => Ecr.Reconnect(timeoutMs));

        public void Close()
        {
            // When no Ecr exists, nothing is called, so Close never loads the library just to
            // close it.
            if (_ecr != null) Call(() => { Ecr.Close(); return InposCodes.Ok; });
        }

        public int GetState(int timeoutMs, out EcrState ecr, out SaleState sale)
        {
            int e = 0, s = 0;
            // The SDK's integers are cast to the enums without a range check. If the library
            // cannot be called, both stay 0.
            int code = Call(() => Ecr.GetState(timeoutMs, out e, out s));
            ecr = (EcrState)e;
            sale = (SaleState)s;
            return code;
        }

        public int GetSale(out SaleState sale, out SaleTotals totals, out ReceiptRef receipt)
        {
            int s = 0;
            SaleTotals t = null;
            ReceiptRef r = null;
            int code = Call(() =>
            {
                int rc = Ecr.GetSale(Timeout, out s, out var raw, out var id);
                // Totals and the receipt are converted only on code 0; on any other code the
                // caller gets null for both.
                if (rc == 0) { t = ToTotals(raw); r = ToReceipt(id); }
                return rc;
            });
            sale = (SaleState)s;
            totals = t;
            receipt = r;
            return code;
        }

        public int ReceiptData(ReceiptRef receipt, out SaleTotals totals)
        {
            SaleTotals t = null;
            int code = Call(() =>
            {
                // The ReceiptRef fields are copied into the SDK's ReceiptId as they are.
                var id = new InposExt.Net.ReceiptId { ReceiptNo = receipt.ReceiptNo, ZNo = receipt.ZNo, EruNo = receipt.EruNo, DateTime = receipt.DateTime };
                int rc = Ecr.ReceiptData(id, Timeout, out var raw);
                if (rc == 0) t = ToTotals(raw);
                return rc;
            });
            totals = t;
            return code;
        }

        public int Login() => Call(() => Ecr.Login(Timeout));

        public int SetCashierName(string name) => Call(() => Ecr.SetCashierName(name, Timeout));

        public int StartSale(bool invoice) => Call(() => Ecr.StartSale(invoice, Timeout));

        public int AddItems(IList<InposItem> items, out SaleTotals totals, out int added)
        {
            SaleTotals t = null;
            int n = 0;
            int code = Call(() =>
            {
                int rc = Ecr.AddItems(items.Select(ToItem).ToList(), Timeout, out var raw, out n);
                // Unlike GetSale, totals are converted whenever the SDK returns them, even with a
                // failing code. The added count is whatever the SDK reports.
                if (raw != null) t = ToTotals(raw);
                return rc;
            });
            totals = t;
            added = n;
            return code;
        }

        /// <summary>
        /// The count of added items is dropped because only one item is sent.
        /// </summary>
        public int AddItem(InposItem item, out SaleTotals totals) => AddItems(new[] { item }, out totals, out _);

        /// <summary>
        /// The payment type enum is passed to the SDK as its integer value.
        /// </summary>
        public int AddPayment(InposPaymentType type, long amount, int acquirer)
            => Call(() => Ecr.AddPayment((int)type, amount, acquirer, Timeout));

        public int EndSaleWithInvoice(InvoiceData invoice)
            => Call(() => Ecr.EndSaleWithInvoice(new InposExt.Net.Invoice
            {
                Type = invoice.InvoiceType,
                CustomerNo = invoice.CustomerNo,
                InvoiceNo = invoice.InvoiceNo,
                NoType = invoice.NoType,
                SlipCount = invoice.SlipCount
            }, Timeout));

        public int CancelSale() => Call(() => Ecr.CancelSale(Timeout));

        public int BlockKeys() => Call(() => Ecr.BlockKeys(Timeout));

        public int UnblockKeys() => Call(() => Ecr.UnblockKeys(Timeout));

        public int SectionData(int section, out SectionInfo info)
        {
            SectionInfo i = null;
            int code = Call(() =>
            {
                int rc = Ecr.SectionData(section, Timeout, out var raw);
                // A section without a name gets an empty name instead of null.
                if (rc == 0) i = new SectionInfo { No = section, Name = raw.Name ?? string.Empty, VatRate = raw.Vat };
                return rc;
            });
            info = i;
            return code;
        }

        public int ActiveAcquirers(out List<int> ids)
        {
            List<int> list = null;
            int code = Call(() => Ecr.ActiveAcquirers(Timeout, out list));
            // When the SDK gives no list, or cannot be called, the caller gets an empty list
            // instead of null.
            ids = list ?? new List<int>();
            return code;
        }

        public int SerialNo(out string serial)
        {
            string s = null;
            int code = Call(() => Ecr.SerialNo(Timeout, out s));
            serial = s ?? string.Empty;
            return code;
        }

        public int CurrentZ(out uint zNo)
        {
            uint z = 0;
            int code = Call(() => Ecr.CurrentZ(Timeout, out z));
            zNo = z;
            return code;
        }

        public int SaleLimit(out long limit)
        {
            long l = 0;
            int code = Call(() => Ecr.SaleLimit(Timeout, out l));
            limit = l;
            return code;
        }

        public int ErrorDetail()
        {
            int detail = 0;
            // This reads the SDK's numeric LastError, not this class's text LastError. When the
            // library cannot be loaded, the result is 0.
            Call(() => { detail = Ecr.LastError; return InposCodes.Ok; });
            return detail;
        }

        /// <summary>
        /// Runs one SDK call; a wrapper or native library that cannot be loaded gives NoResponse
        /// with the reason in LastError, and the next call tries to load it again.
        /// </summary>
        private int Call(Func<int> command)
        {
            try
            {
                // Any command that runs without a load failure clears the previous reason,
                // whatever code it returns.
                int code = command();
                LastError = string.Empty;
                return code;
            }
            catch (Exception ex) when (ex is DllNotFoundException || ex is BadImageFormatException || ex is EntryPointNotFoundException
                                       || ex is FileNotFoundException || ex is FileLoadException || ex is TypeLoadException
                                       || ex is TypeInitializationException)
            {
                // Dropping the instance makes the next Ecr access construct a new one, which
                // retries the load.
                _ecr = null;
                LastError = "inPOS kitaplığı çağrılamadı (InposExt.Net.dll / inposext.dll): " + ex.Message;
                return InposCodes.NoResponse;
            }
        }

        private static InposExt.Net.Item ToItem(InposItem item) => new InposExt.Net.Item
        {
            Name = item.Name,
            Multiplier = item.Multiplier,
            UnitPrice = item.UnitPrice,
            Discount = item.DiscountAmount,
            Section = item.Section
        };

        /// <summary>
        /// A null id from the SDK becomes an empty ReceiptRef instead of null.
        /// </summary>
        private static ReceiptRef ToReceipt(InposExt.Net.ReceiptId id)
            => id == null ? new ReceiptRef() : new ReceiptRef { ReceiptNo = id.ReceiptNo, ZNo = id.ZNo, EruNo = id.EruNo, DateTime = id.DateTime };

        private static SaleTotals ToTotals(InposExt.Net.Totals raw)
        {
            var totals = new SaleTotals
            {
                ItemCount = raw.ItemCount,
                TotalAmount = raw.TotalAmount,
                TotalVat = raw.TotalVat,
                AmountToPay = raw.AmountToPay,
                Cash = raw.Cash,
                Card = raw.Card,
                Meal = raw.Meal
            };
            // The SDK's per-acquirer dictionaries are flattened into Id/Amount pairs in the
            // dictionaries' enumeration order.
            totals.CardAcquirers.AddRange(raw.CardAcquirers.Select(a => new AcquirerAmount { Id = a.Key, Amount = a.Value }));
            totals.MealAcquirers.AddRange(raw.MealAcquirers.Select(a => new AcquirerAmount { Id = a.Key, Amount = a.Value }));
            return totals;
        }
    }
}
