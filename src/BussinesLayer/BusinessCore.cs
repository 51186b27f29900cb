using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading.Tasks;
using Quaretix.InShop.BusinessLayer.BusinessConfig;
using Quaretix.InShop.BusinessLayer.DataExchangeConfig;
using Quaretix.InShop.BusinessLayer.DynSql;
using Quaretix.InShop.Misc.Cache;

namespace Quaretix.InShop.BusinessLayer
{
    /// <summary>
    /// The business layer of the shop over its database (DBEngineMod) and business configuration.
    /// </summary>
    public class BusinessCore
    {
        public enum enumISObjectType
        {
            ISOTproduct = 4
        }

        public enum EnumMasterMode
        {
            ImportDeleteUsers
        }

        /// <summary>
        /// A saved change of an object, written to the ChangeObject table of the database by WriteChangeObjects.
        /// </summary>
        public class ChangeObjectInfo
        {
            public int IDISObject { get; set; }
            public int IDISObjectType { get; set; }
            public string UniqueID { get; set; }
            public EnumSaveState Action { get; set; }
            public DateTime Date { get; set; }
        }

        private readonly List<string> _Tracer = new List<string>();
        private readonly Dictionary<string, BaseBusinessObject> _Container = new Dictionary<string, BaseBusinessObject>();
        private readonly HashSet<string> _ManufacturerCache = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        private readonly List<BasicCollection> _CollectionStore = new List<BasicCollection>();
        private bool _IsImport;

        /// <summary>
        /// Columns for the configured property names are ensured in the database; with a null
        /// config this step is skipped.
        /// </summary>
        public BusinessCore(DBEngine db, CoreConfig config)
        {
            DBEngineMod = db;
            Config = config;
            Cache = new CacheManager("Cache", "Cache");
            UserSession = new UserSession();
            ChangeObjects = new List<ChangeObjectInfo>();
            MasterExchangeModes = new List<EnumMasterMode>();
            PriceModule = new PriceModule();
            FriendlyUrlManager = new FriendlyUrlManager(this);
            if (config != null)
                db.EnsureObjectColumns(config.PropertyNames);
        }

        public DBEngine DBEngineMod { get; private set; }
        public CoreConfig Config { get; private set; }
        public UserSession UserSession { get; private set; }
        public CacheManager Cache { get; set; }
        public CoreLogger Logger { get; set; }

        internal DataTable ObjectTable { get { return DBEngineMod.Data.Tables["ISObject"]; } }

        public bool ServerMode { get; set; }
        public bool UseClientIDForImportTables { get; set; }
        public string ClientID { get; set; }
        public string ExchangeID { get; set; }
        public bool ForExchange { get; set; }
        public DateTime LimitExportTo { get; set; }
        public EnumExportMode ExportMode { get; set; }
        public bool ExportIncludingAnonymizedAccounts { get; set; }
        public bool IsExchangeEncryption { get; set; }
        public string ExchangeEncryptionKey { get; set; }
        public bool ImportFromES { get; set; }
        public bool CanUseManufacturerCache { get; set; }

        /// <summary>
        /// An import runs on the core; DateImportStart is when it started.
        /// </summary>
        public bool IsImport
        {
            get { return _IsImport; }
            set
            {
                // The start time is set only when the flag goes from false to true, so setting it
                // again during an import keeps the first time.
                if (value && !_IsImport)
                    DateImportStart = DateTime.Now;
                _IsImport = value;
            }
        }

        public bool IsAllImportMode { get; set; }
        public bool ExchangeAllMode { get; set; }
        public bool ISObjectCachingEnabled { get; set; }
        public Type[] CacheableISObjects { get; set; }
        public bool IsAsyncAction { get; set; }
        public DateTime DateImportStart { get; private set; }
        public List<ChangeObjectInfo> ChangeObjects { get; set; }

        /// <summary>
        /// The master modes this shop runs its exchanges in.
        /// </summary>
        public List<EnumMasterMode> MasterExchangeModes { get; private set; }

        public bool IsMasterExchangeMode(EnumMasterMode mode)
        {
            return MasterExchangeModes.Contains(mode);
        }

        public bool XmlFeedMode { get; set; }
        public bool NoWatermarking { get; set; }
        public string DomainForSEO { get; set; }
        public string SchemeForSeo { get; set; }
        public Country DefaultCountry { get; set; }
        public PriceModule PriceModule { get; private set; }
        public FriendlyUrlManager FriendlyUrlManager { get; private set; }

