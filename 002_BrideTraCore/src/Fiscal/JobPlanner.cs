/*
 * Checks a fiscal job before it goes to an inPOS device, then turns it into a concrete print plan.
 * Validate returns a Turkish message for the first rule a job breaks, or null when the job may
 * proceed. Plan maps each line to a device section through ChooseSection and ToItem, orders
 * payments with non-cash first and cash last, resolves meal-card companies, and adds invoice data
 * or enforces the device's sale limit. Amounts are long kuruş values, which Money formats for
 * messages.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using BrideTra.Core.Jobs;

namespace BrideTra.Core.Fiscal
{
    /// <summary>Fiş işinin cihaza gitmeden önceki doğrulaması.</summary>
    public static class JobPlanner
    {
        /// <summary>inPOS'ta ürün adı en çok 96, fatura no 16 karakter.</summary>
        public const int MaxNameLength = 96;
        /// <summary>
        /// Validate checks MaxInvoiceNoLength; Cut trims item names to MaxNameLength.
        /// </summary>
        public const int MaxInvoiceNoLength = 16;

        /// <summary>
        /// Cihaz sicili kayıtların alındığı cihazın sicili ile aynı olmalı: bir fişi yanlış cihaza basmak vergi dairesine gerçeğe aykırı kayıt göndermek demek.
        /// Serial boş geleni (yazılım kimliği yayınlayamayan cihaz) ayırt etmez; yalnız değer geldiğinde uyuşmazlığa bakar.
        /// </summary>
        public static string Validate(FiscalJob job, string deviceSerial)
        {
            // Checks run in order and the first failure is returned, so the id, brand and serial
            // checks also apply to cancel jobs.
            if (job.JobId.Length == 0)
                return "İş kimliği yok.";
            // An empty Brand is accepted; otherwise the match is exact and case-sensitive.
            if (job.Brand.Length > 0 && job.Brand != "inpos")
                return "Bu iş " + job.Brand + " cihazı için; bu program yalnız inPOS cihazına fiş basar.";
            // Normalize keeps only letters and digits, so "AB-12 34" and "ab1234" are treated as
            // the same serial.
            if (job.Serial.Length > 0 && deviceSerial.Length > 0 && !string.Equals(Normalize(job.Serial), Normalize(deviceSerial), StringComparison.OrdinalIgnoreCase))
                return "Bu fiş " + job.Serial + " sicil nolu cihaz için; bağlı cihaz " + deviceSerial + ".";

            // Cancel jobs skip every line, payment and invoice check.
            if (job.Kind == "cancel")
                return null;

            if (job.Kind != "sale")
                return "Bilinmeyen iş tipi: " + job.Kind + ".";

            if (job.Lines.Count == 0)
                return "Fişte ürün yok.";

            // Lines are checked in order, and the message gives a 1-based line number.
            for (int i = 0; i < job.Lines.Count; i++)
            {
                var line = job.Lines[i];
                if (line.Quantity <= 0 || line.UnitAmount <= 0)
                    return (i + 1) + ". satırın adedi ya da fiyatı geçersiz.";
                if (line.TaxRate < 0)
                    return (i + 1) + ". satırın KDV oranı yok.";
                // The discount must be strictly below Gross, so a line with Gross 1000 and
                // Discount 1000 is rejected.
                if (line.Discount < 0 || line.Discount >= line.Gross)
                    return (i + 1) + ". satırın indirimi geçersiz.";
                // Section 0 is allowed and means no section was given; ChooseSection then picks
                // one by VAT rate.
                if (line.Section < 0 || line.Section > 8)
                    return (i + 1) + ". satırın kısım no'su (" + line.Section + ") geçersiz; inPOS'ta kısımlar 1–8.";
            }

            // As with line discounts, the receipt discount must stay below LinesTotal, so the
            // receipt never drops to zero through discounts.
            if (job.ReceiptDiscount < 0 || job.ReceiptDiscount >= job.LinesTotal)
                return "Fiş indirimi geçersiz.";

            long total = job.Total;
            if (total <= 0)
                return "Fiş tutarı sıfır.";
            // ExpectedTotal is optional; when present, it must equal the Total computed from the
            // lines.
            if (job.ExpectedTotal != null && job.ExpectedTotal.Value != total)
                return "Tutar uyuşmuyor: satırlar " + Money(total) + ", fiş " + Money(job.ExpectedTotal.Value) + ".";

            if (job.Payments.Count == 0)
                return "Ödeme tipi yok (kablolu inPOS'ta ödeme tipi zorunludur).";
            if (job.Payments.Any(p => p.Amount <= 0))
                return "Ödeme tutarı geçersiz.";
            // Kablolu inPOS'ta "Diğer" ödeme yok: yalnız nakit / kart / yemek kartı.
            // Eşleşmeyen bir Diğer cihaza gidemez.
            var other = job.Payments.FirstOrDefault(p => p.Kind == PaymentKind.Other);
            if (other != null)
            {
                var label = other.Label.Length > 0 ? other.Label : "Diğer";
                return "inPOS kablolu bağlantıda '" + label + "' ödeme tipi yok (yalnız nakit, kredi kartı, yemek kartı). Kasiyer başka bir ödeme tipiyle ödesin ya da bu tipi ValsavanPos'ta ÖKC'ye bağlı olmayan tip yapın.";
            }

            long paid = job.Payments.Sum(p => p.Amount);
            // Change may come only from cash. For a total of 10000, card 6000 plus cash 5000 gives
            // paid 11000 and overpayable 6000, which passes with 1000 change. A card payment of
            // 11000 alone is rejected by the next check.
            long overpayable = job.Payments.Where(p => p.Kind != PaymentKind.Cash).Sum(p => p.Amount);
            if (paid < total)
                return "Ödemeler (" + Money(paid) + ") fiş tutarından (" + Money(total) + ") az.";
            // Kart / yemek kartı tam o tutar çekilir; para üstü yalnız nakitte verilir
            if (overpayable > total)
                return "Kart / yemek kartı ödemesi fiş tutarını aşamaz; para üstü yalnız nakitte verilir.";
            if (paid > total && job.Payments.All(p => p.Kind != PaymentKind.Cash))
                return "Ödemeler fiş tutarını aşıyor.";

            if (job.Invoice)
            {
                if (InvoiceTypeOf(job.InvoiceType) == null)
                    return "Bilgi fişinin belge tipi seçilmemiş (Fatura / e-Fatura / e-Arşiv). ValsavanPos ödeme ekranında belge tipini ve belge numarasını seçip yeniden gönderin.";
                if (job.InvoiceNo.Length == 0)
                    return "Bilgi fişi için belge numarası yok. ValsavanPos ödeme ekranında faturanın belge numarasını girip yeniden gönderin.";
                // Only printable ASCII (0x20–0x7E) is allowed, so Turkish letters such as ş fail
                // this check.
                if (job.InvoiceNo.Length > MaxInvoiceNoLength || job.InvoiceNo.Any(ch => ch < 0x20 || ch > 0x7E))
                    return "inPOS'ta belge numarası en çok " + MaxInvoiceNoLength + " karakter olmalı ve Türkçe karakter içermemeli.";
                var custNo = job.Customer?.TaxNo ?? string.Empty;
                // Only the length is checked: 10 characters means a tax number and 11 means a TC
                // identity number.
                if (custNo.Length != 10 && custNo.Length != 11)
                    return "Bilgi fişi için carinin 10 haneli vergi no'su ya da 11 haneli TC kimlik no'su gerekli.";
            }

            return null;
        }

        /// <summary>ValsavanPos'un invoiceType değeri -> inPOS bilgi fişi tipi.</summary>
        public static int? InvoiceTypeOf(string invoiceType)
        {
            // A null or unknown value falls to default and returns null, which Validate reports as
            // no document type selected.
            switch (invoiceType)
            {
                case "fatura": return 0;
                case "e-fatura": return 1;
                case "e-arsiv": return 2;
                default: return null;
            }
        }

        /// <summary>İşi cihazın tablolarına göre somut plana çevirir. Kısmı bulamazsa neden olduğunu söyler (yanlış KDV'ye basmak yerine).</summary>
        public static JobPlan Plan(FiscalJob job, DeviceTables tables, RunnerOptions options, out string error)
        {
            error = null;
            var plan = new JobPlan
            {
                ReceiptDiscount = job.ReceiptDiscount,
                Total = job.Total,
                LinesTotal = job.LinesTotal
            };

            // Kısmı seçilemeyen satırda plan kurulmaz; nedeni error'da döner.
            foreach (var line in job.Lines)
            {
                // ChooseSection returns 0 and sets error when no section fits, so the whole plan
                // is abandoned. Fallback warnings go into plan.Notes.
                var section = ChooseSection(line, tables, plan.Notes, out error);
                if (section == 0)
                    return null;
                plan.Items.Add(ToItem(line, section));
            }

            var acquirers = tables.MealAcquirers.ToList();
            // Non-cash payments are queued first and cash last; each group keeps its original
            // order.
            foreach (var p in job.Payments.Where(x => x.Kind != PaymentKind.Cash).Concat(job.Payments.Where(x => x.Kind == PaymentKind.Cash)))
            {
                var payment = new PlannedPayment { Amount = p.Amount, Label = p.Label };
                switch (p.Kind)
                {
                    case PaymentKind.Cash: payment.Type = InposPaymentType.Cash; break;
                    case PaymentKind.Card: payment.Type = InposPaymentType.CreditCard; break;
                    case PaymentKind.Meal:
                        payment.Type = InposPaymentType.MealCard;
                        // Önce gelen firma no'su, sonra sağlayıcı adı; etiket eşleştirmesi son çare
                        int code = p.Acquirer > 10000 ? p.Acquirer : InposCodes.MealAcquirerOf(p.Provider);
                        // An Acquirer above 10000 is used directly as the company code. Otherwise
                        // the provider name is looked up, and the label is the last resort.
                        if (code == 0) code = InposCodes.MealAcquirerOf(p.Label);
                        if (code == 0)
                        {
                            error = "Yemek kartı (" + (p.Label.Length > 0 ? p.Label : p.Provider) + ") inPOS'taki bir yemek kartı firmasıyla eşleşmedi. ValsavanPos'ta ödeme tipinin adını firma adıyla (Multinet, Sodexo, Edenred, Setcard, MetropolCard …) yazın.";
                            return null;
                        }
                        // An empty acquirer list is taken as unknown, so any matched code is
                        // accepted.
                        if (acquirers.Count > 0 && !acquirers.Contains(code))
                        {
                            error = InposCodes.AcquirerName(code) + " yemek kartı uygulaması bu cihazda açık değil. Cihazdaki yemek kartları: " + string.Join(", ", acquirers.Select(InposCodes.AcquirerName)) + ".";
                            return null;
                        }
                        payment.Acquirer = code;
                        break;
                    default:
                        error = "Desteklenmeyen ödeme tipi.";
                        return null;
                }
                plan.Payments.Add(payment);
            }

            if (job.Invoice)
            {
                var custNo = job.Customer?.TaxNo ?? string.Empty;
                // NoType is 1 for a 10-digit tax number and 0 otherwise. An unmapped InvoiceType
                // becomes 0 through GetValueOrDefault.
                plan.Invoice = new InvoiceData
                {
                    InvoiceType = InvoiceTypeOf(job.InvoiceType).GetValueOrDefault(),
                    NoType = custNo.Length == 10 ? 1 : 0,
                    CustomerNo = custNo,
                    InvoiceNo = job.InvoiceNo,
                    // 2 slip yalnız ayarda açıkça 2 verildiyse; aksi halde 1
                    SlipCount = options.InvoiceSlipCount == 2 ? (byte)2 : (byte)1
                };
            }
            else if (tables.SaleLimit > 0 && plan.Total > tables.SaleLimit)
            {
                // The sale limit applies only to non-invoice receipts, and a SaleLimit of 0 means
                // no limit. With a limit of 500000 and a total of 600000, the plan is refused.
                error = "Fiş tutarı (" + Money(plan.Total) + ") cihazın satış limitini (" + Money(tables.SaleLimit) + ") aşıyor. ValsavanPos ödeme ekranında belge tipi (Fatura / e-Fatura / e-Arşiv) seçip faturalı satış bilgi fişi olarak gönderin.";
                return null;
            }

            return plan;
        }


        /// <summary>
        /// Satırı cihazın tablolarına göre somut kısma çevirir.
        /// Kısım no geldiyse ve cihazda öyle bir kısım varsa o olduğu gibi gider; KDV'si gelen oranla uymuyorsa
        /// ürünün KDV'sine bakılır (yanlışını basmaktansa). Gelmediyse/uyumlayamadıysa KDV oranına göre seçilir.
        /// </summary>
        static int ChooseSection(JobLine line, DeviceTables tables, List<string> notes, out string error)
        {
            // Returns a section from 1 to 8, or 0 with error set when none fits.
            error = null;

            // Kısım tablosu okunamadıysa yalnız geçerli bir kısım no geldiğinde o kullanılır.
            if (tables.IsEmpty)
            {
                // With no tables read, a requested section is used without checking its VAT.
                if (line.Section >= 1 && line.Section <= 8)
                    return line.Section;
                error = "Cihazın kısım tablosu okunamadı ve '" + line.Name + "' için kısım no gelmedi. Cihaza yeniden bağlanıp tekrar deneyin.";
                return 0;
            }

            if (line.Section >= 1 && line.Section <= 8)
            {
                var asked = tables.Find(line.Section);
                // The requested section is kept only if the device defines it and its VAT equals
                // the line's rate.
                if (asked != null && tables.Defined.Contains(asked) && asked.VatRate == line.TaxRate) return line.Section;

                // Because && binds tighter than ||, a slot with an empty name and 0 VAT counts as
                // undefined, the same as a missing one.
                var why = asked == null || asked.Name.Length == 0 && asked.VatRate == 0
                    ? "'" + line.Name + "': " + line.Section + ". kısım cihazda tanımlı değil"
                    : "'" + line.Name + "': " + line.Section + ". kısmın KDV'si " + DeviceTables.FormatRate(asked.VatRate) + ", ürünün " + DeviceTables.FormatRate(line.TaxRate);
                // Falls back to the first defined section whose VAT matches and records the
                // substitution in notes.
                var fallback = tables.Defined.FirstOrDefault(s => s.VatRate == line.TaxRate);
                if (fallback != null)
                {
                    notes.Add(why + " — KDV'si tutan " + fallback.No + ". kısım (" + fallback.Name + ") kullanıldı.");
                    return fallback.No;
                }
                error = why + ". Cihazda bu KDV'li kısım yok; ValsavanPos'ta ürün grubunun ÖKC bölüm no'sunu ya da cihazın kısımlarını düzeltin.";
                return 0;
            }

            // No section was requested, so the first defined section with the line's VAT is
            // chosen.
            var bySection = tables.Defined.FirstOrDefault(s => s.VatRate == line.TaxRate);
            if (bySection != null) return bySection.No;

            var rates = string.Join(", ", tables.AvailableRates().Select(DeviceTables.FormatRate));
            error = "Cihazda " + DeviceTables.FormatRate(line.TaxRate) + " KDV'li kısım yok (" + line.Name + "). Cihazdaki oranlar: " + rates + ".";
            return 0;
        }

        public static InposItem ToItem(JobLine line, int section)
        {
            var name = string.IsNullOrWhiteSpace(line.Name) ? "Ürün" : line.Name.Trim();

            // Tam sayı adet, birim fiyatla ve binde bir çarpanla gider.
            // Kesirli adet ada yazılır; satır toplamı tek adet olarak basılır.
            if (decimal.Truncate(line.Quantity) == line.Quantity && line.Quantity <= 9999)
            {
                // A whole quantity up to 9999 is sent as thousandths with the unit price: 3
                // becomes Multiplier 3000.
                return new InposItem
                {
                    Name = Cut(name),
                    Multiplier = decimal.ToUInt32(line.Quantity * 1000),
                    UnitPrice = line.UnitAmount,
                    DiscountAmount = line.Discount,
                    Section = section
                };
            }

            // A fractional quantity is written into the name in tr-TR form and printed as one unit
            // at Gross. For example, 1.5 becomes "1,5 x Elma" with Multiplier 1000.
            var qty = line.Quantity.ToString("0.###", CultureInfo.GetCultureInfo("tr-TR"));
            return new InposItem
            {
                Name = Cut(qty + " x " + name),
                Multiplier = 1000,
                UnitPrice = line.Gross,
                DiscountAmount = line.Discount,
                Section = section
            };
        }

        /// <summary>
        /// For example, 123456 kuruş formats as "1.234,56 TL".
        /// </summary>
        public static string Money(long kurus) => ((decimal)kurus / 100).ToString("N2", CultureInfo.GetCultureInfo("tr-TR")) + " TL";

        static string Cut(string s) => s.Length <= MaxNameLength ? s : s.Substring(0, MaxNameLength);

        /// <summary>
        /// A null input gives an empty string; all punctuation and spaces are dropped.
        /// </summary>
        static string Normalize(string s) => new string((s ?? string.Empty).Where(char.IsLetterOrDigit).ToArray());
    }
}
