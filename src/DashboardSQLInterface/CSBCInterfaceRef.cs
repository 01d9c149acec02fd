/*
 * Copies the result of a SQL query from a source SQL Server database into a table on a destination
 * server. The destination settings and a connect timeout are fixed per CSBCInterfaceRef instance,
 * while each copy call receives a SourceInfo naming the source server, credentials, database and
 * query. BulkCopyFrom and BulkCopyFrom_Old stream the query's rows through SqlBulkCopy from a
 * source connection to the destination. DirectCopyFrom instead sends one INSERT statement followed
 * by the query to the destination server, which runs the query itself. Failures in the bulk
 * methods are caught, and in BulkCopyFrom they are appended to a log file through WriteLog under a
 * static lock.
 */
namespace NSSMOInterface
{
    /// <summary>
    /// Connection and query settings for the side rows are read from; when m_bWinAuth is true the
    /// connection uses integrated security and the login name and password are not put into the
    /// connection string.
    /// </summary>
    internal class SourceInfo
    {
        public string m_strServerName;
        public bool m_bWinAuth;
        public string m_strLoginName;
        public string m_strLoginPwd;
        public string m_strDBName;
        /// <summary>
        /// Run as written on the source by the bulk copy methods, or placed after the INSERT target
        /// by DirectCopyFrom, so its columns have to fit the destination table.
        /// </summary>
        public string m_strQuery;
    }

    /// <summary>
    /// Settings for the receiving side; m_strTableName names the table rows are written into, and
    /// m_bWinAuth works as in SourceInfo.
    /// </summary>
    internal class DestinationInfo
    {
        public string m_strServerName;
        public bool m_bWinAuth;
        public string m_strLoginName;
        public string m_strLoginPwd;
        public string m_strDBName;
        public string m_strTableName;
    }

    internal class CSBCInterfaceRef : System.IDisposable
    {
        private DestinationInfo m_destinationInfo;
        /// <summary>
        /// Seconds, copied into ConnectTimeout of every connection string built here, including the
        /// source ones, because the same builder is reused for both sides.
        /// </summary>
        private int m_iConnectTimeout;

        public CSBCInterfaceRef(DestinationInfo destinationInfo, int iConnectTimeout)
        {
            this.m_destinationInfo = destinationInfo;
            this.m_iConnectTimeout = iConnectTimeout;
        }

        private void ReleaseResources()
        {
        }

