using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;
using System.Xml.Xsl;
using Quaretix.InShop.BusinessLayer;
using Quaretix.InShop.DataTransfer;

namespace Quaretix.InShop.DataExchange.SearchEngines
{
    /// <summary>
    /// The search-engine feeds of the shop: each setting item exports the products under its level through the
    /// Exporter (ExportConfig, ActiveNode) to its temporary XML file, which its XSLT template turns into its output.
    /// </summary>
    public partial class SearchEngineSettings
    {
        private Exception _LastException;
        private List<ExportedFile> _exportedFiles = new List<ExportedFile>();
        private Dictionary<string, int> _itemsCountsInFiles = new Dictionary<string, int>();
        private List<string> _splittedFilesForOutput = new List<string>();

        public SearchEngineSettings()
        {
            Items = new List<SettingItem>();
        }

        public List<SettingItem> Items { get; private set; }

        /// <summary>
        /// The exchange config file and the config in it that the feed data is exported with.
        /// </summary>
        public string ExportConfig { get; set; }
        public string ActiveNode { get; set; }

        /// <summary>
        /// The domain that a feed without a domain is written for.
        /// </summary>
        public string CurrentDomain { get; set; }

        /// <summary>
        /// The error that stopped the last feed, with the name of its template in its Data["XsltTemplate"].
        /// </summary>
        public Exception LastException { get { return _LastException; } }

        /// <summary>
        /// Exports the feed of each setting item; gives back their statuses.
        /// </summary>
        public List<SearchEngineExportStatus> ExportXmlForEngines(BusinessCore core, Misc.FileLog.FileLog fileLog, IAbortableAction actionRegistration)
        {
            List<SearchEngineExportStatus> result = new List<SearchEngineExportStatus>();
            foreach (SettingItem item in Items)
            {
                SearchEngineExportStatus status = new SearchEngineExportStatus();
                ExportXmlForEngine(core, null, item, DateTime.Now, fileLog, status, null, true, false, actionRegistration);
                result.Add(status);
            }
            return result;
        }

        /// <summary>
        /// All the shop's domains for a multi-domain item, else the item's domain (empty: the current one).
        /// </summary>
        private List<string> getDomains(BusinessCore core, SettingItem item)
        {
            if (item.MultiDomain)
                return core.FriendlyUrlManager.GetDomains();
            return new List<string> { item.Domain ?? string.Empty };
        }

        private static bool shopHas(BusinessCore core, Type type, string code)
        {
            return string.IsNullOrEmpty(code) || core.GetISObjectByExternalID(type, code, false) != null;
        }

        private bool setupLanguage(SettingItem item, BusinessCore core, string domain)
        {
            return shopHas(core, typeof(Language), item.LangCode);
        }

        private bool setupCurrency(SettingItem item, BusinessCore core, string domain)
        {
            return shopHas(core, typeof(Currency), item.CurrencyCode);
        }

        private string getCurrentDomain()
        {
            return CurrentDomain;
        }

        /// <summary>
        /// The level of the item's LevelTextID (its UniqueID): false where the shop lacks it; null where the item names none.
        /// </summary>
        private bool setupRootLevel(SettingItem item, BusinessCore core, string domain, out Level level)
        {
            level = string.IsNullOrEmpty(item.LevelTextID) ? null : core.GetISObjectByExternalID(typeof(Level), item.LevelTextID, false) as Level;
            return level != null || string.IsNullOrEmpty(item.LevelTextID);
        }

        /// <summary>
        /// A phase may be skipped where the previous export of the domain finished it successfully.
        /// </summary>
        private bool CanSkipFeedExportPhase(ExportStatusForDomain prevDomain, ExportPhase phase)
        {
            ExportStatusForPhase prevPhase = prevDomain == null ? null : prevDomain.FindPhase(phase);
            return prevPhase != null && prevPhase.IsFinished && prevPhase.Result == EnumFinishState.SUCCESS;
        }

