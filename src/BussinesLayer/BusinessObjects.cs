using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading.Tasks;
using System.Xml;
using Quaretix.InShop.BusinessLayer.DataExchangeConfig;
using Quaretix.InShop.Misc.General;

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
        internal ISObjectType(ObjectTypeDef def)
        {
            Def = def;
        }

        internal ObjectTypeDef Def { get; private set; }
        public int PrimaryKey { get { return Def.ID; } }
        public int IDISObjectType { get { return Def.ID; } }
    }

    /// <summary>
    /// A business object: the values of its type's properties and its saved state. It is loaded from a row of the
    /// ISObject table of the database, and reaches it again only through Save.
    /// </summary>
    public class BaseBusinessObject
    {
        internal BusinessCore Core;
        internal ObjectTypeDef TypeDef;
        internal int ID;
        internal string _UniqueID;
        internal string ExternalID;
        internal int VersionID;
        internal DateTime CreatedOn;
        internal DateTime ChangedOn;
        internal ISObject.EnumProtectionLevel ProtectionLevel;
        internal bool BuiltIn;
        internal bool IsDraft;
        internal int IDOriginal;
        internal DateTime ServerUpdating;
        internal bool IsDeleted;
        internal bool NoChangeMark;
        private bool _SignedAsDeleted;
        private bool _Dirty;
        private readonly Dictionary<string, object> _Values = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);

        internal void Init(BusinessCore core, ObjectTypeDef typeDef, DataRow row)
        {
            Core = core;
            TypeDef = typeDef;
            if (row != null)
                ReadRow(row);
        }

        private void ReadRow(DataRow row)
        {
            ID = (int)row["intIDISObject"];
            _UniqueID = (string)row["strUniqueID"];
            ExternalID = (string)row["strExternalID"];
            VersionID = (int)row["intVersionID"];
            CreatedOn = (DateTime)row["datCreatedOn"];
            ChangedOn = (DateTime)row["datChangedOn"];
            ProtectionLevel = (ISObject.EnumProtectionLevel)row["intProtectionLevel"];
            BuiltIn = (bool)row["bitBuiltIn"];
            IsDraft = (bool)row["bitIsDraft"];
            // NULL is read as 0 or DateTime.MinValue, which WriteRow writes back as NULL.
            IDOriginal = row.IsNull("intIDOriginal") ? 0 : (int)row["intIDOriginal"];
            ServerUpdating = row.IsNull("datServerUpdating") ? DateTime.MinValue : (DateTime)row["datServerUpdating"];
            IsDeleted = (bool)row["bitIsDeleted"];
            _Values.Clear();
            foreach (PropertyDef property in TypeDef.Properties.Values)
            {
                // Picture paths are kept in one column, joined by newlines. An empty column gives
                // an empty list, never null.
                string text = row.IsNull(property.Name) ? null : (string)row[property.Name];
                if (property.Kind == EnumPropertyKind.Pictures)
                    _Values[property.Name] = text == null ? new List<PictureInfo>()
                        : text.Split('\n').Select(p => new PictureInfo { Path = p }).ToList();
                else
                    _Values[property.Name] = text;
            }
            _SignedAsDeleted = false;
            _Dirty = false;
        }

        private void WriteRow(DataRow row)
        {
            row["intIDISObjectType"] = TypeDef.ID;
            row["strUniqueID"] = _UniqueID;
            row["strExternalID"] = ExternalID;
            row["intVersionID"] = VersionID;
            row["datCreatedOn"] = CreatedOn;
            row["datChangedOn"] = ChangedOn;
            row["intProtectionLevel"] = (int)ProtectionLevel;
            row["bitBuiltIn"] = BuiltIn;
            row["bitIsDraft"] = IsDraft;
            // 0 and DateTime.MinValue stand for NULL, the mapping ReadRow uses.
            row["intIDOriginal"] = IDOriginal == 0 ? (object)DBNull.Value : IDOriginal;
            row["datServerUpdating"] = ServerUpdating == DateTime.MinValue ? (object)DBNull.Value : ServerUpdating;
            row["bitIsDeleted"] = IsDeleted;
            foreach (PropertyDef property in TypeDef.Properties.Values)
            {
                object value = GetRaw(property.Name);
                List<PictureInfo> pictures = value as List<PictureInfo>;
                if (pictures != null)
                    value = pictures.Count == 0 ? null : string.Join("\n", pictures.Select(p => p.Path));
                row[property.Name] = value ?? DBNull.Value;
            }
        }

        protected PropertyDef GetPropertyDef(string name)
        {
            PropertyDef result;
            if (!TypeDef.Properties.TryGetValue(name, out result))
                throw new ArgumentException("Object type " + TypeDef.Name + " has no property " + name);
            return result;
        }

        private object GetRaw(string name)
        {
            object value;
            return _Values.TryGetValue(name, out value) ? value : null;
        }

        /// <summary>
        /// The exchange text of a value or reference property (null where it has none).
        /// </summary>
        public string GetPropertyText(string name)
        {
            return GetRaw(name) as string;
        }

        protected T GetValue<T>(string name)
        {
            string text = GetPropertyText(name);
            return text == null ? default(T) : (T)StaticFunctions.ConvertToSystemType(text, typeof(T));
        }

        /// <summary>
        /// Sets a value or reference property from its exchange text (or from a value, kept in invariant culture).
        /// </summary>
        public void SetPropertyValue(string name, object value)
        {
            // An unknown name throws before anything is changed.
            GetPropertyDef(name);
            // Invariant culture keeps the text the same on every machine: 2.5 is always "2.5",
            // never "2,5".
            string text = value == null ? null : Convert.ToString(value, System.Globalization.CultureInfo.InvariantCulture);
            // Empty text and null are the same value, so setting "" on an empty property is no
            // change.
            if (text == string.Empty)
                text = null;
            // Only a real change marks the object dirty. The comparison is ordinal, so a change in
            // letter case counts.
            if (GetPropertyText(name) != text)
            {
                _Values[name] = text;
                _Dirty = true;
            }
        }

        /// <summary>
        /// An ID of 0 means the object has no row yet.
        /// </summary>
        public bool IsInserted { get { return ID == 0; } }

        public int PrimaryKey { get { return ID; } }

        /// <summary>
        /// Starts an update from the saved state: changes not saved are dropped.
        /// </summary>
        public void PrepareForUpdate()
        {
            if (IsInserted)
                return;
            // The row is read under the same lock Save uses. Rereading it also resets the deletion
            // sign and the dirty mark. Where the row is gone, the values in memory are kept.
            lock (Core.DBEngineMod.SyncRoot)
            {
                DataRow row = Core.ObjectTable.Rows.Find(ID);
                if (row != null)
                    ReadRow(row);
            }
        }

        /// <summary>
        /// Sets the default values of the type's properties that have no value.
        /// </summary>
        public void PrefillValues()
        {
            foreach (PropertyDef property in TypeDef.Properties.Values)
                if (property.Default != null && GetRaw(property.Name) == null)
                    SetPropertyValue(property.Name, property.Default);
        }

        public void SignedAsDeleted()
        {
            _SignedAsDeleted = true;
        }

        public EnumSaveState GetTotalSaveState()
        {
            if (IsInserted)
                return EnumSaveState.ssInsert;
            // An object already deleted does not count as a deletion again; it is saved only where
            // it is dirty.
            if (_SignedAsDeleted && !IsDeleted)
                return EnumSaveState.ssDelete;
            return _Dirty ? EnumSaveState.ssUpdate : EnumSaveState.ssIgnore;
        }

        /// <summary>
        /// Checks the rules of the object before it is saved: each value converts to its property's type, each
        /// reference names a saved object.
        /// </summary>
        protected virtual void Validate()
        {
            foreach (PropertyDef property in TypeDef.Properties.Values)
            {
                string text = GetPropertyText(property.Name);
                // A reference is checked by its text against the saved objects of its type, before
                // any value conversion.
                if (text != null && property.Kind == EnumPropertyKind.Reference && !Core.ReferenceExists(property.ObjectType, text))
                    throw new Exceptions.EdbItmNotExists(string.Format("{0} '{1}' of {2} does not exist.", property.ObjectType, text, property.Name));
                if (property.Kind != EnumPropertyKind.Value || text == null)
                    continue;
                try
                {
                    StaticFunctions.ConvertToSystemType(text, property.ValueType);
                }
                catch (Exception e) when (e is FormatException || e is InvalidCastException || e is OverflowException || e is ArgumentException)
                {
                    throw new FormatException(string.Format("Value '{0}' of {1} is not a valid {2}.", text, property.Name, property.ValueType.Name), e);
                }
            }
        }

        /// <summary>
        /// Checks the rules of the object before its deletion is saved.
        /// </summary>
        protected virtual void ValidateDelete()
        {
        }

        /// <summary>
        /// Writes the object to the database where it is new, changed or signed as deleted.
        /// </summary>
        public virtual void Save()
        {
            EnumSaveState state = GetTotalSaveState();
            // An object signed as deleted before it was ever saved has no row to delete, so
            // nothing is written. GetTotalSaveState reports such an object as ssInsert, which is
            // why the check is needed here.
            if (state == EnumSaveState.ssIgnore || (state == EnumSaveState.ssInsert && _SignedAsDeleted))
                return;
            if (state != EnumSaveState.ssDelete)
                Validate();
            else
                ValidateDelete();
            lock (Core.DBEngineMod.SyncRoot)
            {
                DataTable table = Core.ObjectTable;
                // A new object gets the same time for CreatedOn and ChangedOn.
                DateTime now = DateTime.Now;
                DataRow row;
                if (state == EnumSaveState.ssInsert)
                {
                    row = table.NewRow();
                    CreatedOn = now;
                }
                else
                    row = table.Rows.Find(ID);
                ChangedOn = now;
                // A save copies the deletion sign into IsDeleted, so any save of an object not
                // signed as deleted writes it as not deleted.
                IsDeleted = _SignedAsDeleted;
                WriteRow(row);
                if (state == EnumSaveState.ssInsert)
                {
                    table.Rows.Add(row);
                    // The key is read back from the row only after it has been added to the table.
                    // Until then ID stays 0 and the object still counts as inserted.
                    ID = (int)row["intIDISObject"];
                }
                // OnSaved runs inside the lock and after ID is known, so rows kept beside the
                // object (a product's storerooms) are written under its key.
                OnSaved();
            }
            _Dirty = false;
            // NoChangeMark is reset after every save, so DisableChangeMark affects only the next
            // save.
            if (!NoChangeMark)
                Core.AddChangeObject(this, state);
            NoChangeMark = false;
        }

        /// <summary>
        /// Writes what the object keeps beside its row, within the save.
        /// </summary>
        protected virtual void OnSaved()
        {
        }

        /// <summary>
        /// A saved object of the type, other than this one, whose column holds the value (letter case ignored).
        /// </summary>
        protected BaseBusinessObject FindOther(string column, string value)
        {
            return FindOther(new[] { column }, new[] { value });
        }

        /// <summary>
        /// A saved object of the type, other than this one, whose columns hold the values (letter case ignored).
        /// </summary>
        protected BaseBusinessObject FindOther(string[] columns, string[] values)
        {
            // The object's own row is excluded by key. A null value matches a null column, and
            // also a column that does not hold a string. values needs at least as many entries as
            // columns.
            return Core.FindObjects(TypeDef, r => (int)r["intIDISObject"] != ID
                && Enumerable.Range(0, columns.Length).All(i => string.Equals(r[columns[i]] as string, values[i], StringComparison.OrdinalIgnoreCase))).FirstOrDefault();
        }

        public virtual Task SaveAsync()
        {
            Save();
            return Task.FromResult(0);
        }

        /// <summary>
        /// Loads the values of the record element for the properties of the config item (a new object takes its
        /// UniqueID too), then saves the object; a record with Deleted="1" deletes it.
        /// </summary>
        public void LoadFromXml(XmlElement element, ExchConfigItem item)
        {
            // A deleted record takes no other values from the element.
            if (StaticFunctions.BoolFromString(StaticFunctions.GetAttributeValue(element, "Deleted")))
                SignedAsDeleted();
            else
            {
                if (IsInserted)
                    _UniqueID = ExternalID = StaticFunctions.GetAttributeValue(element, "UniqueID", _UniqueID);
                VersionID = (int)StaticFunctions.GetAttributeValue(element, "VersionID", typeof(int), VersionID);
                foreach (ExchConfigItem child in item.Items)
                {
                    // An unknown property in the config item throws, even where the record lacks
                    // its element.
                    PropertyDef property = GetPropertyDef(child.Property);
                    XmlElement valueElement = element[child.Property];
                    // A missing element leaves the value as it is; this is what a partial record
                    // relies on. An empty element clears the value, since SetPropertyValue turns
                    // "" into null.
                    if (valueElement == null)
                        continue;
                    if (property.Kind == EnumPropertyKind.Reference)
                        SetPropertyValue(property.Name, StaticFunctions.GetAttributeValue(valueElement, "UniqueID"));
                    else if (property.Kind == EnumPropertyKind.Pictures)
                    {
                        // The whole list is replaced and marked changed, even where the paths are
                        // the same.
                        _Values[property.Name] = valueElement.SelectNodes("PICTURE").Cast<XmlNode>()
                            .Select(n => new PictureInfo { Path = n.InnerText }).ToList();
                        _Dirty = true;
                    }
                    else
                        SetPropertyValue(property.Name, valueElement.InnerText);
                }
            }
            // The object is saved in every case, and deletion too is written by Save.
            Save();
        }

        public Task LoadFromXmlAsync(XmlElement element, ExchConfigItem item)
        {
            LoadFromXml(element, item);
            return Task.FromResult(0);
        }

        /// <summary>
        /// Writes the object into its record element: UniqueID, VersionID, Deleted and an element per property
        /// of the config item.
        /// </summary>
        public void ToXml(XmlElement element, ExchConfigItem item, int level)
        {
            element.SetAttribute("UniqueID", _UniqueID);
            element.SetAttribute("VersionID", VersionID.ToString());
            if (IsDeleted)
                element.SetAttribute("Deleted", "1");
            foreach (ExchConfigItem child in item.Items)
            {
                PropertyDef property = GetPropertyDef(child.Property);
                XmlElement valueElement = element.OwnerDocument.CreateElement(child.Property);
                if (property.Kind == EnumPropertyKind.Reference)
                {
                    if (GetPropertyText(property.Name) != null)
                        valueElement.SetAttribute("UniqueID", GetPropertyText(property.Name));
                }
                else if (property.Kind == EnumPropertyKind.Pictures)
                {
                    foreach (PictureInfo picture in (List<PictureInfo>)GetRaw(property.Name) ?? new List<PictureInfo>())
                        valueElement.AppendChild(element.OwnerDocument.CreateElement("PICTURE")).InnerText = picture.Path;
                }
                else
                    valueElement.InnerText = GetPropertyText(property.Name) ?? string.Empty;
                element.AppendChild(valueElement);
            }
        }

        /// <summary>
        /// Empties the picture lists among the properties of the config item and saves the object; false where they
        /// were empty already.
        /// </summary>
        public bool ClearCollections(ExchConfigItem item)
        {
            bool cleared = false;
            foreach (ExchConfigItem child in item.Items)
            {
                List<PictureInfo> pictures = GetRaw(child.Property) as List<PictureInfo>;
                // The list is cleared in place, so no save happens unless some list had items.
                if (pictures != null && pictures.Count > 0)
                {
                    pictures.Clear();
                    _Dirty = cleared = true;
                }
            }
            if (cleared)
                Save();
            return cleared;
        }

        /// <summary>
        /// The pictures of the object.
        /// </summary>
        public PictureInfo[] GetPictureInfos(EnumPictureInfoSource? source = null)
        {
            // The lists are returned with the same PictureInfo instances, so changing a Path
            // changes the object itself.
            return _Values.Values.OfType<List<PictureInfo>>().SelectMany(p => p).ToArray();
        }

        /// <summary>
        /// Moves the paths of the object's pictures into the directory.
        /// </summary>
        public void ReUpdateFilePaths(string directory)
        {
            foreach (PictureInfo picture in GetPictureInfos())
            {
                // For example, "C:\old\a.jpg" with directory "D:\pics" becomes "D:\pics\a.jpg".
                string path = System.IO.Path.Combine(directory, System.IO.Path.GetFileName(picture.Path));
                // The object is marked dirty only where a path changes; the object is not saved
                // here.
                _Dirty |= picture.Path != path;
                picture.Path = path;
            }
        }
    }

    /// <summary>
    /// The system record of an IS object: its type, external ID, dates, protection and deletion.
    /// </summary>
    public class ISObject : BaseBusinessObject
    {
        public enum EnumProtectionLevel
        {
            NONE, xPRIVATE, PRIVATE, LINK, UNIQUE, SYSTEM, BUILTIN
        }

        private readonly BaseBusinessObject _Owner;

        internal ISObject(BaseBusinessObject owner)
        {
            _Owner = owner;
        }

        public new bool BuiltIn { get { return _Owner.BuiltIn; } }
        public EnumProtectionLevel OriginalProtectionLevel { get { return _Owner.ProtectionLevel; } }
        public new bool IsDeleted { get { return _Owner.IsDeleted; } }
        public new bool IsDraft { get { return _Owner.IsDraft; } }
        public new DateTime CreatedOn { get { return _Owner.CreatedOn; } }
        public new DateTime ChangedOn { get { return _Owner.ChangedOn; } }
        public new string ExternalID { get { return _Owner.ExternalID; } }
        public int IDISObjectType { get { return _Owner.TypeDef.ID; } }
        public new DateTime ServerUpdating { get { return _Owner.ServerUpdating; } }
    }

    public class ISObjectBase : BaseBusinessObject
    {
        private bool _PartiallyUpdated;

        public string UniqueID { get { return _UniqueID; } }
        /// <summary>
        /// Each call returns a new wrapper that reads the owner's fields as they are at the moment.
        /// </summary>
        public ISObject ISObject { get { return new ISObject(this); } }
        public new DateTime ChangedOn { get { return base.ChangedOn; } }

        /// <summary>
        /// How the import error table names the object: its name, else its UniqueID.
        /// </summary>
        public virtual string ProtocolIdentity
        {
            get { return TypeDef.Properties.ContainsKey("NAME") && GetPropertyText("NAME") != null ? GetPropertyText("NAME") : UniqueID; }
        }

        /// <summary>
        /// The next save writes no change object.
        /// </summary>
        public void DisableChangeMark()
        {
            NoChangeMark = true;
        }

        public bool IsPartiallyUpdatedAndNotSaved()
        {
            // True only while the last load was partial and something is still left to save.
            return _PartiallyUpdated && GetTotalSaveState() != EnumSaveState.ssIgnore;
        }

        public bool WasCurrentlyPartiallyUpdated()
        {
            return _PartiallyUpdated;
        }

        /// <summary>
        /// A draft made from a saved object has that object as its original.
        /// </summary>
        public bool HasOriginalObject()
        {
            return IDOriginal != 0;
        }

        /// <summary>
        /// Loads a record that may hold only part of the object's properties (bind).
        /// </summary>
        public void LoadFromXml(XmlElement element, bool partial, ExchConfigItem item)
        {
            // The flag holds until the next load sets it again.
            _PartiallyUpdated = partial;
            LoadFromXml(element, item);
        }

        public Task LoadFromXmlAsync(XmlElement element, bool partial, ExchConfigItem item)
        {
            LoadFromXml(element, partial, item);
            return Task.FromResult(0);
        }
    }
    /// <summary>
    /// A product: its catalogue number is unique among the saved products (drafts included), and it keeps its
    /// amounts per storeroom (ProductInStoreroom table) beside its own storeroom and total amount.
    /// </summary>
    public class Product : ISObjectBase
    {
        public class CloneProductOptions
        {
            public CloneProductOptions(bool allValues)
            {
                AllValues = allValues;
                WithStorerooms = true;
            }

            /// <summary>
            /// Empty values are cloned too.
            /// </summary>
            public bool AllValues { get; private set; }
            public bool WithStorerooms { get; set; }
        }

        private ProductInStoreroomCollection _Storerooms;

        public string CatalogueNumber { get { return GetPropertyText("CATALOGUENUMBER"); } }
        public string EAN { get { return GetPropertyText("EAN"); } }
        public string Name { get { return GetPropertyText("NAME"); } }
        public string IDES2 { get { return GetPropertyText("IDES2"); } }
        public DateTime AmountInStoreValidOn { get { return GetValue<DateTime>("AMOUNTINSTOREVALIDON"); } }
        public int IDProduct { get { return ID; } }

        public double AmountInStore
        {
            get { return GetValue<double>("AMOUNTINSTORE"); }
            set { SetPropertyValue("AMOUNTINSTORE", value); }
        }

        public Storeroom Storeroom
        {
            get { return GetPropertyText("STOREROOM") == null ? null : Core.GetStoreroom(GetPropertyText("STOREROOM")); }
        }

        public int IDStoreroom
        {
            get { return Storeroom == null ? 0 : Storeroom.IDStoreroom; }
        }

        public override string ProtocolIdentity
        {
            get { return string.IsNullOrEmpty(CatalogueNumber) ? base.ProtocolIdentity : "cn=" + CatalogueNumber; }
        }

        /// <summary>
        /// While set, ProductInStorerooms keeps the collection it loaded instead of reading all the items anew.
        /// </summary>
        public bool ProductInStoreroomsFromAllItemsDisabled { get; set; }

        public ProductInStoreroomCollection ProductInStorerooms
        {
            get
            {
                // Without the flag, each get reloads the items from the table, which drops items
                // added or changed in memory. With it set, the loaded collection is kept and
                // OnSaved writes it.
                if (_Storerooms == null || !ProductInStoreroomsFromAllItemsDisabled)
                    _Storerooms = getProductInStorerooms();
                return _Storerooms;
            }
        }

        /// <summary>
        /// The saved storeroom items of the product (its own storeroom with its total amount where it has no item).
        /// </summary>
        public ProductInStoreroomCollection getProductInStorerooms()
        {
            ProductInStoreroomCollection result = new ProductInStoreroomCollection(Core.LoadProductInStorerooms(ID));
            // A product without an item for its own storeroom shows its total amount there. For
            // example, total 7 with no rows gives one item of 7 for STOREROOM.
            if (GetPropertyText("STOREROOM") != null && !result.ContainsStoreroom(GetPropertyText("STOREROOM")))
                result.Items.Add(new ProductInStoreroom(GetPropertyText("STOREROOM")) { Amount = AmountInStore, AmountValidOn = AmountInStoreValidOn, Changed = ChangedOn });
            // The assignment also replaces the cached collection, so OnSaved writes the collection
            // loaded last.
            return _Storerooms = result;
        }

        /// <summary>
        /// The item of the storeroom, added where the product has none.
        /// </summary>
        public ProductInStoreroom AddNewStoreroom(Storeroom storeroom)
        {
            // Find and Add each call ProductInStorerooms, so the added item stays only while
            // ProductInStoreroomsFromAllItemsDisabled is set.
            ProductInStoreroom item = ProductInStorerooms.Items.Find(i => string.Equals(i.StoreroomUniqueID, storeroom.UniqueID, StringComparison.OrdinalIgnoreCase));
            if (item == null)
                ProductInStorerooms.Items.Add(item = new ProductInStoreroom(storeroom.UniqueID));
            // Marks the item as changed now, so ResetOldItems does not zero it.
            item.Changed = DateTime.Now;
            return item;
        }

        public Task<ProductInStoreroom> AddNewStoreroomAsync(Storeroom storeroom)
        {
            return Task.FromResult(AddNewStoreroom(storeroom));
        }

        /// <summary>
        /// The amount just set is the amount in this storeroom; the total becomes the sum of the storerooms.
        /// </summary>
        public Storeroom AmountForStoreroom
        {
            set
            {
                // The flag keeps one collection across AddNewStoreroom and the sum. Otherwise the
                // added item would be lost on the next get. Its previous value is restored
                // afterwards.
                bool keepCollection = ProductInStoreroomsFromAllItemsDisabled;
                ProductInStoreroomsFromAllItemsDisabled = true;
                try
                {
                    // AmountInStore is read here before it is overwritten below. For example, an
                    // amount of 5 goes to this storeroom; with another storeroom at 3, the total
                    // becomes 8.
                    AddNewStoreroom(value).Amount = AmountInStore;
                    // The sum is never null here, because an item was just added; the ?? 0 only
                    // satisfies the nullable type.
                    AmountInStore = ProductInStorerooms.GetSumAmount() ?? 0;
                }
                finally
                {
                    ProductInStoreroomsFromAllItemsDisabled = keepCollection;
                }
            }
        }

        /// <summary>
        /// Copies the values of this product onto the target, but for the named properties (and the storeroom
        /// without WithStorerooms).
        /// </summary>
        public void CloneItemTo(Product target, CloneProductOptions options, params string[] exceptProperties)
        {
            foreach (PropertyDef property in TypeDef.Properties.Values)
            {
                if (exceptProperties.Any(p => string.Equals(p, property.Name, StringComparison.OrdinalIgnoreCase))
                    || (property.Name == "STOREROOM" && !options.WithStorerooms)
                    || property.Name == "CATALOGUENUMBER" || property.Kind == EnumPropertyKind.Pictures)
                    continue;
                // With AllValues, a null value is copied too and clears the target's value.
                if (options.AllValues || GetPropertyText(property.Name) != null)
                    target.SetPropertyValue(property.Name, GetPropertyText(property.Name));
            }
        }

        protected override void Validate()
        {
            // The product's own checks come before the value and reference checks of the base.
            if (string.IsNullOrEmpty(CatalogueNumber))
                throw new InvalidOperationException("EMPTYCATALOGUENUMBER: the product " + UniqueID + " has no catalogue number.");
            BaseBusinessObject duplicate = FindOther("CATALOGUENUMBER", CatalogueNumber);
            if (duplicate != null)
                throw new InvalidOperationException("DUPLICATECATALOGUENUMBER: the catalogue number '" + CatalogueNumber + "' is used by the product "
                    + duplicate._UniqueID + ".");
            base.Validate();
        }

        protected override void OnSaved()
        {
            // Storerooms are written only where they were loaded during this object's life.
            if (_Storerooms != null)
                Core.SaveProductInStorerooms(ID, _Storerooms.Items);
        }
    }

    /// <summary>
    /// The amount of a product in a storeroom.
    /// </summary>
    public class ProductInStoreroom
    {
        internal ProductInStoreroom(string storeroomUniqueID)
        {
            StoreroomUniqueID = storeroomUniqueID;
        }

        public string StoreroomUniqueID { get; private set; }
        public double Amount { get; set; }
        public DateTime AmountValidOn { get; set; }
        public string IDES2 { get; set; }
        internal DateTime Changed { get; set; }
    }

    public class ProductInStoreroomCollection
    {
        internal ProductInStoreroomCollection(List<ProductInStoreroom> items)
        {
            Items = items;
        }

        public List<ProductInStoreroom> Items { get; private set; }

        /// <summary>
        /// Amounts not changed since the date become zero.
        /// </summary>
        public void ResetOldItems(DateTime from)
        {
            foreach (ProductInStoreroom item in Items)
                if (item.Changed < from)
                    item.Amount = 0;
        }

        public Task ResetOldItemsAsync(DateTime from)
        {
            ResetOldItems(from);
            return Task.FromResult(0);
        }

        /// <summary>
        /// The sum of the amounts, null where there are no items.
        /// </summary>
        public double? GetSumAmount()
        {
            // Null tells "no storerooms" apart from a sum of 0.
            return Items.Count == 0 ? (double?)null : Items.Sum(i => i.Amount);
        }

        public Task<double?> GetSumAmountAsync()
        {
            return Task.FromResult(GetSumAmount());
        }

        public bool ContainsStoreroom(string uniqueID)
        {
            return Items.Exists(i => string.Equals(i.StoreroomUniqueID, uniqueID, StringComparison.OrdinalIgnoreCase));
        }
    }

    public class Storeroom : ISObjectBase
    {
        public int IDStoreroom { get { return ID; } }
        public bool IsMain { get { return GetValue<bool>("ISMAIN"); } }
    }

    /// <summary>
    /// An account: its login is unique among the saved accounts.
    /// </summary>
    public class Account : ISObjectBase
    {
        public string Username { get { return GetPropertyText("USERNAME"); } }

        protected override void Validate()
        {
            // An empty login is not checked for uniqueness.
            if (!string.IsNullOrEmpty(Username) && FindOther("USERNAME", Username) != null)
                throw new InvalidOperationException("EACCOUNTALREADYEXISTS: the login '" + Username + "' is used by another account.");
            base.Validate();
        }
    }

    /// <summary>
    /// An order; a return order needs its original order saved.
    /// </summary>
    public class Order : ISObjectBase
    {
        public string DocumentNumber { get { return GetPropertyText("DOCUMENTNUMBER"); } }

        protected override void Validate()
        {
            string original = GetPropertyText("ORIGINALORDER");
            if (original != null && !Core.ReferenceExists("Order", original))
            {
                Exception e = new InvalidOperationException("The order " + UniqueID + " cannot be saved.",
                    new OrderMissingException("The original order " + original + " does not exist."));
                // The Data entry gives the caller the missing original order without parsing the
                // message.
                e.Data["Order.uid"] = original;
                throw e;
            }
            base.Validate();
        }
    }

    /// <summary>
    /// A discount: its external ID is unique among the saved discounts.
    /// </summary>
    public class Discount : ISObjectBase
    {
        protected override void Validate()
        {
            if (FindOther("strExternalID", ExternalID) != null)
                throw new InvalidOperationException("DuplicatedStrExternalID: the external ID '" + ExternalID + "' is used by another discount.");
            base.Validate();
        }
    }

    /// <summary>
    /// A price of a product in a price list and currency from a minimal amount: one for each of them.
    /// </summary>
    public class Price : ISObjectBase
    {
        protected override void Validate()
        {
            string[] key = { "PRODUCT", "PRICELIST", "CURRENCY", "MINAMOUNT" };
            // The four properties together form the key, so two prices differing only in MINAMOUNT
            // may both be saved.
            if (FindOther(key, key.Select(GetPropertyText).ToArray()) != null)
            {
                Exception e = new InvalidOperationException("DUPLICATEPRICE: the product " + GetPropertyText("PRODUCT") + " has this price already.");
                e.Data["PriceListUID"] = GetPropertyText("PRICELIST");
                e.Data["CurrencyUID"] = GetPropertyText("CURRENCY");
                e.Data["MinAmount"] = GetPropertyText("MINAMOUNT");
                throw e;
            }
            base.Validate();
        }
    }

    /// <summary>
    /// A product in a level: a product keeps at least one.
    /// </summary>
    public class Categorization : ISObjectBase
    {
        protected override void ValidateDelete()
        {
            // The deletion is refused unless another categorization of the same product is saved.
            if (FindOther("PRODUCT", GetPropertyText("PRODUCT")) == null)
                throw new InvalidOperationException("EDELETELASTCATEGORIZATION: the product " + GetPropertyText("PRODUCT") + " would be in no level.");
        }
    }

    /// <summary>
    /// A level of the catalogue tree: the root level (without a parent), the departments under it (the shop keeps
    /// at least one) and their categories.
    /// </summary>
    public class Level : ISObjectBase, IConditionalTemplatePrecomileObject
    {
        /// <summary>
        /// The shop's templates show the level tree: a level written to an export needs them precompiled.
        /// </summary>
        public bool TemplatePrecompileRequired { get { return true; } }

        /// <summary>
        /// The department the level is in (itself for a department), null for the root.
        /// </summary>
        public Level Department
        {
            get
            {
                Level parent = Parent;
                if (parent == null)
                    return null;
                // For example, with root R, department D under R and category C under D: C goes to
                // D, and D's parent R has no parent, so D is returned.
                return parent.Parent == null ? this : parent.Department;
            }
        }

        public Level Parent
        {
            get { return GetPropertyText("PARENT") == null ? null : (Level)Core.GetISObjectByExternalID(typeof(Level), GetPropertyText("PARENT"), false); }
        }

        protected override void ValidateDelete()
        {
            // A department is the last one when no other level shares its parent, the root.
            if (Department == this && FindOther("PARENT", GetPropertyText("PARENT")) == null)
                throw new InvalidOperationException("EDELETELASTDEPARTMENT: " + UniqueID + " is the last department.");
        }
    }

    public class Language : ISObjectBase { }
    public class Currency : ISObjectBase { }
    public class PriceList : ISObjectBase { }
    public class Property : ISObjectBase { }
    public class Country : ISObjectBase
    {
        public string Code { get { return GetPropertyText("CODE"); } }
    }

    public class OrderMissingException : Exception
    {
        public OrderMissingException(string message) : base(message) { }
    }

    /// <summary>
    /// Products of one import that take each other's catalogue numbers: ResolveCircularReferences gives the saved
    /// products of the group that another one wants a temporary number, so that each can then be saved with its new
    /// number; FinalizeCircularReferences gives back their numbers to those that were not saved.
    /// </summary>
    public class CircularProductsUpdateResolver
    {
        private readonly List<Product> _Products = new List<Product>();
        private readonly Dictionary<int, string> _Original = new Dictionary<int, string>();

        public void Add(Product product)
        {
            _Products.Add(product);
        }

        public void ResolveCircularReferences()
        {
            // These are the numbers the group wants: the in-memory values, not the saved ones.
            HashSet<string> wanted = new HashSet<string>(_Products.Select(p => p.CatalogueNumber).Where(c => c != null), StringComparer.OrdinalIgnoreCase);
            foreach (Product product in _Products.Where(p => !p.IsInserted))
            {
                string saved = product.Core.GetSavedValue(product.ID, "CATALOGUENUMBER");
                if (saved != null && wanted.Contains(saved))
                {
                    _Original[product.ID] = saved;
                    // For example, A is saved with "X" and wants "Y", while B is saved with "Y"
                    // and wants "X". Both get "~" plus their UniqueID, so each can then pass the
                    // duplicate check that FindOther runs against the saved rows. The UniqueID
                    // keeps the temporary numbers apart.
                    product.Core.SetSavedValue(product.ID, "CATALOGUENUMBER", "~" + product.UniqueID);
                }
            }
        }

        public void FinalizeCircularReferences()
        {
            foreach (KeyValuePair<int, string> original in _Original)
            {
                Product product = _Products.First(p => p.ID == original.Key);
                // Only a product still holding its temporary number was not saved, so only such a
                // product gets its old number back.
                if (product.Core.GetSavedValue(product.ID, "CATALOGUENUMBER") == "~" + product.UniqueID)
                    product.Core.SetSavedValue(product.ID, "CATALOGUENUMBER", original.Value);
            }
        }

        public Task FinalizeCircularReferencesAsync()
        {
            FinalizeCircularReferences();
            return Task.FromResult(0);
        }
    }
}
