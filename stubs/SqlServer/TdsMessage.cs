// SQL Server stand-in (see Program.cs): one client TDS message (its packets joined), as a session receives it.
namespace SqlServerStandIn
{
    public class TdsMessage
    {
        public const byte SqlBatch = 0x01, Rpc = 0x03, Attention = 0x06, BulkLoad = 0x07, TransactionManager = 0x0E,
            Login7 = 0x10;
        public const byte StatusEndOfMessage = 0x01, StatusResetConnection = 0x08, StatusResetConnectionSkipTran = 0x10;

        public byte Type;
        public byte Status;
        public byte[] Data;
    }
}
