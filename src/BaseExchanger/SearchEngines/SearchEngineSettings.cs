/*
 * Exports one configured search-engine feed for every domain returned by getDomains, turning shop
 * data into a final output file per domain. Each domain runs in order through language, currency,
 * country and root-level setup, then the ExportData, Transform, ReplaceDomain and SplitFile
 * phases, each recorded in currentStatus. A previous status (prevStatus) lets phases be skipped or
 * reduced to changed items when nothing relevant changed. Export results are kept in the instance
 * fields _exportedFiles, _itemsCountsInFiles and _splittedFilesForOutput, so a later domain or
 * feed with an equal context reuses an already exported XML file. Settings such as DefaultCountry,
 * DomainForSEO and XmlFeedMode are written onto the shared BusinessCore and stay there after the
 * call.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Xml;
using Quaretix.InShop.BusinessLayer;
using Quaretix.InShop.DataTransfer;
using System.Xml.Xsl;
using Quaretix.InShop.Misc.General;

namespace Quaretix.InShop.DataExchange.SearchEngines
{
    public partial class SearchEngineSettings
    {
        /// <summary>
        /// Returns SKIPPED, ABORT or SUCCESS; any exception is caught, stored in _LastException,
        /// and the method then returns retVal, which is still UNDEFINED unless
        /// currentStatus.SetFinished itself threw.
        /// </summary>
        internal EnumFinishState ExportXmlForEngine(BusinessCore core, IFriendlyFilterTranslator friendlyFilterTranslator, SettingItem aItem, DateTime Created,
            Misc.FileLog.FileLog fileLog, SearchEngineExportStatus currentStatus, SearchEngineExportStatus prevStatus, bool fullExport, bool onlySmallChange, BusinessLayer.IAbortableAction actionRegistration)
        {
            EnumFinishState retVal = EnumFinishState.UNDEFINED;
            try
            {
                // Set from the item before any early return; it is forced to true further down
                // once a domain passes its setup checks.
                core.XmlFeedMode = aItem.FeedMode;

                // With SkipOutputFileIfExists, an existing output file ends the whole feed at once
                // as SKIPPED, before any domain is started.
                if (aItem.SkipOutputFileIfExists)
                {
                    if (File.Exists(aItem.OutputFile))
                    {
                        currentStatus.Result = EnumFinishState.SKIPPED;
                        return EnumFinishState.SKIPPED;
                    }
                }

                List<string> domains = getDomains(core, aItem);
                // Stays true only if every domain was skipped during setup; it decides between
                // SKIPPED and SUCCESS after the loop.
                bool all_skipped = true;

                foreach (string domain in domains)
                {
                    // Abort is checked at the start of each domain, so domains finished earlier
                    // keep their status and files.
                    if (actionRegistration != null && actionRegistration.IsAbortRequested())
                    {
                        currentStatus.Result = EnumFinishState.ABORT;
                        if (fileLog != null) fileLog.Write(string.Format("XML Feed: \"{0}\" ABORT", aItem.Name));
                        return EnumFinishState.ABORT;
                    }
                    bool allAlreadyExported = false;
                    ExportStatusForDomain currentDomain = currentStatus.StartForDomain(domain);

                    ExportStatusForDomain prevDomain = null;
                    if (prevStatus != null)
                    {
                        prevDomain = prevStatus.FindDomainStatus(domain);
                        // True only when the previous run finished this same domain with SUCCESS;
                        // the Transform step uses it to decide whether an old .tmp output must
                        // still exist.
                        if (prevDomain != null) allAlreadyExported = (prevDomain.IsFinished && prevDomain.Result == EnumFinishState.SUCCESS); 
                    }

                    // Each domain is worked on through item, taken from aItem.Clone(), while log
                    // lines still use aItem.Name.
                    SettingItem item = aItem.Clone();

                    // More than one domain forces multi-domain mode; only in single-domain mode is
                    // the concrete domain written into item.Domain.
                    item.MultiDomain = item.MultiDomain || (domains.Count > 1);
                    if (!item.MultiDomain) item.Domain = domain;

                    if (fileLog != null) fileLog.Write(string.Format("XML Feed: \"{0}\" START for domain: {1}", aItem.Name, domain));

                    // A failed language or currency setup marks only this domain SKIPPED and goes
                    // on to the next one.
                    if (!setupLanguage(item, core, domain))
                    {
                        if (fileLog != null) fileLog.Write(string.Format("XML Feed: \"{0}\" SKIPPED for domain: {1}, language: {2}", aItem.Name, domain, item.LangCode));
                        currentDomain.SetFinished(EnumFinishState.SKIPPED);
                        continue;
                    }                    

                    if (!setupCurrency(item, core, domain))
                    {
                        currentDomain.SetFinished(EnumFinishState.SKIPPED);
                        if (fileLog != null) fileLog.Write(string.Format("XML Feed: \"{0}\" SKIPPED for domain: {1}, currency: {2}", aItem.Name, domain, item.CurrencyCode));
                        continue;
                    }


                    // domainCountry holds the country that was the default before the VAT country
                    // is applied; it is later passed to ExportDataToXml next to the changed core.
                    // Lookup errors are ignored, leaving the default unchanged.
                    Country domainCountry = core.DefaultCountry;
                    if (!string.IsNullOrEmpty(item.VATCountryCode))
                    {
                        try
                        {
                            Country vatCountry = core.GetCountry(item.VATCountryCode);
                            if (vatCountry != null)
                            {
                                core.DefaultCountry = vatCountry;
                            }
                        }
                        catch (Exception) {; }
                    }

                    // Same pattern for the price target country: the prior value is kept in
                    // priceComputeCountry and core is switched only if the code resolves to a
                    // country.
                    Country priceComputeCountry = core.PriceModule.TargetCountry;
                    if (!string.IsNullOrEmpty(item.TargetCountryCode))
                    { 
                        try
                        {
                            Country targetCountry = core.GetCountry(item.TargetCountryCode);
                            if (targetCountry != null)
                            {
                                core.PriceModule.TargetCountry = targetCountry;
                            }
                        }
                        catch (Exception) {; }
                    }

                    core.DomainForSEO = domain;
                    // In multi-domain mode URLs are generated with the "$DOMAIN_NAME" placeholder
                    // so one export can serve several domains; the ReplaceDomain phase below swaps
                    // in the real name.
                    if (item.MultiDomain) core.DomainForSEO = "$DOMAIN_NAME";
                    string domainNameForOutput = domain;
                    // An empty domain falls back to getCurrentDomain(); the friendly URL manager
                    // may then map the name to a different target domain.
                    if (string.IsNullOrEmpty(domainNameForOutput)) domainNameForOutput = getCurrentDomain();

                    if (!string.IsNullOrEmpty(domainNameForOutput))
                    {
                        string targetDomain = core.FriendlyUrlManager.GetTargetDomain("http://" + domainNameForOutput);
                        if (!string.IsNullOrEmpty(targetDomain))
                            domainNameForOutput = targetDomain;
                    }

                    {
                        // The scheme is chosen from the final output domain, so a redirect target
                        // that requires HTTPS yields https links.
                        if (core.FriendlyUrlManager.IsRequiredHTTPS(domainNameForOutput)) core.SchemeForSeo = "https";
                        else core.SchemeForSeo = "http";
                    }


                    Level currentLevel;
                    // A failed root-level setup skips the domain; a successful one with a null
                    // level means the export starts at the level root.
                    if (!setupRootLevel(item, core, domain, out currentLevel))
                    {
                        currentDomain.SetFinished(EnumFinishState.SKIPPED);
                        continue;
                    }                                        

                    core.XmlFeedMode = true;

                    core.NoWatermarking = item.NoWatermarking;


                    BaseExportContext currentContext = BaseExportContext.Create(core);

                    if (currentLevel == null)
                    {                        
                        currentLevel = core.GetLevelRoot();
                        item.LevelTextID = currentLevel.UniqueID;
                    }
                    // Reaching this point means at least one domain is really exported, so the
                    // feed can no longer end as SKIPPED.
                    all_skipped = false;

                    SettingItem prevSetting = null;
                    // Find if some another domain (not full domain) can be exported using its exported data
                    ExportedFile exportedFile = _exportedFiles.Find(file => file.IsEqualContext(item, currentContext));
                    // prevSetting is non-null only when an earlier export in this instance has an
                    // equal context, and then ExportData is skipped and that file is reused.
                    if (exportedFile != null) prevSetting = exportedFile.SettingItem;

                    ExportStatusForPhase exportPhase = currentDomain.StartPhase(ExportPhase.ExportData);

                    string xmlFileName_ExportData = null;
                    int itemsCount;

                    EnumFinishState ExportDataResult = EnumFinishState.UNDEFINED;
                    if (prevSetting == null)
                    {
                        // For multi-domain exports DomainForSEO is the placeholder, so the
                        // placeholder itself is passed as the export domain.
                        string domainNameBeforeExport = core.DomainForSEO;
                        if (string.IsNullOrEmpty(domainNameBeforeExport)) domainNameBeforeExport = domainNameForOutput;
                        if (!item.MultiDomain) item.Domain = domainNameBeforeExport;

                        // Exporting only changed items needs CanSkipFeedExportPhase to allow it
                        // and the export template not to have changed after the previous run
                        // started.
                        bool allowExportOnlyChanged = CanSkipFeedExportPhase(prevDomain, ExportPhase.ExportData);
                        if (allowExportOnlyChanged)
                        {
                            if (prevDomain != null && (item.LastExportTemplateChange > prevDomain.DateStarted))
                                allowExportOnlyChanged = false;
                        }

                        ExportedFile exportFileData = ExportDataToXml(core, friendlyFilterTranslator, domainNameBeforeExport, Created, fileLog, item, domainCountry,
                            priceComputeCountry, currentLevel, currentContext, allowExportOnlyChanged, fullExport, onlySmallChange, actionRegistration);
                        // A differential export is flagged on the phase, the domain and the whole
                        // status, with its item count stored as DifExportedCount.
                        if (exportFileData.DifExport)
                        {
                            exportPhase.DifExport = true;
                            exportPhase.SetData("DifExportedCount", exportFileData.DifItemsCount);
                            currentStatus.DifExport = true;
                            currentDomain.DifExport = true;
                        }

                        // A cancel or abort during the data export returns ABORT at once, leaving
                        // the phase marked aborted and the file not registered for reuse.
                        if (!BusinessCore.IsXmlExportCancelling() && !(actionRegistration != null && actionRegistration.IsAbortRequested()))
                        {
                          // In changed-only mode the phase is reported as SKIPPED, and the item
                          // count comes from the previous run's ExportedCount unless that was
                          // missing (-1).
                          if (allowExportOnlyChanged)
                          {
                              ExportDataResult = EnumFinishState.SKIPPED;
                              int prevCount = prevDomain.GetIntDataForPhase(ExportPhase.ExportData, "ExportedCount", -1);
                              if (prevCount != -1)
                              {
                                exportFileData.ItemsCount = prevCount;
                              }
                          }
                          else ExportDataResult = EnumFinishState.SUCCESS;

                          // Registering the file lets later domains with an equal context reuse it
                          // via the lookup above.
                          _exportedFiles.Add(exportFileData);
                        } else
                        {
                          exportPhase.Result = EnumFinishState.ABORT;
                          exportPhase.Message = "Manual abort requested";
                          return EnumFinishState.ABORT;
                        }
                        xmlFileName_ExportData = exportFileData.XmlFileName;
                        itemsCount = exportFileData.ItemsCount;
                    }
                    else
                    {
                        // Reused export: the phase is SKIPPED and the file name and item count
                        // come from the earlier export; -1 remains when no count is known.
                        ExportDataResult = EnumFinishState.SKIPPED;
                        itemsCount = -1;
                        if (exportedFile != null)
                        {
                            xmlFileName_ExportData = exportedFile.XmlFileName;
                            itemsCount = exportedFile.ItemsCount;
                        }
                        else
                        {
                            // multidomena
                            xmlFileName_ExportData = prevSetting.GetTempFile();                            
                            if (_itemsCountsInFiles.ContainsKey(xmlFileName_ExportData)) itemsCount = _itemsCountsInFiles[xmlFileName_ExportData];
                        }
                        if (fileLog != null) fileLog.Write(string.Format("..XML Feed: \"{0}\" Already EXPORTED with domain: {1}, lang: {2}, currency: {3}, to file: {4}", 
                            item.Name, domainNameForOutput, item.LangCode, item.CurrencyCode, xmlFileName_ExportData));
                    }

                    // Stored as ExportedCount so a later run can read it back in changed-only
                    // mode.
                    exportPhase.SetData("ExportedCount", itemsCount);
                    exportPhase.SetFinished(ExportDataResult);

                    // Cancellation is checked again after the data phase and also marks the global
                    // XML export as cancelled.
                    if (BusinessCore.IsXmlExportCancelling() || (actionRegistration != null && actionRegistration.IsAbortRequested()))
                    {
                        BusinessCore.SetXmlExportCancelled();
                        currentDomain.Result = EnumFinishState.ABORT;
                        currentDomain.Message = "Manual abort requested";
                        return EnumFinishState.ABORT;
                    }

                    if (!string.IsNullOrEmpty(item.DepartmentTextID))
                    {
                        if (fileLog != null) fileLog.Write("..filtering xml by DepartmentTextID=" + item.DepartmentTextID);
                        // The department filter returns a new file, which replaces the exported
                        // file as the transform input.
                        xmlFileName_ExportData = FilterXmlFileByDepartment(xmlFileName_ExportData, item.DepartmentTextID);

                        if (BusinessCore.IsXmlExportCancelling() || (actionRegistration != null && actionRegistration.IsAbortRequested()))
                        {
                            BusinessCore.SetXmlExportCancelled();
                            currentDomain.Result = EnumFinishState.ABORT;
                            currentDomain.Message = "Manual abort requested";
                            return EnumFinishState.ABORT;
                        }
                    }

                    // Transform XML (by XSL Template)
                    exportPhase = currentDomain.StartPhase(ExportPhase.Transform);

                    // Transform may be skipped only if CanSkipFeedExportPhase allows it; the
                    // template date and the existence of the old .tmp file are checked below.
                    bool allowTransformOnlyChanged = CanSkipFeedExportPhase(prevDomain, ExportPhase.Transform);

                    XslCompiledTransform xslTrans = new XslCompiledTransform();
                    XmlWriterSettings outSettings = new XmlWriterSettings();
                    outSettings.Encoding = Encoding.UTF8;
                    outSettings.OmitXmlDeclaration = false;
                    
                    string fileExt = System.IO.Path.GetExtension(item.OutputFile);

                    // Text outputs (csv/txt) get Auto conformance and no XML declaration so the
                    // template can emit plain text; other outputs are indented with two spaces.
                    if (fileExt.ToLower() == "csv" || fileExt.ToLower() == ".csv" 
                        || fileExt.ToLower() == ".txt" || fileExt.ToLower() == "txt")
                    {
                        outSettings.ConformanceLevel = ConformanceLevel.Auto;
                        outSettings.OmitXmlDeclaration = true;
                    }
                    else
                    {
                        outSettings.Indent = true;
                        outSettings.IndentChars = "  ";
                    }
                    
                    XsltSettings xslSettings = new XsltSettings();
                    // Templates may use embedded script and the document() function.
                    xslSettings.EnableScript = true;
                    xslSettings.EnableDocumentFunction = true;


                    if (allowTransformOnlyChanged && prevDomain != null)
                    {
                        DateTime xsltTemplateModified = File.GetLastWriteTime(item.TransformTemplate);
                        // A template file written after the previous run started forces a full
                        // transform.
                        if (xsltTemplateModified > prevDomain.DateStarted)
                        {
                            allowTransformOnlyChanged = false;
                            if (fileLog != null) fileLog.Write("..CANNOT SKIP TRANSFORMation, XSLTemplate was changed");
                        }
                    }

                    xslTrans.Load(item.TransformTemplate, xslSettings, null);

                    XsltArgumentList args = new XsltArgumentList();
                    if (!string.IsNullOrEmpty(item.XsltParams))
                    {
                        // Each ';'-separated entry is split by StaticFunctions.SplitNameValue into
                        // a name and value and added with an empty namespace; a repeated name,
                        // including DOMAIN_NAME, makes AddParam throw, which the outer catch
                        // stores.
                        string[] parameters = item.XsltParams.Split(';');
                        foreach (string param in parameters)
                        {
                            string[] nameValue = StaticFunctions.SplitNameValue(param);
                            string name = nameValue[0];
                            string value = nameValue[1];
                            args.AddParam(name, string.Empty, value);
                        }
                    }

                    args.AddParam("DOMAIN_NAME", string.Empty, domainNameForOutput);
                    // Files split for earlier domains are passed to the template as parameters so
                    // it can refer to them.
                    if (_splittedFilesForOutput.Count > 0) addParamsWithSplittedFiles(args, _splittedFilesForOutput);

                    // doplnuje urn:custFuncts - specialni xsl funkce
                    object custFuncts = GetXsltArgsObject(item, core);
                    // The transform writes to OutputFile plus ".tmp" (e.g. "feed.xml" becomes
                    // "feed.xml.tmp"), which is moved to its final name afterwards.
                    string XmlFileOutput = (item.OutputFile + ".tmp");

                    // Skipping the transform relies on the old .tmp file; if the previous domain
                    // run did not fully succeed and that file is gone, the transform runs after
                    // all.
                    if (allowTransformOnlyChanged && !allAlreadyExported)
                    {
                        if (!File.Exists(XmlFileOutput) ) allowTransformOnlyChanged = false;
                    }

                    if (custFuncts != null) args.AddExtensionObject("urn:custFuncts", custFuncts);

                    try
                    {
                        if (!allowTransformOnlyChanged)
                        {
                            using (XmlWriter WRT = XmlWriter.Create(XmlFileOutput, outSettings))
                            {
                                if (fileLog != null) fileLog.Write(string.Format("..TRANSFORMing {0} to {1} with template: {2}", xmlFileName_ExportData, XmlFileOutput, item.TransformTemplate));
                                xslTrans.Transform(xmlFileName_ExportData, args, WRT);
                            }
                        }
                        else
                        {
                            if (fileLog != null) fileLog.Write(string.Format("..SKIPPING TRANSFORMing {0} to {1} with template: {2}", xmlFileName_ExportData, XmlFileOutput, item.TransformTemplate)); 
                        }
                    }
                    catch (XmlException)
                    {
                        // On malformed input the disallowed characters are stripped from the input
                        // file and the transform is retried once; if nothing was removed the
                        // exception is rethrown to the outer catch.
                        if (removeDisabledCharsInFile(xmlFileName_ExportData))
                        {
                            if (fileLog != null) fileLog.Write(string.Format("..removed disabled chars, again transforming {0} to {1}", xmlFileName_ExportData, XmlFileOutput));
                            using (XmlWriter WRT = XmlWriter.Create(XmlFileOutput, outSettings))
                            {
                                xslTrans.Transform(xmlFileName_ExportData, args, WRT);
                            }
                        }
                        else throw;
                    }

                    if (!allowTransformOnlyChanged) exportPhase.SetFinished();
                    else exportPhase.SetFinished(EnumFinishState.SKIPPED);

                    // Post-processing runs only when a .tmp output exists, whether just written or
                    // kept from an earlier run.
                    if (File.Exists(XmlFileOutput))
                    {

                        List<string> filesToDelete = new List<string>();
                        // The ReplaceDomain phase runs when the export used the "$DOMAIN_NAME"
                        // placeholder, either directly or through the reused file.
                        if (currentContext.Domain == "$DOMAIN_NAME"
                          || (exportedFile != null && exportedFile.Domain == "$DOMAIN_NAME")
                            )
                        {
                            exportPhase = currentDomain.StartPhase(ExportPhase.ReplaceDomain);
                            bool allowReplaceDomain = CanSkipFeedExportPhase(prevDomain, ExportPhase.ReplaceDomain);
                            if (!allowReplaceDomain)
                            {
                                if (fileLog != null) fileLog.Write("..replacing $DOMAIN_NAME with " + domainNameForOutput + " in file " + XmlFileOutput);
                                // The pre-replacement .tmp file is queued for deletion because
                                // ReplaceDomainNameInFile returns a new file name that becomes the
                                // output.
                                if (filesToDelete.IndexOf(XmlFileOutput) == -1) filesToDelete.Add(XmlFileOutput);
                                bool useHttps = false;
                                if (core.FriendlyUrlManager != null)
                                    useHttps = core.FriendlyUrlManager.IsRequiredHTTPS(domainNameForOutput);
                                XmlFileOutput = ReplaceDomainNameInFile(XmlFileOutput, domainNameForOutput, domain, useHttps);
                                if (fileLog != null) fileLog.Write("..Finished replacing $DOMAIN_NAME with " + domainNameForOutput + " to the file: " + XmlFileOutput);
                                exportPhase.SetFinished();
                            } else
                            {
                                if (fileLog != null) fileLog.Write("..SKIPPED replacing $DOMAIN_NAME to the file: " + XmlFileOutput);
                                exportPhase.SetFinished(EnumFinishState.SKIPPED);
                            }
                        }

                        // Rename output to final file name
                        string FinalXmlOutputFile = item.OutputFile;
                        // With several domains each gets its own file, e.g. "feed.xml" and domain
                        // "a.example" give "feed.xml_a.example.xml".
                        if (domains.Count > 1)
                            FinalXmlOutputFile = FinalXmlOutputFile + "_" + domain + ".xml";

                        // An existing final file is deleted first because File.Move fails when the
                        // destination exists.
                        if (XmlFileOutput != FinalXmlOutputFile)
                        {
                          if (File.Exists(FinalXmlOutputFile))
                          {
                            File.Delete(FinalXmlOutputFile);
                          }
                          File.Move(XmlFileOutput, FinalXmlOutputFile);
                        }

                        // Split File
                        if (isNeedToSplit(item, itemsCount, FinalXmlOutputFile))
                        {
                            exportPhase = currentDomain.StartPhase(ExportPhase.SplitFile);

                            if (fileLog != null) fileLog.Write(string.Format("XML Feed: {0} SPLITTING file: {4} (domain: {1}, lang: {2}, currency: {3})", item.Name, domainNameForOutput, item.LangCode, item.CurrencyCode, FinalXmlOutputFile));
                            // Earlier split parts that the new split did not produce again are
                            // queued for deletion so stale parts do not remain.
                            List<string> prevSplittedFiles = GetPrevSplittedFiles(FinalXmlOutputFile, domain);
                            List<string> outputFiles = SplitXmlFile(FinalXmlOutputFile, domain, item.LimitMaxSize, item.LimitMaxItemsCount, item.ResultRecordXPath);

                            List<string> deleteRemainingFiles = prevSplittedFiles.Where(prevFile => outputFiles.IndexOf(prevFile) == -1).ToList();
                            filesToDelete.AddRange(deleteRemainingFiles);

                            if (fileLog != null) fileLog.Write(string.Format("XML Feed: {0} SPLITTED (domain: {1}, lang: {2}, currency: {3}), full file: {4} splitted to {5} files ", item.Name, domainNameForOutput, item.LangCode, item.CurrencyCode, FinalXmlOutputFile, outputFiles.Count));

                            // Split part names are recorded so later domains can pass them to
                            // their templates.
                            AddToSplittedFilesForOutput(domain, item, outputFiles);
                            exportPhase.Result = EnumFinishState.SUCCESS;
                            exportPhase.SetFinished();
                        }
                        else
                          if (FinalXmlOutputFile != item.OutputFile)
                          {
                              // An unsplit per-domain file is recorded the same way as split
                              // parts.
                              AddToSplittedFilesForOutput(domain, item, FinalXmlOutputFile);
                          }

                        // Queued files are removed only after renaming and splitting, so none is
                        // deleted while still needed.
                        foreach (string fileToDelete in filesToDelete)
                        {
                            if (File.Exists(fileToDelete)) File.Delete(fileToDelete);
                        }
                    }
                    currentDomain.SetFinished();
                    all_skipped = false;
                }

                // The overall status is SUCCESS if any domain got past setup, otherwise SKIPPED.
                if (! all_skipped) retVal = EnumFinishState.SUCCESS;
                else retVal = EnumFinishState.SKIPPED;

                currentStatus.SetFinished(retVal);
            }
            catch (Exception exc)
            {
                this._LastException = exc;
                // The template path is attached to the exception data to identify the failing
                // feed.
                if (exc.Data != null) exc.Data["XsltTemplate"] = aItem.TransformTemplate;
            }
            return retVal;
        }
    }
}
