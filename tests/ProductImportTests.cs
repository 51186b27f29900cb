/*
 * Runs the importer on exchange files written during each test, then checks what the shop database
 * and the import error table hold. Each test gets a new shop seeded with two storerooms, S1 marked
 * as the main one and S2 as a branch, plus an error table for the importer to fill. Tests build
 * files of PRODUCT or other records and run an import in a given mode. They then compare saved
 * unique IDs, property values and error identities. Theories run both the synchronous and
 * asynchronous import paths to show they end alike.
 */
using System;
using System.Data;
using System.Linq;
using System.Threading.Tasks;
using Quaretix.InShop.BusinessLayer;
using Quaretix.InShop.DataTransfer;
using Xunit;

namespace Quaretix.InShop.DataExchange.Tests
{
    public class ProductImportTests : IDisposable
    {
        readonly Shop _shop = new Shop();
        /// <summary>
        /// Created once per test in the constructor; ErrorIdentities reads its rows back after the
        /// imports.
        /// </summary>
        readonly ImportErrorTable _errors;

        public ProductImportTests()
        {
            _shop.Add("Storeroom", "S1", "NAME", "Main", "ISMAIN", "1");
            _shop.Add("Storeroom", "S2", "NAME", "Branch");
            // Create runs before any import so that ErrorIdentities can read the table even in
            // tests that expect it to stay empty.
            _errors = new ImportErrorTable(_shop.Core, "IMP");
            _errors.Create();
        }

        public void Dispose()
        {
            _shop.Dispose();
        }

        /// <summary>
        /// Builds one PRODUCT record: a null cn leaves out CATALOGUENUMBER entirely, the name is
        /// always uid plus " name", and extra goes inside the element. For example P("P2", "A",
        /// "S2", "3") yields UniqueID P2, catalogue number A, name "P2 name" and amount 3 in
        /// storeroom S2.
        /// </summary>
        static string P(string uid, string cn, string storeroom = "S1", string amount = "1", string extra = "")
        {
            return "<PRODUCT UniqueID=\"" + uid + "\">" + (cn == null ? "" : "<CATALOGUENUMBER>" + cn + "</CATALOGUENUMBER>")
                + "<NAME>" + uid + " name</NAME><AMOUNTINSTORE>" + amount + "</AMOUNTINSTORE><STOREROOM UniqueID=\"" + storeroom + "\"/>" + extra + "</PRODUCT>";
        }

        /// <summary>
        /// The async path runs on a pool thread and is blocked on with Result, so both variants
        /// return the finish state for the same record element name.
        /// </summary>
        static EnumFinishState Run(Importer importer, bool async, string name = "PRODUCT")
        {
            return async ? Task.Run(() => importer.ImportAsync(name)).Result : importer.Import(name);
        }

        Product Product(string uid)
        {
            return (Product)_shop.Find("Product", uid);
        }

        /// <summary>
        /// Each error row becomes "externalID: identity", the form the assertions compare against,
        /// such as "P2: cn=A, Duplicate UID: 'P1'".
        /// </summary>
        string[] ErrorIdentities()
        {
            return _errors.ReadErrors().Rows.Cast<DataRow>().Select(r => r["strExternalID"] + ": " + r["ProtocolIdentity"]).ToArray();
        }

        /// <summary>
        /// Imports the same three changes into two shops that both hold P1, one with the batch
        /// change reader on and one without. Both shops must end with identical names, and P1 must
        /// end with the new amount 3.
        /// </summary>
        [Fact]
        public void BatchChangeReaderGivesTheSameStoreAsTheChangeReader()
        {
            Shop other = new Shop();
            try
            {
                string[] records = { P("P1", "A", amount: "3"), P("P2", "B"), P("P3", "C") };
                foreach (Shop shop in new[] { _shop, other })
                {
                    // The second shop starts with no storerooms, so it gets its own main S1 before
                    // P1 is added to it.
                    if (shop == other)
                        shop.Add("Storeroom", "S1", "NAME", "Main", "ISMAIN", "1");
                    shop.Add("Product", "P1", "CATALOGUENUMBER", "A", "STOREROOM", "S1");
                }
                Importer batch = _shop.Importer(_shop.File("Mode=\"changes\"", records), "Products");
                batch.BatchChangeReaderEnabled = true;
                batch.Import("PRODUCT");
                other.Importer(other.File("Mode=\"changes\"", records), "Products").Import("PRODUCT");

                Assert.Equal(new[] { "P1", "P2", "P3" }, _shop.UniqueIDs("Product"));
                Assert.Equal(other.NamesByUniqueID("Product"), _shop.NamesByUniqueID("Product"));
                Assert.Equal(3, Product("P1").AmountInStore);
            }
            finally
            {
                other.Dispose();
            }
        }

