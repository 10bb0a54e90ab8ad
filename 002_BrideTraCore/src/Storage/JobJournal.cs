/*
 * Keeps one open job's step-by-step progress and a bounded history of finished job results, both
 * as JSON on disk. FileJobJournal holds a single JobProgress in acik-is.json, and MemoryJobJournal
 * does the same in a string. ResultStore loads sonuclar.json once at construction, then serves and
 * changes its in-memory list under a lock, rewriting the whole file after each change. Both file
 * writers write a .tmp file first and then swap it in, so the target holds either the old or the
 * new content.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json;

namespace BrideTra.Core.Storage
{
    /// <summary>Açık iş: kurtarmadan sonra kaldığı yerden devam etmek için.</summary>
    public sealed class JobProgress
    {
        public string JobId { get; set; } = string.Empty;
        public string JobJson { get; set; } = string.Empty;
        public string Step { get; set; } = "baslatiliyor";
        public uint ReceiptNo { get; set; }
        public uint ZNo { get; set; }
        public uint EruNo { get; set; }
        public int ItemsSent { get; set; }
        public bool DiscountDone { get; set; }
        public int PaymentsDone { get; set; }
        /// <summary>
        /// Starts at -1 so a fresh record is distinct from the valid index 0.
        /// </summary>
        public int PaymentIndex { get; set; } = -1;
        public long PaidBefore { get; set; }
        public bool PaymentSent { get; set; }
        public DateTime StartedUtc { get; set; }
        public DateTime UpdatedUtc { get; set; }
    }

    public sealed class FileJobJournal : IJobJournal
    {
        private readonly string _path;

        public FileJobJournal(string directory)
        {
            Directory.CreateDirectory(directory);
            _path = Path.Combine(directory, "acik-is.json");
        }

        public JobProgress Load()
        {
            try
            {
                // A missing file, an unreadable file or a corrupt file all yield null, the same as
                // having no open job.
                return File.Exists(_path) ? JsonConvert.DeserializeObject<JobProgress>(File.ReadAllText(_path)) : null;
            }
            catch (Exception)
            {
                return null;
            }
        }

        public void Save(JobProgress progress)
        {
            // Stamps the caller's own object before serializing, so the saved time and the
            // in-memory one agree.
            progress.UpdatedUtc = DateTime.UtcNow;
            var temp = _path + ".tmp";
            // WriteAllText overwrites any .tmp left behind by an earlier interrupted save.
            File.WriteAllText(temp, JsonConvert.SerializeObject(progress, Formatting.Indented));
            if (File.Exists(_path))
            {
                // File.Replace needs an existing destination, which is why the first save uses
                // Move instead.
                File.Replace(temp, _path, null);
            }
            else
            {
                File.Move(temp, _path);
            }
        }

        public void Clear()
        {
            if (File.Exists(_path))
            {
                File.Delete(_path);
            }
        }
    }

    /// <summary>Testler için bellekte açık iş.</summary>
    public sealed class MemoryJobJournal : IJobJournal
    {
        private string _json;

        public JobProgress Load()
        {
            // Deserializes on every call, so each caller gets a fresh object that later edits
            // don't touch until Save. Unlike the file journal, Save here does not stamp
            // UpdatedUtc.
            return _json == null ? null : JsonConvert.DeserializeObject<JobProgress>(_json);
        }

        public void Save(JobProgress progress)
        {
            _json = JsonConvert.SerializeObject(progress);
        }

        public void Clear()
        {
            _json = null;
        }
    }

    /// <summary>
    /// İş sonuçları (JobId ile indekslenir). Raporlanmamışlar sunucuya gönderilir;
    /// aynı JobId tekrar gelirse sonuçtan yanıt verilir, kazanca tekrar işlenmez.
    /// </summary>
    public sealed class ResultStore
    {
        /// <summary>
        /// Upper bound on kept entries; the oldest are dropped first.
        /// </summary>
        private const int Keep = 500;
        private readonly string _path;
        private readonly object _lock = new object();
        private State _state;

        public ResultStore(string directory)
        {
            Directory.CreateDirectory(directory);
            _path = Path.Combine(directory, "sonuclar.json");
            // The file is read only here; afterwards the in-memory state is authoritative and the
            // file is only written.
            _state = Read();
        }

        public void Add(Fiscal.JobResult result)
        {
            lock (_lock)
            {
                // Drops earlier entries for the same JobId, so re-adding replaces the result and
                // resets it to unreported.
                _state.Entries.RemoveAll(e => e.Result.JobId == result.JobId);
                _state.Entries.Add(new Entry { Result = result, Reported = false, AtUtc = DateTime.UtcNow });
                if (_state.Entries.Count > Keep)
                {
                    // Entries are in insertion order, so trimming from the front removes the
                    // oldest. For example, 501 entries gives RemoveRange(0, 1).
                    _state.Entries.RemoveRange(0, _state.Entries.Count - Keep);
                }
                Write();
            }
        }

        public Fiscal.JobResult Find(string jobId)
        {
            lock (_lock)
            {
                var entry = _state.Entries.LastOrDefault(e => e.Result.JobId == jobId);
                // An Interrupted result counts as not found, so only completed outcomes answer a
                // repeated JobId.
                return entry == null || entry.Result.Outcome == Fiscal.JobOutcome.Interrupted ? null : entry.Result;
            }
        }

        public List<Fiscal.JobResult> Unreported()
        {
            lock (_lock)
            {
                // Returns a copied list, oldest first, that callers can iterate outside the lock.
                return _state.Entries.Where(e => !e.Reported).Select(e => e.Result).ToList();
            }
        }

        public void MarkReported(string jobId)
        {
            lock (_lock)
            {
                foreach (var e in _state.Entries.Where(e => e.Result.JobId == jobId))
                {
                    e.Reported = true;
                }
                // Rewrites the file even when no entry matched.
                Write();
            }
        }

        public List<Fiscal.JobResult> Recent(int count)
        {
            lock (_lock)
            {
                // Takes the last count entries, newest first. For example, with 10 entries and
                // count 3 it skips 7 and returns entries 9, 8, 7. A count of zero or less returns
                // an empty list.
                return _state.Entries.Skip(Math.Max(0, _state.Entries.Count - count)).Select(e => e.Result).Reverse().ToList();
            }
        }

        private State Read()
        {
            try
            {
                // A file holding JSON null, or a corrupt file, starts an empty history rather than
                // failing construction.
                return File.Exists(_path) ? JsonConvert.DeserializeObject<State>(File.ReadAllText(_path)) ?? new State() : new State();
            }
            catch (Exception)
            {
                return new State();
            }
        }

        private void Write()
        {
            var temp = _path + ".tmp";
            // Called only while _lock is held, so writes never interleave.
            File.WriteAllText(temp, JsonConvert.SerializeObject(_state));
            if (File.Exists(_path))
            {
                File.Replace(temp, _path, null);
            }
            else
            {
                File.Move(temp, _path);
            }
        }

        private sealed class Entry
        {
            public Fiscal.JobResult Result { get; set; }
            public bool Reported { get; set; }
            public DateTime AtUtc { get; set; }
        }

        private sealed class State
        {
            public List<Entry> Entries { get; set; } = new List<Entry>();
        }
    }
}
