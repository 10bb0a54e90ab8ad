/*
 * Final result of a job run, as four fixed numeric codes.
 */
namespace BrideTra.Core.Fiscal
{
    public enum JobOutcome
    {
        Done = 0,
        Failed = 1,
        Interrupted = 2,
        NeedsAttention = 3
    }
}