        /// <summary>
        /// Static, so one cancel request reaches every core in the process. The flag stays set
        /// until SetXmlExportCancelled, so an export that starts before that call also sees it as
        /// cancelling.
        /// </summary>
        private static bool _XmlExportCancelling;

        /// <summary>
        /// Asks the running XML exports of this process to stop.
        /// </summary>
        public static void CancelXmlExport()
        {
            _XmlExportCancelling = true;
        }

        public static bool IsXmlExportCancelling()
        {
            return _XmlExportCancelling;
        }

        /// <summary>
        /// An XML export stopped as it was asked: the request is done.
        /// </summary>
        public static void SetXmlExportCancelled()
        {
            _XmlExportCancelling = false;
        }

        #region objects

        /// <summary>
        /// Throws rather than returning null, so callers need no null check.
        /// </summary>
        internal ObjectTypeDef GetTypeDef(Type objectClass)
        {
            ObjectTypeDef def = Config.GetObjectType(objectClass);
            if (def == null)
                throw new ArgumentException("No object type of class " + objectClass.Name);
            return def;
        }

        private BaseBusinessObject NewObject(ObjectTypeDef def, DataRow row)
        {
            // The true argument allows a non-public parameterless constructor. A null row gives a
            // new, unsaved object.
            BaseBusinessObject result = (BaseBusinessObject)Activator.CreateInstance(def.ObjectClass, true);
            result.Init(this, def, row);
            return result;
        }

        /// <summary>
        /// A fresh object of the saved row with the ID.
        /// </summary>
        internal BaseBusinessObject LoadObject(int id)
        {
            // Rows.Find searches by the table's primary key. Unlike FindObjects, rows marked
            // deleted are not skipped, and each call builds a new object.
            lock (DBEngineMod.SyncRoot)
            {
                DataRow row = ObjectTable.Rows.Find(id);
                return row == null ? null : NewObject(Config.GetObjectType((int)row["intIDISObjectType"]), row);
            }
        }

        /// <summary>
        /// The saved objects of the type that match the condition on their rows.
        /// </summary>
        internal List<BaseBusinessObject> FindObjects(ObjectTypeDef def, Func<DataRow, bool> condition)
        {
            // Scans the whole table under the lock. The condition and object construction run
            // while the lock is held, so the condition must not wait on another thread that takes
            // SyncRoot.
            lock (DBEngineMod.SyncRoot)
            {
                return ObjectTable.Rows.Cast<DataRow>()
                    .Where(r => (int)r["intIDISObjectType"] == def.ID && !(bool)r["bitIsDeleted"] && condition(r))
                    .Select(r => NewObject(def, r)).ToList();
            }
        }

        private BaseBusinessObject FindByUniqueID(ObjectTypeDef def, string uniqueID)
        {
            return FindObjects(def, r => string.Equals((string)r["strUniqueID"], uniqueID, StringComparison.OrdinalIgnoreCase)).FirstOrDefault();
        }

        public ISObjectType GetISObjectType(int id)
        {
            ObjectTypeDef def = Config.GetObjectType(id);
            return def == null ? null : new ISObjectType(def);
        }

        /// <summary>
        /// The saved object of the type with the external ID, else a new one with it.
        /// </summary>
        public ISObjectBase GetISObjectByExternalID(ISObjectType type, string externalID)
        {
            // Matches on the unique ID, ignoring case. The object made when none is found is not
            // saved.
            return (ISObjectBase)FindByUniqueID(type.Def, externalID) ?? CreateISObjectByExternalID(type, externalID);
        }

        public Task<ISObjectBase> GetISObjectByExternalIDAsync(ISObjectType type, string externalID)
        {
            return Task.FromResult(GetISObjectByExternalID(type, externalID));
        }

        /// <summary>
        /// The saved object of the class with the external ID; where there is none, null or EdbItmNotExists.
        /// </summary>
        public BaseBusinessObject GetISObjectByExternalID(Type type, string externalID, bool throwIfMissing)
        {
            BaseBusinessObject result = Lookup(GetTypeDef(type), "strExternalID", externalID);
            if (result == null && throwIfMissing)
                throw new Exceptions.EdbItmNotExists(type.Name + " " + externalID + " does not exist.");
            return result;
        }

