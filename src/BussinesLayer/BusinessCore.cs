using System;
using System.Collections.Generic;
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
        /// A saved object whose change is to be written to the change objects of the database.
        /// </summary>
        public class ChangeObjectInfo
        {
        }

        public BusinessCore(DBEngine db, CoreConfig config)
        {
            DBEngineMod = db;
            Config = config;
            Cache = new CacheManager("Cache", "Cache");
            UserSession = new UserSession();
        }

        public DBEngine DBEngineMod { get; private set; }
        public CoreConfig Config { get; private set; }
        public UserSession UserSession { get; private set; }
        public CacheManager Cache { get; set; }
        public CoreLogger Logger { get; set; }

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
        public bool IsImport { get; set; }
        public bool IsAllImportMode { get; set; }
        public bool ExchangeAllMode { get; set; }
        public bool ISObjectCachingEnabled { get; set; }
        public Type[] CacheableISObjects { get; set; }
        public bool IsAsyncAction { get; set; }
        public DateTime DateImportStart { get; set; }
        public List<ChangeObjectInfo> ChangeObjects { get; set; }

        public bool XmlFeedMode { get; set; }
        public bool NoWatermarking { get; set; }
        public string DomainForSEO { get; set; }
        public string SchemeForSeo { get; set; }
        public Country DefaultCountry { get; set; }
        public PriceModule PriceModule { get { throw new NotImplementedException(); } }
        public FriendlyUrlManager FriendlyUrlManager { get { throw new NotImplementedException(); } }

        public static bool IsXmlExportCancelling() { throw new NotImplementedException(); }
        public static void SetXmlExportCancelled() { throw new NotImplementedException(); }

        public int ContainerGetCount { get { throw new NotImplementedException(); } }
        public int ContainerHitCount { get { throw new NotImplementedException(); } }
        public void ResetContainerCounter() { throw new NotImplementedException(); }
        public void ClearContainer() { throw new NotImplementedException(); }
        public void ClearManufacturerCache() { throw new NotImplementedException(); }
        public void ClearCollectionStore() { throw new NotImplementedException(); }
        public void ClearColumnMappingTable() { throw new NotImplementedException(); }

        public ISObjectType GetISObjectType(int id) { throw new NotImplementedException(); }
        public BasicCollection GetCollectionByISObjectType(int id) { throw new NotImplementedException(); }
        public BasicCollection GetBindCollection(ExchConfig config) { throw new NotImplementedException(); }
        public Task<BasicCollection> GetBindCollectionAsync(ExchConfig config) { throw new NotImplementedException(); }
        public BasicCollection GetBindCollectionWithAllISObjects(ExchConfig config, int idISObjectType, IEnumerable<IConstraintWithValue> props) { throw new NotImplementedException(); }
        public Task<BasicCollection> GetBindCollectionWithAllISObjectsAsync(ExchConfig config, int idISObjectType, IEnumerable<IConstraintWithValue> props) { throw new NotImplementedException(); }

        public ISObjectBase GetISObjectByExternalID(ISObjectType type, string externalID) { throw new NotImplementedException(); }
        public Task<ISObjectBase> GetISObjectByExternalIDAsync(ISObjectType type, string externalID) { throw new NotImplementedException(); }
        public BaseBusinessObject GetISObjectByExternalID(Type type, string externalID, bool throwIfMissing) { throw new NotImplementedException(); }
        public ISObjectBase CreateISObjectByExternalID(ISObjectType type, string externalID) { throw new NotImplementedException(); }
        public Storeroom GetMainStoreroom() { throw new NotImplementedException(); }
        public Storeroom GetStoreroom(string uniqueID) { throw new NotImplementedException(); }
        public Product GetDraftProduct(string catalogueNumber) { throw new NotImplementedException(); }
        public Product GetProduct(string catalogueNumber) { throw new NotImplementedException(); }
        public Product GetProduct(int idProduct, bool throwIfMissing) { throw new NotImplementedException(); }
        public Account GetAccount(string username) { throw new NotImplementedException(); }
        public Country GetCountry(string code) { throw new NotImplementedException(); }
        public Level GetLevelRoot() { throw new NotImplementedException(); }
        public bool IsMasterExchangeMode(EnumMasterMode mode) { throw new NotImplementedException(); }

        public void WriteChangeObjects() { throw new NotImplementedException(); }
        public Task WriteChangeObjectsAsync() { throw new NotImplementedException(); }
        public static Task WriteChangeObjectsAsync(BusinessCore core, List<ChangeObjectInfo> changeObjects) { throw new NotImplementedException(); }
        public BusinessCore Clone() { throw new NotImplementedException(); }

        public bool readSVRGarbageBool(string name, bool defaultValue) { throw new NotImplementedException(); }
        public void writeSVRGarbage(string name, object value) { throw new NotImplementedException(); }

        public void WriteTracer(string place, string actionName, string id) { throw new NotImplementedException(); }
        public void FinishTracer() { throw new NotImplementedException(); }
        public void FlushTracer() { throw new NotImplementedException(); }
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

    public class CoreLogger
    {
        public void Write(string line) { throw new NotImplementedException(); }
        public Task WriteAsync(string line) { throw new NotImplementedException(); }
        public void LogError(string line, Exception e) { throw new NotImplementedException(); }
        public Task LogErrorAsync(string line, Exception e) { throw new NotImplementedException(); }
    }

    public class PriceModule
    {
        public Country TargetCountry { get; set; }
    }

    public class FriendlyUrlManager
    {
        public string GetTargetDomain(string url) { throw new NotImplementedException(); }
        public bool IsRequiredHTTPS(string domain) { throw new NotImplementedException(); }
    }
}
