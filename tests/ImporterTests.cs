/*
 * Tests the Importer on manufacturers. Each test seeds the store through Shop, writes a DATA file
 * whose root attributes set Mode and ImportType, imports it, and checks the stored IDs and names,
 * the record counts, the error rows or the raised events. all deletes stored records missing from
 * the file, changes deletes only records marked Deleted, and the bind modes load only onto
 * existing objects. PreImportCalls is static and shared by all tests, so its test compares against
 * the value read just before the import.
 */
using System;
using System.Data;
using System.IO;
using System.Threading.Tasks;
using Quaretix.InShop.BusinessLayer;
using Quaretix.InShop.BusinessLayer.DataExchangeConfig;
using Quaretix.InShop.DataTransfer;
using Xunit;

namespace Quaretix.InShop.DataExchange.Tests
{
    public class ImporterTests : IDisposable
    {
        readonly Shop _shop = new Shop();

        public void Dispose()
        {
            _shop.Dispose();
        }

        /// <summary>
        /// Every record gets VersionID 1 and COUNTRY CZ; extra is pasted raw into the start tag and
        /// needs its own leading space.
        /// </summary>
        static string M(string uid, string name, string extra = "")
        {
            return "<MANUFACTURER UniqueID=\"" + uid + "\" VersionID=\"1\"" + extra + "><NAME>" + name + "</NAME><COUNTRY>CZ</COUNTRY></MANUFACTURER>";
        }

        [Fact]
        public void AllModeEditsAddsAndDeletes()
        {
            _shop.Add("Manufacturer", "M1", "NAME", "Old");
            _shop.Add("Manufacturer", "M2", "NAME", "Gone");
            // File takes the root attributes, then the records. M2 is absent from an all file, so
            // it is deleted; M3 and M4 are added and M1 is edited: 3 in file, 2 before, 2 added, 1
            // edited, 1 deleted.
            string file = _shop.File("Mode=\"all\"", M("M1", "New"), M("M3", "Third"), M("M4", "Fourth"));
            Importer importer = _shop.Importer(file, "Manufacturers");

            Assert.Equal(EnumFinishState.SUCCESS, importer.Import("MANUFACTURER"));

            Assert.Equal(new[] { "M1", "M3", "M4" }, _shop.UniqueIDs("Manufacturer"));
            Assert.Equal("New", _shop.Find("Manufacturer", "M1").GetPropertyText("NAME"));
            Assert.Equal("CZ", _shop.Find("Manufacturer", "M3").GetPropertyText("COUNTRY"));
            RecordCounts counts = importer.RecordCounts;
            Assert.Equal(3, counts.TotalCountInFile);
            Assert.Equal(2, counts.OriginalCountInDB);
            Assert.Equal(2, counts.AddedCount);
            Assert.Equal(1, counts.EditedCount);
            Assert.Equal(1, counts.DeletedCount);
        }
    
        [Fact]
        public void AllModeKeepsProtectedAndBuiltInObjectsUnlessMasterModeAllows()
        {
            foreach (string uid in new[] { "U", "S", "B", "P", "X", "L", "I" })
                _shop.Add("Manufacturer", uid, "NAME", uid);
            // Without a master mode, none of the seven protected or built-in objects is deleted by
            // all mode; only M9 is added.
            _shop.SetSystem("U", "intProtectionLevel", (int)ISObject.EnumProtectionLevel.UNIQUE);
            _shop.SetSystem("S", "intProtectionLevel", (int)ISObject.EnumProtectionLevel.SYSTEM);
            _shop.SetSystem("B", "intProtectionLevel", (int)ISObject.EnumProtectionLevel.BUILTIN);
            _shop.SetSystem("P", "intProtectionLevel", (int)ISObject.EnumProtectionLevel.PRIVATE);
            _shop.SetSystem("X", "intProtectionLevel", (int)ISObject.EnumProtectionLevel.xPRIVATE);
            _shop.SetSystem("L", "intProtectionLevel", (int)ISObject.EnumProtectionLevel.LINK);
            _shop.SetSystem("I", "bitBuiltIn", true);
            string file = _shop.File("Mode=\"all\"", M("M9", "Only"));

            _shop.Importer(file, "Manufacturers").Import("MANUFACTURER");
            Assert.Equal(new[] { "B", "I", "L", "M9", "P", "S", "U", "X" }, _shop.UniqueIDs("Manufacturer"));

            // With ImportDeleteUsers, the PRIVATE, xPRIVATE and LINK objects are deleted, while
            // UNIQUE, SYSTEM, BUILTIN and bitBuiltIn objects are kept.
            _shop.Core.MasterExchangeModes.Add(BusinessCore.EnumMasterMode.ImportDeleteUsers);
            _shop.Importer(file, "Manufacturers").Import("MANUFACTURER");
            Assert.Equal(new[] { "B", "I", "M9", "S", "U" }, _shop.UniqueIDs("Manufacturer"));
        }

