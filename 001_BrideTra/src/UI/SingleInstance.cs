using System;
using System.Runtime.InteropServices;
using System.Threading;

namespace BrideTra.UI
{
    /// <summary>
    /// Keeps two copies of the agent from running when it is launched again.
    /// The second copy hands off to the first and exits.
    /// </summary>
    internal static class SingleInstance
    {
        private const int AsfwAny = -1;
        [DllImport("user32.dll")]
        private static extern bool AllowSetForegroundWindow(int processId);

        private static string NameOf(string suffix)
        {
            // The Global\ prefix puts the name in the machine-wide namespace, so launches from
            // different sessions find the same event.
            return "Global\\BrideTra." + suffix;
        }

        /// <summary>Creates (or attaches to) the "come to the front" signal.</summary>
        public static EventWaitHandle Create(string suffix = "PencereyiAc")
        {
            try
            {
                // If the event already exists, this attaches to it. Failures such as access denied
                // give null, and the app then runs without hand-off.
                return new EventWaitHandle(false, EventResetMode.AutoReset, NameOf(suffix));
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>Asks the running instance to show itself. True when one accepted.</summary>
        public static bool ShowExisting(string suffix = "PencereyiAc")
        {
            try
            {
                EventWaitHandle signal;
                if (!EventWaitHandle.TryOpenExisting(NameOf(suffix), out signal))
                {
                    return false;
                }
                using (signal)
                {
                    // Lets the instance it wakes bring its own window to the front.
                    AllowSetForegroundWindow(AsfwAny);
                    // True means the event was set, not that a window came up.
                    return signal.Set();
                }
            }
            catch (Exception)
            {
                return false;
            }
        }
    }
}
