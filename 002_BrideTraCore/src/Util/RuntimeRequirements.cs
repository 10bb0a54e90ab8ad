/*
 * Turns DLL load probes into one verdict with a per-DLL detail list and a single Turkish summary.
 * The checks run in a fixed order and the first failure sets the summary and returns: 64-bit
 * process, a missing local file, a failed system C++ runtime DLL, a local DLL with a bad image
 * format, then any other local load error. Ok is set only when none of these applies.
 */
using System.Collections.Generic;
using System.Linq;

namespace BrideTra.Core.Util
{
    public sealed class DllProbe
    {
        public string Name { get; set; } = string.Empty;
        /// <summary>
        /// Defaults to true, so a probe that never sets Exists counts as present.
        /// </summary>
        public bool Exists { get; set; } = true;
        public bool Local { get; set; }
        public int Error { get; set; }
        public bool Loaded => Exists && Error == 0;
    }

    public sealed class RuntimeVerdict
    {
        public bool Ok { get; set; }
        public bool NeedsVc2010 { get; set; }
        public bool NeedsVc2013 { get; set; }
        public bool OnNetworkDrive { get; set; }
        public bool NeedsRuntime => NeedsVc2010 || NeedsVc2013;
        public string Summary { get; set; } = string.Empty;
        public List<string> Details { get; } = new List<string>();
    }

    public static class RuntimeRequirements
    {
        /// <summary>
        /// Each system DLL maps to the C++ runtime year it belongs to; any value other than "2010"
        /// is treated as 2013.
        /// </summary>
        public static readonly IReadOnlyList<(string Dll, string Runtime)> SystemDlls = new[]
        {
            ("msvcr100.dll", "2010"), ("msvcp100.dll", "2010"),
            ("msvcr120.dll", "2013"),
        };

        public static readonly IReadOnlyList<string> LocalDlls = new[]
        {
            "libeay32.dll", "QtCore4.dll", "QtNetwork4.dll", "inposext.dll", "InposExt.Net.dll",
        };

        public const int ErrorModuleNotFound = 126;
        public const int ErrorBadFormat = 193;

        public static RuntimeVerdict Evaluate(IEnumerable<DllProbe> probes, bool is64BitProcess, bool onNetworkDrive)
        {
            var list = probes.ToList();
            var verdict = new RuntimeVerdict { OnNetworkDrive = onNetworkDrive };
            foreach (var p in list)
            {
                // Details list every probe before any early return, so even a failed verdict shows
                // all results.
                verdict.Details.Add(p.Exists
                    ? p.Name + ": " + (p.Error == 0 ? "yüklendi" : "YÜKLENEMEDİ (Windows hata " + p.Error + ")")
                    : p.Name + ": EKSİK (program klasöründe yok)");
            }
            if (is64BitProcess)
            {
                verdict.Summary = "Program 64 bit çalışıyor; inPOS kitaplığı yalnız 32 bit. Programı selneno.com'dan yeniden indirin.";
                return verdict;
            }
            var missingLocal = list.Where(p => p.Local && !p.Exists).Select(p => p.Name).ToList();
            if (missingLocal.Count > 0)
            {
                verdict.Summary = "Program klasöründe eksik dosya: " + string.Join(", ", missingLocal) + ". Paketi yeniden açın; bütün dosyalar aynı klasörde olmalı.";
                return verdict;
            }
            foreach (var (dll, runtime) in SystemDlls)
            {
                // A system DLL with no matching probe is skipped rather than flagged. For example,
                // msvcr120.dll with Error 126 sets only NeedsVc2013, and the summary names "2013
                // x86".
                var probe = list.FirstOrDefault(p => !p.Local && string.Equals(p.Name, dll, System.StringComparison.OrdinalIgnoreCase));
                if (probe != null && !probe.Loaded)
                {
                    if (runtime == "2010") verdict.NeedsVc2010 = true;
                    else verdict.NeedsVc2013 = true;
                }
            }
            if (verdict.NeedsRuntime)
            {
                var names = new List<string>();
                if (verdict.NeedsVc2010) names.Add("2010 x86");
                if (verdict.NeedsVc2013) names.Add("2013 x86");
                verdict.Summary = "Bu bilgisayarda Microsoft Visual C++ " + string.Join(" ve ", names) + " çalışma zamanı eksik. " +
                    "'Gerekenleri kur' düğmesine basın (internet gerekir) ya da program klasöründeki gereksinimleri-kur.bat'ı çalıştırın.";
                return verdict;
            }
            // A local DLL's bad-format or other error is reported only when the runtime check
            // above has passed.
            var badFormat = list.FirstOrDefault(p => p.Local && p.Exists && p.Error == ErrorBadFormat);
            if (badFormat != null)
            {
                verdict.Summary = badFormat.Name + " bozuk ya da 32 bit değil. Paketi yeniden açın.";
                return verdict;
            }
            var moduleError = list.FirstOrDefault(p => p.Local && p.Exists && p.Error != 0);
            if (moduleError != null)
            {
                verdict.Summary = moduleError.Name + " yüklenemedi (Windows hata " + moduleError.Error + "). Teknik ekran ▸ Günlük'teki ayrıntıyı SelneNo'a iletin.";
                return verdict;
            }
            // OnNetworkDrive only travels with the verdict; it changes neither Ok nor Summary, and
            // NetworkDriveNote builds that message separately.
            verdict.Ok = true;
            verdict.Summary = "inPOS kitaplığı hazır.";
            return verdict;
        }

        public static string NetworkDriveNote(string folder)
            => "Program ağ sürücüsünden çalışıyor (" + folder + "). Kasada programı yerel diske (ör. C:\\BrideTra) kopyalayıp oradan çalıştırın.";
    }
}
