/*
 * Tests the lifecycle of an import error table: Create adds a table to the engine's data set,
 * WriteError appends rows that ReadErrors returns in order, and Destroy drops the table. The
 * theory cases expect the table name to follow the core flags: server mode adds the exchange ID,
 * UseClientIDForImportTables adds the client ID, and neither gives the bare name.
 */
using System;
using System.Data;
using Quaretix.InShop.BusinessLayer;
using Xunit;

namespace Quaretix.InShop.DataExchange.Tests
{
    public class ImportErrorTableTests
    {
        [Theory]
        [InlineData(true, false, "tab_import_errors_IMP1")]
        [InlineData(false, false, "tab_import_errors")]
        [InlineData(false, true, "tab_import_errors_CLIENT7")]
        public void CreateWriteReadDestroy(bool serverMode, bool useClientID, string tableName)
        {
            DBEngine db = new DBEngine();
            BusinessCore core = new BusinessCore(db, null)
            {
                ServerMode = serverMode, UseClientIDForImportTables = useClientID, ClientID = "CLIENT7", ExchangeID = "IMP1"
            };
            ImportErrorTable table = new ImportErrorTable(core, "IMP1");
            table.Create();
            Assert.True(db.Data.Tables.Contains(tableName));

            // Each row keeps the exception type name in strError, the message in
            // strErrorDescription and the last argument as ProtocolIdentity.
            table.WriteError(new FormatException("bad amount"), "P1", 4, "ADD", "Chair");
            table.WriteError(new InvalidOperationException("it's locked", new Exception("inner")), "P2", 4, "UPDATE", "Table");

            DataTable errors = table.ReadErrors();
            Assert.Equal(2, errors.Rows.Count);
            DataRow first = errors.Rows[0];
            Assert.Equal("P1", first["strExternalID"]);
            Assert.Equal(4, first["intISObjectType"]);
            Assert.Equal("ADD", first["strAction"]);
            Assert.Equal("FormatException", first["strError"]);
            Assert.Contains("bad amount", (string)first["strErrorDescription"]);
            Assert.Equal("Chair", first["ProtocolIdentity"]);
            DataRow second = errors.Rows[1];
            Assert.Equal("P2", second["strExternalID"]);
            Assert.Contains("it's locked", (string)second["strErrorDescription"]);
            // An inner exception's message is appended to the outer one in strErrorDescription.
            Assert.Contains("inner", (string)second["strErrorDescription"]);

            table.Destroy();
            Assert.False(db.Data.Tables.Contains(tableName));
            // After Destroy, reading must throw rather than return an empty table.
            Assert.ThrowsAny<Exception>(() => table.ReadErrors());
        }

        [Fact]
        public void NullCoreIsRefused()
        {
            // The constructor refuses a null core immediately, before any table call.
            Assert.Throws<ArgumentNullException>(() => new ImportErrorTable(null, "IMP1"));
        }
    }
}
