// STAND-IN for the shop's SQL Server database behind BusinessCore.DBEngineMod (no SQL Server can be had here).
// Its tables are held in memory, in a DataSet. It runs what this library sends: the stored procedures by their name and
// parameters, and the plain statements by their form; anything else is refused as SQL Server refuses an unknown object.
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace Quaretix.InShop.BusinessLayer
{
    public class DBEngine : IDisposable
    {
        private readonly DataSet _Data;
        private bool _Disposed;

        /// <summary>
        /// A new, empty database with the tables of the saved business objects (ISObject, one column per property,
        /// added by EnsureObjectColumns), of the products' amounts per storeroom, of the objects' changes, of the
        /// exchanges and of the server's own settings.
        /// </summary>
        public DBEngine()
        {
            _Data = new DataSet("InShop");
            DataTable objects = _Data.Tables.Add("ISObject");
            objects.PrimaryKey = new[] { AddIdentity(objects, "intIDISObject") };
            objects.Columns.Add("intIDISObjectType", typeof(int));
            objects.Columns.Add("strUniqueID", typeof(string));
            objects.Columns.Add("strExternalID", typeof(string));
            objects.Columns.Add("intVersionID", typeof(int));
            objects.Columns.Add("bitIsDeleted", typeof(bool));
            objects.Columns.Add("datCreatedOn", typeof(DateTime));
            objects.Columns.Add("datChangedOn", typeof(DateTime));
            objects.Columns.Add("intProtectionLevel", typeof(int));
            objects.Columns.Add("bitBuiltIn", typeof(bool));
            objects.Columns.Add("bitIsDraft", typeof(bool));
            objects.Columns.Add("intIDOriginal", typeof(int));
            objects.Columns.Add("datServerUpdating", typeof(DateTime));
            objects.Columns.Add("strTextID", typeof(string));
            DataTable stock = _Data.Tables.Add("ProductInStoreroom");
            stock.Columns.Add("intIDProduct", typeof(int));
            stock.Columns.Add("strStoreroomUID", typeof(string));
            stock.Columns.Add("fltAmount", typeof(double));
            stock.Columns.Add("datAmountValidOn", typeof(DateTime));
            stock.Columns.Add("strIDES2", typeof(string));
            stock.Columns.Add("datChanged", typeof(DateTime));
            DataTable changes = _Data.Tables.Add("ChangeObject");
            AddIdentity(changes, "intIDChangeObject");
            changes.Columns.Add("intIDISObject", typeof(int));
            changes.Columns.Add("intIDISObjectType", typeof(int));
            changes.Columns.Add("strUniqueID", typeof(string));
            changes.Columns.Add("intAction", typeof(int));
            changes.Columns.Add("datChanged", typeof(DateTime));
            changes.Columns.Add("strClientID", typeof(string));
            changes.Columns.Add("strExchangeID", typeof(string));
            changes.Columns.Add("bitPrepared", typeof(bool));
            DataTable exchanges = _Data.Tables.Add("EXCH_Exchange");
            exchanges.Columns.Add("strExchangeID", typeof(string));
            exchanges.Columns.Add("datDateTime", typeof(DateTime));
            exchanges.Columns.Add("datExportedTo", typeof(DateTime));
            DataTable garbage = _Data.Tables.Add("SVRGarbage");
            garbage.PrimaryKey = new[] { garbage.Columns.Add("strName", typeof(string)) };
            garbage.Columns.Add("strValue", typeof(string));
        }

        /// <summary>
        /// An int column numbered from 1, as an identity column.
        /// </summary>
        private static DataColumn AddIdentity(DataTable table, string name)
        {
            DataColumn column = table.Columns.Add(name, typeof(int));
            column.AutoIncrement = true;
            column.AutoIncrementSeed = 1;
            return column;
        }

        private DBEngine(DataSet data)
        {
            _Data = data;
        }

        /// <summary>
        /// A new connection to the same database.
        /// </summary>
        public DBEngine OpenConnection()
        {
            return new DBEngine(_Data);
        }

        /// <summary>
        /// Held while the tables are read or written.
        /// </summary>
        public object SyncRoot { get { return _Data; } }

        /// <summary>
        /// Adds a text column to the ISObject table for each property that has none.
        /// </summary>
        public void EnsureObjectColumns(IEnumerable<string> propertyNames)
        {
            lock (_Data)
            {
                DataTable objects = _Data.Tables["ISObject"];
                foreach (string name in propertyNames)
                    if (!objects.Columns.Contains(name))
                        objects.Columns.Add(name, typeof(string));
            }
        }

        /// <summary>
        /// The tables of the database.
        /// </summary>
        public DataSet Data { get { return _Data; } }

        /// <summary>
        /// Text statements are matched against four fixed patterns rather than parsed as T-SQL, so
        /// any other text throws NotSupportedException, where SQL Server would run it.
        /// </summary>
        public int ExecuteNonQuery(CommandType commandType, string commandText, params SqlParameter[] parameters)
        {
            if (_Disposed)
                throw new ObjectDisposedException("DBEngine");
            lock (_Data)
            {
                if (commandType == CommandType.StoredProcedure)
                    return RunProcedure(commandText, ToDictionary(parameters)).Item1;
                return RunStatement(commandText, ToDictionary(parameters)).Item1;
            }
        }

        /// <summary>
        /// A statement sent with the name the caller gives it (for its logs).
        /// </summary>
        public int ExecuteNonQuery(string name, CommandType commandType, string commandText)
        {
            return ExecuteNonQuery(commandType, commandText);
        }

        public Task<int> ExecuteNonQueryAsync(CommandType commandType, string commandText, params SqlParameter[] parameters)
        {
            // The statement runs at once on the calling thread and an already completed task comes
            // back, unlike SqlCommand.ExecuteNonQueryAsync, which can return before the server
            // answers.
            return Task.FromResult(ExecuteNonQuery(commandType, commandText, parameters));
        }

        public DataSet ExecuteDataset(CommandType commandType, string commandText, params SqlParameter[] parameters)
        {
            DataSet result = new DataSet();
            result.Tables.Add(Query(commandType, commandText, parameters));
            return result;
        }

        public IDataReader ExecuteReader(CommandType commandType, string commandText, params SqlParameter[] parameters)
        {
            return Query(commandType, commandText, parameters).CreateDataReader();
        }

        private DataTable Query(CommandType commandType, string commandText, SqlParameter[] parameters)
        {
            if (_Disposed)
                throw new ObjectDisposedException("DBEngine");
            lock (_Data)
            {
                DataTable table = commandType == CommandType.StoredProcedure
                    ? RunProcedure(commandText, ToDictionary(parameters)).Item2
                    : RunStatement(commandText, ToDictionary(parameters)).Item2;
                return table == null ? new DataTable() : table.Copy();
            }
        }

        /// <summary>
        /// Closes this connection; the database stays.
        /// </summary>
        public void Dispose()
        {
            _Disposed = true;
        }

        private static Dictionary<string, object> ToDictionary(SqlParameter[] parameters)
        {
            Dictionary<string, object> result = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
            if (parameters != null)
                foreach (SqlParameter p in parameters)
                    if (p != null)
                        result[p.ParameterName.TrimStart('@')] = p.Value ?? DBNull.Value;
            return result;
        }

        private DataTable GetTable(string name)
        {
            if (!_Data.Tables.Contains(name))
                throw new DataException("Invalid object name '" + name + "'.");
            return _Data.Tables[name];
        }

        #region statements

        static readonly Regex SelectAll = new Regex(@"^\s*SELECT\s+\*\s+FROM\s+\[((?:[^\]]|\]\])+)\]\s*$", RegexOptions.IgnoreCase);
        static readonly Regex SelectTop = new Regex(@"^\s*SELECT\s+TOP\s+(\d+)\s+(.+?)\s+FROM\s+(\w+)\s+WHERE\s+(\w+)\s*=\s*@(\w+)\s*$", RegexOptions.IgnoreCase | RegexOptions.Singleline);
        // the products' catalogue numbers copied to the text IDs of their IS objects (ProductBase.strCatalogueNumber
        // is the CATALOGUENUMBER column here)
        static readonly Regex CatalogueNumbersToTextID = new Regex(@"^\s*update\s+dbo\.ISObject\s+Set\s+strTextID\s*=\s*ProductBase\.strCatalogueNumber\s", RegexOptions.IgnoreCase);
        static readonly Regex DropTable = new Regex(@"^\s*DROP\s+TABLE\s+\[((?:[^\]]|\]\])+)\]\s*$", RegexOptions.IgnoreCase);

        private Tuple<int, DataTable> RunStatement(string text, Dictionary<string, object> args)
        {
            Match m = SelectAll.Match(text);
            if (m.Success)
                return Tuple.Create(-1, GetTable(m.Groups[1].Value.Replace("]]", "]")));
            m = DropTable.Match(text);
            if (m.Success)
            {
                _Data.Tables.Remove(GetTable(m.Groups[1].Value.Replace("]]", "]")));
                return Tuple.Create(-1, (DataTable)null);
            }
            m = SelectTop.Match(text);
            if (m.Success)
            {
                DataTable source = GetTable(m.Groups[3].Value);
                DataTable result = new DataTable(source.TableName);
                string[] columns = m.Groups[2].Value.Split(',').Select(c => c.Trim()).ToArray();
                foreach (string column in columns)
                    result.Columns.Add(column, source.Columns[column].DataType);
                // Rows are taken in table order, and the WHERE value is compared with
                // object.Equals, so a parameter of another CLR type (a long against an int column)
                // matches nothing where SQL Server would convert it; a missing parameter throws
                // KeyNotFoundException.
                foreach (DataRow row in source.Rows.Cast<DataRow>().Where(r => Equals(r[m.Groups[4].Value], args[m.Groups[5].Value])).Take(int.Parse(m.Groups[1].Value)))
                    result.Rows.Add(columns.Select(c => row[c]).ToArray());
                return Tuple.Create(-1, result);
            }
            // Only the start of this statement is matched: whatever join or condition follows is
            // ignored, and each row not deleted whose intIDISObjectType is 4 gets its
            // CATALOGUENUMBER copied, so that column must exist (through EnsureObjectColumns) or
            // the row access throws.
            if (CatalogueNumbersToTextID.IsMatch(text))
            {
                int count = 0;
                foreach (DataRow row in GetTable("ISObject").Rows)
                    if ((int)row["intIDISObjectType"] == 4 && !(bool)row["bitIsDeleted"])
                    {
                        row["strTextID"] = row["CATALOGUENUMBER"];
                        count++;
                    }
                return Tuple.Create(count, (DataTable)null);
            }
            throw new NotSupportedException("Statement not supported by the stand-in database: " + text);
        }

        #endregion

        #region stored procedures

        private Tuple<int, DataTable> RunProcedure(string name, Dictionary<string, object> args)
        {
            switch (name)
            {
                case "sp_create_import_table":
                    return Tuple.Create(CreateImportTable("tab_import_errors_" + args["name"]), (DataTable)null);
                case "sp_create_import_table_client":
                    return Tuple.Create(CreateImportTable("tab_import_errors"), (DataTable)null);
                case "sp_create_import_table_client_ex":
                    return Tuple.Create(CreateImportTable("tab_import_errors_" + args["ClientID"]), (DataTable)null);
                case "sp_insert_import_error":
                    return Tuple.Create(InsertImportError("tab_import_errors_" + args["ExchangeID"], args), (DataTable)null);
                case "sp_insert_import_error_client":
                    return Tuple.Create(InsertImportError("tab_import_errors", args), (DataTable)null);
                case "sp_insert_import_error_client_ex":
                    return Tuple.Create(InsertImportError("tab_import_errors_" + args["ClientID"], args), (DataTable)null);
                case "sp_prepare_changeobjects_server":
                    return Tuple.Create(PrepareChangeObjectsForExchange((string)args["strExchangeID"], args.ContainsKey("datDateFrom") ? (DateTime)args["datDateFrom"] : DateTime.MinValue), (DataTable)null);
                case "sp_prepare_changeobjects_client_ex":
                    return Tuple.Create(-1, PrepareChangeObjectsForClient((string)args["ClientID"], DateTime.MinValue));
                case "sp_prepare_changeobjects_client_ex_for_es":
                    PrepareChangeObjectsForClient((string)args["ClientID"], (DateTime)args["datFrom"]);
                    return Tuple.Create(-1, (DataTable)null);
            }
            // An unknown procedure name gives a DataException with SQL Server's message text, not
            // the SqlException that SqlClient raises.
            throw new DataException("Could not find stored procedure '" + name + "'.");
        }

        /// <summary>
        /// Marks the client's change objects not yet prepared (changed since the date) as prepared for its export;
        /// answers the date of the newest of them (now, where there is none).
        /// </summary>
        private DataTable PrepareChangeObjectsForClient(string clientID, DateTime from)
        {
            DateTime last = DateTime.MinValue;
            foreach (DataRow row in GetTable("ChangeObject").Rows)
                if (Equals(row["strClientID"], clientID) && !(bool)row["bitPrepared"] && (DateTime)row["datChanged"] >= from)
                {
                    row["bitPrepared"] = true;
                    if ((DateTime)row["datChanged"] > last)
                        last = (DateTime)row["datChanged"];
                }
            DataTable result = new DataTable();
            result.Columns.Add("datLastModified", typeof(DateTime));
            result.Rows.Add(last == DateTime.MinValue ? DateTime.Now : last);
            return result;
        }

        /// <summary>
        /// Gives the exchange the change objects not yet taken (changed since the date) and notes its start in EXCH_Exchange.
        /// </summary>
        private int PrepareChangeObjectsForExchange(string exchangeID, DateTime from)
        {
            int count = 0;
            foreach (DataRow row in GetTable("ChangeObject").Rows)
                if (row.IsNull("strExchangeID") && (DateTime)row["datChanged"] >= from)
                {
                    row["strExchangeID"] = exchangeID;
                    count++;
                }
            DataTable exchanges = GetTable("EXCH_Exchange");
            DataRow exchange = exchanges.Rows.Cast<DataRow>().FirstOrDefault(r => Equals(r["strExchangeID"], exchangeID)) ?? exchanges.Rows.Add(exchangeID);
            exchange["datDateTime"] = DateTime.Now;
            return count;
        }

        static readonly string[] ImportErrorColumns = { "strExternalID", "intISObjectType", "importstate", "strError", "strErrorDescription", "strAction", "ProtocolIdentity" };

        /// <summary>
        /// Creates the import error table anew.
        /// </summary>
        private int CreateImportTable(string tableName)
        {
            if (_Data.Tables.Contains(tableName))
                _Data.Tables.Remove(tableName);
            DataTable table = _Data.Tables.Add(tableName);
            AddIdentity(table, "intID");
            foreach (string column in ImportErrorColumns)
                table.Columns.Add(column, column.StartsWith("int") || column == "importstate" ? typeof(int) : typeof(string));
            return -1;
        }

        private int InsertImportError(string tableName, Dictionary<string, object> args)
        {
            DataTable table = GetTable(tableName);
            DataRow row = table.NewRow();
            foreach (string column in ImportErrorColumns)
                row[column] = args.ContainsKey(column) ? args[column] : DBNull.Value;
            // the procedure inserts into a table named by its arguments through dynamic SQL, where the callers
            // doubled the quotes of the description and the identity
            foreach (string column in new[] { "strErrorDescription", "ProtocolIdentity" })
                if (row[column] is string)
                    row[column] = ((string)row[column]).Replace("''", "'");
            table.Rows.Add(row);
            return 1;
        }

        #endregion
    }
}