        /// <summary>
        /// Four stock objects are added and three are backdated three months. With
        /// ImportChangeLimitCount at 1 the test expects OriginalCountInDB to be 3 rather than all
        /// four. It still expects OLD2, named in the file, to be updated and X to be added.
        /// </summary>
        [Fact]
        public void StockFileAboveTheLimitReadsRecentAndNamedObjects()
        {
            foreach (string uid in new[] { "OLD1", "OLD2", "OLD3", "NEW" })
                _shop.Add("Stock", uid, "AMOUNT", "1");
            foreach (string uid in new[] { "OLD1", "OLD2", "OLD3" })
                _shop.SetSystem(uid, "datCreatedOn", DateTime.Now.AddMonths(-3));
            UserData userData = new UserData();
            userData.ActionParams["ImportChangeLimitCount"] = 1;
            string file = _shop.File("Mode=\"changes\"", "<STOCK UniqueID=\"OLD2\"><AMOUNT>7</AMOUNT></STOCK>", "<STOCK UniqueID=\"X\"><AMOUNT>2</AMOUNT></STOCK>");
            Importer importer = _shop.Importer(file, "Stock", userData);

            importer.Import("STOCK");

            Assert.Equal(3, importer.RecordCounts.OriginalCountInDB);
            Assert.Equal(new[] { "NEW", "OLD1", "OLD2", "OLD3", "X" }, _shop.UniqueIDs("Stock"));
            Assert.Equal("7", _shop.Find("Stock", "OLD2").GetPropertyText("AMOUNT"));
        }

        /// <summary>
        /// P2 reuses catalogue number A, which P1 already holds. P2 is rejected while P1 and P3 are
        /// saved, so the finish state is WITHERRORS and the error row names P1.
        /// </summary>
        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void DuplicateCatalogueNumberIsAnErrorNamingTheDuplicate(bool async)
        {
            _shop.Add("Product", "P1", "CATALOGUENUMBER", "A", "STOREROOM", "S1");
            string file = _shop.File("Mode=\"all\"", P("P1", "A"), P("P2", "A"), P("P3", "C"));

            Assert.Equal(EnumFinishState.WITHERRORS, Run(_shop.Importer(file, "Products"), async));

            Assert.Equal(new[] { "P1", "P3" }, _shop.UniqueIDs("Product"));
            Assert.Equal(new[] { "P2: cn=A, Duplicate UID: 'P1'" }, ErrorIdentities());
        }

        /// <summary>
        /// A draft holding catalogue number A does not block the new P2 with that number, and after
        /// a successful import only P2 remains.
        /// </summary>
        [Fact]
        public void DraftWithTheCatalogueNumberIsDeleted()
        {
            _shop.Add("Product", "D1", "CATALOGUENUMBER", "A");
            _shop.SetSystem("D1", "bitIsDraft", true);

            Assert.Equal(EnumFinishState.SUCCESS, _shop.Importer(_shop.File("Mode=\"changes\"", P("P2", "A")), "Products").Import("PRODUCT"));

            Assert.Equal(new[] { "P2" }, _shop.UniqueIDs("Product"));
        }

