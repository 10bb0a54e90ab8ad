/*
 * Keeps the agent's login, branch, device and local-override settings, and stores them as indented
 * UTF-8 JSON in ayarlar.json inside the shared data directory. Load never throws: a missing file,
 * a read or parse error, or a file holding JSON null all give a fresh default instance. Save
 * writes a .tmp sibling first and then swaps it into place, so the settings file is never left
 * half-written.
 */
using System;
using System.IO;
using System.Text;
using Newtonsoft.Json;
using BrideTra.Core.Util;

namespace BrideTra.Core.Config
{
    /// <summary>
    /// Yerel test/geliştirme için opsiyonel soket/IP geçersiz kılma ayarları.
    /// </summary>
    public sealed class LocalConnection
    {
        public bool Enabled { get; set; }
        public string ListenIp { get; set; } = "0.0.0.0";
        public int Port { get; set; } = 59000;
    }

    /// <summary>
    /// Yerel ayar/cihaz/giriş durumu.
    /// </summary>
    public sealed class AgentSettings
    {
        /// <summary>
        /// Used as the DevicePort default; LocalConnection.Port repeats the same number as a
        /// literal.
        /// </summary>
        public const int DefaultPort = 59000;

        /// <summary>API taban adresi.</summary>
        public string ApiBaseUrl { get; set; } = "https://api.pos-cloud.example/api/";

        /// <summary>Tenant/host adı.</summary>
        public string TenantHost { get; set; } = "app.pos-cloud.example";

        public string Username { get; set; } = string.Empty;

        public string PasswordProtected { get; set; } = string.Empty;

        public string RefreshTokenProtected { get; set; } = string.Empty;

        public string BranchId { get; set; } = string.Empty;
        public string BranchName { get; set; } = string.Empty;
        public string CompanyName { get; set; } = string.Empty;

        public string DeviceSerial { get; set; } = string.Empty;
        public string DeviceName { get; set; } = string.Empty;
        public string DeviceIp { get; set; } = string.Empty;
        public int DevicePort { get; set; } = DefaultPort;

        public int ApplicationNo { get; set; } = 1;

        /// <summary>Yerel test/geliştirme için opsiyonel soket/IP geçersiz kılma seçeneği.</summary>
        public LocalConnection Override { get; set; } = new LocalConnection();

        /// <summary>
        /// HasLogin is derived, so JsonIgnore keeps it out of the file. It is true only when both
        /// the username and the protected password are non-empty.
        /// </summary>
        [JsonIgnore]
        public bool HasLogin => Username.Length > 0 && PasswordProtected.Length > 0;

        public static string DataDirectory => DataPaths.Directory;
        private static string FilePath => Path.Combine(DataDirectory, "ayarlar.json");

        public static AgentSettings Load()
        {
            try
            {
                // DeserializeObject returns null for a file containing just null, hence the
                // fallback.
                if (File.Exists(FilePath))
                    return JsonConvert.DeserializeObject<AgentSettings>(File.ReadAllText(FilePath, Encoding.UTF8))
                        ?? new AgentSettings();
            }
            catch (Exception) { /* bozuk dosya → varsayılanlar */ }
            return new AgentSettings();
        }

        public void Save()
        {
            string temp = FilePath + ".tmp";
            // Serializes every public property except HasLogin, including the nested Override
            // object.
            File.WriteAllText(temp, JsonConvert.SerializeObject(this, Formatting.Indented), Encoding.UTF8);
            // File.Replace needs an existing destination and File.Move fails if one exists, so the
            // branch picks whichever fits. The null argument means no backup copy is kept.
            if (File.Exists(FilePath))
                File.Replace(temp, FilePath, null);
            else
                File.Move(temp, FilePath);
        }
    }
}