        [Theory]
        [InlineData(10, false)]
        [InlineData(2, false)]
        [InlineData(2, true)]
        public void ChangesModeUpdatesAddsAndDeletesMarkedRecords(int changeLimit, bool paging)
        {
            _shop.Add("Manufacturer", "M1", "NAME", "Old");
            _shop.Add("Manufacturer", "M2", "NAME", "Stays");
            _shop.Add("Manufacturer", "M3", "NAME", "Marked");
            // Changes mode deletes only M3, which carries Deleted="1"; M2 is absent from the file
            // but kept.
            string file = _shop.File("Mode=\"changes\"", M("M1", "New"), M("M3", "Marked", " Deleted=\"1\""), M("M4", "Added"));
            UserData userData = new UserData();
            // The cases run with a change limit above and below the three records, once with
            // paging, and all must end with the same store.
            userData.ActionParams["ImportChangeLimitCount"] = changeLimit;
            userData.ActionParams["ImportPagingEnabled"] = paging;
            Importer importer = _shop.Importer(file, "Manufacturers", userData);

            Assert.Equal(EnumFinishState.SUCCESS, importer.Import("MANUFACTURER"));

            Assert.Equal(new[] { "M1", "M2", "M4" }, _shop.UniqueIDs("Manufacturer"));
            Assert.Equal("New", _shop.Find("Manufacturer", "M1").GetPropertyText("NAME"));
            Assert.Equal(1, importer.RecordCounts.DeletedCount);
        }

        [Theory]
        [InlineData("bind", 1000)]
        [InlineData("bind_changes", 1)]
        public void BindLoadsOntoExistingObjectsOnly(string mode, int changeLimit)
        {
            _shop.Add("Manufacturer", "M1", "NAME", "One", "RATING", "1");
            _shop.Add("Manufacturer", "M2", "NAME", "Two", "RATING", "2");
            string file = _shop.File("Mode=\"" + mode + "\"",
                "<MANUFACTURER UniqueID=\"M1\"><RATING>5</RATING></MANUFACTURER>",
                "<MANUFACTURER UniqueID=\"M7\"><RATING>7</RATING></MANUFACTURER>");
            UserData userData = new UserData();
            // With limit 1, the two bind_changes records exceed it; the mode check accepts either
            // BIND or BIND_CHANGES.
            userData.ActionParams["ImportChangeLimitCount"] = changeLimit;
            Importer importer = _shop.Importer(file, "ManufacturersBind", userData);

            Assert.Equal(EnumFinishState.SUCCESS, importer.Import("MANUFACTURER"));

            Assert.Equal(Importer.EnumImportMode.BIND, importer.Mode == Importer.EnumImportMode.BIND_CHANGES ? Importer.EnumImportMode.BIND : importer.Mode);
            Assert.Equal(new[] { "M1", "M2" }, _shop.UniqueIDs("Manufacturer"));
            // M1 takes the new RATING but keeps its NAME, M7 is not created, and M2 is left
            // untouched.
            Assert.Equal("5", _shop.Find("Manufacturer", "M1").GetPropertyText("RATING"));
            Assert.Equal("One", _shop.Find("Manufacturer", "M1").GetPropertyText("NAME"));
            Assert.Equal("2", _shop.Find("Manufacturer", "M2").GetPropertyText("RATING"));
        }

