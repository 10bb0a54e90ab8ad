using System;
using System.Collections.Generic;
using System.Linq;

namespace BrideTra.Core.Fiscal
{
    /// <summary>Cihazın kısım / aracı tabloları.</summary>
    public sealed class DeviceTables
    {
        public long SaleLimit { get; set; }
        public System.Collections.Generic.List<SectionInfo> Sections { get; } = new System.Collections.Generic.List<SectionInfo>();
        public System.Collections.Generic.List<int> Acquirers { get; } = new System.Collections.Generic.List<int>();
        /// <summary>
        /// -1 means the Z number has not been read yet.
        /// </summary>
        public long ZNo { get; set; } = -1;
        /// <summary>Tabloların okunduğu an (UTC).</summary>
        public DateTime ReadAtUtc { get; set; }

        /// <summary>Tanımlı kısımlar: adı ya da KDV oranı dolu olanlar.</summary>
        public IEnumerable<SectionInfo> Defined => Sections.Where(s => s.Name.Length > 0 || s.VatRate > 0);

        public bool IsEmpty => !Defined.Any();

        public SectionInfo Find(int no) => Sections.FirstOrDefault(s => s.No == no);

        /// <summary>
        /// Each rate once, ascending, for choosing a VAT rate among defined sections.
        /// </summary>
        public IEnumerable<int> AvailableRates() => Defined.Select(s => s.VatRate).Distinct().OrderBy(r => r);

        /// <summary>Yemek kartı odemelerinde kullanılabilen aracı numaralari (10000'den büyük olanlar).</summary>
        public IEnumerable<int> MealAcquirers => Acquirers.Where(a => a > 10000);

        /// <summary>Banka odemelerinde kullanılabilen aracı numaraları (1-9999).</summary>
        public IEnumerable<int> BankAcquirers => Acquirers.Where(a => a > 0 && a < 10000);

        /// <summary>
        /// Rate is stored times 100: 1800 gives %18, 475 gives %4.75, 50 gives %0.5.
        /// </summary>
        public static string FormatRate(int vatX100) // 475 -> %4.75 ; 1000 -> %10
            => vatX100 % 100 == 0 ? $"%{vatX100 / 100}" : $"%{vatX100 / 100m:0.##}";
    }
}
