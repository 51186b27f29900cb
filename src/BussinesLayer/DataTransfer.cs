using System;
using System.Collections.Generic;
using Quaretix.InShop.DataConnectors;

namespace Quaretix.InShop.DataTransfer
{
    public enum EnumFinishState
    {
        UNDEFINED, SUCCESS, WITHERRORS, CANCELLED, SKIPPED, ABORT
    }

    public enum EnumLocalImportVersionRule
    {
        Ignore, Newer, Always
    }

    public enum EnumServerImportVersionRule
    {
        Ignore, Newer, Always
    }

    /// <summary>
    /// What the caller of an exchange hands in: its data connector, encryption and action parameters, and the counters.
    /// </summary>
    public class UserData
    {
        public UserData()
        {
            ActionParams = new Dictionary<string, object>();
        }

        public DataConnector DataConnector { get; set; }
        public bool IsExchangeEncryption { get; set; }
        public string ExchangeEncryptionKey { get; set; }
        public Dictionary<string, object> ActionParams { get; private set; }
        public RecordCountsCollection RecordCounts { get; set; }
    }

    /// <summary>
    /// Record counters by IS object type.
    /// </summary>
    public class RecordCountsCollection : Dictionary<int, RecordCounts>
    {
        public void EnsureObjectType(int idISObjectType)
        {
            if (!ContainsKey(idISObjectType))
                Add(idISObjectType, new RecordCounts());
        }
    }

    /// <summary>
    /// Counts of an import: what the file and the store held and what became of each record.
    /// Each increment also counts in the child counter of the running action.
    /// </summary>
    public class RecordCounts
    {
        public RecordCounts ChildCounter { get; set; }
        public int TotalCountInFile { get; set; }
        public int OriginalCountInDB { get; set; }
        public int NewCount { get; private set; }
        public int AddedCount { get; private set; }
        public int EditedCount { get; private set; }
        public int UnchangedCount { get; private set; }
        public int DeletedCount { get; private set; }
        public int ClearedCount { get; private set; }
        public int ExistingCount { get; private set; }
        public int IgnoredNewCount { get; private set; }
        public int IgnoredEditingCount { get; private set; }
        public int IgnoredDeletingCount { get; private set; }
        public int FailedAddCount { get; private set; }
        public int FailedEditCount { get; private set; }
        public int FailedDeleteCount { get; private set; }

        /// <summary>
        /// Starts the counts of a new action: the child counter's from zero (in place: the import holds it).
        /// </summary>
        public void ResetCurrent()
        {
            RecordCounts c = ChildCounter;
            if (c != null)
                c.NewCount = c.AddedCount = c.EditedCount = c.UnchangedCount = c.DeletedCount = c.ClearedCount = c.ExistingCount
                    = c.IgnoredNewCount = c.IgnoredEditingCount = c.IgnoredDeletingCount = c.FailedAddCount = c.FailedEditCount = c.FailedDeleteCount = 0;
        }

        void Inc(Action<RecordCounts> inc)
        {
            inc(this);
            if (ChildCounter != null)
                inc(ChildCounter);
        }

        public void IncNewCount() { Inc(c => c.NewCount++); }
        public void IncAddedCount() { Inc(c => c.AddedCount++); }
        public void IncEditedCount() { Inc(c => c.EditedCount++); }
        public void IncUnchangedCount() { Inc(c => c.UnchangedCount++); }
        public void IncDeletedCount() { Inc(c => c.DeletedCount++); }
        public void IncClearedCount() { Inc(c => c.ClearedCount++); }
        public void IncExistingCount() { Inc(c => c.ExistingCount++); }
        public void IncIgnoredNewCount() { Inc(c => c.IgnoredNewCount++); }
        public void IncIgnoredEditingCount() { Inc(c => c.IgnoredEditingCount++); }
        public void IncIgnoredDeletingCount() { Inc(c => c.IgnoredDeletingCount++); }
        public void IncFailedAddCount() { Inc(c => c.FailedAddCount++); }
        public void IncFailedEditCount() { Inc(c => c.FailedEditCount++); }
        public void IncFailedDeleteCount() { Inc(c => c.FailedDeleteCount++); }
    }
}
