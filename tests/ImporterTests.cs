using System;
using System.Data;
using System.Threading.Tasks;
using Quaretix.InShop.BusinessLayer;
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

        static string M(string uid, string name, string extra = "")
        {
            return "<MANUFACTURER UniqueID=\"" + uid + "\" VersionID=\"1\"" + extra + "><NAME>" + name + "</NAME><COUNTRY>CZ</COUNTRY></MANUFACTURER>";
        }

        [Fact]
        public void AllModeEditsAddsAndDeletes()
        {
            _shop.Add("Manufacturer", "M1", "NAME", "Old");
            _shop.Add("Manufacturer", "M2", "NAME", "Gone");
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
    }
}