        [Fact]
        public void BindChangesBelowTheLimitRunsAsChanges()
        {
            // One record under the default change limit makes bind_changes run as CHANGES, so the
            // new M5 is added.
            string file = _shop.File("Mode=\"bind_changes\"", M("M5", "Five"));
            Importer importer = _shop.Importer(file, "Manufacturers");

            importer.Import("MANUFACTURER");

            Assert.Equal(Importer.EnumImportMode.CHANGES, importer.Mode);
            Assert.Equal(new[] { "M5" }, _shop.UniqueIDs("Manufacturer"));
        }

        [Theory]
        [InlineData("onlyinsert", "M1=Old M2=Two M3=Three")]
        [InlineData("update", "M1=New")]
        [InlineData("importdisabled", "M1=New")]
        [InlineData("onlyupdate", "M1=New M2=Two")]
        [InlineData("insertandupdate", "M1=New M2=Two M3=Three")]
        [InlineData("normal", "M1=New M3=Three")]
        public void ImportTypeDecidesWhatIsInsertedUpdatedDeleted(string importType, string expected)
        {
            // Store M1=Old, M2=Two; file M1=New, M3=Three in all mode. onlyinsert only adds;
            // update and importdisabled update and delete; onlyupdate only updates;
            // insertandupdate updates and adds; normal does all three.
            _shop.Add("Manufacturer", "M1", "NAME", "Old");
            _shop.Add("Manufacturer", "M2", "NAME", "Two");
            string file = _shop.File("Mode=\"all\" ImportType=\"" + importType + "\"", M("M1", "New"), M("M3", "Three"));

            _shop.Importer(file, "Manufacturers").Import("MANUFACTURER");

            Assert.Equal(expected, _shop.NamesByUniqueID("Manufacturer"));
        }

        [Fact]
        public void OnlyUpdateAndClearEmptiesTheCollectionsOfObjectsMissingFromTheFile()
        {
            _shop.Add("Manufacturer", "M1", "NAME", "One");
            // The first import creates M2 with one logo. The second is an all file listing only
            // M1, run with a config of type onlyupdateandclear, so M2 is kept but its LOGOS are
            // emptied, counted once in ClearedCount.
            string file = _shop.File("Mode=\"changes\"",
                "<MANUFACTURER UniqueID=\"M2\"><NAME>Two</NAME><LOGOS><PICTURE>a.png</PICTURE></LOGOS></MANUFACTURER>");
            _shop.Importer(file, "Manufacturers").Import("MANUFACTURER");
            string clear = _shop.File("Mode=\"all\"", M("M1", "One"));
            Importer importer = _shop.Importer(clear, "Manufacturers");
            importer.ExchConfig = new Quaretix.InShop.BusinessLayer.DataExchangeConfig.ExchConfig(
                _shop.ExchangeConfig("<Config Name=\"C\" ImportType=\"onlyupdateandclear\"><Item Property=\"MANUFACTURER\"><Item Property=\"NAME\"/><Item Property=\"LOGOS\"/></Item></Config>"), "C");

            importer.Import("MANUFACTURER");

            Assert.True(importer.ClearCollections);
            Assert.Equal(new[] { "M1", "M2" }, _shop.UniqueIDs("Manufacturer"));
            Assert.Empty(_shop.Find("Manufacturer", "M2").GetPictureInfos());
            Assert.Equal(1, importer.RecordCounts.ClearedCount);
        }

        [Fact]
        public void ForcedImportTypeOverridesTheFileMode()
        {
            _shop.Add("Manufacturer", "M1", "NAME", "One");
            string file = _shop.File("Mode=\"changes\"", M("M2", "Two"));
            Importer importer = _shop.Importer(file, "Manufacturers");
            // ALL overrides the file's changes mode, so M1, which is absent from the file, is
            // deleted.
            importer.ForcedImportType = (int)Importer.EnumImportMode.ALL;

            importer.Import("MANUFACTURER");

            Assert.Equal(new[] { "M2" }, _shop.UniqueIDs("Manufacturer"));
        }

