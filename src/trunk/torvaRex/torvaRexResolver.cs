/*
 * Resolves merge-replication update-update conflicts one column at a time for a single article and
 * subscriber database. Initialize stores the server, database and article names, reads the
 * per-database XML configuration through LoadConfiguration and opens the optional log files.
 * UpdateConflictsHandler starts each resolved row as a copy of the publisher row. It asks both
 * servers for replica information through Populate_ConflictRow_VersionInfo to learn which side
 * changed each column, then copies the changed side's value. When both sides changed a column, the
 * newer ModifiedOn timestamp decides, but only for the columns the configuration allows; any other
 * clash returns the conflict unresolved. The replica DataSets are shared between these calls, are
 * cleared after each conflict, and Dispose closes the logs and connections.
 */
using System;
using System.Diagnostics;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Windows.Forms;
using System.Xml;
using System.IO;
using System.Reflection;
using System.Data.SqlClient;
using torvaRex.Properties;
using Microsoft.SqlServer.Replication.BusinessLogicSupport;

namespace torvaRex
{
    /// <summary>
    /// Initialize must run before the conflict handler, because the names, flags and column
    /// settings it stores are read by every later method.
    /// </summary>
    public class torvaRexResolver : BusinessLogicModule
    {
        private string _subscriberName;
        private string _publisherName;
        private string _tableName;

        private bool _useLogFile;
        private evrilix_LogFile _logFile;

        /// <summary>
        /// Both names stay empty unless the table's configuration has both a ModifiedOnField and a
        /// ModifiedByField node.
        /// </summary>
        private string _compareModifiedOnFieldName = string.Empty;
        private string _compareModifiedByFieldName = string.Empty;
 
        private string _publisherDatabase;
        private string _subscriberDatabase;

        private string _assemblyPath = string.Empty;
        /// <summary>
        /// Set only when both field names were found; while false, every conflict goes back to
        /// replication unresolved.
        /// </summary>
        private bool _loadedConfigSuccessful;
        private string _logFilePath;
        /// <summary>
        /// Collects configuration messages before the log file exists; Initialize writes them once
        /// the log is open.
        /// </summary>
        private string _LogTextFromLoadConfiguration = string.Empty;
        private evrilix_LogFile _timeLogFile;
        private bool _useTimeLogFile;

        /// <summary>
        /// When true, a column changed on both sides is resolved only if it is the ModifiedOn or
        /// ModifiedBy field. Any other column changed on both sides returns the whole conflict.
        /// </summary>
        private bool _onlyHandleModifiedFields = true;
        /// <summary>
        /// Set only when the time log is enabled; Dispose measures the handler's total time from
        /// this value.
        /// </summary>
        private DateTime _conflictHandlerStartedDateTime;


        private SqlConnection _pubConn;
        private SqlConnection _subConn;
        private SqlCommand _pubCommand;
        private SqlCommand _subCommand;

        /// <summary>
        /// Name of the table's ROWGUIDCOL column, looked up once on the publisher and then reused
        /// for later conflicts.
        /// </summary>
        string _rowGUIDColumn = string.Empty;
        /// <summary>
        /// Hold sp_showrowreplicainfo output for the current conflict. The first table supplies the
        /// row version and the second the per-column entries.
        /// </summary>
        DataSet _pubReplica = new DataSet();
        DataSet _subReplica = new DataSet();
        SqlDataAdapter _tempReplicaDataAdapter = null;
        
        public torvaRexResolver() {}
        
        /// <summary>
        /// Logs the time since Initialize, then closes both logs and any connections before calling
        /// the base Dispose. The log helpers do nothing for logs that were never opened.
        /// </summary>
        public override void Dispose()
        {
            WriteLogFileLine("Disposing Class");
            var timelog = DateTime.Now - _conflictHandlerStartedDateTime;
            WriteTimeLogFileLine("Conflict Handler completed in " + timelog.TotalMilliseconds + "ms");

            if (_logFile != null) _logFile.CloseFile();
            if (_timeLogFile != null) _timeLogFile.CloseFile();
            if (_pubConn != null) _pubConn.Close();
            if (_subConn != null) _subConn.Close();
            base.Dispose();
        }