        /// <summary>
        /// The saved object of the type whose column holds the value. With IS object caching on, objects of the
        /// cacheable classes come from the container, and its counters count the lookups and the hits.
        /// </summary>
        private BaseBusinessObject Lookup(ObjectTypeDef def, string column, string value)
        {
            bool cacheable = ISObjectCachingEnabled && CacheableISObjects != null && CacheableISObjects.Contains(def.ObjectClass);
            // The key folds the value to lower case to match the case-insensitive search. Product,
            // CATALOGUENUMBER and "AB-12" give "Product|CATALOGUENUMBER|ab-12". Null and empty
            // values share a key.
            string key = def.Name + "|" + column + "|" + (value ?? string.Empty).ToLowerInvariant();
            BaseBusinessObject result;
            if (cacheable)
            {
                ContainerGetCount++;
                if (_Container.TryGetValue(key, out result))
                {
                    ContainerHitCount++;
                    return result;
                }
            }
            // Only found objects are cached, so a miss searches the table every time. A cached
            // object is the same instance for every caller until ClearContainer.
            result = FindObjects(def, r => !r.IsNull(column) && string.Equals((string)r[column], value, StringComparison.OrdinalIgnoreCase)).FirstOrDefault();
            if (cacheable && result != null)
                _Container[key] = result;
            return result;
        }

        private T LookupOrThrow<T>(string column, string value) where T : BaseBusinessObject
        {
            T result = (T)Lookup(GetTypeDef(typeof(T)), column, value);
            if (result == null)
                throw new Exceptions.EdbItmNotExists(typeof(T).Name + " with " + column + " '" + value + "' does not exist.");
            return result;
        }

        public ISObjectBase CreateISObjectByExternalID(ISObjectType type, string externalID)
        {
            ISObjectBase result = (ISObjectBase)NewObject(type.Def, null);
            result._UniqueID = externalID;
            result.ExternalID = externalID;
            return result;
        }

        public int ContainerGetCount { get; private set; }
        public int ContainerHitCount { get; private set; }

        public void ResetContainerCounter()
        {
            ContainerGetCount = 0;
            ContainerHitCount = 0;
        }

        public void ClearContainer()
        {
            _Container.Clear();
        }

        /// <summary>
        /// True where a saved object of the type has the unique ID. With CanUseManufacturerCache, the manufacturers
        /// found are kept until ClearManufacturerCache.
        /// </summary>
        internal bool ReferenceExists(string typeName, string uniqueID)
        {
            // Only positive answers are cached, and the set ignores case as the search does. A
            // manufacturer removed after being cached still counts as existing until
            // ClearManufacturerCache.
            bool manufacturer = CanUseManufacturerCache && typeName == "Manufacturer";
            if (manufacturer && _ManufacturerCache.Contains(uniqueID))
                return true;
            bool exists = Lookup(Config.GetObjectType(typeName), "strUniqueID", uniqueID) != null;
            if (exists && manufacturer)
                _ManufacturerCache.Add(uniqueID);
            return exists;
        }

        public void ClearManufacturerCache()
        {
            _ManufacturerCache.Clear();
        }

        #endregion

        #region collections

        /// <summary>
        /// Collections stay referenced until ClearCollectionStore.
        /// </summary>
        private BasicCollection Store(BasicCollection collection)
        {
            _CollectionStore.Add(collection);
            return collection;
        }

        public BasicCollection GetCollectionByISObjectType(int id)
        {
            return Store(new BasicCollection(this, Config.GetObjectType(id).Name));
        }

        /// <summary>
        /// The objects that a bind config binds to: all saved objects of the type its exchange name maps to.
        /// </summary>
        public BasicCollection GetBindCollection(ExchConfig config)
        {
            ExchangeDef exchange = Config.GetExchange(config.RootItem.Property);
            if (exchange == null)
                throw new Misc.Exceptions.EISObjectTypeNotExists(config.RootItem.Property);
            return GetCollectionByISObjectType(exchange.ObjectTypeID);
        }

        public Task<BasicCollection> GetBindCollectionAsync(ExchConfig config)
        {
            return Task.FromResult(GetBindCollection(config));
        }

        /// <summary>
        /// The saved objects of the type for a bind export, filtered by the default props.
        /// </summary>
        public BasicCollection GetBindCollectionWithAllISObjects(ExchConfig config, int idISObjectType, IEnumerable<IConstraintWithValue> props)
        {
            BasicCollection result = GetCollectionByISObjectType(idISObjectType);
            if (props != null)
                foreach (IConstraintWithValue prop in props)
                {
                    // Each prop adds one filter value to the root filter. The cast throws
                    // InvalidCastException when the collection's root filter is of another type.
                    FilterValue value = ((FilterBindOperator)result.DynamicSql.FilterRoot).AddFilterValue(Config.GetConstraint(prop.Constraint));
                    value.CompareOperator = prop.Operator;
                    value.Value = prop.ConstraintValue;
                }
            return result;
        }