        [Fact]
        public void XslTransformFileIsAppliedBeforeTheImport()
        {
            string xsl = System.IO.Path.Combine(_shop.Dir, "t.xsl");
            System.IO.File.WriteAllText(xsl, "<xsl:stylesheet version=\"1.0\" xmlns:xsl=\"http://www.w3.org/1999/XSL/Transform\">" +
                "<xsl:template match=\"/DATA\"><DATA Mode=\"all\"><xsl:for-each select=\"MAKER\">" +
                "<MANUFACTURER UniqueID=\"{@id}\"><NAME><xsl:value-of select=\".\"/></NAME></MANUFACTURER></xsl:for-each></DATA></xsl:template></xsl:stylesheet>");
            // The file has no Mode and holds MAKER elements; the stylesheet turns each into a
            // MANUFACTURER under DATA Mode="all", and the import works on that result.
            string file = _shop.File("", "<MAKER id=\"K1\">Kovo</MAKER>", "<MAKER id=\"K2\">Drevo</MAKER>");
            Importer importer = _shop.Importer(file, "Manufacturers");
            importer.XslTransformFile = xsl;

            Assert.Equal(EnumFinishState.SUCCESS, importer.Import("MANUFACTURER"));

            Assert.Equal("K1=Kovo K2=Drevo", _shop.NamesByUniqueID("Manufacturer"));
        }

        /// <summary>
        /// Counts calls to PreImport.Run; it is static because the test holds no reference to the
        /// object the call runs on.
        /// </summary>
        public static int PreImportCalls;

        public class PreImport
        {
            public void Run()
            {
                PreImportCalls++;
            }
        }

        [Fact]
        public void PreImportMethodRunsAndAMissingOneFails()
        {
            string file = _shop.File("Mode=\"all\"", M("M1", "One"));
            Importer importer = _shop.Importer(file, "Manufacturers");
            // {0} takes the method name; the nested class is written with '+', as reflection names
            // nested types.
            string config = "<Config Name=\"P\" PreImport=\"1\" PreImportAssembly=\"DataExchange.Tests\" PreImportClass=\"Quaretix.InShop.DataExchange.Tests.ImporterTests+PreImport\" PreImportMethod=\"{0}\"><Item Property=\"MANUFACTURER\"><Item Property=\"NAME\"/></Item></Config>";
            importer.ExchConfig = new Quaretix.InShop.BusinessLayer.DataExchangeConfig.ExchConfig(_shop.ExchangeConfig(string.Format(config, "Run")), "P");
            int before = PreImportCalls;

            importer.Import("MANUFACTURER");
            Assert.Equal(before + 1, PreImportCalls);

            importer = _shop.Importer(file, "Manufacturers");
            importer.ExchConfig = new Quaretix.InShop.BusinessLayer.DataExchangeConfig.ExchConfig(_shop.ExchangeConfig(string.Format(config, "Missing")), "P");
            // A method the class lacks must raise EPreImportMethodFailed out of Import.
            Assert.Throws<Quaretix.InShop.Misc.Exceptions.EPreImportMethodFailed>(() => importer.Import("MANUFACTURER"));
        }