        /// <summary>
        /// Cached after the first call. The CodeBase URI is unescaped and cut at its last '/', so a
        /// path of /C:/app/x.dll becomes /C:/app.
        /// </summary>
        private string AssemblyDirectory
        {
            get{
                if (String.IsNullOrEmpty(_assemblyPath))
                {
                    string codeBase = Assembly.GetExecutingAssembly().CodeBase;
                    UriBuilder uri = new UriBuilder(codeBase);
                    string path = Uri.UnescapeDataString(uri.Path);

                    int index = path.LastIndexOf('/');
                    _assemblyPath = path.Remove(index, path.Length - index);
                    return _assemblyPath;
                }
                else
                {
                    return _assemblyPath;
                }
            }
        }

        /// <summary>
        /// Both helpers skip the write when their log is not open, so callers need not check the
        /// settings first.
        /// </summary>
        private void WriteLogFileLine(string text, int tabCount = 0){if (_logFile != null) _logFile.WriteLine(text, tabCount);}
        private void WriteTimeLogFileLine(string text) { if (_timeLogFile != null) _timeLogFile.WriteLine(text);}


        public override void Initialize(
            string publisher,
            string subscriber,
            string distributor,
            string publisherDB,
            string subscriberDB,
            string articleName)
        {
            try
            {
                _publisherName = publisher;
                _subscriberName = subscriber;
                _tableName = articleName;
                _publisherDatabase = publisherDB;
                _subscriberDatabase = subscriberDB;
                
                // The subscriber database is part of the name, so article Orders on database Sales
                // logs to evrilix_Orders.Sales.log.
                _logFilePath = Path.Combine(this.AssemblyDirectory, "evrilix_" + articleName.ToString() + "." + subscriberDB + ".log");

                // Has to run after the names above are set, because it needs _subscriberDatabase
                // and _tableName. It also has to run before the flags below are tested, because it
                // is what sets them.
                this.LoadConfiguration();

                if(_useLogFile)
                {
                    _logFile = new evrilix_LogFile(_logFilePath);
                    WriteLogFileLine("Loaded Class");

                    WriteLogFileLine("AssemblyDirectory: " + AssemblyDirectory);
                    WriteLogFileLine("ArticleName: " + articleName.ToString());
                    WriteLogFileLine("Distributor: " + distributor.ToString());
                    WriteLogFileLine("Publisher: " + _publisherName.ToString());
                    WriteLogFileLine("Subscriber: " + _subscriberName.ToString());
                    WriteLogFileLine("publisherDB: " + publisherDB.ToString());
                    WriteLogFileLine("subcriberDB: " + subscriberDB.ToString());
                    if (!String.IsNullOrEmpty(_LogTextFromLoadConfiguration)) WriteLogFileLine(_LogTextFromLoadConfiguration);
                }

                if (_useTimeLogFile)
                {
                    string timefilepath = Path.Combine(this.AssemblyDirectory, "evrilix_" + articleName.ToString() + ".TimeLog." + subscriberDB + ".log");
                    _timeLogFile = new evrilix_LogFile(timefilepath);
                    // The start time is recorded only when the time log is enabled.
                    _conflictHandlerStartedDateTime = DateTime.Now;
                }
            }
            catch (Exception ex)
            {
                // A log is opened even when logging is off, so the failure is recorded before it
                // is rethrown to replication.
                if (_logFile == null)
                    _logFile = new evrilix_LogFile(_logFilePath);

                WriteLogFileLine(ex.Message);
                WriteLogFileLine(ex.StackTrace);
                _logFile.CloseFile();

                throw;
            }
        }