        /// <summary>
        /// P1 and P2 exchange numbers A and B in one file. Both must end with their new numbers and
        /// no error rows, even though each new number is still held by the other product when the
        /// file is read.
        /// </summary>
        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void ProductsSwappingCatalogueNumbersBothEndWithTheirNewNumbers(bool async)
        {
            _shop.Add("Product", "P1", "CATALOGUENUMBER", "A");
            _shop.Add("Product", "P2", "CATALOGUENUMBER", "B");

            Run(_shop.Importer(_shop.File("Mode=\"changes\"", P("P1", "B"), P("P2", "A")), "Products"), async);

            Assert.Equal("B", Product("P1").CatalogueNumber);
            Assert.Equal("A", Product("P2").CatalogueNumber);
            Assert.Empty(ErrorIdentities());
        }

        /// <summary>
        /// With duplicates from different storerooms allowed, P2 from branch S2 with amount 3 is
        /// merged into stored P1 (S1, amount 5) rather than saved on its own. P1 ends with 5 + 3 =
        /// 8 and one storeroom entry each for S1 and S2.
        /// </summary>
        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void DuplicateFromAnotherStoreroomAddsItsAmountToTheStoredProduct(bool async)
        {
            _shop.Add("Product", "P1", "CATALOGUENUMBER", "A", "STOREROOM", "S1", "AMOUNTINSTORE", "5");
            Importer importer = _shop.Importer(_shop.File("Mode=\"changes\"", P("P2", "A", "S2", "3")), "Products");
            importer.AllowDuplicateCatalogueNumberFromDifferentStorerooms = true;

            Assert.Equal(EnumFinishState.SUCCESS, Run(importer, async));

            Product p1 = Product("P1");
            Assert.Equal(8, p1.AmountInStore);
            // Entries are sorted as strings so the comparison does not depend on the order the
            // collection holds them in.
            Assert.Equal(new[] { "S1:5", "S2:3" }, p1.ProductInStorerooms.Items.Select(i => i.StoreroomUniqueID + ":" + i.Amount).OrderBy(s => s));
            Assert.Equal(new[] { "P1" }, _shop.UniqueIDs("Product"));
            Assert.Empty(ErrorIdentities());
        }

        /// <summary>
        /// Same merge, but here the record carries P1's own UID in bind mode. S2's amount of 3 is
        /// added beside S1's 5, again giving 8.
        /// </summary>
        [Fact]
        public void StoredProductFromAnotherStoreroomGetsThatStoreroomsAmountBesideItsOwn()
        {
            _shop.Add("Product", "P1", "CATALOGUENUMBER", "A", "STOREROOM", "S1", "AMOUNTINSTORE", "5");
            Importer importer = _shop.Importer(_shop.File("Mode=\"bind\"", P("P1", "A", "S2", "3")), "Products");
            importer.AllowDuplicateCatalogueNumberFromDifferentStorerooms = true;

            Assert.Equal(EnumFinishState.SUCCESS, importer.Import("PRODUCT"));

            Product p1 = Product("P1");
            Assert.Equal(8, p1.AmountInStore);
            Assert.Equal(new[] { "S1:5", "S2:3" }, p1.ProductInStorerooms.Items.Select(i => i.StoreroomUniqueID + ":" + i.Amount).OrderBy(s => s));
        }

        /// <summary>
        /// When the duplicate comes from main storeroom S1, stored P1 in S2 takes the incoming name
        /// and its amount rises from 5 by 4 to 9, yet its own storeroom stays S2.
        /// </summary>
        [Fact]
        public void DuplicateFromTheMainStoreroomClonesItsValuesOntoTheStoredProduct()
        {
            _shop.Add("Product", "P1", "CATALOGUENUMBER", "A", "STOREROOM", "S2", "AMOUNTINSTORE", "5", "NAME", "Old");
            Importer importer = _shop.Importer(_shop.File("Mode=\"changes\"", P("P2", "A", "S1", "4")), "Products");
            importer.AllowDuplicateCatalogueNumberFromDifferentStorerooms = true;

            importer.Import("PRODUCT");

            Product p1 = Product("P1");
            Assert.Equal("P2 name", p1.Name);
            Assert.Equal(9, p1.AmountInStore);
            Assert.Equal("S2", p1.Storeroom.UniqueID);
        }