        public Task<BasicCollection> GetBindCollectionWithAllISObjectsAsync(ExchConfig config, int idISObjectType, IEnumerable<IConstraintWithValue> props)
        {
            return Task.FromResult(GetBindCollectionWithAllISObjects(config, idISObjectType, props));
        }

        /// <summary>
        /// Lets go of the collections the core made.
        /// </summary>
        public void ClearCollectionStore()
        {
            _CollectionStore.Clear();
        }

        private readonly Dictionary<string, DataColumn> _ColumnMapping = new Dictionary<string, DataColumn>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// The column of the ISObject table that a constraint or property name maps to, kept in the column mapping table.
        /// </summary>
        internal DataColumn MapColumn(string name)
        {
            DataColumn column;
            // Only columns that exist are remembered. The table keeps DataColumn objects, so it
            // must be cleared with ClearColumnMappingTable after the ISObject table's columns
            // change.
            if (!_ColumnMapping.TryGetValue(name, out column))
            {
                column = ObjectTable.Columns[name];
                if (column == null)
                    throw new ArgumentException("Invalid column name '" + name + "'.");
                _ColumnMapping[name] = column;
            }
            return column;
        }

        public void ClearColumnMappingTable()
        {
            _ColumnMapping.Clear();
        }

        #endregion

        #region products

        /// <summary>
        /// The storeroom marked as main, null where there is none.
        /// </summary>
        public Storeroom GetMainStoreroom()
        {
            // With several storerooms marked main, the first in row order wins.
            return (Storeroom)FindObjects(GetTypeDef(typeof(Storeroom)), r => Misc.General.StaticFunctions.BoolFromString(r["ISMAIN"] as string)).FirstOrDefault();
        }

        public Storeroom GetStoreroom(string uniqueID)
        {
            return (Storeroom)Lookup(GetTypeDef(typeof(Storeroom)), "strUniqueID", uniqueID);
        }

        /// <summary>
        /// The draft product with the catalogue number, null where there is none.
        /// </summary>
        public Product GetDraftProduct(string catalogueNumber)
        {
            return (Product)FindObjects(GetTypeDef(typeof(Product)), r => (bool)r["bitIsDraft"]
                && string.Equals(r["CATALOGUENUMBER"] as string, catalogueNumber, StringComparison.OrdinalIgnoreCase)).FirstOrDefault();
        }

        public Product GetProduct(string catalogueNumber)
        {
            return LookupOrThrow<Product>("CATALOGUENUMBER", catalogueNumber);
        }

        public Product GetProduct(int idProduct, bool throwIfMissing)
        {
            // An ID that belongs to an object of another type gives null, or the exception when
            // throwIfMissing is set.
            Product result = LoadObject(idProduct) as Product;
            if (result == null && throwIfMissing)
                throw new Exceptions.EdbItmNotExists("Product " + idProduct + " does not exist.");
            return result;
        }

        public Account GetAccount(string username)
        {
            return LookupOrThrow<Account>("USERNAME", username);
        }

        internal List<ProductInStoreroom> LoadProductInStorerooms(int idProduct)
        {
            lock (DBEngineMod.SyncRoot)
            {
                // A null datAmountValidOn reads as DateTime.MinValue. SaveProductInStorerooms
                // writes MinValue back as null, so the two round-trip.
                return DBEngineMod.Data.Tables["ProductInStoreroom"].Select("intIDProduct = " + idProduct).Select(r => new ProductInStoreroom((string)r["strStoreroomUID"])
                {
                    Amount = (double)r["fltAmount"],
                    AmountValidOn = r.IsNull("datAmountValidOn") ? DateTime.MinValue : (DateTime)r["datAmountValidOn"],
                    IDES2 = r["strIDES2"] as string,
                    Changed = (DateTime)r["datChanged"]
                }).ToList();
            }
        }

