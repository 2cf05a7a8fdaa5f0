/*
 * Writes per-database config files next to the resolver assembly and clears log files before a
 * run. Its test checks that Initialize logs its start from the config and throws when the config
 * for the subscriber database is missing.
 */
using System;
using System.IO;
using Microsoft.SqlServer.Replication.BusinessLogicSupport;
using Xunit;

namespace torvaRex.Tests
{
    public class LoadTests
    {
        /// <summary>
        /// CodeBase is a file URI, so LocalPath is needed to turn it into a folder path.
        /// </summary>
        internal static readonly string Folder = Path.GetDirectoryName(new Uri(typeof(torvaRexResolver).Assembly.CodeBase).LocalPath);

        internal static void WriteConfig(string subscriberDB, string settings, string table)
        {
            File.WriteAllText(Path.Combine(Folder, "torvaRex." + subscriberDB + ".config"),
                "<ApplicationSettings>" + settings + "<TableConfigurations>" + table + "</TableConfigurations></ApplicationSettings>");
        }

        internal static string CustomerTable(string extra = "")
        {
            return "<Table name=\"Customer\"><ModifiedOnField>ModifiedOn</ModifiedOnField><ModifiedByField>ModifiedBy</ModifiedByField>" + extra + "</Table>";
        }

        internal static string FreshLog(string name)
        {
            string path = Path.Combine(Folder, name);
            // File.Delete does nothing if the file is absent, so this also works on a first run.
            File.Delete(path);
            return path;
        }

        [Fact]
        public void InitializeLogsItsStartWithAConfigAndThrowsWithout()
        {
            WriteConfig("LoadDB", "<LogToFile>true</LogToFile>", CustomerTable());
            // The log names include the subscriber database, so each database gets a log of its
            // own.
            string log = FreshLog("evrilix_Customer.LoadDB.log"), missingLog = FreshLog("evrilix_Customer.MissingDB.log");
            var resolver = new torvaRexResolver();
            resolver.Initialize("pub", "sub", "dist", "PubDB", "LoadDB", "Customer");
            Assert.Equal(ChangeStates.UpdateUpdateConflict, resolver.HandledChangeStates);
            resolver.Dispose();
            string text = File.ReadAllText(log);
            Assert.Contains("Publisher: pub", text);
            Assert.Contains("Subscriber: sub", text);
            Assert.Contains("ModifiedOn Field to Compare: ModifiedOn", text);
            Assert.Contains("ModifiedBy Field to Compare: ModifiedBy", text);

            Assert.ThrowsAny<Exception>(() => new torvaRexResolver().Initialize("pub", "sub", "dist", "PubDB", "MissingDB", "Customer"));
            // Even when Initialize throws, it has already written the missing config's file name
            // to that database's log.
            Assert.Contains("torvaRex.MissingDB.config", File.ReadAllText(missingLog));
        }
    }
}
