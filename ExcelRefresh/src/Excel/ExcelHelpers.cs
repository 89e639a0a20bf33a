/*
 * Refreshes Excel workbooks through Excel interop. First it reprocesses the embedded PowerPivot
 * data model, then it refreshes every enabled connection, query table and pivot table.
 * RefreshAllWorkbookData passes the file to UsingWorkbook twice. The first pass handles only the
 * cube. The second runs the other refreshables, writes the outcome into the workbook's Comments
 * property, saves, archives and may copy the file. RefreshWorkbook does both steps inside one
 * UsingWorkbook call. RefreshableProxy gives each kind of refreshable the same
 * Refresh/IsRefreshing shape, so ProcessAllRefreshables can run them one after another.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using ADODB;
using ExcelRefresh.Com;
using Microsoft.Office.Interop.Excel;

namespace ExcelRefresh.Excel
{
    public abstract class ExcelHelpers : ComHelpers
    {
        /// <summary>
        /// Used twice: as the number of reconnect attempts in RefreshPowerPivot and as MaxParallel
        /// in RefreshCubeCommand. Changing it changes both.
        /// </summary>
        public const int MaxParallelPowerPivotQueries = 3;

        public static void RefreshAllWorkbookData(FileToRefresh file)
        {
            // Taken before the cube pass, so the duration ProcessExcelWorkbook reports and stores
            // includes the PowerPivot time.
            var startTime = DateTime.Now;

            UsingWorkbook(file.FilePath , book => ProcessEmbeddedCube(file, book));

            UsingWorkbook(file.FilePath, book => ProcessExcelWorkbook(file, book, startTime));
        }

        /// <summary>
        /// Refreshes the workbook in one pass, copies it to backupPath when one is given, then
        /// saves it in place when savePath is the input file, else to savePath.
        /// </summary>
        public static void RefreshWorkbook(string fileName, string savePath, string backupPath)
        {
            UsingWorkbook(fileName, book =>
            {
                var startTime = DateTime.Now;
                // The result is ignored here, so a workbook with no cube still has its other
                // refreshables run.
                RefreshPowerPivot(book, startTime);
                ProcessAllRefreshables(book, startTime);

                if (backupPath != null)
                {
                    // Creates the backup's parent folder first, because SaveCopyAs needs that
                    // folder to exist. An existing folder is left as is.
                    Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(backupPath)));
                    // The copy is taken before the save below, so the backup holds the refreshed
                    // data while the open workbook keeps its own path.
                    book.SaveCopyAs(backupPath);
                }

                // This is a plain string comparison. A relative or differently spelled path to the
                // same file goes through SaveAs. xlNoChange keeps the current access mode.
                if (savePath == fileName)
                    book.Save();
                else
                    book.SaveAs(savePath, AccessMode: XlSaveAsAccessMode.xlNoChange);
            });
        }

        private static void ProcessEmbeddedCube(FileToRefresh file, Workbook book)
        {
            // A read-only open is taken to mean another user holds the file. The exception stops
            // this pass before anything is changed.
            if (book.ReadOnly)
            {
                Trace.TraceWarning("Skipping file (open by another user) : {0}", file.FilePath);
                throw new FileInUseException("Excel file in use");
            }

            var embedStartTime = DateTime.Now;

            Trace.TraceInformation("Opened for PowerPivot: {0}", book.Name);

            try
            {
                // False means no cube connection was found. The method returns without saving, so
                // such files are left untouched by this pass.
                if(!RefreshPowerPivot(book, embedStartTime))
                {
                    Trace.TraceInformation("Closed for PowerPivot: {0} (contains no cube)", book.Name);
                    return;
                }

                book.Comments = string.Format("Refreshed PowerPivot: {0:dd MMM, HH\\:mm} ", DateTime.Now);
                book.Save();
            }
            catch(Exception e)
            {
                Trace.TraceInformation("PowerPivot Error in {0}  : {1}", file.FilePath, e.Message);
                // The error text is saved into the file before rethrowing, so the workbook itself
                // records why the cube refresh failed.
                book.Comments = string.Format("PowerPivot Error: {0}", e.Message);
                book.Save();
                throw;
            }
        }

        private static void ProcessExcelWorkbook(FileToRefresh file, Workbook book, DateTime startTime)
        {
            Trace.TraceInformation("Re-opened {0}", book.Name);

            try
            {
                ProcessAllRefreshables(book, startTime);

                var refreshDuration = DateTime.Now - startTime;
                Trace.TraceInformation("Refreshed {1}  - Time ellapsed: {0}", refreshDuration, file.FilePath);
                

                // "mm" is the minutes field of the TimeSpan only. For example, 95 seconds shows as
                // 01:35, but 65 minutes shows as 05:00.
                book.Comments = string.Format("Refreshed: {1:dd MMM, HH\\:mm}  Duration: {0:mm\\:ss}", refreshDuration, DateTime.Now);
                book.Save();
            }
            catch (Exception e)
            {
                Trace.TraceError("{1} - {0}", e.Message, file.FilePath);
                // A refresh failure is saved into Comments and then returned from, not rethrown.
                // Archiving and copying are skipped, and the caller sees no exception.
                book.Comments = string.Format("Refresh Error: {0}", e.Message);
                book.Save();
                return;
            }

            try
            {
                // Archives the refreshed workbook beside its original location.
                CreateArchive(book, file.BackupType);

                var copyDestinationPath = Settings.CopyRefreshedFilesToFolder;
                // Copies only when a destination is configured and the file's root is not already
                // under it.
                if (!string.IsNullOrEmpty(copyDestinationPath) && !file.RootPath.StartsWith(copyDestinationPath))
                {
                    // Swaps the root prefix for the destination. For example, root R with file
                    // R\sub\x.xlsx and destination D gives D\sub\x.xlsx. Replace swaps every
                    // occurrence of the root text, not only the leading one.
                    var destination = file.FilePath.Replace(file.RootPath, copyDestinationPath);
                    Directory.CreateDirectory(Path.GetDirectoryName(destination));
                    // After SaveAs the open workbook lives at the destination. Because of that,
                    // book.FullName now points there, and the next CreateArchive archives the
                    // copy.
                    book.SaveAs(destination, AccessMode: XlSaveAsAccessMode.xlNoChange);
                    CreateArchive(book, file.BackupType);
                    Trace.TraceInformation("Copied {0}", file.FilePath);
                }
            }
            catch (Exception e)
            {
                Trace.TraceError("Error copying/archiving {0}  : {1}", file.FilePath, e.Message);
                throw;
            }
        }

        private static void CreateArchive(Workbook book, BackupStrategy strategy)
        {
            if(strategy == BackupStrategy.None)
                return;

            // For BackupStrategy values other than the two cases below, backupPath stays equal to
            // this path.
            var path = book.FullName;
            var backupPath = path;

            switch (strategy)
            {
                case BackupStrategy.SameFolder:
                    // The timestamp goes between the name and the extension. For example,
                    // folder\Report.xlsx saved at 14:05 becomes folder\Report.yyyy-MM-dd
                    // 14h05.xlsx, where the escaped h is a literal letter.
                    backupPath = string.Format("{0}\\{1}.{3:yyyy\\-MM\\-dd HH\\hmm}{2}", Path.GetDirectoryName(path), Path.GetFileNameWithoutExtension(path), Path.GetExtension(path), DateTime.Now);
                    break;
                case BackupStrategy.SubFolder:
                    // The subfolder sits beside the workbook and is named after the file without
                    // its extension.
                    var backupFolder = string.Format("{0}\\{1}", Path.GetDirectoryName(path), Path.GetFileNameWithoutExtension(path));
                    Directory.CreateDirectory(backupFolder);
                    backupPath = string.Format("{0}\\{1}\\{1}.{3:yyyy\\-MM\\-dd HH\\hmm}{2}", Path.GetDirectoryName(path), Path.GetFileNameWithoutExtension(path), Path.GetExtension(path), DateTime.Now);
                    break;
            }

            // Late-bound access to the built-in properties. Content Status is emptied only for the
            // copy and then restored in memory, so the live workbook keeps its value.
            dynamic properties = book.BuiltinDocumentProperties;
            dynamic status = properties["Content Status"];
            var oldStatus = status.Value;
            status.Value = string.Empty;

            book.SaveCopyAs(backupPath);
            status.Value = oldStatus;

            // ORs the new flags into the existing attributes, so no attribute the file already has
            // is removed.
            File.SetAttributes(backupPath,
                               File.GetAttributes(backupPath) |
                               FileAttributes.ReadOnly |
                               FileAttributes.Archive |
                               FileAttributes.Compressed
                );
        }

        /// <summary>
        /// Finds the first connection named "PowerPivot Data" or "ThisWorkbookDataModel" and
        /// returns false if there is none. Otherwise it reconnects, with waits between attempts. It
        /// then runs a full process over the connection's ADO object through UsingCOM and returns
        /// true.
        /// </summary>
        public static bool RefreshPowerPivot(Workbook book, DateTime startTime)
        {
            var tryCount = 0;
            WorkbookConnection cubeConnection;

            while (true)
            {
                try
                {
                    cubeConnection =
                        book.Connections
                            .OfType<WorkbookConnection>()
                            .Where(n => n.Name == "PowerPivot Data" || n.Name == "ThisWorkbookDataModel")
                            .FirstOrDefault();

                    if (cubeConnection == null)
                        return false;

                    cubeConnection.OLEDBConnection.Reconnect();
                    break;
                }
                catch (Exception e)
                {
                    // Any failure in the lookup or the reconnect counts as an attempt. Trace:
                    // failure 1 waits 60 s, failure 2 waits 120 s, and failure 3 fails 3 < 3, so
                    // it throws. The original exception survives only as message text.
                    if(++tryCount < MaxParallelPowerPivotQueries)
                        Thread.Sleep(new TimeSpan(0, 0, tryCount * 60));
                    else
                        throw new Exception("Cannot connect to PowerPivot Cube. " + e.Message);
                }
            }
            // The interop ADOConnection property is cast to the ADODB type so ExecuteProcessFull
            // can query it directly.
            UsingCOM<ADODB.Connection>((ADODB.Connection)cubeConnection.OLEDBConnection.ADOConnection, ExecuteProcessFull);
            return true;
        }

        /// <summary>
        /// Finds the model's database ID from DMV queries and runs ProcessFull on it. The first
        /// RunQuery turns each session SPID into an object-activity query for that session. Each
        /// result object_id is split on dots. The first path with more than three parts, where part
        /// 0 is "Permissions" and part 2 is "Databases", supplies part 3. For example,
        /// Permissions.a.Databases.X gives X.
        /// </summary>
        private static void ExecuteProcessFull(Connection connection)
        {
            var sessions = connection.RunQuery("select session_spid from $system.discover_sessions",
                               fields => string.Format("select distinct object_id from $system.discover_object_activity where object_parent_path = 'Global.Sessions.SPID_{0}'", fields[0].Value))
                           .ToArray();

            var ids = (from c in sessions.SelectMany(c => connection.RunQuery(c, fields => fields[0].Value.ToString().Split('.')))
                       where c.Length > 3 && c[0] == "Permissions" && c[2] == "Databases"
                       select c).FirstOrDefault();

            if (ids == null)
                throw new Exception("Cannot retrieve database ID from PowerPivot cube");

            var databaseID = ids[3];
            var processFull = string.Format(RefreshCubeCommand, databaseID, "ProcessFull");
            // ADO CommandTimeout is in seconds, so 40000 allows a little over eleven hours for the
            // process command.
            connection.CommandTimeout = 40000;
            object recordsAffected;
            connection.Execute(processFull, out recordsAffected, -1);
            Thread.Sleep(500);
            
        }

        /// <summary>
        /// Built once at type initialization from the constant. {0} takes the database ID and {1}
        /// takes the process type.
        /// </summary>
        private static string RefreshCubeCommand = @"<Batch xmlns=""http://schemas.microsoft.com/analysisservices/2003/engine""><Parallel MaxParallel=""" + (MaxParallelPowerPivotQueries) + @"""><Process xmlns:xsd=""http://www.w3.org/2001/XMLSchema"" xmlns:xsi=""http://www.w3.org/2001/XMLSchema-instance"" xmlns:ddl2=""http://schemas.microsoft.com/analysisservices/2003/engine/2"" xmlns:ddl2_2=""http://schemas.microsoft.com/analysisservices/2003/engine/2/2"" xmlns:ddl100_100=""http://schemas.microsoft.com/analysisservices/2008/engine/100/100""><Object><DatabaseID>{0}</DatabaseID></Object><Type>{1}</Type><WriteBackTableCreation>UseExisting</WriteBackTableCreation></Process></Parallel></Batch>";

        /// <summary>
        /// Closures capture the COM object, so callers see only Refresh, IsRefreshing and a Name.
        /// The Name appears in traces and in the message of the wrapped exception.
        /// </summary>
        public class RefreshableProxy
        {
            readonly Action _refresh;
            readonly Func<bool> _isRefreshing;

            public RefreshableProxy(OLEDBConnection connection, string name)
            {
                _refresh = () => connection.Refresh();
                _isRefreshing = () => connection.Refreshing;
                Name = "OleDB connection: " + name;
            }

            public RefreshableProxy(ODBCConnection connection, string name)
            {
                _refresh = () => connection.Refresh();
                _isRefreshing = () => connection.Refreshing;
                Name = "ODBC connection: " + name;
            }
            
            public RefreshableProxy(QueryTable queryTable, string name)
            {
                _refresh = () => queryTable.Refresh(Missing.Value);
                _isRefreshing = () => queryTable.Refreshing;
                Name = "Query Table: " + name;
            }

            public RefreshableProxy(PivotTable pivotTable, string name)
            {
                // The cutoff is fixed when the proxy is built, one minute earlier. RefreshTable
                // runs only when the pivot's last refresh is older than that. Update always runs,
                // and IsRefreshing is always false, so the caller never waits on a pivot.
                var startTime = DateTime.Now.AddSeconds(-60);
                _refresh = () =>
                    {
                        if (pivotTable.RefreshDate < startTime)
                            pivotTable.RefreshTable();
                        pivotTable.Update();
                    };
                _isRefreshing = () => false;
                Name = name;
            }

            public RefreshableProxy(PivotCache cache, string name)
            {
                // Uses the same one-minute cutoff as the pivot table constructor. Any exception is
                // traced as a warning and swallowed, so a failing cache does not stop the caller's
                // loop.
                var startTime = DateTime.Now.AddSeconds(-60);
                _refresh = () =>
                {
                    try
                    {
                        if (cache.RefreshDate < startTime)
                            cache.Refresh();
                        cache.ResetTimer();
                    }
                    catch (Exception)
                    {
                       Trace.TraceWarning("{0} - {1}", cache, name); 
                    }
                };
                _isRefreshing = () => false;
                Name = name;
            }

            public void Refresh()
            {
                _refresh();
            }

            public bool IsRefreshing
            {
                get { return _isRefreshing(); }
            }

            public string Name { get; set; }
        }

        /// <summary>
        /// Order is ODBC connections, then OLE DB connections, query tables and pivot tables.
        /// Connections need EnableRefresh. Query tables of OLE DB or ODBC type are left out, and
        /// pivot tables set to ManualUpdate are skipped. ToArray runs the COM lookups now, which
        /// also fixes each pivot proxy's cutoff time at this call.
        /// </summary>
        public static RefreshableProxy[] GetRefreshableProxies(Workbook workbook)
        {
            var connections = workbook.Connections.Cast<WorkbookConnection>().ToArray();

            var oleDbConnections = connections
                                    .Where(c => c.Type == XlConnectionType.xlConnectionTypeOLEDB)
                                    .Select(c => new { c, oc = c.OLEDBConnection })
                                    .Where(c => c.oc.EnableRefresh)
                                    .Select(c => new RefreshableProxy(c.oc, c.c.Name));

            var odbcConnections = connections
                                    .Where(c => c.Type == XlConnectionType.xlConnectionTypeODBC)
                                    .Select(c => new { c, oc = c.ODBCConnection })
                                    .Where(c => c.oc.EnableRefresh)
                                    .Select(c => new RefreshableProxy(c.oc, c.c.Name));

            var queryTables = (from sheet in workbook.Worksheets.Cast<Worksheet>()
                               from queryTable in sheet.QueryTables.Cast<QueryTable>()
                               select new { sheet, queryTable })
                              .Where(c => c.queryTable.EnableRefresh
                                          && c.queryTable.QueryType != XlQueryType.xlOLEDBQuery
                                          && c.queryTable.QueryType != XlQueryType.xlODBCQuery)
                              .Select(c => new RefreshableProxy(c.queryTable, c.queryTable.Name));

            var pivotTables = (from sheet in workbook.Worksheets.Cast<Worksheet>()
                               from pivotTable in ((PivotTables)sheet.PivotTables()).Cast<PivotTable>()
                               select new { sheet, pivotTable })
                              .Where(c => !c.pivotTable.ManualUpdate)
                              .Select(c => new RefreshableProxy(c.pivotTable, c.pivotTable.Name + " on " + c.sheet.Name));

            var refreshables = odbcConnections
                .Concat(oleDbConnections)
                .Concat(queryTables)
                .Concat(pivotTables);

            return refreshables.ToArray();
        }

        public static void ProcessAllRefreshables(Workbook workbook, DateTime startTime)
        {
            var refreshables = GetRefreshableProxies(workbook);

            // Refreshables run one at a time, in the order built above.
            foreach (var refreshable in refreshables)
            {
                try
                {
                    var refreshTime = DateTime.Now;
                    
                    refreshable.Refresh();
                    
                    // Logged before the wait below, so a refresh still running in the background
                    // shows only the time of the Refresh call.
                    Trace.TraceInformation("Refreshed {0} on {1}. Duration: {2:mm\\:ss}", refreshable.Name, workbook.FullName, DateTime.Now - refreshTime);
                    
                    // Polls every 250 ms until a background refresh finishes, so the next item
                    // does not start while this one is still running.
                    while (refreshable.IsRefreshing)
                        Thread.Sleep(250);
                }
                catch (Exception e)
                {
                    // The first failure ends the loop. Later refreshables are not run, and the new
                    // exception keeps only the proxy name and message.
                    throw new Exception(refreshable.Name + ": " + e.Message);
                }
            }
        }
    }
}
