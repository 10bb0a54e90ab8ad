/*
 * Describes the outcome of one fiscal job, with the device's counters, date, unique id, totals and
 * per-payment details in ResultPayment. Fail builds a result that carries only the id, outcome,
 * code and message. All other fields keep their defaults: Document "fis", zero counters and
 * amounts, and empty strings and lists.
 */
using System.Collections.Generic;
using BrideTra.Core.Jobs;

namespace BrideTra.Core.Fiscal
{
    public sealed class ResultPayment
    {
        public string Type { get; set; } = string.Empty;
        public string Name { get; set; } = string.Empty;
        public long Amount { get; set; }
        /// <summary>Bu ödeme için cihazdan okunan ek bilgi; yoksa boş.</summary>
        public string Info { get; set; } = string.Empty;
    }

    public sealed class JobResult
    {
        public string JobId { get; set; } = string.Empty;
        public JobOutcome Outcome { get; set; }
        public uint Code { get; set; }
        public string Message { get; set; } = string.Empty;
        public string Document { get; set; } = "fis";
        public int ZNo { get; set; }
        public int FNo { get; set; }
        public int EJNo { get; set; }
        public string Date { get; set; } = string.Empty;
        public string Time { get; set; } = string.Empty;
        public string UniqueId { get; set; } = string.Empty;
        public long Total { get; set; }
        public long Paid { get; set; }
        public List<ResultPayment> Payments { get; } = new List<ResultPayment>();
        public List<string> Notes { get; } = new List<string>();

        /// <summary>
        /// When outcome is omitted it is Failed, but callers can pass another JobOutcome with the
        /// same error code and message.
        /// </summary>
        public static JobResult Fail(string jobId, uint code, string message, JobOutcome outcome = JobOutcome.Failed)
            => new JobResult { JobId = jobId, Outcome = outcome, Code = code, Message = message };
    }
}
