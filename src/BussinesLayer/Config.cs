using System;
using System.Collections;
using System.Collections.Generic;
using System.Xml;
using Quaretix.InShop.Misc.General;

namespace Quaretix.InShop.BusinessLayer
{
    /// <summary>
    /// The business configuration: object types, constraints, collections.
    /// </summary>
    public class CoreConfig
    {
        public CoreConfig(string fileName)
        {
            throw new NotImplementedException();
        }

        public Hashtable Collections { get; private set; }

        public ConstraintDef GetConstraint(string name)
        {
            throw new NotImplementedException();
        }
    }

    /// <summary>
    /// A named constraint: the object value that a filter compares.
    /// </summary>
    public class ConstraintDef
    {
        public string Name { get; set; }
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
