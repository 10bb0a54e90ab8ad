/*
 * Stores job progress through load, save and clear operations.
 */
using BrideTra.Core.Jobs;

namespace BrideTra.Core.Storage
{
    public interface IJobJournal
    {
        JobProgress Load();
        void Save(JobProgress progress);
        void Clear();
    }
}