        internal void SaveProductInStorerooms(int idProduct, List<ProductInStoreroom> items)
        {
            lock (DBEngineMod.SyncRoot)
            {
                DataTable table = DBEngineMod.Data.Tables["ProductInStoreroom"];
                // Replaces all rows of the product. The old rows go first, so an empty list leaves
                // none. Rows.Add takes values in column order, so the values below must follow the
                // table's columns.
                foreach (DataRow row in table.Select("intIDProduct = " + idProduct))
                    table.Rows.Remove(row);
                foreach (ProductInStoreroom item in items)
                    table.Rows.Add(idProduct, item.StoreroomUniqueID, item.Amount,
                        item.AmountValidOn == DateTime.MinValue ? (object)DBNull.Value : item.AmountValidOn, item.IDES2, item.Changed);
            }
        }

        /// <summary>
        /// The saved text of a property, read straight from the database.
        /// </summary>
        internal string GetSavedValue(int id, string column)
        {
            lock (DBEngineMod.SyncRoot)
                return ObjectTable.Rows.Find(id)[column] as string;
        }

        internal void SetSavedValue(int id, string column, string value)
        {
            lock (DBEngineMod.SyncRoot)
                ObjectTable.Rows.Find(id)[column] = value;
        }

        #endregion

        /// <summary>
        /// The country of the code, null where the shop has none.
        /// </summary>
        public Country GetCountry(string code)
        {
            return (Country)Lookup(GetTypeDef(typeof(Country)), "CODE", code);
        }

        /// <summary>
        /// The root of the level tree: the level without a parent.
        /// </summary>
        public Level GetLevelRoot()
        {
            return (Level)FindObjects(GetTypeDef(typeof(Level)), r => r.IsNull("PARENT")).FirstOrDefault();
        }

        #region change objects

        internal void AddChangeObject(BaseBusinessObject o, EnumSaveState action)
        {
            lock (ChangeObjects)
                ChangeObjects.Add(new ChangeObjectInfo { IDISObject = o.ID, IDISObjectType = o.TypeDef.ID, UniqueID = o._UniqueID, Action = action, Date = o.ChangedOn });
        }

        /// <summary>
        /// Writes the change objects of the core to the database.
        /// </summary>
        public void WriteChangeObjects()
        {
            List<ChangeObjectInfo> changes;
            lock (ChangeObjects)
            {
                // The list is copied and cleared under its own lock, so changes added while
                // writing go to the next write. The database lock is taken only afterwards.
                changes = new List<ChangeObjectInfo>(ChangeObjects);
                ChangeObjects.Clear();
            }
            WriteChangeObjects(this, changes);
        }

        public Task WriteChangeObjectsAsync()
        {
            // Runs synchronously and returns a completed task.
            WriteChangeObjects();
            return Task.FromResult(0);
        }

        public static Task WriteChangeObjectsAsync(BusinessCore core, List<ChangeObjectInfo> changeObjects)
        {
            // Runs on the thread pool, so the caller must not change the list until the task ends.
            return Task.Run(() => WriteChangeObjects(core, changeObjects));
        }

        private static void WriteChangeObjects(BusinessCore core, List<ChangeObjectInfo> changes)
        {
            lock (core.DBEngineMod.SyncRoot)
            {
                DataTable table = core.DBEngineMod.Data.Tables["ChangeObject"];
                // Values follow the ChangeObject table's column order; the client ID is that of
                // the writing core.
                foreach (ChangeObjectInfo change in changes)
                    table.Rows.Add(null, change.IDISObject, change.IDISObjectType, change.UniqueID, (int)change.Action, change.Date, core.ClientID, null, false);
            }
        }

        #endregion

        /// <summary>
        /// A core of the same settings on a new connection to the same database.
        /// </summary>
        public BusinessCore Clone()
        {
            // Copies only the settings below. Import state, caches, collections, change objects
            // and master modes start empty in the clone, while the logger is shared.
            BusinessCore result = new BusinessCore(DBEngineMod.OpenConnection(), Config);
            result.ServerMode = ServerMode;
            result.UseClientIDForImportTables = UseClientIDForImportTables;
            result.ClientID = ClientID;
            result.ExchangeID = ExchangeID;
            result.Logger = Logger;
            return result;
        }

        /// <summary>
        /// A flag of the server's own settings (the SVRGarbage table), the default where it has none.
        /// </summary>
        public bool readSVRGarbageBool(string name, bool defaultValue)
        {
            lock (DBEngineMod.SyncRoot)
            {
                DataRow row = DBEngineMod.Data.Tables["SVRGarbage"].Rows.Find(name);
                return row == null ? defaultValue : Misc.General.StaticFunctions.BoolFromString(row["strValue"] as string, defaultValue);
            }
        }