        private void LoadConfiguration()
        {
            // Reads a file named after the assembly plus the subscriber database, such as
            // <assembly>.Sales.config next to the assembly. A missing file throws, and Initialize
            // logs and rethrows it.
            string configPath = Path.Combine(AssemblyDirectory, Assembly.GetExecutingAssembly().GetName().Name + "."+ _subscriberDatabase +".config");
            try
            {
                XmlDocument xml = new XmlDocument();
                // A null resolver keeps XmlDocument from fetching external DTDs or entities.
                xml.XmlResolver = null;
                xml.Load(configPath);

                // A missing flag leaves that log disabled, and a value bool.Parse cannot read
                // throws.
                XmlNode loglevel = xml.DocumentElement.SelectSingleNode("LogToFile");
                if (loglevel != null)
                    _useLogFile = bool.Parse(loglevel.InnerText);
                XmlNode timeLogLevel = xml.DocumentElement.SelectSingleNode("TimeLogToFile");
                if (timeLogLevel != null)
                    _useTimeLogFile = bool.Parse(timeLogLevel.InnerText);

                // Finds the Table element whose name attribute equals the article name. With no
                // match, _loadedConfigSuccessful stays false and every conflict is handed back.
                string tableXPath = "/ApplicationSettings/TableConfigurations/Table[@name=\"" + this._tableName + "\"]";
                XmlNode tableConfigurationTable = xml.DocumentElement.SelectSingleNode(tableXPath);
                if (tableConfigurationTable != null)
                {
                    XmlNode modifiedOnNode = tableConfigurationTable.SelectSingleNode("ModifiedOnField");
                    XmlNode modifiedByNode = tableConfigurationTable.SelectSingleNode("ModifiedByField");

                    if (modifiedOnNode != null && modifiedByNode != null)
                    {
                        _compareModifiedOnFieldName = modifiedOnNode.InnerText;
                        _compareModifiedByFieldName = modifiedByNode.InnerText;
                        _LogTextFromLoadConfiguration += "ModifiedOn Field to Compare: " + _compareModifiedOnFieldName + "\r\n";
                        _LogTextFromLoadConfiguration += "ModifiedBy Field to Compare: " + _compareModifiedByFieldName + "\r\n";

                        _loadedConfigSuccessful = true;
                    }

                    // Read whether or not the field names were found; without this node the
                    // default of true is kept.
                    XmlNode onlyModifiedNode = tableConfigurationTable.SelectSingleNode("OnlyHandleModifyFields");
                    if (onlyModifiedNode != null)
                    {
                        _onlyHandleModifiedFields = bool.Parse(onlyModifiedNode.InnerText);
                        _LogTextFromLoadConfiguration += "Only Handle Modified Fields to Compare: " + _onlyHandleModifiedFields.ToString();
                    }
                }
            }
            catch (XmlException)
            {
                throw;
            }
        }

/// <summary>
/// Replication sends this module only update-update conflicts.
/// </summary>
public override ChangeStates HandledChangeStates { get { return ChangeStates.UpdateUpdateConflict; } }
        
/// <summary>
/// Runs sp_showrowreplicainfo for the conflicting row on the publisher and then on the subscriber,
/// filling the given DataSets. It returns each side's current row version through pVer and sVer.
/// </summary>
public void Populate_ConflictRow_VersionInfo(ref DataSet publisherDataSet, ref DataSet PubReplicaDataSet, ref DataSet SubReplicaDataSet, ref int pVer, ref int sVer)
        {
            try
            {
                var timeStart = DateTime.Now;
                #region preparing commands

                // A connection is rebuilt only while it is closed. Fill opens a closed connection
                // and closes it again, so the state is Closed at the next call.
                if (_pubConn == null || _pubConn.State == System.Data.ConnectionState.Closed)
                    _pubConn = new SqlConnection("Data Source=" + _publisherName + ";Initial Catalog="+_publisherDatabase+";Integrated Security=SSPI");

                if (_subConn == null || _subConn.State == System.Data.ConnectionState.Closed)
                    _subConn = new SqlConnection("Data Source=" + _subscriberName + ";Initial Catalog=" + _subscriberDatabase + ";Integrated Security=SSPI");

                if (_tempReplicaDataAdapter == null)
                    _tempReplicaDataAdapter = new SqlDataAdapter();

                // Looks up the name on the publisher and takes the first row. A table with no
                // ROWGUIDCOL column returns no rows, and the indexer throws.
                if (string.IsNullOrEmpty(_rowGUIDColumn))
                {
                    DataSet rowGUIDColumnDataSet = new DataSet();
                    _tempReplicaDataAdapter.SelectCommand = new SqlCommand("SELECT name FROM sys.columns WHERE object_id=OBJECT_ID(@tablename)  AND is_rowguidcol = 1", _pubConn);
                    _tempReplicaDataAdapter.SelectCommand.Parameters.AddWithValue("@tablename", _tableName);
                    _tempReplicaDataAdapter.Fill(rowGUIDColumnDataSet);
                    _rowGUIDColumn = rowGUIDColumnDataSet.Tables[0].Rows[0][0].ToString();
                }

                // The row's GUID identifies the same row on both servers, so the publisher's value
                // is used for both queries.
                var myRowGuid = publisherDataSet.Tables[0].Rows[0][_rowGUIDColumn].ToString();
                const string replicaInfoCommandText = "exec sp_showrowreplicainfo @tablename=@tablename, @rowguid = @rowguid, @show = 'BOTH'";
                if (_pubCommand == null)
                    _pubCommand = new SqlCommand(replicaInfoCommandText, _pubConn);
                else
                    _pubCommand.CommandText = replicaInfoCommandText;
                // The command object is reused across conflicts, so the parameters from the
                // previous call are cleared first.
                _pubCommand.Parameters.Clear();
                _pubCommand.Parameters.AddWithValue("@tablename", _tableName);
                _pubCommand.Parameters.AddWithValue("@rowguid", myRowGuid);

                _tempReplicaDataAdapter.SelectCommand = _pubCommand;


                var timebeforerep = DateTime.Now;
                _tempReplicaDataAdapter.Fill(PubReplicaDataSet);
                var timespan = DateTime.Now - timebeforerep;
                WriteTimeLogFileLine("Publisher Fill(...): " + timespan.Milliseconds + "ms");
                timebeforerep = DateTime.Now;
                // Picks the publisher's own entry whose current_state is 'y'. If no row matches,
                // indexing pubselrows[0] throws.
                var pubselrows = PubReplicaDataSet.Tables[0].Select("server_name='"+ _publisherName + "' and db_name='"+_publisherDatabase + "' and current_state='y'");
                var pubcurrentrow = pubselrows[0];
                timespan = DateTime.Now - timebeforerep;
                WriteTimeLogFileLine("Publisher Select(...): " + timespan.Milliseconds + "ms");
                
                // The version column is parsed through its string form, so a non-numeric value
                // throws.
                pVer = int.Parse(pubcurrentrow["version"].ToString());

                if (_subCommand == null)
                    _subCommand = new SqlCommand(replicaInfoCommandText, _subConn);
                else
                    _subCommand.CommandText = replicaInfoCommandText;
                _subCommand.Parameters.Clear();
                _subCommand.Parameters.AddWithValue("@tablename", _tableName);
                _subCommand.Parameters.AddWithValue("@rowguid", myRowGuid);

                _tempReplicaDataAdapter.SelectCommand = _subCommand;


                timebeforerep = DateTime.Now;
                _tempReplicaDataAdapter.Fill(SubReplicaDataSet);
                timespan = DateTime.Now - timebeforerep;
                WriteTimeLogFileLine("Subscriber Fill(...): " + timespan.Milliseconds + "ms");


                timebeforerep = DateTime.Now;
                // Same choice on the subscriber side, filtered by the subscriber's server and
                // database names.
                var subselrows = SubReplicaDataSet.Tables[0].Select("server_name='" + _subscriberName + "' and db_name='" + _subscriberDatabase + "' and current_state='y'");
                var subcurrentrow = subselrows[0];
                timespan = DateTime.Now - timebeforerep;
                WriteTimeLogFileLine("Subscriber Select(...): " + timespan.Milliseconds + "ms");

                sVer = int.Parse(subcurrentrow["version"].ToString());
                var totalTime = DateTime.Now - timeStart;
                WriteTimeLogFileLine("Populate_ConflictRow_VersionInfo: " + totalTime.Milliseconds + "ms");
                #endregion preparing commands
            }
            catch(SqlException)
            {
                throw;
            }
        }

