using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Xml;
using Quaretix.InShop.BusinessLayer.DataExchangeConfig;

namespace Quaretix.InShop.BusinessLayer
{
    public enum EnumSaveState
    {
        ssIgnore, ssInsert, ssUpdate, ssDelete
    }

    /// <summary>
    /// IS object types, by their IDs in the business configuration (BusinessCore.enumISObjectType carries the same IDs).
    /// </summary>
    public enum InShopObjectType
    {
        IS_Product = 4, IS_Stock = 21
    }

    public enum EnumPictureInfoSource
    {
        Object, View
    }

    public class PictureInfo
    {
        public string Path { get; set; }
    }

    public interface IConditionalTemplatePrecomileObject
    {
        bool TemplatePrecompileRequired { get; }
    }

    public interface IAbortableAction
    {
        bool IsAbortRequested();
    }

    public interface IFriendlyFilterTranslator
    {
    }

    /// <summary>
    /// An IS object type of the business configuration.
    /// </summary>
    public class ISObjectType
    {
        public int PrimaryKey { get; set; }
        public int IDISObjectType { get { return PrimaryKey; } }
        public string Name { get; set; }
    }

    public class BaseBusinessObject
    {
        public bool IsInserted { get { throw new NotImplementedException(); } }
        public int PrimaryKey { get { throw new NotImplementedException(); } }
        public void PrepareForUpdate() { throw new NotImplementedException(); }
        public virtual void Save() { throw new NotImplementedException(); }
        public virtual Task SaveAsync() { throw new NotImplementedException(); }
        public void SignedAsDeleted() { throw new NotImplementedException(); }
        public EnumSaveState GetTotalSaveState() { throw new NotImplementedException(); }
        public void PrefillValues() { throw new NotImplementedException(); }
        public bool ClearCollections(ExchConfigItem item) { throw new NotImplementedException(); }
        public void LoadFromXml(XmlElement element, ExchConfigItem item) { throw new NotImplementedException(); }
        public Task LoadFromXmlAsync(XmlElement element, ExchConfigItem item) { throw new NotImplementedException(); }
        public void ToXml(XmlElement element, ExchConfigItem item, int level) { throw new NotImplementedException(); }
        public PictureInfo[] GetPictureInfos(EnumPictureInfoSource? source = null) { throw new NotImplementedException(); }
        public void ReUpdateFilePaths(string directory) { throw new NotImplementedException(); }
    }

    public class ISObject : BaseBusinessObject
    {
        public enum EnumProtectionLevel
        {
            NONE, xPRIVATE, PRIVATE, LINK, UNIQUE, SYSTEM, BUILTIN
        }

        public bool BuiltIn { get { throw new NotImplementedException(); } }
        public EnumProtectionLevel OriginalProtectionLevel { get { throw new NotImplementedException(); } }
        public bool IsDeleted { get { throw new NotImplementedException(); } }
        public bool IsDraft { get { throw new NotImplementedException(); } }
        public DateTime CreatedOn { get { throw new NotImplementedException(); } }
        public DateTime ChangedOn { get { throw new NotImplementedException(); } }
        public string ExternalID { get { throw new NotImplementedException(); } }
        public int IDISObjectType { get { throw new NotImplementedException(); } }
        public DateTime ServerUpdating { get { throw new NotImplementedException(); } }
    }

    public class ISObjectBase : BaseBusinessObject
    {
        public string UniqueID { get { throw new NotImplementedException(); } }
        public ISObject ISObject { get { throw new NotImplementedException(); } }
        public string ProtocolIdentity { get { throw new NotImplementedException(); } }
        public DateTime ChangedOn { get { throw new NotImplementedException(); } }
        public void DisableChangeMark() { throw new NotImplementedException(); }
        public bool IsPartiallyUpdatedAndNotSaved() { throw new NotImplementedException(); }
        public bool WasCurrentlyPartiallyUpdated() { throw new NotImplementedException(); }
        public bool HasOriginalObject() { throw new NotImplementedException(); }
        public void LoadFromXml(XmlElement element, bool partial, ExchConfigItem item) { throw new NotImplementedException(); }
        public Task LoadFromXmlAsync(XmlElement element, bool partial, ExchConfigItem item) { throw new NotImplementedException(); }
    }

