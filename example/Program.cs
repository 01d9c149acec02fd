// The host's part: fills SourceInfo and DestinationInfo (SQL login) and runs one copy.
// dotnet run --project example -- bulk|old|direct <source server> <source database> <query> <destination server> <destination database> <destination table> <login> <password>
namespace Example
{
    internal static class Program
    {
        private static void Main(string[] args)
        {
            NSSMOInterface.SourceInfo sourceInfo = new NSSMOInterface.SourceInfo();
            sourceInfo.m_strServerName = args[1];
            sourceInfo.m_strDBName = args[2];
            sourceInfo.m_strQuery = args[3];
            // Both ends share one SQL login; m_bWinAuth stays false, so the name and password go
            // into both connection strings.
            sourceInfo.m_strLoginName = args[7];
            sourceInfo.m_strLoginPwd = args[8];
            NSSMOInterface.DestinationInfo destinationInfo = new NSSMOInterface.DestinationInfo();
            destinationInfo.m_strServerName = args[4];
            destinationInfo.m_strDBName = args[5];
            destinationInfo.m_strTableName = args[6];
            destinationInfo.m_strLoginName = args[7];
            destinationInfo.m_strLoginPwd = args[8];
            // 30 is the connect timeout in seconds; the copy commands themselves run with no time
            // limit.
            using (NSSMOInterface.CSBCInterfaceRef copier = new NSSMOInterface.CSBCInterfaceRef(destinationInfo, 30))
            {
                if (args[0] == "direct")
                {
                    // Open and execute errors reach the host only in this mode; the bulk copies
                    // catch theirs.
                    copier.DirectCopyFrom(sourceInfo);
                }
                else
                {
                    // the bulk copies take an object so that a host can hand them to a thread
                    System.Threading.Thread thread = new System.Threading.Thread(args[0] == "old" ? copier.BulkCopyFrom_Old : new System.Threading.ParameterizedThreadStart(copier.BulkCopyFrom));
                    thread.Start(sourceInfo);
                    thread.Join();
                }
            }
        }
    }
}
