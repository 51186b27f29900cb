using System;
using System.Collections.Generic;
using Quaretix.InShop.BusinessLayer;
using Quaretix.InShop.DataTransfer;

namespace Quaretix.InShop.DataExchange.SearchEngines
{
    public enum ExportPhase
    {
        ExportData, Transform, ReplaceDomain, SplitFile
    }

    /// <summary>
    /// One feed of the search-engine settings.
    /// </summary>
    public class SettingItem
    {
        public string Name { get; set; }
        public bool FeedMode { get; set; }
        public bool SkipOutputFileIfExists { get; set; }
        public string OutputFile { get; set; }
        public bool MultiDomain { get; set; }
        public string Domain { get; set; }
        public string LangCode { get; set; }
        public string CurrencyCode { get; set; }
        public string VATCountryCode { get; set; }
        public string TargetCountryCode { get; set; }
        public bool NoWatermarking { get; set; }
        public string LevelTextID { get; set; }
        public DateTime LastExportTemplateChange { get; set; }
        public string DepartmentTextID { get; set; }
        public string TransformTemplate { get; set; }
        public string XsltParams { get; set; }
        public long LimitMaxSize { get; set; }
        public int LimitMaxItemsCount { get; set; }
        public string ResultRecordXPath { get; set; }

        public SettingItem Clone() { throw new NotImplementedException(); }
        public string GetTempFile() { throw new NotImplementedException(); }
    }

    public class ExportStatusBase
    {
        public EnumFinishState Result { get; set; }
        public bool DifExport { get; set; }
        public string Message { get; set; }
        public void SetFinished() { throw new NotImplementedException(); }
        public void SetFinished(EnumFinishState result) { throw new NotImplementedException(); }
    }

    public class SearchEngineExportStatus : ExportStatusBase
    {
        public ExportStatusForDomain StartForDomain(string domain) { throw new NotImplementedException(); }
        public ExportStatusForDomain FindDomainStatus(string domain) { throw new NotImplementedException(); }
    }

    public class ExportStatusForDomain : ExportStatusBase
    {
        public bool IsFinished { get { throw new NotImplementedException(); } }
        public DateTime DateStarted { get { throw new NotImplementedException(); } }
        public ExportStatusForPhase StartPhase(ExportPhase phase) { throw new NotImplementedException(); }
        public int GetIntDataForPhase(ExportPhase phase, string name, int defaultValue) { throw new NotImplementedException(); }
    }

    public class ExportStatusForPhase : ExportStatusBase
    {
        public void SetData(string name, object value) { throw new NotImplementedException(); }
    }

    public class ExportedFile
    {
        public SettingItem SettingItem { get; set; }
        public string XmlFileName { get; set; }
        public int ItemsCount { get; set; }
        public bool DifExport { get; set; }
        public int DifItemsCount { get; set; }
        public string Domain { get; set; }
        public bool IsEqualContext(SettingItem item, BaseExportContext context) { throw new NotImplementedException(); }
    }

    public class BaseExportContext
    {
        public string Domain { get; set; }
        public static BaseExportContext Create(BusinessCore core) { throw new NotImplementedException(); }
    }
}