        /// <summary>
        /// Exports the products under the level to the item's temporary file, each with its URL (http where the domain
        /// is still to be replaced: the replacement chooses the scheme) and department, the root with the context
        /// (domain, language, currency, countries); then gives back the countries.
        /// </summary>
        private ExportedFile ExportDataToXml(BusinessCore core, IFriendlyFilterTranslator translator, string domain, DateTime created, Misc.FileLog.FileLog fileLog,
            SettingItem item, Country domainCountry, Country priceComputeCountry, Level level, BaseExportContext context, bool onlyChanged, bool fullExport,
            bool onlySmallChange, IAbortableAction actionRegistration)
        {
            try
            {
                Dictionary<string, Level> levels = new Dictionary<string, Level>(StringComparer.OrdinalIgnoreCase);
                BasicCollection all = core.GetCollectionByISObjectType(core.Config.GetObjectType("Level").ID);
                for (int i = 0; i < all.Count; i++)
                {
                    Level candidate = (Level)all[i];
                    for (Level l = candidate; l != null; l = l.Parent)
                        if (l.UniqueID.Equals(level.UniqueID, StringComparison.OrdinalIgnoreCase))
                            levels[candidate.UniqueID] = candidate;
                }
                Dictionary<string, string> departments = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                BasicCollection categorizations = core.GetCollectionByISObjectType(core.Config.GetObjectType("Categorization").ID);
                for (int i = 0; i < categorizations.Count; i++)
                {
                    ISObjectBase c = (ISObjectBase)categorizations[i];
                    Level l;
                    if (levels.TryGetValue(c.GetPropertyText("LEVEL") ?? string.Empty, out l) && !departments.ContainsKey(c.GetPropertyText("PRODUCT")))
                        departments[c.GetPropertyText("PRODUCT")] = l.Department == null ? null : l.Department.UniqueID;
                }
                Exporter exporter = new Exporter(core) { ExportConfig = ExportConfig, ActiveNode = ActiveNode, OutputFile = item.GetTempFile() };
                exporter.ExportSelected(departments.Keys.ToArray(), "PRODUCT");

                XmlDocument data = new XmlDocument();
                data.Load(exporter.OutputFile);
                XmlElement root = data.DocumentElement;
                root.SetAttribute("Domain", core.DomainForSEO);
                root.SetAttribute("Lang", item.LangCode);
                root.SetAttribute("Currency", item.CurrencyCode);
                root.SetAttribute("VatCountry", core.DefaultCountry == null ? null : core.DefaultCountry.Code);
                root.SetAttribute("TargetCountry", core.PriceModule.TargetCountry == null ? null : core.PriceModule.TargetCountry.Code);
                foreach (XmlElement record in root.ChildNodes.OfType<XmlElement>())
                {
                    record.SetAttribute("Department", departments[record.GetAttribute("UniqueID")]);
                    record.AppendChild(data.CreateElement("URL")).InnerText = (context.Domain == "$DOMAIN_NAME" ? "http" : core.SchemeForSeo)
                        + "://" + core.DomainForSEO + "/" + record.GetAttribute("UniqueID");
                }
                data.Save(exporter.OutputFile);
                _itemsCountsInFiles[exporter.OutputFile] = exporter.OutputCount;
                if (fileLog != null) fileLog.Write(string.Format("..EXPORTED {0} items to {1}", exporter.OutputCount, exporter.OutputFile));
                return new ExportedFile { SettingItem = item, Context = context, XmlFileName = exporter.OutputFile, ItemsCount = exporter.OutputCount, Domain = context.Domain };
            }
            finally
            {
                core.DefaultCountry = domainCountry;
                core.PriceModule.TargetCountry = priceComputeCountry;
            }
        }

        /// <summary>
        /// A copy of the data file with the records of the department only.
        /// </summary>
        private string FilterXmlFileByDepartment(string fileName, string departmentTextID)
        {
            XmlDocument data = new XmlDocument();
            data.Load(fileName);
            foreach (XmlElement record in data.DocumentElement.ChildNodes.OfType<XmlElement>().ToList())
                if (!string.Equals(record.GetAttribute("Department"), departmentTextID, StringComparison.OrdinalIgnoreCase))
                    data.DocumentElement.RemoveChild(record);
            string result = Path.ChangeExtension(fileName, "." + departmentTextID + ".xml");
            data.Save(result);
            return result;
        }

        /// <summary>
        /// The names of the split files, handed to the template as SPLITTED_FILES (separated by ';').
        /// </summary>
        private void addParamsWithSplittedFiles(XsltArgumentList args, List<string> files)
        {
            args.AddParam("SPLITTED_FILES", string.Empty, string.Join(";", files));
        }

        /// <summary>
        /// The functions the template reaches at urn:custFuncts.
        /// </summary>
        private object GetXsltArgsObject(SettingItem item, BusinessCore core)
        {
            return new FeedFunctions(item, core);
        }

        /// <summary>
        /// Removes the characters XML does not allow from the file; false where it had none.
        /// </summary>
        private bool removeDisabledCharsInFile(string fileName)
        {
            string text = File.ReadAllText(fileName);
            string clean = Regex.Replace(text, @"[\x00-\x08\x0B\x0C\x0E-\x1F]", string.Empty);
            if (clean == text)
                return false;
            File.WriteAllText(fileName, clean);
            return true;
        }

