using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace BrideTra.Core.Jobs
{
    /// <summary>
    /// SelneNo'dan (ya da Test fişi sekmesinden) gelen fiş işi. Tutarlar kuruş, KDV ×100.
    /// </summary>
    public sealed class FiscalJob
    {
        public string JobId { get; set; } = string.Empty;
        /// <summary>"sale" ya da "cancel"; gelmezse satış.</summary>
        public string Kind { get; set; } = "sale";
        public string Brand { get; set; } = string.Empty;
        public string Serial { get; set; } = string.Empty;
        public List<JobLine> Lines { get; } = new List<JobLine>();
        public List<JobPayment> Payments { get; } = new List<JobPayment>();
        public List<string> Footer { get; } = new List<string>();
        /// <summary>Belge indirimi — indirim yoksa 0.</summary>
        public long ReceiptDiscount { get; set; }
        /// <summary>Gönderenin kendi hesapladığı fiş tutarı; gelmediyse null.</summary>
        public long? ExpectedTotal { get; set; }
        public bool Invoice { get; set; }
        /// <summary>"fatura", "e-fatura" ya da "e-arsiv".</summary>
        public string InvoiceType { get; set; } = string.Empty;
        public string InvoiceNo { get; set; } = string.Empty;
        public JobCustomer Customer { get; set; }
        /// <summary>İşin geldiği metin; yarım kalan iş bundan sürdürülür.</summary>
        public string RawJson { get; set; } = string.Empty;

        /// <summary>Sum of the lines after their own discounts, before the receipt discount.</summary>
        public long LinesTotal => Lines.Sum(l => l.Gross - l.Discount);
        /// <summary>The figure to be collected.</summary>
        public long Total => LinesTotal - ReceiptDiscount;

        /// <summary>
        /// Reads the job JSON; text that is not a JSON object, or a field of the wrong type, throws.
        /// </summary>
        public static FiscalJob Parse(string json)
        {
            if (!(JToken.Parse(json ?? string.Empty) is JObject o))
                throw new FormatException("İş bir JSON nesnesi değil.");
            var job = new FiscalJob
            {
                JobId = Str(o, "jobId"),
                Kind = Str(o, "kind", "sale"),
                Brand = Str(o, "brand").ToLowerInvariant(),
                Serial = Str(o, "serial"),
                ReceiptDiscount = o.Value<long?>("discount") ?? 0,
                ExpectedTotal = o.Value<long?>("total"),
                Invoice = o.Value<bool?>("invoice") ?? false,
                InvoiceType = Str(o, "invoiceType"),
                InvoiceNo = Str(o, "invoiceNo"),
                RawJson = json
            };
            if (o["customer"] is JObject customer)
                job.Customer = new JobCustomer { TaxNo = Str(customer, "taxNo") };
            foreach (var item in Items(o, "items"))
            {
                job.Lines.Add(new JobLine
                {
                    Name = Str(item, "title"),
                    Quantity = item.Value<decimal?>("quantity") ?? 1m,
                    UnitAmount = item.Value<long?>("unitAmount") ?? 0,
                    TaxRate = item.Value<int?>("taxRate") ?? -1,
                    Discount = item.Value<long?>("discount") ?? 0,
                    Section = item.Value<int?>("section") ?? 0
                });
            }
            foreach (var payment in Items(o, "payments"))
            {
                job.Payments.Add(new JobPayment
                {
                    Kind = KindOf(Str(payment, "type")),
                    Amount = payment.Value<long?>("amount") ?? 0,
                    Label = Str(payment, "label"),
                    Provider = Str(payment, "provider"),
                    Acquirer = payment.Value<int?>("acquirer") ?? 0
                });
            }
            if (o["footer"] is JArray footer)
                job.Footer.AddRange(footer.Select(f => (string)f ?? string.Empty));
            return job;
        }

        /// <summary>"cash", "card", "meal"; any other type is Other, which the register cannot take.</summary>
        private static PaymentKind KindOf(string type)
        {
            switch ((type ?? string.Empty).Trim().ToLowerInvariant())
            {
                case "cash": return PaymentKind.Cash;
                case "card": return PaymentKind.Card;
                case "meal": return PaymentKind.Meal;
                default: return PaymentKind.Other;
            }
        }

        private static string Str(JObject o, string name, string fallback = "")
            => ((string)o[name] ?? fallback).Trim();

        private static IEnumerable<JObject> Items(JObject o, string name)
        {
            var token = o[name];
            if (token == null || token.Type == JTokenType.Null) return Enumerable.Empty<JObject>();
            if (!(token is JArray array) || array.Any(t => !(t is JObject)))
                throw new FormatException("'" + name + "' bir nesne listesi değil.");
            return array.Cast<JObject>();
        }
    }

    /// <summary>Bir satış satırı. Quantity may be fractional (1,5 kg).</summary>
    public sealed class JobLine
    {
        public string Name { get; set; } = string.Empty;
        public decimal Quantity { get; set; } = 1m;
        public long UnitAmount { get; set; }
        /// <summary>KDV ×100; gelmediyse -1.</summary>
        public int TaxRate { get; set; } = -1;
        public long Discount { get; set; }
        /// <summary>Kısım no 1–8; 0 gelmedi demek.</summary>
        public int Section { get; set; }

        /// <summary>Line amount before its discount, rounded to the kuruş.</summary>
        public long Gross => (long)decimal.Round(UnitAmount * Quantity, MidpointRounding.AwayFromZero);
    }

    public sealed class JobPayment
    {
        public PaymentKind Kind { get; set; }
        public long Amount { get; set; }
        public string Label { get; set; } = string.Empty;
        /// <summary>Yemek kartı sağlayıcısının adı (Multinet, Sodexo …).</summary>
        public string Provider { get; set; } = string.Empty;
        /// <summary>Yemek kartı firmasının cihazdaki aracı no'su; gelmediyse 0.</summary>
        public int Acquirer { get; set; }
    }

    public sealed class JobCustomer
    {
        public string TaxNo { get; set; } = string.Empty;
    }
}
