namespace DashboardSQLInterface.Tests
{
    // Each test makes its own databases Src (table Items) and Dest (table Copy), and serves them on its own port.
    public class CopyTests : System.IDisposable
    {
        /// <summary>
        /// This is the expected output of CopiedRows. quote() writes NULL bare and text in single
        /// quotes, fields are joined by commas and rows by semicolons, so the inserted row (2,
        /// NULL, 'pear') appears as 2,NULL,'pear'.
        /// </summary>
        private const string Rows = "1,2.5,'apple';2,NULL,'pear';3,4.0,NULL";
        private readonly string m_strFolder = System.IO.Path.Combine(System.IO.Path.GetTempPath(), System.Guid.NewGuid().ToString("N"));
        private readonly string m_strServerName;

        public CopyTests()
        {
            System.IO.Directory.CreateDirectory(this.m_strFolder);
            this.Sql("Src", "CREATE TABLE Items (id INTEGER, price REAL, name TEXT); INSERT INTO Items VALUES (1, 2.5, 'apple'), (2, NULL, 'pear'), (3, 4.0, NULL)");
            this.Sql("Dest", "CREATE TABLE Copy (id INTEGER, price REAL, name TEXT)");
            // Port 0 lets the operating system pick a free port, which is read back at 356. The
            // listener is started before the serving thread, so a connection made early waits in
            // the backlog instead of being refused.
            System.Net.Sockets.TcpListener listener = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
            listener.Start();
            new System.Threading.Thread(() => SqlServerStandIn.Program.Serve(listener, this.m_strFolder)) { IsBackground = true }.Start();
            // The "host,port" form is how SqlClient takes an explicit TCP port.
            this.m_strServerName = "127.0.0.1," + ((System.Net.IPEndPoint)listener.LocalEndpoint).Port;
        }

        public void Dispose()
        {
            System.IO.Directory.Delete(this.m_strFolder, true);
        }

        [Xunit.Fact]
        public void BulkCopyFromCopiesEveryRow()
        {
            using (NSSMOInterface.CSBCInterfaceRef copier = this.Copier())
            {
                copier.BulkCopyFrom(this.Source("SELECT id, price, name FROM Items"));
            }

            Xunit.Assert.Equal(Rows, this.CopiedRows());
        }

        [Xunit.Fact]
        public void BulkCopyFromLogsAFailedQuery()
        {
            // on Linux the log folder and file are plain names in the working directory
            System.IO.Directory.CreateDirectory(@"C:\lass_query_log");
            // The old log is deleted so that the assertions see only what this run writes.
            System.IO.File.Delete(@"C:\lass_query_log\BulkCopyFrom.txt");
            using (NSSMOInterface.CSBCInterfaceRef copier = this.Copier())
            {
                copier.BulkCopyFrom(this.Source("SELECT * FROM Missing"));
            }

            string log = System.IO.File.ReadAllText(@"C:\lass_query_log\BulkCopyFrom.txt");
            Xunit.Assert.StartsWith("failed in WriteToServer Exception : ", log);
            Xunit.Assert.Contains("no such table: Missing", log);
            // The log entry ends with the query text, followed by a CRLF and a blank line.
            Xunit.Assert.EndsWith(" for query : \r\nSELECT * FROM Missing\r\n\r\n", log);
            // The failed copy must leave the destination table empty.
            Xunit.Assert.Equal("0", this.Sql("Dest", "SELECT count(*) FROM Copy"));
        }

        [Xunit.Fact]
        public void BulkCopyFromOldCopiesEveryRow()
        {
            using (NSSMOInterface.CSBCInterfaceRef copier = this.Copier())
            {
                copier.BulkCopyFrom_Old(this.Source("SELECT id, price, name FROM Items"));
            }

            Xunit.Assert.Equal(Rows, this.CopiedRows());
        }

        [Xunit.Fact]
        public void DirectCopyFromCopiesEveryRowAndReportsAFailure()
        {
            using (NSSMOInterface.CSBCInterfaceRef copier = this.Copier())
            {
                copier.DirectCopyFrom(this.Source("SELECT id, price, name FROM [Src].Items"));
                // Unlike BulkCopyFrom, a failed DirectCopyFrom throws the server's error to the
                // caller. The check at 414 shows that the failed call added no rows on top of the
                // first copy.
                System.Data.SqlClient.SqlException exception = Xunit.Assert.Throws<System.Data.SqlClient.SqlException>(() => copier.DirectCopyFrom(this.Source("SELECT * FROM Missing")));
                Xunit.Assert.Contains("no such table: Missing", exception.Message);
            }

            Xunit.Assert.Equal(Rows, this.CopiedRows());
        }

        private NSSMOInterface.CSBCInterfaceRef Copier()
        {
            NSSMOInterface.DestinationInfo destinationInfo = new NSSMOInterface.DestinationInfo();
            destinationInfo.m_strServerName = this.m_strServerName;
            destinationInfo.m_strLoginName = "dashboard";
            destinationInfo.m_strLoginPwd = "secret";
            destinationInfo.m_strDBName = "Dest";
            destinationInfo.m_strTableName = "Copy";
            return new NSSMOInterface.CSBCInterfaceRef(destinationInfo, 5);
        }

        private NSSMOInterface.SourceInfo Source(string query)
        {
            NSSMOInterface.SourceInfo sourceInfo = new NSSMOInterface.SourceInfo();
            sourceInfo.m_strServerName = this.m_strServerName;
            sourceInfo.m_strLoginName = "dashboard";
            sourceInfo.m_strLoginPwd = "secret";
            sourceInfo.m_strDBName = "Src";
            sourceInfo.m_strQuery = query;
            return sourceInfo;
        }

        private string CopiedRows()
        {
            return this.Sql("Dest", "SELECT group_concat(quote(id) || ',' || quote(price) || ',' || quote(name), ';') FROM Copy");
        }

        private string Sql(string database, string sql)
        {
            // Pooling=False closes the file when the connection is disposed, so no pooled
            // connection keeps it open for the next check or for the folder delete in Dispose.
            using (Microsoft.Data.Sqlite.SqliteConnection connection = new Microsoft.Data.Sqlite.SqliteConnection("Data Source=" + System.IO.Path.Combine(this.m_strFolder, database + ".db") + ";Pooling=False"))
            {
                connection.Open();
                Microsoft.Data.Sqlite.SqliteCommand command = new Microsoft.Data.Sqlite.SqliteCommand(sql, connection);
                return System.Convert.ToString(command.ExecuteScalar(), System.Globalization.CultureInfo.InvariantCulture);
            }
        }
    }
}
