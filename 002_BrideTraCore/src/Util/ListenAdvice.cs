/*
 * Checks whether the panel's configured computer IP matches this machine and returns a Turkish
 * explanation when it doesn't, or null when it does.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;

namespace BrideTra.Core.Util
{
    public static class ListenAdvice
    {
        public static string Explain(string panelIp, int port, IList<string> localIps)
        {
            // Blank and null local entries are dropped; the remaining ones are compared exactly,
            // with no trimming.
            var ips = (localIps ?? new List<string>()).Where(a => !string.IsNullOrWhiteSpace(a)).ToList();
            var mine = ips.Count == 0 ? "bulunamadı" : string.Join(", ", ips);
            var panel = (panelIp ?? string.Empty).Trim();
            string message;
            if (panel.Length == 0)
            {
                message = "Panelde kasa bilgisayarının IP'si boş; program bütün ağ kartlarında " + port + " portunda dinliyor. Panele bu bilgisayarın IP'sini " +
                    "(bu bilgisayar: " + mine + ") ve eşlemedeki portu yazın.";
            }
            else if (ips.Contains(panel))
            {
                // The only null return: the panel IP matches one of this machine's addresses.
                return null;
            }
            else
            {
                message = "Panelde kasa bilgisayarı olarak " + panel + ":" + port + " yazıyor ama bu, bu bilgisayarın IP'si değil (bu bilgisayar: " + mine + "). Kablolu " +
                    "inPOS'ta cihaz kasa bilgisayarına bağlanır: panele cihazın değil bu bilgisayarın IP'sini ve eşlemedeki portu (önerilen 59000) yazın, cihazı inposgmp3.exe ile o adrese eşleyin.";
                var subnet = Subnet24(panel);
                if (subnet != null && ips.All(a => Subnet24(a) != subnet))
                {
                    message += " Bu bilgisayarın " + subnet + ".x ağında IP'si yok; cihaz o ağdaysa bu bilgisayara ulaşamaz.";
                }
            }
            // These two address prefixes add a virtual-machine network hint to either mismatch
            // message.
            if (ips.Any(a => a.StartsWith("10.211.55.", StringComparison.Ordinal) || a.StartsWith("10.37.129.", StringComparison.Ordinal)))
            {
                message += " Bu bilgisayar Parallels sanal makinesi ve ağı 'Paylaşımlı': cihazın bağlanabilmesi için ağ ayarını 'Köprü (Bridged)' yapın.";
            }
            return message;
        }

        private static string Subnet24(string ip)
        {
            IPAddress address;
            if (!IPAddress.TryParse(ip, out address) || address.AddressFamily != AddressFamily.InterNetwork) return null;
            var bytes = address.GetAddressBytes();
            // Returns the first three octets as a dotted string, or null for anything that is not
            // IPv4.
            return bytes[0] + "." + bytes[1] + "." + bytes[2];
        }
    }
}