        /// <summary>
        /// Records without a catalogue number produce error rows identified by EAN when the record
        /// has one, otherwise by name. P3, which has a number, adds no row.
        /// </summary>
        [Fact]
        public void ProductWithoutCatalogueNumberIsNamedByEanElseByName()
        {
            string file = _shop.File("Mode=\"all\"", P("P1", null, extra: "<EAN>8590001</EAN>"), P("P2", null), P("P3", "C"));

            Assert.Equal(EnumFinishState.WITHERRORS, _shop.Importer(file, "Products").Import("PRODUCT"));

            Assert.Equal(new[] { "P1: P1 name, EAN=8590001", "P2: P2 name, name=P2 name" }, ErrorIdentities());
        }

        /// <summary>
        /// With both picture-list switches on, each picture path from the file keeps only its file
        /// name and is placed under FileDirectory, whether it named a folder or not. The saved
        /// product's pictures can then be re-rooted again under another folder.
        /// </summary>
        [Fact]
        public void PictureListOfTheImportedObjectsReRootedInTheFileDirectory()
        {
            string file = _shop.File("Mode=\"changes\"", P("P1", "A", extra: "<PICTURES><PICTURE>c:/img/a.jpg</PICTURE><PICTURE>b.png</PICTURE></PICTURES>"));
            Importer importer = _shop.Importer(file, "Products");
            importer.CreatePictureList = true;
            importer.AddToPictureListEnabled = true;
            importer.FileDirectory = "/data/pictures";

            importer.Import("PRODUCT");

            Assert.Equal(new[] { "/data/pictures/a.jpg", "/data/pictures/b.png" }, importer.PicturesInfos.Select(p => p.Path));
            Product p1 = Product("P1");
            // Product("P1") afterwards loads through a new core, so the assertion sees only what
            // Save wrote.
            p1.ReUpdateFilePaths("/data/saved");
            p1.Save();
            Assert.Equal(new[] { "/data/saved/a.jpg", "/data/saved/b.png" }, Product("P1").GetPictureInfos().Select(p => p.Path));
        }

        /// <summary>
        /// Runs three imports: account A2 reusing login jan of A1, order O2 pointing at original
        /// order O9 that does not exist, and a discount whose UniqueID X equals the external ID set
        /// on D1.
        /// </summary>
        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void AccountOrderAndDiscountErrors(bool async)
        {
            _shop.Add("Account", "A1", "USERNAME", "jan");
            _shop.Add("Discount", "D1", "NAME", "Old");
            _shop.SetSystem("D1", "strExternalID", "X");

            Run(_shop.Importer(_shop.File("Mode=\"changes\"", "<ACCOUNT UniqueID=\"A2\"><USERNAME>jan</USERNAME></ACCOUNT>"), "Accounts"), async, "ACCOUNT");
            Importer orders = _shop.Importer(_shop.File("Mode=\"changes\"", "<ORDER UniqueID=\"O2\"><DOCUMENTNUMBER>2024-7</DOCUMENTNUMBER><ORIGINALORDER UniqueID=\"O9\"/></ORDER>"), "Orders");
            Run(orders, async, "ORDER");
            // The discount file runs under ACTIONDISCOUNT instead of the default IMPORT action.
            Run(_shop.Importer(_shop.File("Mode=\"changes\"", "<DISCOUNT UniqueID=\"X\"><NAME>New</NAME></DISCOUNT>"), "Discounts", actionName: "ACTIONDISCOUNT"), async, "DISCOUNT");

            // Only the account and order rows are expected; the discount adds no error.
            Assert.Equal(new[] { "A2: A2, Login='jan', Duplicate UID: 'A1'", "O2: O2, DocNum='2024-7', OrderUID: O9" }, ErrorIdentities());
            Assert.Equal(new[] { "O9" }, orders.MissingOrderUIDs);
            // Only one discount remains, listed under X with the new name, so the record did not
            // add a second discount beside D1.
            Assert.Equal("X=New", _shop.NamesByUniqueID("Discount"));
        }

