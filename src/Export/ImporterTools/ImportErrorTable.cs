/*
 * Manages the database table that collects errors of one import run. Create and Destroy run under
 * a lock and use _TableCreated to track whether this instance created the table, so repeated calls
 * do nothing. WriteError inserts rows through stored procedures and ReadErrors selects them. Every
 * operation picks the table the same way. In server mode the table is named after the import ID.
 * Otherwise it is one shared table, or, with UseClientIDForImportTables, a table named after the
 * client ID.
 */
using System;
using Quaretix.InShop.BusinessLayer;
using System.Data.SqlClient;
using Quaretix.InShop.Misc.General;
using System.Data;

namespace Quaretix.InShop.DataExchange
{
    public sealed class ImportErrorTable
    {
        /// <summary>
        /// Only Core is checked for null; ImportID is stored as given.
        /// </summary>
        public ImportErrorTable(BusinessCore Core, string ImportID)
        {
            if (Core == null)
                throw new ArgumentNullException("Core");

            _Core = Core;
            _ImportID = ImportID;
        }

        public void Create()
        {
            // The lock makes checking and setting _TableCreated one step, so two threads cannot
            // both create the table.
            lock (_SyncRoot)
            {
                if (_TableCreated == false)
                {
                    if (_Core.ServerMode)
                    {
                        _Core.DBEngineMod.ExecuteNonQuery(CommandType.StoredProcedure, "sp_create_import_table",
                            new SqlParameter("@name", _ImportID));
                    }
                    else
                    {
                        if (_Core.UseClientIDForImportTables == false)
                        {
                            _Core.DBEngineMod.ExecuteNonQuery(CommandType.StoredProcedure, "sp_create_import_table_client",
                                new SqlParameter("@name", _ImportID));
                        }
                        else
                        {
                            _Core.DBEngineMod.ExecuteNonQuery(CommandType.StoredProcedure, "sp_create_import_table_client_ex",
                                new SqlParameter("@name", _ImportID),
                                new SqlParameter("@ClientID", _Core.ClientID));
                        }
                    }
                    _TableCreated = true;
                }
            }
        }

        /// <summary>
        /// Not locked and not guarded by _TableCreated; it reads whichever table the current mode
        /// selects and returns the first result table.
        /// </summary>
        public DataTable ReadErrors()
        {            
            if (_Core.ServerMode)
            {
                return _Core.DBEngineMod.ExecuteDataset(CommandType.Text, "SELECT * FROM [tab_import_errors_" + EscapeTableNamePart(_ImportID) + "]").Tables[0];
            }
            else
            {
                if (_Core.UseClientIDForImportTables == false)
                    return _Core.DBEngineMod.ExecuteDataset(CommandType.Text, "SELECT * FROM [tab_import_errors]").Tables[0];
                else
                    return _Core.DBEngineMod.ExecuteDataset(CommandType.Text, "SELECT * FROM [tab_import_errors_" + EscapeTableNamePart(_Core.ClientID) + "]").Tables[0];
            }
        }
       
        public void Destroy()
        {
            lock (_SyncRoot)
            {
                // Drops only a table this instance created; in client mode without client IDs,
                // that is the shared tab_import_errors table.
                if (_TableCreated == true)
                {
                    if (_Core.ServerMode)
                        _Core.DBEngineMod.ExecuteNonQuery(CommandType.Text, "DROP TABLE [tab_import_errors_" + EscapeTableNamePart(_ImportID) + "]");
                    else
                    {
                        if (_Core.UseClientIDForImportTables == false)
                            _Core.DBEngineMod.ExecuteNonQuery(CommandType.Text, "DROP TABLE [tab_import_errors]");
                        else
                            _Core.DBEngineMod.ExecuteNonQuery(CommandType.Text, "DROP TABLE [tab_import_errors_" + EscapeTableNamePart(_Core.ClientID) + "]");
                    }
                                       
                    _TableCreated = false;
                }
            }
        }

        public void WriteError(Exception e, 
            string externalid, 
            int ISObjectType, 
            string Action,
            string ProtocolIdentity)
        {
            string strErrorDescription = StaticFunctions.ExceptionsToString(e, true, true, false);

            // Every mode uses eight parameters, plus @ClientID as a ninth only in client mode with
            // client IDs. For example, ServerMode false and UseClientIDForImportTables true gives
            // 9 parameters and sp_insert_import_error_client_ex.
            int paramsCount = 8;
            if (_Core.ServerMode == false && _Core.UseClientIDForImportTables)
            {
                paramsCount++;
            }

            SqlParameter[] paramlist = new SqlParameter[paramsCount];

            paramlist[0] = new SqlParameter("@strExternalID", externalid);
            paramlist[1] = new SqlParameter("@intISObjectType", ISObjectType);
            // Rows written here always carry import state -1.
            paramlist[2] = new SqlParameter("@importstate", -1);
            paramlist[3] = new SqlParameter("@strError", e.GetType().Name);
            // Single quotes in the description are doubled before it is passed.
            paramlist[4] = new SqlParameter("@strErrorDescription", strErrorDescription.Replace("'", "''"));
            paramlist[5] = new SqlParameter("@strAction", Action);
            paramlist[6] = new SqlParameter("@ExchangeID", _Core.ExchangeID);
            paramlist[7] = new SqlParameter("@ProtocolIdentity", ProtocolIdentity);
				
            string SPName = "sp_insert_import_error_client";
            if (_Core.ServerMode)
                SPName = "sp_insert_import_error";
            else if(_Core.UseClientIDForImportTables)
            {
                paramlist[8] = new SqlParameter("@ClientID", _Core.ClientID);
                SPName = "sp_insert_import_error_client_ex";
            }
            
            _Core.DBEngineMod.ExecuteNonQuery(CommandType.StoredProcedure, SPName, paramlist);
        }

        /// <summary>
        /// Doubles closing brackets so the value stays inside a [ ] delimited name; for example,
        /// "a]b" becomes "a]]b".
        /// </summary>
        private static string EscapeTableNamePart(object value)
        {
            return Convert.ToString(value).Replace("]", "]]");
        }

        #region Members
        BusinessCore _Core;
        private string _ImportID;
        private object _SyncRoot = new Object();
        private bool _TableCreated = false;
        #endregion
    }
}
