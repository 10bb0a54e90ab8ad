using Newtonsoft.Json.Linq;

namespace BrideTra.Core.Fiscal
{
    /// <summary>Fiş çalıştırıcısının ayarları.</summary>
    public sealed class RunnerOptions
    {
        /// <summary>Ayar nesnesindeki tanınan alanları uygular; olmayan ya da tipi uymayan alan eskisi gibi kalır.</summary>
        public void Apply(JObject config)
        {
            if (config == null) return;
            // Each call passes the current value as the fallback, so a later Apply overrides only
            // the keys it contains.
            CommandTimeoutMs = Int(config, "commandTimeoutMs", CommandTimeoutMs);
            StateTimeoutMs = Int(config, "stateTimeoutMs", StateTimeoutMs);
            BusyRetrySeconds = Int(config, "busyRetrySeconds", BusyRetrySeconds);
            PaperWaitSeconds = Int(config, "paperWaitSeconds", PaperWaitSeconds);
            CardTimeoutSeconds = Int(config, "cardTimeoutSeconds", CardTimeoutSeconds);
            ReconnectWaitSeconds = Int(config, "reconnectWaitSeconds", ReconnectWaitSeconds);
            BatchSize = Int(config, "batchSize", BatchSize);
            InvoiceSlipCount = Int(config, "invoiceSlipCount", InvoiceSlipCount);
            BlockKeys = Bool(config, "blockKeys", BlockKeys);
            FooterInCashierName = Bool(config, "footerInCashierName", FooterInCashierName);
        }

        static int Int(JObject o, string name, int fallback)
        {
            var token = o[name];
            // Float tokens are accepted and converted to int by Newtonsoft. Numeric strings such
            // as "5000" are ignored and the old value is kept.
            return token != null && (token.Type == JTokenType.Integer || token.Type == JTokenType.Float) ? token.Value<int>() : fallback;
        }

        static bool Bool(JObject o, string name, bool fallback)
        {
            var token = o[name];
            // Only true JSON booleans count; "true" given as a string keeps the previous value.
            return token != null && token.Type == JTokenType.Boolean ? token.Value<bool>() : fallback;
        }

        /// <summary>Komut cevabı için zaman aşımı (ms).</summary>
        public int CommandTimeoutMs { get; set; } = 5_000;
        /// <summary>Durum sorgusu için zaman aşımı (ms).</summary>
        public int StateTimeoutMs { get; set; } = 1_000;
        /// <summary>Cihaz meşgulken tekrar deneme süresi.</summary>
        public int BusyRetrySeconds { get; set; } = 60;
        /// <summary>Kağıt hatasında kasiyerin kağıdı düzeltmesi için beklenecek en çok süre.</summary>
        public int PaperWaitSeconds { get; set; } = 600;
        /// <summary>Kart / yemek kartı ödemesinde beklenecek en çok süre (sn).</summary>
        public int CardTimeoutSeconds { get; set; } = 180;
        /// <summary>Cihaz hattan düştüğünde yeniden bulunmasını bekleme süresi.</summary>
        public int ReconnectWaitSeconds { get; set; } = 60;
        /// <summary>Toplu gönderimde bir pakete konan en çok kayıt.</summary>
        public int BatchSize { get; set; } = 10;
        /// <summary>Bilgi fişinde basılacak slip sayısı (1 ya da 2).</summary>
        public int InvoiceSlipCount { get; set; } = 1;
        /// <summary>Fiş basılırken cihaz tuşları kilitlensin mi.</summary>
        public bool BlockKeys { get; set; } = true;
        /// <summary>Alt bilgi kasiyer adı alanına yazılsın mı.</summary>
        public bool FooterInCashierName { get; set; } = true;
        /// <summary>Kasiyer satırının en çok uzunluğu.</summary>
        public int CashierLineLength { get; set; } = 48;
    }
}
