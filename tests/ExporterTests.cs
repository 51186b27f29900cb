/*
 * Tests of Exporter against a fresh Shop holding two manufacturers, M1 and M2. Each test builds an
 * exporter from the shop's exchange config, exports under an exchange name, then reads the written
 * XML back. Most tests check the result through Records, which reduces the output to its root Mode
 * attribute and the UniqueIDs of its records. Because xUnit creates a new instance for each test,
 * every test starts from its own shop, and Dispose releases it.
 */
using System;
using System.Data;
using System.IO;
using System.Linq;
using System.Xml;
using Quaretix.InShop.BusinessLayer;
using Quaretix.InShop.DataTransfer;
using Xunit;

namespace Quaretix.InShop.DataExchange.Tests
{
    public class ExporterTests : IDisposable
    {
        readonly Shop _shop = new Shop();

        public ExporterTests()
        {
            _shop.Core.ClientID = "C1";
            // M1 has a name, country and rating, while M2 has only a name; later counts such as 2
            // and "all: M1 M2" rest on exactly these two.
            _shop.Add("Manufacturer", "M1", "NAME", "One", "COUNTRY", "CZ", "RATING", "4");
            _shop.Add("Manufacturer", "M2", "NAME", "Two");
        }

        public void Dispose()
        {
            _shop.Dispose();
        }

        /// <summary>
        /// Each call writes to its own output file because of the GUID, so a test that exports
        /// twice keeps both results; activeNode picks the node of the exchange config, which is
        /// "Manufacturers" by default.
        /// </summary>
        Exporter Exporter(string activeNode = "Manufacturers")
        {
            return new Exporter(_shop.Core)
            {
                ExportConfig = Shop.ExchangeConfigFile,
                ActiveNode = activeNode,
                OutputFile = Path.Combine(_shop.Dir, "out" + Guid.NewGuid().ToString("N") + ".xml")
            };
        }

        static XmlDocument Load(Exporter exporter)
        {
            XmlDocument doc = new XmlDocument();
            doc.Load(exporter.OutputFile);
            return doc;
        }

        /// <summary>
        /// Produces, for example, "changes: M2(deleted) M3", with the root's Mode first and deleted
        /// records marked; the Cast throws if the root has a child that is not an element.
        /// </summary>
        static string Records(Exporter exporter)
        {
            XmlDocument doc = Load(exporter);
            return doc.DocumentElement.GetAttribute("Mode") + ": " + string.Join(" ", doc.DocumentElement.ChildNodes.Cast<XmlElement>()
                .Select(e => e.GetAttribute("UniqueID") + (e.GetAttribute("Deleted") == "1" ? "(deleted)" : "")));
        }

        [Fact]
        public void ExportAllWritesEveryObjectAndImportsBackIntoAnEmptyShop()
        {
            // Importing M3 with a logo first gives the export three objects and a picture to carry
            // over to the second shop.
            _shop.Importer(_shop.File("Mode=\"changes\"", "<MANUFACTURER UniqueID=\"M3\"><NAME>Three</NAME><LOGOS><PICTURE>l.png</PICTURE></LOGOS></MANUFACTURER>"), "Manufacturers").Import("MANUFACTURER");
            Exporter exporter = Exporter();

            Assert.Equal(EnumFinishState.SUCCESS, exporter.ExportAll("MANUFACTURER"));

            // 3 counts M1 and M2 from the constructor plus the imported M3.
            Assert.Equal(3, exporter.OutputCount);
            XmlElement m1 = (XmlElement)Load(exporter).SelectSingleNode("/DATA[@Mode='all']/MANUFACTURER[@UniqueID='M1']");
            Assert.Equal("One|CZ|4", m1["NAME"].InnerText + "|" + m1["COUNTRY"].InnerText + "|" + m1["RATING"].InnerText);
            Assert.Equal("0", m1.GetAttribute("VersionID"));
            // The second shop starts empty, so after importing the export its names by UniqueID
            // can equal the source shop's only if the file holds every object.
            using (Shop empty = new Shop())
            {
                empty.Importer(exporter.OutputFile, "Manufacturers").Import("MANUFACTURER");
                Assert.Equal(_shop.NamesByUniqueID("Manufacturer"), empty.NamesByUniqueID("Manufacturer"));
                Assert.Equal("4", empty.Find("Manufacturer", "M1").GetPropertyText("RATING"));
                Assert.Equal("l.png", empty.Find("Manufacturer", "M3").GetPictureInfos().Single().Path);
            }
        }