        [Fact]
        public void ValueThatDoesNotConvertIsAnImportErrorAndTheOtherRecordsImport()
        {
            _shop.Add("Manufacturer", "M1", "NAME", "One");
            ImportErrorTable errors = new ImportErrorTable(_shop.Core, "IMP");
            errors.Create();
            string file = _shop.File("Mode=\"changes\"",
                "<MANUFACTURER UniqueID=\"M1\"><RATING>high</RATING></MANUFACTURER>",
                "<MANUFACTURER UniqueID=\"M2\"><RATING>many</RATING></MANUFACTURER>",
                "<MANUFACTURER UniqueID=\"M3\"><NAME>Three</NAME><RATING>3</RATING></MANUFACTURER>");
            // actionName becomes strAction of each error row. M1 and M2 fail to convert RATING: M1
            // stays because it existed, M2 is not created, and M3 imports, giving WITHERRORS.
            // LastError names M2's value and ID.
            Importer importer = _shop.Importer(file, "Manufacturers", actionName: "MANUFACTURERS");

            Assert.Equal(EnumFinishState.WITHERRORS, importer.Import("MANUFACTURER"));

            Assert.Equal(new[] { "M1", "M3" }, _shop.UniqueIDs("Manufacturer"));
            DataTable rows = errors.ReadErrors();
            Assert.Equal(2, rows.Rows.Count);
            Assert.Equal("M1", rows.Rows[0]["strExternalID"]);
            Assert.Equal("MANUFACTURERS", rows.Rows[0]["strAction"]);
            Assert.Equal("FormatException", rows.Rows[0]["strError"]);
            Assert.Equal("M2", rows.Rows[1]["strExternalID"]);
            Assert.Contains("many", importer.LastError);
            Assert.Contains("M2", importer.LastError);
        }

        [Fact]
        public void EventsFollowTheImport()
        {
            _shop.Add("Manufacturer", "M1", "NAME", "One");
            string file = _shop.File("Mode=\"all\"", M("M1", "New"), M("M2", "Two"));
            Importer importer = _shop.Importer(file, "Manufacturers");
            System.Collections.Generic.List<string> events = new System.Collections.Generic.List<string>();
            importer.OnInitAction += max => events.Add("InitAction");
            importer.OnInitCompare += (int count, out bool cancel) => { events.Add("InitCompare " + count); cancel = false; };
            importer.OnComparing += (int position, int compared, string identity, object counters, out bool cancel) => { events.Add("Comparing " + identity); cancel = false; };
            importer.OnFinishCompare += count => events.Add("FinishCompare " + count);
            importer.OnInitAdd += (int count, out bool cancel) => { events.Add("InitAdd " + count); cancel = false; };
            importer.OnAdding += (int position, int inserted, string identity, object counters, out bool cancel) => { events.Add("Adding " + position); cancel = false; };
            importer.OnFinishAdd += count => events.Add("FinishAdd " + count);
            importer.OnFinishAction += state => events.Add("FinishAction " + (EnumFinishState)state);

            importer.Import("MANUFACTURER");

            // Expected trace with M1 stored and M1, M2 in the file: one stored record compared, M2
            // added at position 3, then a Comparing with an empty identity before FinishAdd.
            Assert.Equal(new[] { "InitAction", "InitCompare 1", "Comparing M1", "FinishCompare 1", "InitAdd 1", "Adding 3", "Comparing ", "FinishAdd 1", "FinishAction SUCCESS" }, events);
        }

        [Fact]
        public void CancelFromAHandlerStopsThisAndTheNextImport()
        {
            _shop.Add("Manufacturer", "M1", "NAME", "One");
            string file = _shop.File("Mode=\"all\"", M("M1", "New"), M("M2", "Two"));
            Importer importer = _shop.Importer(file, "Manufacturers");
            // Cancelling in OnComparing ends the import as CANCELLED before M2 is added, and the
            // next Import call on the same importer returns SKIPPED.
            importer.OnComparing += (int position, int compared, string identity, object counters, out bool cancel) => cancel = true;

            Assert.Equal(EnumFinishState.CANCELLED, importer.Import("MANUFACTURER"));
            Assert.Equal(EnumFinishState.SKIPPED, importer.Import("MANUFACTURER"));
            Assert.Equal(new[] { "M1" }, _shop.UniqueIDs("Manufacturer"));
        }

