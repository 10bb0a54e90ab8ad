/*
 * Host callbacks for status text, log lines and a cancellable millisecond wait.
 */
using System.Threading;

namespace BrideTra.Core.Fiscal
{
    public interface IRunnerHost
    {
        void Status(string message);
        void Log(string message);
        bool Wait(int milliseconds, CancellationToken token);
    }
}
