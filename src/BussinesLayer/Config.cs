using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using Quaretix.InShop.Misc.General;

namespace Quaretix.InShop.BusinessLayer
{
    /// <summary>
    /// The business configuration, read from its XML file: object types with their properties, constraints,
    /// collections and exchange names.
    /// </summary>
    public class CoreConfig
    {
        private readonly Dictionary<int, ObjectTypeDef> _TypesByID = new Dictionary<int, ObjectTypeDef>();
        private readonly Dictionary<string, ObjectTypeDef> _TypesByName = new Dictionary<string, ObjectTypeDef>(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, ConstraintDef> _Constraints = new Dictionary<string, ConstraintDef>(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, ExchangeDef> _Exchanges = new Dictionary<string, ExchangeDef>(StringComparer.OrdinalIgnoreCase);

        public CoreConfig(string fileName)
        {
            XmlDocument doc = new XmlDocument();
            doc.Load(fileName);
            Collections = new Hashtable();
            foreach (XmlNode node in doc.DocumentElement.SelectNodes("ObjectType"))
            {
                ObjectTypeDef type = new ObjectTypeDef(node);
                _TypesByID.Add(type.ID, type);
                _TypesByName.Add(type.Name, type);
            }
            foreach (XmlNode node in doc.DocumentElement.SelectNodes("Constraint"))
            {
                ConstraintDef constraint = new ConstraintDef
                {
                    Name = StaticFunctions.GetAttributeValue(node, "Name"),
                    Column = StaticFunctions.GetAttributeValue(node, "Column")
                };
                _Constraints.Add(constraint.Name, constraint);
            }
            foreach (XmlNode node in doc.DocumentElement.SelectNodes("Collection"))
            {
                BusinessConfig.BusinessCollectionConfig collection = new BusinessConfig.BusinessCollectionConfig
                {
                    Name = StaticFunctions.GetAttributeValue(node, "Name"),
                    ItemType = StaticFunctions.GetAttributeValue(node, "ItemType")
                };
                Collections[collection.Name.ToUpper()] = collection;
            }
            foreach (XmlNode node in doc.DocumentElement.SelectNodes("Exchange"))
            {
                ExchangeDef exchange = new ExchangeDef(node);
                _Exchanges.Add(exchange.Name, exchange);
            }
        }

        /// <summary>
        /// The collections by their upper-case names.
        /// </summary>
        public Hashtable Collections { get; private set; }

        public ConstraintDef GetConstraint(string name)
        {
            ConstraintDef result;
            if (!_Constraints.TryGetValue(name, out result))
                throw new ArgumentException("Constraint not found: " + name);
            return result;
        }

        public ObjectTypeDef GetObjectType(int id)
        {
            ObjectTypeDef result;
            return _TypesByID.TryGetValue(id, out result) ? result : null;
        }

        public ObjectTypeDef GetObjectType(string name)
        {
            ObjectTypeDef result;
            return _TypesByName.TryGetValue(name, out result) ? result : null;
        }

        public ObjectTypeDef GetObjectType(Type objectClass)
        {
            foreach (ObjectTypeDef type in _TypesByID.Values)
                if (type.ObjectClass == objectClass)
                    return type;
            return null;
        }

        /// <summary>
        /// The names of the properties of all object types.
        /// </summary>
        public IEnumerable<string> PropertyNames
        {
            get { return _TypesByID.Values.SelectMany(t => t.Properties.Keys).Distinct(StringComparer.OrdinalIgnoreCase); }
        }

        /// <summary>
        /// The exchange of the given name, null where the configuration has none.
        /// </summary>
        public ExchangeDef GetExchange(string name)
        {
            ExchangeDef result;
            return name != null && _Exchanges.TryGetValue(name, out result) ? result : null;
        }
    }

    /// <summary>
    /// An object type: its ID, the class of its objects and its properties.
    /// </summary>
    public class ObjectTypeDef
    {
        public ObjectTypeDef(XmlNode node)
        {
            ID = int.Parse(StaticFunctions.GetAttributeValue(node, "ID"));
            Name = StaticFunctions.GetAttributeValue(node, "Name");
            ObjectClass = typeof(ObjectTypeDef).Assembly.GetType(typeof(ObjectTypeDef).Namespace + "." + StaticFunctions.GetAttributeValue(node, "Class", Name), true);
            Properties = new Dictionary<string, PropertyDef>(StringComparer.OrdinalIgnoreCase);
            foreach (XmlNode child in node.SelectNodes("Property"))
            {
                PropertyDef property = new PropertyDef(child);
                Properties.Add(property.Name, property);
            }
        }

        public int ID { get; private set; }
        public string Name { get; private set; }
        public Type ObjectClass { get; private set; }
        public Dictionary<string, PropertyDef> Properties { get; private set; }
    }

    public enum EnumPropertyKind
    {
        Value, Reference, Pictures
    }

    /// <summary>
    /// A property: a value of a system type, a reference to an object of another type (by its UniqueID),
    /// or a list of pictures.
    /// </summary>
    public class PropertyDef
    {
        public PropertyDef(XmlNode node)
        {
            Name = StaticFunctions.GetAttributeValue(node, "Name");
            string type = StaticFunctions.GetAttributeValue(node, "Type", "String");
            Default = StaticFunctions.GetAttributeValue(node, "Default");
            if (type == "Reference")
            {
                Kind = EnumPropertyKind.Reference;
                ObjectType = StaticFunctions.GetAttributeValue(node, "ObjectType");
            }
            else if (type == "Pictures")
                Kind = EnumPropertyKind.Pictures;
            else
                ValueType = Type.GetType("System." + type, true);
        }

        public string Name { get; private set; }
        public EnumPropertyKind Kind { get; private set; }
        public Type ValueType { get; private set; }

        /// <summary>
        /// The name of the object type a reference points to.
        /// </summary>
        public string ObjectType { get; private set; }
        public string Default { get; private set; }
    }

    /// <summary>
    /// A named constraint: the column of the saved objects that a filter compares.
    /// </summary>
    public class ConstraintDef
    {
        public string Name { get; set; }
        public string Column { get; set; }
    }

    /// <summary>
    /// An exchange name: the object type it exchanges and its default props (filters of the collections it reads,
    /// values it sets on the objects it imports).
    /// </summary>
    public class ExchangeDef
    {
        public ExchangeDef(XmlNode node)
        {
            Name = StaticFunctions.GetAttributeValue(node, "Name");
            ObjectTypeID = int.Parse(StaticFunctions.GetAttributeValue(node, "ObjectType"));
            DefaultProps = new List<XmlNode>();
            foreach (XmlNode child in node.SelectNodes("DefaultProp"))
                DefaultProps.Add(child);
        }

        public string Name { get; private set; }
        public int ObjectTypeID { get; private set; }

        /// <summary>
        /// DefaultProp elements with the attributes Constraint, ConstraintValue, Operator, Property, Value.
        /// </summary>
        public List<XmlNode> DefaultProps { get; private set; }
    }
}

namespace Quaretix.InShop.BusinessLayer.BusinessConfig
{
    public enum EnumExportMode
    {
        NORMAL, DB_SYNCHRONIZE
    }