        public void writeSVRGarbage(string name, object value)
        {
            lock (DBEngineMod.SyncRoot)
            {
                DataTable table = DBEngineMod.Data.Tables["SVRGarbage"];
                DataRow row = table.Rows.Find(name) ?? table.Rows.Add(name);
                // Written in the invariant culture, so 1.5 is stored as "1.5" on any locale. A
                // missing name gets a new row keyed by it.
                row["strValue"] = Convert.ToString(value, System.Globalization.CultureInfo.InvariantCulture);
            }
        }

        #region tracer

        /// <summary>
        /// Notes where an action is: the note stays until FinishTracer, and FlushTracer logs the notes left
        /// (the places where an action did not finish).
        /// </summary>
        public void WriteTracer(string place, string actionName, string id)
        {
            lock (_Tracer)
                _Tracer.Add(string.Format("{0:yyyy-MM-dd HH:mm:ss} {1} {2} {3}", DateTime.Now, place, actionName, id));
        }

        /// <summary>
        /// Removes the newest note, not the one of the finishing action, so WriteTracer and
        /// FinishTracer must pair like a stack. After Write A, Write B, Finish, note A is left.
        /// </summary>
        public void FinishTracer()
        {
            lock (_Tracer)
                if (_Tracer.Count > 0)
                    _Tracer.RemoveAt(_Tracer.Count - 1);
        }

        public void FlushTracer()
        {
            lock (_Tracer)
            {
                if (Logger != null)
                    foreach (string line in _Tracer)
                        Logger.Write("Tracer: unfinished " + line);
                // The notes are cleared even when no logger is set.
                _Tracer.Clear();
            }
        }

        #endregion
    }

    public class UserSession
    {
        public UserSession()
        {
            UserNest = new UserNest();
        }

        public UserNest UserNest { get; private set; }
    }

    public class UserNest
    {
        public int IDNest { get; set; }
        public string TextID { get; set; }
    }

    /// <summary>
    /// The log of the business core: lines to a text writer.
    /// </summary>
    public class CoreLogger
    {
        private readonly System.IO.TextWriter _Writer;

        public CoreLogger(System.IO.TextWriter writer)
        {
            _Writer = writer;
        }

        public void Write(string line)
        {
            // The lock on the writer keeps lines from different threads whole.
            lock (_Writer)
                _Writer.WriteLine(line);
        }

        public Task WriteAsync(string line)
        {
            Write(line);
            return Task.FromResult(0);
        }

        public void LogError(string line, Exception e)
        {
            Write(line + Misc.General.StaticFunctions.ExceptionsToString(e, true, true, false));
        }

        public Task LogErrorAsync(string line, Exception e)
        {
            LogError(line, e);
            return Task.FromResult(0);
        }
    }

    public class PriceModule
    {
        public Country TargetCountry { get; set; }
    }

    /// <summary>
    /// The shop's domains (objects of the Domain type: NAME, TARGETDOMAIN where it redirects, HTTPS).
    /// </summary>
    public class FriendlyUrlManager
    {
        private readonly BusinessCore _Core;

        internal FriendlyUrlManager(BusinessCore core)
        {
            _Core = core;
        }

        private ISObjectBase FindDomain(string name)
        {
            ObjectTypeDef def = _Core.Config.GetObjectType("Domain");
            // Domain names match ignoring case; with duplicates the first in row order wins.
            return (ISObjectBase)_Core.FindObjects(def, r => string.Equals(r["NAME"] as string, name, StringComparison.OrdinalIgnoreCase)).FirstOrDefault();
        }

        /// <summary>
        /// The domain that the URL's domain redirects to, null where it does not.
        /// </summary>
        public string GetTargetDomain(string url)
        {
            // Host drops the scheme, port and path. A relative or malformed URL makes the Uri
            // constructor throw UriFormatException.
            ISObjectBase domain = FindDomain(new Uri(url).Host);
            return domain == null ? null : domain.GetPropertyText("TARGETDOMAIN");
        }

        public bool IsRequiredHTTPS(string domain)
        {
            ISObjectBase found = FindDomain(domain);
            return found != null && Misc.General.StaticFunctions.BoolFromString(found.GetPropertyText("HTTPS"));
        }

        /// <summary>
        /// The names of the shop's domains.
        /// </summary>
        public List<string> GetDomains()
        {
            // Scans all domain rows on every call.
            return _Core.FindObjects(_Core.Config.GetObjectType("Domain"), r => true).Select(d => d.GetPropertyText("NAME")).ToList();
        }
    }
}