        /// <summary>
        /// Builds the winning row in customDataSet and returns useCustomData when every column was
        /// decided. Otherwise it returns continueProcessingWithConflict so replication keeps the
        /// conflict.
        /// </summary>
        public override ActionOnUpdateConflict UpdateConflictsHandler(
            DataSet publisherDataSet,
            DataSet subscriberDataSet,
            ref DataSet customDataSet,
            ref ConflictLogType conflictLogType,
            ref string customConflictMessage,
            ref Int32 historyLogLevel,
            ref string historyLogMessage)
        {
            // 0 means every column was decided; 1 means the conflict is returned unresolved.
            int flag = 0;

            DateTime startDateTime = DateTime.Now;

            try
            {
                if (_loadedConfigSuccessful)
                {
                    // Starting from a copy of the publisher row means columns left untouched keep
                    // the publisher's values.
                    customDataSet = publisherDataSet.Copy();

                    var customRow = customDataSet.Tables[0].Rows[0];
                    var pubRow = publisherDataSet.Tables[0].Rows[0];
                    var subRow = subscriberDataSet.Tables[0].Rows[0];

                    #region replicainfo
                    int pVer =-1, sVer=-1;
                    // Fills the shared _pubReplica and _subReplica, which the code resets after
                    // the column loop.
                    Populate_ConflictRow_VersionInfo(ref publisherDataSet, ref _pubReplica, ref _subReplica, ref pVer, ref sVer);
                    #endregion replicainfo
                    
                    int ModifiedOnWinner;
                    // Format "o" keeps full precision through the parse below. A DBNull value
                    // becomes an empty string and is treated as DateTime.MinValue, so a side with
                    // no timestamp loses to one that has one.
                    string publisherModifiedOn = String.Format("{0:o}", publisherDataSet.Tables[0].Rows[0][_compareModifiedOnFieldName]);
                    string subscriberModifiedOn = String.Format("{0:o}", subscriberDataSet.Tables[0].Rows[0][_compareModifiedOnFieldName]);

                    DateTime datetimepub;
                    if (string.IsNullOrEmpty(publisherModifiedOn)) datetimepub = DateTime.MinValue;
                    else datetimepub = DateTime.Parse(publisherModifiedOn);

                    DateTime datetimesub;
                    if (string.IsNullOrEmpty(subscriberModifiedOn)) datetimesub = DateTime.MinValue;
                    else datetimesub = DateTime.Parse(subscriberModifiedOn);
                    WriteLogFileLine("Publisher ModifiedOn: " + datetimepub.ToString());
                    WriteLogFileLine("Subscriber ModifiedOn: " + datetimesub.ToString());

                    // Equal times, including both missing, compare as 0, and the publisher wins.
                    if (DateTime.Compare(datetimepub, datetimesub) >= 0)
                    {
                        ModifiedOnWinner = 0;
                        WriteLogFileLine("Publisher will win");
                    }
                    else if (DateTime.Compare(datetimepub, datetimesub) < 0)
                    {
                        ModifiedOnWinner = 1;
                        WriteLogFileLine("subscriber will win");
                    }
                    else
                        ModifiedOnWinner = 2;


                    var startcolumntimer = DateTime.Now;
                    // Index i names the same column in pubRow, subRow and customRow, all taken
                    // from the first table of each DataSet.
                    for(int i=0;i< pubRow.ItemArray.Length;i++)
                    {
                        if (flag == 1) break;

                    
                        var column = pubRow.Table.Columns[i];
                        
                        // A column counts as changed on a side when that side's column entries
                        // list it at the side's current version and database. For example, with
                        // pVer 5 the filter is version=5 on the publisher database.
                        DataRow[] rowpub = _pubReplica.Tables[1].Select("version=" + pVer + " and db_name='" + _publisherDatabase + "' and colname = '" + column.ColumnName + "'");
                        DataRow curRowPub = null;
                        if (rowpub.Length > 0) curRowPub = rowpub[0];

                        DataRow[] rowsub = _subReplica.Tables[1].Select("version=" + sVer + " and db_name='" + _subscriberDatabase + "' and colname = '" + column.ColumnName + "'");
                        DataRow curRowSub = null;
                        if (rowsub.Length > 0) curRowSub = rowsub[0];


                        // Neither side changed the column, so the copied publisher value stays.
                        if (curRowPub == null && curRowSub == null)
                        {
                            WriteLogFileLine("No Change detected for Column: " + column.ColumnName + ", Use Default");
                        }
                        else if (curRowSub != null && curRowPub == null)
                        {
                            //update the custom sql with the subscriber row value
                            customRow[i] = subRow[i];
                            WriteLogFileLine("Subscriber win for Column: " + column.ColumnName);

                        }
                        else if (curRowSub == null && curRowPub != null)
                        {
                            //update the customsql with the publisher row value
                            customRow[i] = pubRow[i];
                            WriteLogFileLine("Publisher win for Column: " + column.ColumnName);

                        }
                        else if (curRowSub != null && curRowPub != null)
                        {
                            WriteLogFileLine("Same Value Change for Column: " + column.ColumnName);

                            // Both sides changed the column. With _onlyHandleModifiedFields true,
                            // only the ModifiedOn and ModifiedBy columns are settled by timestamp;
                            // with it false, every such column is.
                            bool shouldHandle = false;
                            if (_onlyHandleModifiedFields)
                            {
                                if (column.ColumnName == _compareModifiedOnFieldName || column.ColumnName == _compareModifiedByFieldName)
                                    shouldHandle = true;
                            }
                            else
                                shouldHandle = true;

                            if (shouldHandle)
                            {
                                // Winner 0 takes the publisher value and 1 takes the subscriber
                                // value; any other value falls back to the publisher.
                                if (ModifiedOnWinner == 0)
                                {
                                    WriteLogFileLine("Publisher Wins", 2);
                                    customRow[i] = pubRow[i];
                                }
                                else if (ModifiedOnWinner == 1)
                                {
                                    WriteLogFileLine("subscriber Wins", 2);
                                    customRow[i] = subRow[i];
                                }
                                else
                                {
                                    WriteLogFileLine("Invalid Status, publisher wins, ModifiedOnWinner: " + ModifiedOnWinner.ToString(), 2);
                                    customRow[i] = pubRow[i];
                                }
                            }
                            else { WriteLogFileLine("Other Conflict than the Modified-Fields, throwing Conflict."); flag = 1; break; }
                        }
                    }
                   
                    var endcolumntimer = DateTime.Now - startcolumntimer;
                    WriteTimeLogFileLine("For: " + endcolumntimer.Milliseconds + "ms");
                }
                else
                {
                    // Without both field names the handler cannot pick a winner, so the conflict
                    // goes back to replication.
                    WriteLogFileLine("Could not load Configuration, throwing Conflict.");
                    flag = 1;
                }
            }
            catch (Exception ex)
            {
                // The exception is logged even when logging is off, then rethrown. The log stays
                // open for Dispose to close.
                if (_logFile == null)
                    _logFile = new evrilix_LogFile(_logFilePath);

                WriteLogFileLine(ex.Message);
                WriteLogFileLine(ex.StackTrace);
                throw;
            }



            // Reset drops the tables and their rows, so the next conflict's Fill does not add to
            // this one's and its Select calls see only new rows.
            _pubReplica.Reset();
            _subReplica.Reset();

            TimeSpan diff = DateTime.Now - startDateTime;
            


            // Only flags 0 and 1 are ever set; the default branch also returns the conflict
            // unresolved.
            switch (flag)
            {
                case 0:
                
                    WriteTimeLogFileLine("UpdateConflictsHandler completed in " + diff.TotalMilliseconds + "ms");
                    return ActionOnUpdateConflict.useCustomData;
                case 1:
                    WriteTimeLogFileLine("UpdateConflictsHandler completed in " + diff.TotalMilliseconds + "ms");
                    return ActionOnUpdateConflict.continueProcessingWithConflict;
                default:
                    WriteLogFileLine("Unexpected conflict result");
                    return ActionOnUpdateConflict.continueProcessingWithConflict;

            }
        }//UpdateConflictsHandler
    }
}//Namespace
