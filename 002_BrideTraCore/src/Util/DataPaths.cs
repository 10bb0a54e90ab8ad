/*
 * Returns the shared program-data folder with a BrideTra subfolder, creating it on every read if
 * it doesn't exist.
 */
using System;
using System.IO;

namespace BrideTra.Core.Util
{
    public static class DataPaths
    {
        public static string Directory
        {
            get
            {
                var d = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "BrideTra");
                System.IO.Directory.CreateDirectory(d);
                return d;
            }
        }
    }
}
