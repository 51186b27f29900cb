/*
 * Test fixture that builds a business core over a new database using the configuration files
 * beside the test binaries. It seeds objects by type name and unique ID, writes exchange files
 * into its own temp folder, and sets up importers for them. Lookups go through a fresh core on a
 * new connection, so they see only what has been saved. Dispose removes the temp folder along with
 * every file written into it.
 */
using System;
using System.IO;
using System.Linq;
using System.Xml;
using Quaretix.InShop.BusinessLayer;
using Quaretix.InShop.BusinessLayer.DataExchangeConfig;
using Quaretix.InShop.DataTransfer;

namespace Quaretix.InShop.DataExchange.Tests
{
    /// <summary>
    /// A shop on a new stand-in database with the shipped business configuration, and its exchange files.
    /// </summary>
    public class Shop : IDisposable
    {
        /// <summary>
        /// Config is loaded once and shared by every shop, while each shop gets its own database
        /// and core.
        /// </summary>
        static readonly string ConfigDir = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Config");
        public static readonly CoreConfig Config = new CoreConfig(Path.Combine(ConfigDir, "BusinessConfig.xml"));
        public static readonly string ExchangeConfigFile = Path.Combine(ConfigDir, "ExchangeConfig.xml");

        public readonly DBEngine Db = new DBEngine();
        public readonly BusinessCore Core;
        /// <summary>
        /// A new GUID per shop keeps each shop's files in a folder of its own.
        /// </summary>
        public readonly string Dir = Path.Combine(Path.GetTempPath(), "shop" + Guid.NewGuid().ToString("N"));

        public Shop()
        {
            Core = new BusinessCore(Db, Config);
            Directory.CreateDirectory(Dir);
        }

        public void Dispose()
        {
            Directory.Delete(Dir, true);
        }

        /// <summary>
        /// A core on a new connection to the same database.
        /// </summary>
        public BusinessCore NewCore()
        {
            return new BusinessCore(Db.OpenConnection(), Config);
        }

        public ISObjectBase Add(string type, string uid, params string[] propertyValues)
        {
            // Creates the object by external ID, then sets properties from alternating name/value
            // pairs. For example Add("Product", "P1", "CATALOGUENUMBER", "A") sets one property
            // before saving.
            ISObjectBase o = Core.CreateISObjectByExternalID(Core.GetISObjectType(Config.GetObjectType(type).ID), uid);
            for (int i = 0; i < propertyValues.Length; i += 2)
                o.SetPropertyValue(propertyValues[i], propertyValues[i + 1]);
            o.Save();
            return o;
        }

        public ISObjectBase Find(string type, string uid, BusinessCore core = null)
        {
            // Without a core, loads the whole collection on a new connection and scans it for the
            // UID, returning null when none matches.
            BasicCollection all = (core ?? NewCore()).GetCollectionByISObjectType(Config.GetObjectType(type).ID);
            return Enumerable.Range(0, all.Count).Select(i => (ISObjectBase)all[i]).FirstOrDefault(o => o.UniqueID == uid);
        }

        public string[] UniqueIDs(string type)
        {
            BasicCollection all = NewCore().GetCollectionByISObjectType(Config.GetObjectType(type).ID);
            // Sorted so tests can compare against a fixed array regardless of load order.
            return Enumerable.Range(0, all.Count).Select(i => ((ISObjectBase)all[i]).UniqueID).OrderBy(u => u).ToArray();
        }

        /// <summary>
        /// "UID=NAME ..." of the saved objects of the type.
        /// </summary>
        public string NamesByUniqueID(string type)
        {
            return string.Join(" ", UniqueIDs(type).Select(u => u + "=" + Find(type, u).GetPropertyText("NAME")));
        }

        /// <summary>
        /// Sets a system column of the saved object, as the shop's administration does.
        /// </summary>
        public void SetSystem(string uid, string column, object value)
        {
            // Writes straight into the ISObject data table without saving an object; every row
            // whose strUniqueID equals uid is changed.
            foreach (System.Data.DataRow row in Db.Data.Tables["ISObject"].Select("strUniqueID = '" + uid + "'"))
                row[column] = value;
        }

        public XmlDocument ExchangeConfig(string configs)
        {
            XmlDocument doc = new XmlDocument();
            doc.LoadXml("<ExchangeConfig>" + configs + "</ExchangeConfig>");
            return doc;
        }

        /// <summary>
        /// Writes an exchange file: DATA with its attributes around the records.
        /// </summary>
        public string File(string dataAttributes, params string[] records)
        {
            // Each call gets a new GUID file name, so one test can write several files into the
            // shop folder.
            string file = Path.Combine(Dir, "data" + Guid.NewGuid().ToString("N") + ".xml");
            System.IO.File.WriteAllText(file, "<?xml version=\"1.0\" encoding=\"utf-8\"?>\n<DATA " + dataAttributes + ">\n" + string.Join("\n", records) + "\n</DATA>\n");
            return file;
        }

        /// <summary>
        /// The action name defaults to IMPORT, and the exchange configuration is read from the
        /// shared file under configName.
        /// </summary>
        public Importer Importer(string file, string configName, UserData userData = null, string actionName = "IMPORT")
        {
            Importer importer = new Importer(Core, userData);
            importer.DataFile = file;
            importer.ActionName = actionName;
            importer.ExchConfig = new ExchConfig(ExchangeConfigFile, configName);
            return importer;
        }
    }
}
