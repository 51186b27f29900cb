/*
 * Tests the search-engine feed export against a small shop that the constructor builds. The shop
 * has levels Root → Furniture → Chairs and Root → Lamps, three products of which only P1 and P2
 * are categorized, one language, one currency, two countries and three domains. Each test
 * registers feed settings through Item, runs Export once or more, and checks the returned statuses
 * and the XML in the output files. The shared template writes the SHOPNAME, DOMAIN_NAME and
 * SPLITTED_FILES parameters and the data's TargetCountry as SHOP attributes, plus one NAME|URL
 * ITEM per product, so whole outputs can be compared as strings.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Quaretix.InShop.BusinessLayer;
using Quaretix.InShop.DataExchange.SearchEngines;
using Quaretix.InShop.DataTransfer;
using Xunit;

namespace Quaretix.InShop.DataExchange.Tests
{
    public class FeedTests : IDisposable
    {
        /// <summary>
        /// xUnit creates a new instance for every test, so each test gets its own shop, which
        /// Dispose releases.
        /// </summary>
        readonly Shop _shop = new Shop();
        /// <summary>
        /// Holds every SettingItem that Item adds; the tests expect one status per item, in the
        /// order the items were added.
        /// </summary>
        readonly SearchEngineSettings _settings;
        readonly string _template;

        public FeedTests()
        {
            // Levels are keyed by text ID and linked through PARENT;
            // DepartmentFeedHasOnlyItsRecords picks D2, so only products categorized under Lamps
            // remain.
            _shop.Add("Level", "R", "NAME", "Root");
            _shop.Add("Level", "D1", "NAME", "Furniture", "PARENT", "R");
            _shop.Add("Level", "C1", "NAME", "Chairs", "PARENT", "D1");
            _shop.Add("Level", "D2", "NAME", "Lamps", "PARENT", "R");
            _shop.Add("Product", "P1", "CATALOGUENUMBER", "A", "NAME", "Chair");
            _shop.Add("Product", "P2", "CATALOGUENUMBER", "B", "NAME", "Lamp");
            // P3 has no categorization, so the root feed is expected to leave it out, giving
            // ExportedCount 2.
            _shop.Add("Product", "P3", "CATALOGUENUMBER", "C", "NAME", "Hidden");
            _shop.Add("Categorization", "K1", "PRODUCT", "P1", "LEVEL", "C1");
            _shop.Add("Categorization", "K2", "PRODUCT", "P2", "LEVEL", "D2");
            _shop.Add("Language", "cs", "CODE", "cs");
            _shop.Add("Currency", "CZK", "CODE", "CZK");
            _shop.Add("Country", "CZ", "CODE", "CZ");
            _shop.Add("Country", "SK", "CODE", "SK");
            _shop.Add("Domain", "DW", "NAME", "www.a.cz", "TARGETDOMAIN", "a.cz");
            _shop.Add("Domain", "DA", "NAME", "a.cz", "HTTPS", "1");
            _shop.Add("Domain", "DB", "NAME", "b.cz");
            _template = Path.Combine(_shop.Dir, "feed.xsl");
            // An unset parameter renders as an empty attribute, which is why the single-file
            // expectations carry target="" and files="".
            File.WriteAllText(_template, "<xsl:stylesheet version=\"1.0\" xmlns:xsl=\"http://www.w3.org/1999/XSL/Transform\">" +
                "<xsl:param name=\"DOMAIN_NAME\"/><xsl:param name=\"SHOPNAME\"/><xsl:param name=\"SPLITTED_FILES\"/><xsl:template match=\"/\">" +
                "<SHOP name=\"{$SHOPNAME}\" domain=\"{$DOMAIN_NAME}\" target=\"{DATA/@TargetCountry}\" files=\"{$SPLITTED_FILES}\"><xsl:for-each select=\"DATA/PRODUCT\">" +
                "<ITEM><xsl:value-of select=\"NAME\"/>|<xsl:value-of select=\"URL\"/></ITEM></xsl:for-each></SHOP></xsl:template></xsl:stylesheet>");
            _settings = new SearchEngineSettings { ExportConfig = Shop.ExchangeConfigFile, ActiveNode = "Products" };
        }

        public void Dispose()
        {
            _shop.Dispose();
        }

        /// <summary>
        /// Registers a feed for a.cz in cs and CZK with the shared template, written to
        /// &lt;name&gt;.xml in the shop directory. Callers change fields after this returns, and
        /// the changes still apply because the same object is in _settings.Items.
        /// </summary>
        SettingItem Item(string name = "feed")
        {
            SettingItem item = new SettingItem
            {
                Name = name, Domain = "a.cz", LangCode = "cs", CurrencyCode = "CZK", TransformTemplate = _template,
                XsltParams = "SHOPNAME=Oak shop", OutputFile = Path.Combine(_shop.Dir, name + ".xml")
            };
            _settings.Items.Add(item);
            return item;
        }

        /// <summary>
        /// Exports all registered items against the shop core, logging to feed.log; the tests that
        /// run to completion pass a null abort.
        /// </summary>
        List<SearchEngineExportStatus> Export(IAbortableAction abort = null)
        {
            return _settings.ExportXmlForEngines(_shop.Core, new Misc.FileLog.FileLog(Path.Combine(_shop.Dir, "feed.log")), abort);
        }

        /// <summary>
        /// Reloads the file and serialises only the root without formatting, so writer whitespace
        /// cannot break the exact string comparisons.
        /// </summary>
        static string Output(string file)
        {
            return System.Xml.Linq.XDocument.Load(file).Root.ToString(System.Xml.Linq.SaveOptions.DisableFormatting);
        }

        [Fact]
        public void OneDomainFeedOfTheProductsUnderTheRoot()
        {
            SettingItem item = Item();

            SearchEngineExportStatus status = Export().Single();

            Assert.Equal(EnumFinishState.SUCCESS, status.Result);
            Assert.Equal(2, status.FindDomainStatus("a.cz").GetIntDataForPhase(ExportPhase.ExportData, "ExportedCount", -1));
            Assert.Equal("<SHOP name=\"Oak shop\" domain=\"a.cz\" target=\"\" files=\"\"><ITEM>Chair|https://a.cz/P1</ITEM><ITEM>Lamp|https://a.cz/P2</ITEM></SHOP>", Output(item.OutputFile));
        }

        [Fact]
        public void SkippedOutputsLanguagesAndCountries()
        {
            // Three items run in order: an existing file with SkipOutputFileIfExists, a language
            // the shop lacks, and a target-country override. Only the last is expected to succeed.
            SettingItem existing = Item("existing");
            existing.SkipOutputFileIfExists = true;
            File.WriteAllText(existing.OutputFile, "old");
            Item("nolanguage").LangCode = "de";
            SettingItem country = Item("country");
            country.TargetCountryCode = "SK";
            // VATCountryCode XX matches no country, yet the item still succeeds. The last assert
            // checks that the target country set during export is not left on the price module
            // afterwards.
            country.VATCountryCode = "XX";

            List<SearchEngineExportStatus> statuses = Export();

            Assert.Equal("SKIPPED SKIPPED SUCCESS", string.Join(" ", statuses.Select(s => s.Result)));
            Assert.Equal("old", File.ReadAllText(existing.OutputFile));
            // For the missing language, the skip is also recorded on the a.cz domain status.
            Assert.Equal(EnumFinishState.SKIPPED, statuses[1].FindDomainStatus("a.cz").Result);
            Assert.Contains("target=\"SK\"", Output(country.OutputFile));
            Assert.Null(_shop.Core.PriceModule.TargetCountry);
        }

        [Fact]
        public void SeveralDomainsGetAnOutputEachFromDataExportedOnce()
        {
            SettingItem item = Item();
            // With MultiDomain, each domain gets a file named OutputFile + "_" + domain + ".xml",
            // for example feed.xml_b.cz.xml.
            item.MultiDomain = true;

            SearchEngineExportStatus status = Export().Single();

            Assert.Equal(EnumFinishState.SUCCESS, status.Result);
            Assert.Contains("<ITEM>Chair|https://a.cz/P1</ITEM>", Output(item.OutputFile + "_a.cz.xml"));
            Assert.Contains("domain=\"b.cz\"", Output(item.OutputFile + "_b.cz.xml"));
            Assert.Contains("<ITEM>Chair|http://b.cz/P1</ITEM>", Output(item.OutputFile + "_b.cz.xml"));
            Assert.Contains("<ITEM>Chair|https://a.cz/P1</ITEM>", Output(item.OutputFile + "_www.a.cz.xml"));
            // b.cz's own ExportData phase is expected as SKIPPED, because the data exported once
            // is reused while each domain still gets its own transform.
            Assert.Equal(EnumFinishState.SKIPPED, status.FindDomainStatus("b.cz").Phases.Single(p => p.Phase == ExportPhase.ExportData).Result);
        }

        [Fact]
        public void DepartmentFeedHasOnlyItsRecords()
        {
            SettingItem item = Item();
            item.DepartmentTextID = "D2";

            Export();

            Assert.Equal("<SHOP name=\"Oak shop\" domain=\"a.cz\" target=\"\" files=\"\"><ITEM>Lamp|https://a.cz/P2</ITEM></SHOP>", Output(item.OutputFile));
        }

        [Fact]
        public void OutputIsSplitByItemCountAndTheNamesHandedToTheNextTemplate()
        {
            SettingItem split = Item("split");
            // One item per file, with records found by /SHOP/ITEM, splits the two products into
            // split_1.xml and split_2.xml, numbered from 1.
            split.LimitMaxItemsCount = 1;
            split.ResultRecordXPath = "/SHOP/ITEM";
            // Files left over from earlier: split_3.xml lies beyond the two parts produced and
            // must be deleted, and split_1.xml must be overwritten.
            string leftover = Path.Combine(_shop.Dir, "split_3.xml");
            File.WriteAllText(leftover, "<SHOP/>");
            File.WriteAllText(Path.Combine(_shop.Dir, "split_0.xml"), "<SHOP/>");
            File.WriteAllText(Path.Combine(_shop.Dir, "split_1.xml"), "<SHOP/>");
            // index is added after split, so its template receives the split file names joined by
            // ';' in SPLITTED_FILES.
            SettingItem index = Item("index");

            Export();

            Assert.Contains("<ITEM>Chair|https://a.cz/P1</ITEM></SHOP>", Output(Path.Combine(_shop.Dir, "split_1.xml")));
            Assert.Contains("<ITEM>Lamp|https://a.cz/P2</ITEM></SHOP>", Output(Path.Combine(_shop.Dir, "split_2.xml")));
            Assert.False(File.Exists(leftover));
            Assert.Contains("files=\"split_1.xml;split_2.xml\"", Output(index.OutputFile));
        }

        /// <summary>
        /// Allows Allowed checks before requesting an abort: with 0 the first check aborts, with 1
        /// the second one does.
        /// </summary>
        class Abort : IAbortableAction
        {
            public int Allowed;
            public bool IsAbortRequested() { return Allowed-- <= 0; }
        }

        [Fact]
        public void AbortAndATemplateThatDoesNotLoad()
        {
            Item();
            Assert.Equal(EnumFinishState.ABORT, Export(new Abort()).Single().Result);
            // This run aborts partway; the following uninterrupted export must still finish its
            // ExportData phase with SUCCESS.
            Export(new Abort { Allowed = 1 });
            Assert.Equal(EnumFinishState.SUCCESS, Export().Single().FindDomainStatus("a.cz").FindPhase(ExportPhase.ExportData).Result);

            _settings.Items.Clear();
            // A template path that does not exist must fail the item and leave that path under the
            // XsltTemplate key of LastException.Data.
            Item().TransformTemplate = Path.Combine(_shop.Dir, "missing.xsl");
            Assert.NotEqual(EnumFinishState.SUCCESS, Export().Single().Result);
            Assert.Equal(Path.Combine(_shop.Dir, "missing.xsl"), _settings.LastException.Data["XsltTemplate"]);
        }
    }
}
