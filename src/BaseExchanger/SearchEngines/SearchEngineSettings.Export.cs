using System;
using System.Collections.Generic;
using System.Xml.Xsl;
using Quaretix.InShop.BusinessLayer;
using Quaretix.InShop.DataTransfer;

namespace Quaretix.InShop.DataExchange.SearchEngines
{
    public partial class SearchEngineSettings
    {
        private Exception _LastException;
        private List<ExportedFile> _exportedFiles = new List<ExportedFile>();
        private Dictionary<string, int> _itemsCountsInFiles = new Dictionary<string, int>();
        private List<string> _splittedFilesForOutput = new List<string>();

        private List<string> getDomains(BusinessCore core, SettingItem item) { throw new NotImplementedException(); }
        private bool setupLanguage(SettingItem item, BusinessCore core, string domain) { throw new NotImplementedException(); }
        private bool setupCurrency(SettingItem item, BusinessCore core, string domain) { throw new NotImplementedException(); }
        private string getCurrentDomain() { throw new NotImplementedException(); }
        private bool setupRootLevel(SettingItem item, BusinessCore core, string domain, out Level level) { throw new NotImplementedException(); }
        private bool CanSkipFeedExportPhase(ExportStatusForDomain prevDomain, ExportPhase phase) { throw new NotImplementedException(); }
        private ExportedFile ExportDataToXml(BusinessCore core, IFriendlyFilterTranslator translator, string domain, DateTime created, Misc.FileLog.FileLog fileLog,
            SettingItem item, Country domainCountry, Country priceComputeCountry, Level level, BaseExportContext context, bool onlyChanged, bool fullExport,
            bool onlySmallChange, IAbortableAction actionRegistration) { throw new NotImplementedException(); }
        private string FilterXmlFileByDepartment(string fileName, string departmentTextID) { throw new NotImplementedException(); }
        private void addParamsWithSplittedFiles(XsltArgumentList args, List<string> files) { throw new NotImplementedException(); }
        private object GetXsltArgsObject(SettingItem item, BusinessCore core) { throw new NotImplementedException(); }
        private bool removeDisabledCharsInFile(string fileName) { throw new NotImplementedException(); }
        private string ReplaceDomainNameInFile(string fileName, string domainName, string domain, bool useHttps) { throw new NotImplementedException(); }
        private bool isNeedToSplit(SettingItem item, int itemsCount, string fileName) { throw new NotImplementedException(); }
        private List<string> GetPrevSplittedFiles(string fileName, string domain) { throw new NotImplementedException(); }
        private List<string> SplitXmlFile(string fileName, string domain, long maxSize, int maxItemsCount, string recordXPath) { throw new NotImplementedException(); }
        private void AddToSplittedFilesForOutput(string domain, SettingItem item, List<string> files) { throw new NotImplementedException(); }
        private void AddToSplittedFilesForOutput(string domain, SettingItem item, string file) { throw new NotImplementedException(); }
    }
}