        [Fact]
        public void ReferencesAreWrittenByTheirUniqueID()
        {
            _shop.Add("Storeroom", "S1", "NAME", "Main");
            _shop.Add("Product", "P1", "CATALOGUENUMBER", "A", "STOREROOM", "S1");
            Exporter exporter = Exporter("Products");

            exporter.ExportAll("PRODUCT");

            // The product's STOREROOM element carries the storeroom's UniqueID as an attribute.
            Assert.Equal("S1", Load(exporter).SelectSingleNode("/DATA/PRODUCT/STOREROOM/@UniqueID").Value);
        }

        [Fact]
        public void BindConfigWritesBindMode()
        {
            Exporter exporter = Exporter("ManufacturersBind");
            exporter.ExportAll("MANUFACTURER");
            // The "ManufacturersBind" node makes the root's Mode "bind" instead of "all".
            Assert.Equal("bind: M1 M2", Records(exporter));
        }

        [Fact]
        public void CollectionOfTheConfigurationLeavesOutAnonymizedAccountsUnlessIncluded()
        {
            _shop.Add("Account", "A1", "USERNAME", "jan");
            _shop.Add("Account", "A2", "USERNAME", "erased", "PERSONALDATAHOLDERISERASED", "1");
            Exporter exporter = Exporter("Accounts");
            exporter.ExportAll("ACCOUNTS");
            // A2 carries PERSONALDATAHOLDERISERASED and is left out; the second run sets
            // IncludeAnonymizedAccounts and then calls PrepareExport before ExportAll, which
            // brings A2 back.
            Assert.Equal("all: A1", Records(exporter));

            exporter = Exporter("Accounts");
            exporter.IncludeAnonymizedAccounts = true;
            exporter.PrepareExport();
            exporter.ExportAll("ACCOUNTS");
            Assert.Equal("all: A1 A2", Records(exporter));
        }

        [Fact]
        public void EventsAndCancelFromOnExport()
        {
            Exporter exporter = Exporter();
            int initCount = -1;
            // OnInitExport reports 2, the number of objects, before any record is written; setting
            // Cancel in OnExport turns the result into CANCELLED.
            exporter.OnInitExport += args => initCount = args.Count;
            exporter.OnExport += args => args.Cancel = true;

            Assert.Equal(EnumFinishState.CANCELLED, exporter.ExportAll("MANUFACTURER"));
            Assert.Equal(2, initCount);

            bool refuse = true;
            exporter = Exporter();
            // An exception thrown from OnReadConfig leaves ExportAll unhandled; the same exporter,
            // given a new output file and no longer throwing, then exports both manufacturers.
            exporter.OnReadConfig += args => { if (refuse) throw new InvalidOperationException(); };
            Assert.Throws<InvalidOperationException>(() => exporter.ExportAll("MANUFACTURER"));
            refuse = false;
            exporter.OutputFile = Path.Combine(_shop.Dir, "next.xml");
            exporter.ExportAll("MANUFACTURER");
            Assert.Equal("all: M1 M2", Records(exporter));
        }