        /// <summary>
        /// The three products use storerooms S1, S1 and S2, so the second S1 lookup can come from
        /// the object cache. The test expects at least three gets and one hit, and the same counts
        /// written to the core's log.
        /// </summary>
        [Fact]
        public void ProductImportCachesLookedUpStorerooms()
        {
            System.IO.StringWriter log = new System.IO.StringWriter();
            _shop.Core.Logger = new CoreLogger(log);
            string file = _shop.File("Mode=\"changes\"", P("P1", "A"), P("P2", "B"), P("P3", "C", "S2"));

            _shop.Importer(file, "Products").Import("PRODUCT");

            Assert.True(_shop.Core.ContainerGetCount >= 3);
            Assert.True(_shop.Core.ContainerHitCount >= 1);
            Assert.Contains(string.Format("ISObjectCaching - count of get: {0}, count of hit: {1}", _shop.Core.ContainerGetCount, _shop.Core.ContainerHitCount), log.ToString());
        }
    
        /// <summary>
        /// After two mode-all imports only the objects named in the files remain: C2 for
        /// categorizations, and R and L3 for levels, with no error rows.
        /// </summary>
        [Fact]
        public void LastDepartmentAndCategorizationAreDeletedOnlyAfterTheirReplacementsAreAdded()
        {
            _shop.Add("Level", "R", "NAME", "Root");
            _shop.Add("Level", "L1", "NAME", "Old", "PARENT", "R");
            _shop.Add("Level", "L2", "NAME", "New", "PARENT", "R");
            _shop.Add("Product", "P1", "CATALOGUENUMBER", "A");
            _shop.Add("Categorization", "C1", "PRODUCT", "P1", "LEVEL", "L1");
            // The categorization file runs first, so C1 is already replaced by C2 when the level
            // file removes L1 and L2.
            _shop.Importer(_shop.File("Mode=\"all\"", "<CATEGORIZATION UniqueID=\"C2\"><PRODUCT UniqueID=\"P1\"/><LEVEL UniqueID=\"L2\"/></CATEGORIZATION>"), "Categorizations").Import("CATEGORIZATION");
            _shop.Importer(_shop.File("Mode=\"all\"", "<LEVEL UniqueID=\"R\"><NAME>Root</NAME></LEVEL>", "<LEVEL UniqueID=\"L3\"><NAME>Third</NAME><PARENT UniqueID=\"R\"/></LEVEL>"), "Levels").Import("LEVEL");

            Assert.Equal(new[] { "C2" }, _shop.UniqueIDs("Categorization"));
            Assert.Equal(new[] { "L3", "R" }, _shop.UniqueIDs("Level"));
            Assert.Empty(ErrorIdentities());
        }

        /// <summary>
        /// A second price for the same product, price list, currency and minimum amount is reported
        /// with all four of these in its identity.
        /// </summary>
        [Fact]
        public void DuplicatePriceErrorNamesPriceListCurrencyAndAmount()
        {
            _shop.Add("Product", "P1", "CATALOGUENUMBER", "A");
            _shop.Add("PriceList", "PL", "NAME", "Retail");
            _shop.Add("Currency", "CZK", "NAME", "Koruna");
            _shop.Add("Price", "R1", "PRODUCT", "P1", "PRICELIST", "PL", "CURRENCY", "CZK", "MINAMOUNT", "1");
            string record = "<PRICE UniqueID=\"R2\"><PRODUCT UniqueID=\"P1\"/><PRICELIST UniqueID=\"PL\"/><CURRENCY UniqueID=\"CZK\"/><MINAMOUNT>1</MINAMOUNT></PRICE>";

            _shop.Importer(_shop.File("Mode=\"changes\"", record), "Prices").Import("PRICE");

            Assert.Equal(new[] { "R2: R2, PriceListUID: PL, CurrencyUID: CZK, MinAmount: 1" }, ErrorIdentities());
        }
    }
}