        /// <summary>
        /// Same flow as BulkCopyFrom, but with an explicitly opened destination connection and no
        /// logging: every exception is caught and discarded, so the caller gets no sign of whether
        /// rows were copied. The destination connection stays open for the whole source read and is
        /// closed at the end if still open.
        /// </summary>
        public void BulkCopyFrom_Old(object ObjSourceInfo)
        {
            System.Data.SqlClient.SqlConnectionStringBuilder sqlConnectionStringBuilder;
            // An argument that is not a SourceInfo throws InvalidCastException here, before any
            // connection is made.
            SourceInfo sourceInfo = (SourceInfo)ObjSourceInfo;
            sqlConnectionStringBuilder = new System.Data.SqlClient.SqlConnectionStringBuilder();
            sqlConnectionStringBuilder.ConnectTimeout = this.m_iConnectTimeout;
            sqlConnectionStringBuilder.DataSource = this.m_destinationInfo.m_strServerName;
            sqlConnectionStringBuilder.IntegratedSecurity = this.m_destinationInfo.m_bWinAuth;
            System.Data.SqlClient.SqlConnection sqlConnection1;
            System.Data.SqlClient.SqlBulkCopy sqlBulk;
            System.Data.SqlClient.SqlConnection sqlConnectionDest;
            System.Data.SqlClient.SqlCommand command;
            System.Data.SqlClient.SqlDataReader reader;
            if (!this.m_destinationInfo.m_bWinAuth)
            {
                sqlConnectionStringBuilder.UserID = this.m_destinationInfo.m_strLoginName;
                sqlConnectionStringBuilder.Password = this.m_destinationInfo.m_strLoginPwd;
            }

            sqlConnectionStringBuilder.InitialCatalog = this.m_destinationInfo.m_strDBName;
            sqlConnectionDest = null;
            try
            {
                sqlConnectionDest = new System.Data.SqlClient.SqlConnection(sqlConnectionStringBuilder.ConnectionString);
            }
            catch (System.Exception )
            {
            }

            if (sqlConnectionDest != null)
            {
                sqlBulk = null;
                try
                {
                    sqlConnectionDest.Open();
                    sqlBulk = new System.Data.SqlClient.SqlBulkCopy(sqlConnectionDest);
                }
                catch (System.Exception )
                {
                }

                // Null here means the destination could not be opened or the bulk copy object was
                // not created; the source is then never contacted.
                if (sqlBulk != null)
                {
                    sqlBulk.DestinationTableName = this.m_destinationInfo.m_strTableName;
                    // Rows go to the server in batches of 10000, so 25000 source rows are sent as
                    // three batches (10000, 10000, 5000); a timeout of 0 lets the copy run without
                    // a time limit.
                    sqlBulk.BatchSize = 10000;
                    sqlBulk.BulkCopyTimeout = 0;
                    // The builder still holds the destination settings; overwriting server, auth,
                    // database and, when needed, the login turns it into the source connection
                    // string while keeping ConnectTimeout.
                    sqlConnectionStringBuilder.DataSource = sourceInfo.m_strServerName;
                    sqlConnectionStringBuilder.IntegratedSecurity = sourceInfo.m_bWinAuth;
                    if (!sourceInfo.m_bWinAuth)
                    {
                        sqlConnectionStringBuilder.UserID = sourceInfo.m_strLoginName;
                        sqlConnectionStringBuilder.Password = sourceInfo.m_strLoginPwd;
                    }

                    sqlConnectionStringBuilder.InitialCatalog = sourceInfo.m_strDBName;
                    sqlConnection1 = null;
                    try
                    {
                        sqlConnection1 = new System.Data.SqlClient.SqlConnection(sqlConnectionStringBuilder.ConnectionString);
                    }
                    catch (System.Exception )
                    {
                    }

                    if (sqlConnection1 != null)
                    {
                        try
                        {
                            sqlConnection1.Open();
                            command = sqlConnection1.CreateCommand();
                            command.CommandText = sourceInfo.m_strQuery;
                            // 0 lets the source query run without a time limit, matching the
                            // unlimited bulk copy timeout.
                            command.CommandTimeout = 0;
                            reader = command.ExecuteReader();
                            if (reader != null)
                            {
                                // Streams rows from the reader straight to the destination, so the
                                // whole result is not held in memory at once.
                                sqlBulk.WriteToServer(reader);
                            }
                        }
                        catch (System.Exception )
                        {
                        }
                        finally
                        {
                            if (sqlConnection1.State == System.Data.ConnectionState.Open)
                                sqlConnection1.Close();
                        }
                    }
                }

                if (sqlConnectionDest.State == System.Data.ConnectionState.Open)
                    sqlConnectionDest.Close();
            }
        }

