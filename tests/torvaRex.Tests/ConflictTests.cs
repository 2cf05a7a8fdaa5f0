using System;
using System.Data;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Microsoft.SqlServer.Replication.BusinessLogicSupport;
using SqlServer;
using Xunit;

namespace torvaRex.Tests
{
    public class ConflictTests
    {
        const string RowGuid = "6f9619ff-8b86-d011-b42d-00c04fc964ff";

        // Starts the SQL Server stand-in on a free port, with replica metadata in which the publisher
        // changed pubColumns and the subscriber subColumns; returns the publisher's server name.
        static string StartServer(string subscriberDB, string pubColumns, string subColumns)
        {
            // Port 0 lets the operating system pick a free port, so each call gets its own
            // listener and server thread.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            string server = "localhost," + ((IPEndPoint)listener.LocalEndpoint).Port;
            var replicas = new DataSet();
            replicas.ReadXml(new StringReader("<Replicas><RowGuidColumn table_name='Customer' name='rowguid'/>"
                + Replica(server, "PubDB", 7, pubColumns) + Replica("tcp:" + server, subscriberDB, 5, subColumns) + "</Replicas>"));
            new Thread(() => TdsServer.Serve(listener, replicas)) { IsBackground = true }.Start();
            return server;
        }

        static string Replica(string server, string database, int version, string columns)
        {
            string key = " table_name='Customer' rowguid='" + RowGuid + "' server_name='" + server + "' db_name='" + database + "' version='" + version + "'";
            // Gives one RowVersion row plus one ColumnVersion row per comma-separated column, so
            // "Phone,ModifiedOn" gives two ColumnVersion rows that share the key.
            return "<RowVersion" + key + " current_state='y'/>" + string.Concat(columns.Split(',').Select(column => "<ColumnVersion" + key + " colname='" + column + "'/>"));
        }

        static DataSet Row(string city, string phone, string modifiedOn, string modifiedBy)
        {
            var table = new DataTable("Customer");
            foreach (string column in new[] { "rowguid", "City", "Phone", "ModifiedOn", "ModifiedBy" })
                table.Columns.Add(column, column == "ModifiedOn" ? typeof(DateTime) : typeof(string));
            // An empty modifiedOn is stored as DBNull, so that side has no timestamp.
            table.Rows.Add(RowGuid, city, phone, modifiedOn == "" ? (object)DBNull.Value : DateTime.Parse(modifiedOn), modifiedBy);
            var row = new DataSet();
            row.Tables.Add(table);
            return row;
        }

        // Does the Merge Agent's part: Initialize, UpdateConflictsHandler, Dispose.
        static ActionOnUpdateConflict Resolve(string subscriberDB, string pubColumns, string subColumns, string subModifiedOn, out DataRow merged)
        {
            string server = StartServer(subscriberDB, pubColumns, subColumns);
            var resolver = new torvaRexResolver();
            resolver.Initialize(server, "tcp:" + server, "dist", "PubDB", subscriberDB, "Customer");
            DataSet custom = null;
            var logType = default(ConflictLogType);
            string conflictMessage = null, historyMessage = null;
            int historyLevel = 0;
            var action = resolver.UpdateConflictsHandler(Row("Oslo", "555-0199", "2026-12-01 10:00", "pub"), Row("Bergen", "555-0100", subModifiedOn, "sub"),
                ref custom, ref logType, ref conflictMessage, ref historyLevel, ref historyMessage);
            resolver.Dispose();
            // When the resolver leaves custom null, merged is null.
            merged = custom == null ? null : custom.Tables[0].Rows[0];
            return action;
        }

        [Fact]
        public void OneSidedChangesMergeAndTheLaterModifiedOnWinsTheModifiedFields()
        {
            // TimeLogToFile turns on the timing log, and FreshLog deletes it first so the
            // assertions see only this run.
            LoadTests.WriteConfig("MergeDB", "<TimeLogToFile>true</TimeLogToFile>", LoadTests.CustomerTable());
            string timeLog = LoadTests.FreshLog("evrilix_Customer.TimeLog.MergeDB.log");
            DataRow merged;
            // The publisher changed Phone and the subscriber changed City, so each keeps its own
            // change. The subscriber's ModifiedOn (12-02 09:30) is later than the publisher's
            // (12-01 10:00), so ModifiedOn and ModifiedBy come from the subscriber.
            Assert.Equal(ActionOnUpdateConflict.useCustomData, Resolve("MergeDB", "Phone,ModifiedOn,ModifiedBy", "City,ModifiedOn,ModifiedBy", "2026-12-02 09:30", out merged));
            Assert.Equal(new object[] { RowGuid, "Bergen", "555-0199", DateTime.Parse("2026-12-02 09:30"), "sub" }, merged.ItemArray);

            string timings = File.ReadAllText(timeLog);
            Assert.Contains("Publisher Fill(...)", timings);
            Assert.Contains("UpdateConflictsHandler completed in", timings);
            Assert.Contains("Conflict Handler completed in", timings);
        }

        [Fact]
        public void AnEmptyModifiedOnLosesAndAFractionOfASecondLaterWins()
        {
            LoadTests.WriteConfig("EmptyDB", "", LoadTests.CustomerTable());
            DataRow merged;
            // A DBNull ModifiedOn on the subscriber loses to the publisher's 10:00.
            Assert.Equal(ActionOnUpdateConflict.useCustomData, Resolve("EmptyDB", "ModifiedOn,ModifiedBy", "ModifiedOn,ModifiedBy", "", out merged));
            Assert.Equal(DateTime.Parse("2026-12-01 10:00"), merged["ModifiedOn"]);
            Assert.Equal("pub", merged["ModifiedBy"]);

            // 10:00:00.5 is half a second after the publisher's 10:00, so the subscriber's
            // ModifiedBy wins.
            Resolve("EmptyDB", "ModifiedOn,ModifiedBy", "ModifiedOn,ModifiedBy", "2026-12-01 10:00:00.5", out merged);
            Assert.Equal("sub", merged["ModifiedBy"]);
        }

        [Fact]
        public void AnotherColumnChangedOnBothSidesStaysAConflictUnlessOnlyModifiedFieldsIsOff()
        {
            DataRow merged;
            LoadTests.WriteConfig("OtherDB", "", LoadTests.CustomerTable());
            // City is changed on both sides and is not a ModifiedOn or ModifiedBy field, so the
            // conflict stays.
            Assert.Equal(ActionOnUpdateConflict.continueProcessingWithConflict, Resolve("OtherDB", "City,ModifiedOn", "City,ModifiedOn", "2026-12-02 09:30", out merged));

            // With OnlyHandleModifyFields off, City is also resolved, and it comes from the
            // subscriber because the subscriber's ModifiedOn is later.
            LoadTests.WriteConfig("AllFieldsDB", "", LoadTests.CustomerTable("<OnlyHandleModifyFields>false</OnlyHandleModifyFields>"));
            Assert.Equal(ActionOnUpdateConflict.useCustomData, Resolve("AllFieldsDB", "City,ModifiedOn", "City,ModifiedOn", "2026-12-02 09:30", out merged));
            Assert.Equal("Bergen", merged["City"]);

            // The config names only Order, so Customer is left as a conflict even though the two
            // sides changed different columns.
            LoadTests.WriteConfig("NoTableDB", "", "<Table name=\"Order\"/>");
            Assert.Equal(ActionOnUpdateConflict.continueProcessingWithConflict, Resolve("NoTableDB", "Phone", "City", "2026-12-02 09:30", out merged));
        }
    }
}
