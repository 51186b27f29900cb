using System;
using System.Collections.Generic;
using System.IO;
using Quaretix.InShop.BusinessLayer;
using Quaretix.InShop.DataTransfer;

namespace Quaretix.InShop.DataExchange.SearchEngines
{
    public enum ExportPhase
    {
        ExportData, Transform, ReplaceDomain, SplitFile
    }

    /// <summary>
    /// One feed: the products under a level (LevelTextID: its UniqueID; the root where empty), optionally of one
    /// department, in a language and currency (codes that are the UniqueIDs of the shop's languages and currencies),
    /// transformed by an XSLT template to the output file, split by item count or size.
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

        /// <summary>
        /// Parameters of the template: name=value pairs separated by ';'.
        /// </summary>
        public string XsltParams { get; set; }
        public long LimitMaxSize { get; set; }
        public int LimitMaxItemsCount { get; set; }
        public string ResultRecordXPath { get; set; }

        public SettingItem Clone()
        {
            return (SettingItem)MemberwiseClone();
        }

        /// <summary>
        /// The file the feed data of the item is exported to: beside the output, by language and currency.
        /// </summary>
        public string GetTempFile()
        {
            return OutputFile + "_" + LangCode + "_" + CurrencyCode + ".data.xml";
        }
    }

    /// <summary>
    /// Result and times of an export, a domain's export or a phase of it.
    /// </summary>
    public class ExportStatusBase
    {
        public ExportStatusBase()
        {
            DateStarted = DateTime.Now;
        }

        public EnumFinishState Result { get; set; }
        public bool DifExport { get; set; }
        public string Message { get; set; }
        public DateTime DateStarted { get; private set; }
        public DateTime DateFinished { get; private set; }
        public bool IsFinished { get; private set; }

        /// <summary>
        /// Finished with the result it has, SUCCESS where it has none.
        /// </summary>
        public void SetFinished()
        {
            SetFinished(Result == EnumFinishState.UNDEFINED ? EnumFinishState.SUCCESS : Result);
        }

        public void SetFinished(EnumFinishState result)
        {
            Result = result;
            DateFinished = DateTime.Now;
            IsFinished = true;
        }
    }

    public class SearchEngineExportStatus : ExportStatusBase
    {
        public SearchEngineExportStatus()
        {
            Domains = new List<ExportStatusForDomain>();
        }

        public List<ExportStatusForDomain> Domains { get; private set; }

        public ExportStatusForDomain StartForDomain(string domain)
        {
            ExportStatusForDomain result = new ExportStatusForDomain(domain);
            Domains.Add(result);
            return result;
        }

        public ExportStatusForDomain FindDomainStatus(string domain)
        {
            return Domains.FindLast(d => d.Domain == domain);
        }
    }

    public class ExportStatusForDomain : ExportStatusBase
    {
        public ExportStatusForDomain(string domain)
        {
            Domain = domain;
            Phases = new List<ExportStatusForPhase>();
        }

        public string Domain { get; private set; }
        public List<ExportStatusForPhase> Phases { get; private set; }

        public ExportStatusForPhase StartPhase(ExportPhase phase)
        {
            ExportStatusForPhase result = new ExportStatusForPhase(phase);
            Phases.Add(result);
            return result;
        }

        public ExportStatusForPhase FindPhase(ExportPhase phase)
        {
            return Phases.FindLast(p => p.Phase == phase);
        }

        /// <summary>
        /// A number the phase noted, the default where it noted none.
        /// </summary>
        public int GetIntDataForPhase(ExportPhase phase, string name, int defaultValue)
        {
            ExportStatusForPhase found = FindPhase(phase);
            object value;
            return found != null && found.Data.TryGetValue(name, out value) ? Convert.ToInt32(value) : defaultValue;
        }
    }

    public class ExportStatusForPhase : ExportStatusBase
    {
        public ExportStatusForPhase(ExportPhase phase)
        {
            Phase = phase;
            Data = new Dictionary<string, object>();
        }

        public ExportPhase Phase { get; private set; }
        public Dictionary<string, object> Data { get; private set; }

        public void SetData(string name, object value)
        {
            Data[name] = value;
        }
    }

    /// <summary>
    /// A feed data file and the item and context it was exported for.
    /// </summary>
    public class ExportedFile
    {
        public SettingItem SettingItem { get; set; }
        public BaseExportContext Context { get; set; }
        public string XmlFileName { get; set; }
        public int ItemsCount { get; set; }
        public bool DifExport { get; set; }
        public int DifItemsCount { get; set; }
        public string Domain { get; set; }

        /// <summary>
        /// The data serves the item in the context: the same level, department, language, currency, countries and domain.
        /// </summary>
        public bool IsEqualContext(SettingItem item, BaseExportContext context)
        {
            return SettingItem.LevelTextID == item.LevelTextID && SettingItem.DepartmentTextID == item.DepartmentTextID
                && SettingItem.LangCode == item.LangCode && SettingItem.CurrencyCode == item.CurrencyCode
                && SettingItem.VATCountryCode == item.VATCountryCode && SettingItem.TargetCountryCode == item.TargetCountryCode
                && Context.Domain == context.Domain;
        }
    }

    /// <summary>
    /// What the business core's feed data depends on: its SEO domain (the scheme follows from it).
    /// </summary>
    public class BaseExportContext
    {
        public string Domain { get; private set; }

        public static BaseExportContext Create(BusinessCore core)
        {
            return new BaseExportContext { Domain = core.DomainForSEO };
        }
    }
}
