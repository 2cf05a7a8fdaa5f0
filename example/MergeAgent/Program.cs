// Does the Merge Agent's part for one update-update conflict: loads torvaRexResolver, hands it the
// publisher's and subscriber's rows, and prints what it decides.
// Usage: mono MergeAgent.exe <publisher> <subscriber> <distributor> <publisherDB> <subscriberDB> <article> <publisher.xml> <subscriber.xml>
using System;
using System.Data;
using Microsoft.SqlServer.Replication.BusinessLogicSupport;
using torvaRex;

namespace MergeAgent
{
    static class Program
    {
        /// <summary>
        /// Arguments 0 to 5 go to Initialize in the agent's order; 6 and 7 are DataSet XML files
        /// holding one row each.
        /// </summary>
        static void Main(string[] args)
        {
            var resolver = new torvaRexResolver();
            resolver.Initialize(args[0], args[1], args[2], args[3], args[4], args[5]);
            var publisherRow = new DataSet();
            publisherRow.ReadXml(args[6]);
            var subscriberRow = new DataSet();
            subscriberRow.ReadXml(args[7]);

            // The handler is called only for conflict kinds the resolver claims, as the agent
            // does.
            if ((resolver.HandledChangeStates & ChangeStates.UpdateUpdateConflict) != 0)
            {
                DataSet custom = null;
                var logType = default(ConflictLogType);
                string conflictMessage = null, historyMessage = null;
                int historyLevel = 0;
                var action = resolver.UpdateConflictsHandler(publisherRow, subscriberRow, ref custom, ref logType,
                    ref conflictMessage, ref historyLevel, ref historyMessage);
                Console.WriteLine(action);
                // custom is read only when the answer is useCustomData.
                if (action == ActionOnUpdateConflict.useCustomData)
                    foreach (DataColumn column in custom.Tables[0].Columns)
                        Console.WriteLine("  " + column.ColumnName + " = " + custom.Tables[0].Rows[0][column]);
            }
            // Dispose writes the elapsed-time line and closes the log files and connections.
            resolver.Dispose();
        }
    }
}