        /// <summary>
        /// Builds a destination connection string, hands it to a SqlBulkCopy with
        /// UseInternalTransaction, then opens the source, runs the query and writes its reader to
        /// the destination. Each stage logs its exception to BulkCopyFrom.txt along with the query
        /// text and then stops further work; nothing is rethrown to the caller.
        /// </summary>
        public void BulkCopyFrom(object ObjSourceInfo)
        {
            System.Data.SqlClient.SqlConnectionStringBuilder sqlConnectionStringBuilder;
            SourceInfo sourceInfo = (SourceInfo)ObjSourceInfo;
            sqlConnectionStringBuilder = new System.Data.SqlClient.SqlConnectionStringBuilder();
            sqlConnectionStringBuilder.ConnectTimeout = this.m_iConnectTimeout;
            sqlConnectionStringBuilder.DataSource = this.m_destinationInfo.m_strServerName;
            sqlConnectionStringBuilder.IntegratedSecurity = this.m_destinationInfo.m_bWinAuth;
            System.Data.SqlClient.SqlCommand command = null;
            System.Data.SqlClient.SqlConnection sqlConnection1;
            System.Data.SqlClient.SqlBulkCopy sqlBulk;
            System.Data.SqlClient.SqlDataReader reader;
            if (!this.m_destinationInfo.m_bWinAuth)
            {
                sqlConnectionStringBuilder.UserID = this.m_destinationInfo.m_strLoginName;
                sqlConnectionStringBuilder.Password = this.m_destinationInfo.m_strLoginPwd;
            }

            sqlConnectionStringBuilder.InitialCatalog = this.m_destinationInfo.m_strDBName;
            sqlBulk = null;
            try
            {
                // UseInternalTransaction commits each batch in its own transaction, so a failure
                // rolls back only the batch in progress and earlier 10000-row batches stay in the
                // table.
                sqlBulk = new System.Data.SqlClient.SqlBulkCopy(sqlConnectionStringBuilder.ConnectionString, System.Data.SqlClient.SqlBulkCopyOptions.UseInternalTransaction);
            }
            catch (System.Exception bulkCopyException)
            {
                this.WriteLog(@"C:\lass_query_logVALLAVIA", "BulkCopyFrom.txt", @"failed in creating the SqlBulkCopy object Exception : " + "\r\n" + bulkCopyException.ToString() + "\r\n" + " for query : " + "\r\n" + sourceInfo.m_strQuery + "\r\n\r\n");
            }

            if (sqlBulk != null)
            {
                sqlBulk.DestinationTableName = this.m_destinationInfo.m_strTableName;
                sqlBulk.BatchSize = 10000;
                sqlBulk.BulkCopyTimeout = 0;
                // Reuses the builder for the source connection, as in BulkCopyFrom_Old.
                sqlConnectionStringBuilder.DataSource = sourceInfo.m_strServerName;
                sqlConnectionStringBuilder.IntegratedSecurity = sourceInfo.m_bWinAuth;
                if (!sourceInfo.m_bWinAuth)
                {
                    sqlConnectionStringBuilder.UserID = sourceInfo.m_strLoginName;
                    sqlConnectionStringBuilder.Password = sourceInfo.m_strLoginPwd;
                }

                sqlConnectionStringBuilder.InitialCatalog = sourceInfo.m_strDBName;
                sqlConnection1 = null;
                try
                {
                    sqlConnection1 = new System.Data.SqlClient.SqlConnection(sqlConnectionStringBuilder.ConnectionString);
                }
                catch (System.Exception connectionException)
                {
                    this.WriteLog(@"C:\lass_query_log", "BulkCopyFrom.txt", @"failed in creating the SqlConnection object for source database Exception : " + "\r\n" + connectionException.ToString() + "\r\n" + " for query : " + "\r\n" + sourceInfo.m_strQuery + "\r\n\r\n");
                }

                if (sqlConnection1 != null)
                {
                    try
                    {
                        sqlConnection1.Open();
                        command = sqlConnection1.CreateCommand();
                        command.CommandText = sourceInfo.m_strQuery;
                        command.CommandTimeout = 0;
                        reader = command.ExecuteReader();
                        if (reader != null)
                        {
                            sqlBulk.WriteToServer(reader);
                        }
                    }
                    catch (System.Exception writeException)
                    {
                        this.WriteLog(@"C:\lass_query_log", "BulkCopyFrom.txt", @"failed in WriteToServer Exception : " + "\r\n" + writeException.ToString() + "\r\n" + " for query : " + "\r\n" + sourceInfo.m_strQuery + "\r\n\r\n");
                        // The finally block still runs after this return, so the command is
                        // cancelled and the source connection closed.
                        return;
                    }
                    finally
                    {
                        // Cancel asks the server to stop the source command before the connection
                        // is closed; command stays null if Open or CreateCommand failed.
                        if (command != null) command.Cancel();
                        if (sqlConnection1.State == System.Data.ConnectionState.Open)
                            sqlConnection1.Close();
                    }
                }
            }
        }