        [Fact]
        public void XslTransformFileIsAppliedToTheOutput()
        {
            string xsl = Path.Combine(_shop.Dir, "t.xsl");
            // The stylesheet maps each DATA/MANUFACTURER to a MAKER holding its NAME, so the saved
            // document is the transform's output and not DATA.
            File.WriteAllText(xsl, "<xsl:stylesheet version=\"1.0\" xmlns:xsl=\"http://www.w3.org/1999/XSL/Transform\"><xsl:template match=\"/\">" +
                "<MAKERS><xsl:for-each select=\"DATA/MANUFACTURER\"><MAKER><xsl:value-of select=\"NAME\"/></MAKER></xsl:for-each></MAKERS></xsl:template></xsl:stylesheet>");
            Exporter exporter = Exporter();
            exporter.XslTransformFile = xsl;

            exporter.ExportAll("MANUFACTURER");

            Assert.Equal("<MAKERS><MAKER>One</MAKER><MAKER>Two</MAKER></MAKERS>", Load(exporter).DocumentElement.OuterXml);
        }

        [Fact]
        public void WritingAtTheEndGivesTheSameDocument()
        {
            Exporter immediately = Exporter();
            immediately.ExportAll("MANUFACTURER");
            Exporter atTheEnd = Exporter();
            // With WriteObjectsImmediately false, the test expects the same document as the
            // default exporter writes.
            atTheEnd.WriteObjectsImmediately = false;
            atTheEnd.ExportAll("MANUFACTURER");

            Assert.Equal(Load(immediately).DocumentElement.OuterXml, Load(atTheEnd).DocumentElement.OuterXml);
        }

        [Fact]
        public void ExportChangesWritesObjectsSavedSinceTheDateWithTheDeletedOnes()
        {
            // Both objects are dated two days back and from is one day back, so M1 is left out;
            // deleting and saving M2 and adding M3 give the expected "changes: M2(deleted) M3".
            _shop.SetSystem("M1", "datChangedOn", DateTime.Now.AddDays(-2));
            _shop.SetSystem("M2", "datChangedOn", DateTime.Now.AddDays(-2));
            DateTime from = DateTime.Now.AddDays(-1);
            ISObjectBase m2 = _shop.Find("Manufacturer", "M2", _shop.Core);
            m2.SignedAsDeleted();
            m2.Save();
            _shop.Add("Manufacturer", "M3", "NAME", "Three");
            Exporter exporter = Exporter();

            exporter.ExportChanges(from, "MANUFACTURER");

            Assert.Equal("changes: M2(deleted) M3", Records(exporter));
        }

        [Fact]
        public void ExportSelectedWritesOnlyTheStoredOnesOfTheList()
        {
            Exporter exporter = Exporter();
            // "NONE" matches no stored object, so only M2 is written; an empty list still yields
            // SUCCESS and a "changes" root with no records, which Records renders as "changes: ".
            exporter.ExportSelected(new[] { "M2", "NONE" }, "MANUFACTURER");
            Assert.Equal("changes: M2", Records(exporter));

            exporter = Exporter();
            Assert.Equal(EnumFinishState.SUCCESS, exporter.ExportSelected(new string[0], "MANUFACTURER"));
            Assert.Equal("changes: ", Records(exporter));
        }

