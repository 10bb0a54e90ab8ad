/*
 * Holds what one job should put into the device: JobPlan gathers sale lines, planned payments,
 * notes, optional invoice data and totals, and each PlannedPayment carries a payment type, an
 * amount and an acquirer code.
 */
using System.Collections.Generic;

namespace BrideTra.Core.Fiscal
{
    /// <summary>
    /// Bir işin cihaza girilecek satır / ödeme listesi.
    /// </summary>
    public sealed class JobPlan
    {
        public List<InposItem> Items { get; } = new List<InposItem>();
        public List<PlannedPayment> Payments { get; } = new List<PlannedPayment>();
        public List<string> Notes { get; } = new List<string>();
        public InvoiceData Invoice { get; set; }
        public long LinesTotal { get; set; }
        /// <summary>Belge indirimi — indirim yoksa 0.</summary>
        public long ReceiptDiscount { get; set; }
        public long Total { get; set; }
    }

    public sealed class PlannedPayment
    {
        public InposPaymentType Type { get; set; }
        public long Amount { get; set; }
        /// <summary>Yemek kartı/banka aracısının cihaz tablosundaki kodu.</summary>
        public int Acquirer { get; set; }

        /// <summary>
        /// Any type other than Cash or CreditCard is labelled "yemek", the meal-card name.
        /// </summary>
        public string TypeName => Type == InposPaymentType.Cash ? "nakit" : Type == InposPaymentType.CreditCard ? "kart" : "yemek";
        public string Label { get; set; } = string.Empty;
    }
}