        /// <summary>
        /// A copy of the file with $DOMAIN_NAME replaced by the domain (its http URLs turned to https where asked).
        /// </summary>
        private string ReplaceDomainNameInFile(string fileName, string domainName, string domain, bool useHttps)
        {
            string text = File.ReadAllText(fileName);
            text = text.Replace("http://$DOMAIN_NAME", (useHttps ? "https://" : "http://") + domainName).Replace("$DOMAIN_NAME", domainName);
            string result = fileName + "." + domain;
            File.WriteAllText(result, text);
            return result;
        }

        private bool isNeedToSplit(SettingItem item, int itemsCount, string fileName)
        {
            return (item.LimitMaxItemsCount > 0 && itemsCount > item.LimitMaxItemsCount)
                || (item.LimitMaxSize > 0 && new FileInfo(fileName).Length > item.LimitMaxSize);
        }

        private static string splitFileName(string fileName, int number)
        {
            return Path.Combine(Path.GetDirectoryName(fileName), Path.GetFileNameWithoutExtension(fileName) + "_" + number + Path.GetExtension(fileName));
        }

        /// <summary>
        /// The split files of the output left from earlier runs, in their order.
        /// </summary>
        private List<string> GetPrevSplittedFiles(string fileName, string domain)
        {
            Regex number = new Regex("^" + Regex.Escape(Path.GetFileNameWithoutExtension(fileName)) + "_([0-9]+)" + Regex.Escape(Path.GetExtension(fileName)) + "$");
            return Directory.GetFiles(Path.GetDirectoryName(fileName)).Select(f => number.Match(Path.GetFileName(f)))
                .Where(m => m.Success).OrderBy(m => int.Parse(m.Groups[1].Value)).Select(m => splitFileName(fileName, int.Parse(m.Groups[1].Value))).ToList();
        }

        /// <summary>
        /// Splits the output into files (name_1.ext, name_2.ext, ...) of at most maxItemsCount records (the elements the
        /// record XPath selects) and, roughly, at most maxSize bytes; each keeps what the output holds beside the records.
        /// </summary>
        private List<string> SplitXmlFile(string fileName, string domain, long maxSize, int maxItemsCount, string recordXPath)
        {
            XmlDocument output = new XmlDocument();
            output.Load(fileName);
            List<XmlNode> records = output.SelectNodes(recordXPath).Cast<XmlNode>().ToList();
            XmlNode parent = records.Count > 0 ? records[0].ParentNode : output.DocumentElement;
            foreach (XmlNode record in records)
                parent.RemoveChild(record);
            long frameSize = Encoding.UTF8.GetByteCount(output.OuterXml);
            List<string> result = new List<string>();
            for (int first = 0; first < records.Count || result.Count == 0;)
            {
                long size = frameSize;
                int count = 0;
                while (first + count < records.Count && (maxItemsCount <= 0 || count < maxItemsCount)
                    && (maxSize <= 0 || count == 0 || size + Encoding.UTF8.GetByteCount(records[first + count].OuterXml) <= maxSize))
                    size += Encoding.UTF8.GetByteCount(records[first + count++].OuterXml);
                foreach (XmlNode record in records.Skip(first).Take(count))
                    parent.AppendChild(record);
                string part = splitFileName(fileName, result.Count + 1);
                output.Save(part);
                result.Add(part);
                foreach (XmlNode record in records.Skip(first).Take(count))
                    parent.RemoveChild(record);
                first += count;
            }
            return result;
        }

        private void AddToSplittedFilesForOutput(string domain, SettingItem item, List<string> files)
        {
            foreach (string file in files)
                AddToSplittedFilesForOutput(domain, item, file);
        }

        private void AddToSplittedFilesForOutput(string domain, SettingItem item, string file)
        {
            _splittedFilesForOutput.Add(Path.GetFileName(file));
        }
    }

    /// <summary>
    /// The functions a feed template reaches at urn:custFuncts: the item's language and currency, the scheme of the URLs.
    /// </summary>
    public class FeedFunctions
    {
        private readonly SettingItem _Item;
        private readonly BusinessCore _Core;

        public FeedFunctions(SettingItem item, BusinessCore core)
        {
            _Item = item;
            _Core = core;
        }

        public string LangCode() { return _Item.LangCode; }
        public string CurrencyCode() { return _Item.CurrencyCode; }
        public string Scheme() { return _Core.SchemeForSeo; }
    }
}
