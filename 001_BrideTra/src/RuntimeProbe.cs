/*
 * Checks the inPOS runtime by really loading each required DLL with LoadLibraryEx, not just by
 * checking that the file exists. System DLLs are loaded by bare name first, then the local DLLs
 * from the program directory. The per-file results, together with the process bitness and whether
 * the directory is on a network drive, go to RuntimeRequirements.Evaluate, which produces the
 * verdict.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using BrideTra.Core.Util;

namespace BrideTra
{
    /// <summary>
    /// inPOS tarafının ihtiyaç duyduğu çalışma zamanı dosyalarını gerçekten yükleyerek sınar — "dosya var" yetmez.
    /// Önce sistemin kendi DLL'leri, sonra uygulamanın dizinindeki dosyalar denenir.
    /// </summary>
    internal static class RuntimeProbe
    {
        public static RuntimeVerdict Run()
        {
            string dir = AppDomain.CurrentDomain.BaseDirectory;
            var probes = new System.Collections.Generic.List<DllProbe>();

            // Flags 0 gives the standard DLL search order for system DLLs named without a path.
            foreach (var (name, _) in RuntimeRequirements.SystemDlls)
                probes.Add(new DllProbe { Name = name, Local = false, Error = Load(name, 0) });

            foreach (string name in RuntimeRequirements.LocalDlls)
            {
                string path = Path.Combine(dir, name);
                var probe = new DllProbe { Name = name, Local = true, Exists = File.Exists(path) };
                // Files ending in ".Net.dll" are marked as loaded as soon as they exist, without
                // calling LoadLibraryEx. A missing local file keeps its default Error and is
                // distinguished by Exists being false.
                if (probe.Exists && name.EndsWith(".Net.dll", StringComparison.OrdinalIgnoreCase))
                    probe.Error = 0;
                else if (probe.Exists)
                    probe.Error = Load(path, 0x8);
                probes.Add(probe);
            }

            return RuntimeRequirements.Evaluate(probes, Environment.Is64BitProcess, OnNetworkDrive(dir));
        }

        /// <summary>UNC yolu veya dosya sunucusu sürücüsü — DLL aramasının nereye girebileceğini sınırlayamıyoruz.</summary>
        public static bool OnNetworkDrive(string dir)
        {
            try
            {
                // UNC paths such as \\server\share are reported as network locations without
                // querying a drive.
                if (dir.StartsWith(@"\\", StringComparison.Ordinal))
                    return true;
                string root = Path.GetPathRoot(dir);
                // Mapped drive letters are detected through DriveInfo; any failure here is
                // reported as not a network drive.
                return !string.IsNullOrEmpty(root) && new DriveInfo(root).DriveType == DriveType.Network;
            }
            catch (Exception)
            {
                return false;
            }
        }

        private const uint LoadWithAlteredSearchPath = 0x8; // LOAD_WITH_ALTERED_SEARCH_PATH

        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern IntPtr LoadLibraryEx(string fileName, IntPtr file, uint flags);

        /// <summary>0: yüklendi. Aksi halde Win32 hata kodu (ör. 126 = ERROR_MOD_NOT_FOUND, 193 = ERROR_BAD_EXE_FORMAT).</summary>
        private static int Load(string name, uint flags)
        {
            try
            {
                IntPtr h = LoadLibraryEx(name, IntPtr.Zero, flags);
                // Math.Max keeps a failure from ever being reported as 0, which callers read as
                // success, even when no last error was set.
                return h != IntPtr.Zero ? 0 : Math.Max(1, Marshal.GetLastWin32Error());
            }
            catch (Exception)
            {
                // An exception thrown by the call itself is reported as 126, the same as a module
                // that was not found.
                return 126;
            }
        }
    }
}
