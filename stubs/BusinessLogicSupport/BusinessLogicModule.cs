// Stand-in for the Merge Agent's Microsoft.SqlServer.Replication.BusinessLogicSupport assembly,
// which SQL Server supplies on a real server: only the members that torvaRexResolver uses.
using System;
using System.Data;

namespace Microsoft.SqlServer.Replication.BusinessLogicSupport
{
    /// <summary>
    /// Only UpdateUpdateConflict exists here; the library enum has more flags.
    /// </summary>
    [Flags]
    public enum ChangeStates { UpdateUpdateConflict = 1 }

    public enum ActionOnUpdateConflict { useCustomData, continueProcessingWithConflict }

    public enum ConflictLogType { }

    public abstract class BusinessLogicModule
    {
        public abstract ChangeStates HandledChangeStates { get; }

        public abstract void Initialize(string publisher, string subscriber, string distributor,
            string publisherDB, string subscriberDB, string articleName);

        public abstract ActionOnUpdateConflict UpdateConflictsHandler(DataSet publisherDataSet, DataSet subscriberDataSet,
            ref DataSet customDataSet, ref ConflictLogType conflictLogType, ref string customConflictMessage,
            ref Int32 historyLogLevel, ref string historyLogMessage);

        public virtual void Dispose() { }
    }
}