        [Fact]
        public void PrepareExportPreparesTheChangeObjects()
        {
            // WriteChangeObjects fills the ChangeObject table; PrepareExport should take
            // LastModifiedDate from its newest datChanged and set bitPrepared on every row.
            _shop.Core.WriteChangeObjects();
            DataTable changes = _shop.Db.Data.Tables["ChangeObject"];
            DateTime newest = changes.Rows.Cast<DataRow>().Max(r => (DateTime)r["datChanged"]);
            Exporter exporter = Exporter();

            exporter.PrepareExport();

            Assert.Equal(newest, exporter.LastModifiedDate);
            Assert.All(changes.Rows.Cast<DataRow>(), r => Assert.True((bool)r["bitPrepared"]));

            _shop.Add("Manufacturer", "M3", "NAME", "Three");
            _shop.Core.WriteChangeObjects();
            // The row written for M3 is marked as well by PrepareExport(true).
            exporter.PrepareExport(true);
            Assert.All(changes.Rows.Cast<DataRow>(), r => Assert.True((bool)r["bitPrepared"]));

            _shop.Core.ServerMode = true;
            exporter.ExchangeID = "EX1";
            // In server mode with ExchangeID EX1, this three-argument call leaves strExchangeID
            // null on every row, while PrepareExport(false) on the next lines sets it to EX1.
            exporter.PrepareExport(false, DateTime.Now.AddDays(1), true);
            Assert.All(changes.Rows.Cast<DataRow>(), r => Assert.True(r.IsNull("strExchangeID")));
            exporter.PrepareExport(false);
            Assert.All(changes.Rows.Cast<DataRow>(), r => Assert.Equal("EX1", r["strExchangeID"]));
        }

        [Fact]
        public void ServerExportForAnExchangeLeavesOutObjectsChangedAfterItsStart()
        {
            _shop.SetSystem("M1", "datChangedOn", DateTime.Now.AddDays(-2));
            // The EX1 row holds dates three and one day back; only M1, dated two days back, is
            // expected, and M2, saved when the test began, is left out.
            _shop.Db.Data.Tables["EXCH_Exchange"].Rows.Add("EX1", DateTime.Now.AddDays(-3), DateTime.Now.AddDays(-1));
            _shop.Core.ServerMode = true;
            _shop.Core.ForExchange = true;
            Exporter exporter = Exporter();
            exporter.ExchangeID = "EX1";

            exporter.ExportAll("MANUFACTURER");

            Assert.Equal("all: M1", Records(exporter));
        }

        [Fact]
        public void PicturesOfTheNotDeletedObjectsAndInsertedMode()
        {
            // M3 and M4 each get a picture, and M4 is then deleted; M1 gets datServerUpdating set
            // to now.
            _shop.Importer(_shop.File("Mode=\"changes\"", "<MANUFACTURER UniqueID=\"M3\"><NAME>Three</NAME><LOGOS><PICTURE>l.png</PICTURE></LOGOS></MANUFACTURER>",
                "<MANUFACTURER UniqueID=\"M4\"><LOGOS><PICTURE>d.png</PICTURE></LOGOS></MANUFACTURER>"), "Manufacturers").Import("MANUFACTURER");
            ISObjectBase m4 = _shop.Find("Manufacturer", "M4", _shop.Core);
            m4.SignedAsDeleted();
            m4.Save();
            _shop.SetSystem("M1", "datServerUpdating", DateTime.Now);
            Exporter exporter = Exporter();
            exporter.WithPictures = true;
            exporter.InsertedMode = true;

            exporter.ExportChanges(DateTime.MinValue, "MANUFACTURER");

            // Only M3's picture is listed, and M4's is not, while the records expected are M2, M3
            // and the deleted M4, without M1.
            Assert.Equal(new[] { "l.png" }, exporter.PictureInfos.Select(p => p.Path));
            Assert.Equal("changes: M2 M3 M4(deleted)", Records(exporter));
        }

        [Fact]
        public void LevelExportRequiresTemplatePrecompile()
        {
            _shop.Add("Level", "L1", "NAME", "Root");
            Exporter exporter = Exporter("Levels");
            exporter.ExportAll("LEVEL");
            // After a Level export, the exporter reports that templates need precompiling.
            Assert.True(exporter.TemplatePrecompileRequired);
        }

        [Fact]
        public void UnknownExportNameIsRefused()
        {
            // A name that no exchange or object type of the configuration knows throws
            // EISObjectTypeNotExists.
            Assert.Throws<Quaretix.InShop.Misc.Exceptions.EISObjectTypeNotExists>(() => Exporter().ExportAll("NOSUCHTHING"));
        }
    }
}