        [Fact]
        public async Task ImportAsyncGivesTheSameStoreCountsAndErrors()
        {
            string[] records = { M("M1", "New"), "<MANUFACTURER UniqueID=\"M2\"><RATING>x</RATING></MANUFACTURER>", M("M3", "Three") };
            // A second shop seeded the same way lets the sync and async imports start from equal
            // stores so their outcomes can be compared.
            Shop other = new Shop();
            try
            {
                foreach (Shop shop in new[] { _shop, other })
                {
                    shop.Add("Manufacturer", "M1", "NAME", "Old");
                    shop.Add("Manufacturer", "M9", "NAME", "Gone");
                    new ImportErrorTable(shop.Core, "IMP").Create();
                }
                Importer sync = _shop.Importer(_shop.File("Mode=\"all\"", records), "Manufacturers");
                Importer async = other.Importer(other.File("Mode=\"all\"", records), "Manufacturers");
                System.Collections.Generic.List<string> asyncEvents = new System.Collections.Generic.List<string>();
                // Returning false does not cancel. Expected events are one Comparing per stored
                // record, M1 and M9, one with an empty identity, then FinishAction WITHERRORS
                // because M2's RATING does not convert.
                async.OnComparingAsync += (position, compared, identity, counters) => { asyncEvents.Add("Comparing " + identity); return Task.FromResult(false); };
                async.OnFinishActionAsync += state => { asyncEvents.Add("FinishAction " + (EnumFinishState)state); return Task.FromResult(0); };

                Assert.Equal(sync.Import("MANUFACTURER"), await async.ImportAsync("MANUFACTURER"));

                Assert.Equal(_shop.NamesByUniqueID("Manufacturer"), other.NamesByUniqueID("Manufacturer"));
                Assert.Equal(new[] { sync.RecordCounts.AddedCount, sync.RecordCounts.EditedCount, sync.RecordCounts.DeletedCount },
                    new[] { async.RecordCounts.AddedCount, async.RecordCounts.EditedCount, async.RecordCounts.DeletedCount });
                Assert.Equal(new ImportErrorTable(_shop.Core, "IMP").ReadErrors().Rows.Count, new ImportErrorTable(other.Core, "IMP").ReadErrors().Rows.Count);
                Assert.Contains("ExternalID: M2", async.LastError);
                Assert.Equal(new[] { "Comparing M1", "Comparing M9", "Comparing ", "FinishAction WITHERRORS" }, asyncEvents);
            }
            finally
            {
                other.Dispose();
            }
        }

        [Fact]
        public void UnknownExchangeNameIsRefused()
        {
            string file = _shop.File("Mode=\"all\"", M("M1", "One"));
            // An exchange name not in the config must throw EISObjectTypeNotExists.
            Assert.Throws<Quaretix.InShop.Misc.Exceptions.EISObjectTypeNotExists>(() => _shop.Importer(file, "Manufacturers").Import("NOSUCHTHING"));
        }

        [Fact]
        public void ExchangeDefaultPropsSetTheirValuesOnImportedObjects()
        {
            string file = _shop.File("Mode=\"changes\"", "<MANUFACTURER UniqueID=\"M1\"><NAME>One</NAME></MANUFACTURER>");

            // The record has no COUNTRY, yet CZMANUFACTURER is expected to set COUNTRY CZ on the
            // imported object.
            _shop.Importer(file, "Manufacturers").Import("CZMANUFACTURER");

            Assert.Equal("CZ", _shop.Find("Manufacturer", "M1").GetPropertyText("COUNTRY"));

            string config = Path.Combine(_shop.Dir, "BusinessConfig.xml");
            // A copy of BusinessConfig.xml with Operator Equal rewritten to Equals is loaded into
            // a new core on the same database, and the default must still be applied to M2.
            File.WriteAllText(config, File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Config", "BusinessConfig.xml")).Replace("Operator=\"Equal\"", "Operator=\"Equals\""));
            Importer importer = new Importer(new BusinessCore(_shop.Db.OpenConnection(), new CoreConfig(config)), null)
            {
                DataFile = _shop.File("Mode=\"changes\"", "<MANUFACTURER UniqueID=\"M2\"><NAME>Two</NAME></MANUFACTURER>"), ActionName = "IMPORT",
                ExchConfig = new ExchConfig(Shop.ExchangeConfigFile, "Manufacturers")
            };
            importer.Import("CZMANUFACTURER");
            Assert.Equal("CZ", _shop.Find("Manufacturer", "M2").GetPropertyText("COUNTRY"));
        }
    }
}