    public class Product : ISObjectBase
    {
        public class CloneProductOptions
        {
            public CloneProductOptions(bool all) { throw new NotImplementedException(); }
            public bool WithStorerooms { get; set; }
        }

        public string CatalogueNumber { get { throw new NotImplementedException(); } }
        public Storeroom Storeroom { get { throw new NotImplementedException(); } }
        public int IDStoreroom { get { throw new NotImplementedException(); } }
        public int IDProduct { get { throw new NotImplementedException(); } }
        public bool ProductInStoreroomsFromAllItemsDisabled { get; set; }
        public ProductInStoreroomCollection ProductInStorerooms { get { throw new NotImplementedException(); } }
        public double AmountInStore { get { throw new NotImplementedException(); } set { throw new NotImplementedException(); } }
        public DateTime AmountInStoreValidOn { get { throw new NotImplementedException(); } }
        public string IDES2 { get { throw new NotImplementedException(); } }
        public string EAN { get { throw new NotImplementedException(); } }
        public string Name { get { throw new NotImplementedException(); } }
        public Storeroom AmountForStoreroom { set { throw new NotImplementedException(); } }
        public ProductInStoreroomCollection getProductInStorerooms() { throw new NotImplementedException(); }
        public void CloneItemTo(Product target, CloneProductOptions options, params string[] properties) { throw new NotImplementedException(); }
        public ProductInStoreroom AddNewStoreroom(Storeroom storeroom) { throw new NotImplementedException(); }
        public Task<ProductInStoreroom> AddNewStoreroomAsync(Storeroom storeroom) { throw new NotImplementedException(); }
    }

    public class ProductInStoreroom
    {
        public double Amount { get; set; }
        public DateTime AmountValidOn { get; set; }
        public string IDES2 { get; set; }
    }

    public class ProductInStoreroomCollection
    {
        public void ResetOldItems(DateTime from) { throw new NotImplementedException(); }
        public Task ResetOldItemsAsync(DateTime from) { throw new NotImplementedException(); }
        public double? GetSumAmount() { throw new NotImplementedException(); }
        public Task<double?> GetSumAmountAsync() { throw new NotImplementedException(); }
        public bool ContainsStoreroom(string uniqueID) { throw new NotImplementedException(); }
    }

    public class Storeroom : ISObjectBase
    {
        public int IDStoreroom { get { throw new NotImplementedException(); } }
        public bool IsMain { get { throw new NotImplementedException(); } }
    }

    public class Account : ISObjectBase
    {
        public string Username { get { throw new NotImplementedException(); } }
    }

    public class Order : ISObjectBase
    {
        public string DocumentNumber { get { throw new NotImplementedException(); } }
    }

    public class Discount : ISObjectBase { }
    public class Language : ISObjectBase { }
    public class Currency : ISObjectBase { }
    public class PriceList : ISObjectBase { }
    public class Property : ISObjectBase { }
    public class Country : ISObjectBase { }
    public class Level : ISObjectBase { }

    public class OrderMissingException : Exception
    {
        public OrderMissingException(string message) : base(message) { }
    }

    /// <summary>
    /// Resolves products of one import that take each other's catalogue numbers.
    /// </summary>
    public class CircularProductsUpdateResolver
    {
        public void Add(Product product) { throw new NotImplementedException(); }
        public void ResolveCircularReferences() { throw new NotImplementedException(); }
        public void FinalizeCircularReferences() { throw new NotImplementedException(); }
        public Task FinalizeCircularReferencesAsync() { throw new NotImplementedException(); }
    }
}