        /// <summary>
        /// Lets the destination server run the source query itself: it builds an INSERT INTO target
        /// followed by the query on a new line and executes it on a destination connection. Unlike
        /// the bulk methods, exceptions from Open or ExecuteNonQuery reach the caller, after the
        /// finally block has closed the connection.
        /// </summary>
        public void DirectCopyFrom(SourceInfo sourceInfo)
        {
            System.Data.SqlClient.SqlConnectionStringBuilder sqlConnectionStringBuilder;
            System.Data.SqlClient.SqlConnection sqlConnection1;
            System.Data.SqlClient.SqlCommand command;
            // Only the database name is bracketed, with any ] doubled: database "a]b" and table
            // "t" give "INSERT INTO [a]]b].t" followed by the query. The table name is inserted as
            // written.
            string queryStr = "INSERT INTO [" + this.m_destinationInfo.m_strDBName.Replace("]", "]]") + "]." + this.m_destinationInfo.m_strTableName + "\r\n" + sourceInfo.m_strQuery;
            sqlConnectionStringBuilder = new System.Data.SqlClient.SqlConnectionStringBuilder();
            sqlConnectionStringBuilder.ConnectTimeout = this.m_iConnectTimeout;
            sqlConnectionStringBuilder.DataSource = this.m_destinationInfo.m_strServerName;
            sqlConnectionStringBuilder.IntegratedSecurity = this.m_destinationInfo.m_bWinAuth;
            if (!this.m_destinationInfo.m_bWinAuth)
            {
                sqlConnectionStringBuilder.UserID = this.m_destinationInfo.m_strLoginName;
                sqlConnectionStringBuilder.Password = this.m_destinationInfo.m_strLoginPwd;
            }

            sqlConnectionStringBuilder.InitialCatalog = this.m_destinationInfo.m_strDBName;
            sqlConnection1 = null;
            try
            {
                sqlConnection1 = new System.Data.SqlClient.SqlConnection(sqlConnectionStringBuilder.ConnectionString);
            }
            catch (System.Exception )
            {
            }

            if (sqlConnection1 != null)
            {
                try
                {
                    sqlConnection1.Open();
                    command = sqlConnection1.CreateCommand();
                    command.CommandText = queryStr;
                    command.CommandTimeout = 0;
                    command.ExecuteNonQuery();
                }
                finally
                {
                    if (sqlConnection1.State == System.Data.ConnectionState.Open)
                        sqlConnection1.Close();
                }
            }
        }

        /// <summary>
        /// Static, so appends from every instance and thread are serialised on one lock.
        /// </summary>
        private static object m_objLockLogFile = new object();

        /// <summary>
        /// Appends content to path\fileName, creating the file if needed, only when the directory
        /// already exists; otherwise the message is dropped. The existence check is repeated after
        /// the lock is taken.
        /// </summary>
        private void WriteLog(string path, string fileName, string content)
        {
            if (System.IO.Directory.Exists(path))
            {
                System.Threading.Monitor.Enter(m_objLockLogFile);
                try
                {
                    if (System.IO.Directory.Exists(path))
                        System.IO.File.AppendAllText(path + "\\" + fileName, content);
                }
                finally
                {
                    System.Threading.Monitor.Exit(m_objLockLogFile);
                }
            }
        }

        /// <summary>
        /// Dispose pattern: disposing is true when called from Dispose(), and managed cleanup goes
        /// through ReleaseResources.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                this.ReleaseResources();
            }
        }

        public void Dispose()
        {
            this.Dispose(true);
            System.GC.SuppressFinalize(this);
        }
    }
}