    /// <summary>
    /// A collection of the configuration: its name and the collection class that holds its items.
    /// </summary>
    public class BusinessCollectionConfig
    {
        public string Name { get; set; }
        public string ItemType { get; set; }
    }
}

namespace Quaretix.InShop.BusinessLayer.DataExchangeConfig
{
    public enum EnumExchangeMode
    {
        emAll, emChanges, emSelected
    }

    /// <summary>
    /// An exchange config: one Config element of an exchange config file, chosen by its Name (the active node),
    /// with the tree of exchanged properties under it.
    /// </summary>
    public class ExchConfig
    {
        public ExchConfig(string fileName, string activeNode)
        {
            XmlDocument doc = new XmlDocument();
            doc.Load(fileName);
            Read(doc, activeNode);
        }

        public ExchConfig(XmlDocument document, string activeNode)
        {
            Read(document, activeNode);
        }

        private void Read(XmlDocument document, string activeNode)
        {
            XmlNode config = null;
            foreach (XmlNode node in document.DocumentElement.SelectNodes("Config"))
            {
                if (string.IsNullOrEmpty(activeNode) || string.Equals(StaticFunctions.GetAttributeValue(node, "Name"), activeNode, StringComparison.OrdinalIgnoreCase))
                {
                    config = node;
                    break;
                }
            }
            if (config == null)
                throw new ArgumentException("Exchange config not found: " + activeNode);
            Name = StaticFunctions.GetAttributeValue(config, "Name");
            Bind = StaticFunctions.BoolFromString(StaticFunctions.GetAttributeValue(config, "Bind"));
            ImportType = StaticFunctions.GetAttributeValue(config, "ImportType", string.Empty);
            PreImport = StaticFunctions.BoolFromString(StaticFunctions.GetAttributeValue(config, "PreImport"));
            PreImportAssembly = StaticFunctions.GetAttributeValue(config, "PreImportAssembly");
            PreImportClass = StaticFunctions.GetAttributeValue(config, "PreImportClass");
            PreImportMethod = StaticFunctions.GetAttributeValue(config, "PreImportMethod");
            XmlNode root = config.SelectSingleNode("Item");
            if (root == null)
                throw new ArgumentException("Exchange config has no root item: " + Name);
            RootItem = new ExchConfigItem(root);
        }

        public string Name { get; private set; }
        public bool Bind { get; private set; }
        public string ImportType { get; private set; }
        public bool PreImport { get; private set; }
        public string PreImportAssembly { get; private set; }
        public string PreImportClass { get; private set; }
        public string PreImportMethod { get; private set; }
        public ExchConfigItem RootItem { get; private set; }
    }

    /// <summary>
    /// An exchanged property (the root item: the record element) and the properties exchanged under it.
    /// </summary>
    public class ExchConfigItem
    {
        public ExchConfigItem(XmlNode node)
        {
            Property = StaticFunctions.GetAttributeValue(node, "Property");
            Items = new List<ExchConfigItem>();
            foreach (XmlNode child in node.SelectNodes("Item"))
                Items.Add(new ExchConfigItem(child));
        }

        public string Property { get; private set; }
        public List<ExchConfigItem> Items { get; private set; }
    }
}
