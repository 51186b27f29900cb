/*
 * Builds a business core from Config/BusinessConfig.xml next to the executable and creates the
 * error table named EXAMPLE. It then imports products.xml with the "Products" config of
 * Config/ExchangeConfig.xml and exports every PRODUCT object back out with the same config. Each
 * step's result and the exported XML are printed.
 */
using System;
using System.IO;
using Quaretix.InShop.BusinessLayer;
using Quaretix.InShop.BusinessLayer.DataExchangeConfig;
using Quaretix.InShop.DataExchange;

namespace Quaretix.InShop.DataExchange.Example
{
    /// <summary>
    /// Imports products.xml into a shop on the stand-in database and exports the shop's products to products-export.xml.
    /// </summary>
    public static class Program
    {
        public static int Main()
        {
            string dir = AppDomain.CurrentDomain.BaseDirectory;
            string exchangeConfig = Path.Combine(dir, "Config", "ExchangeConfig.xml");
            BusinessCore core = new BusinessCore(new DBEngine(), new CoreConfig(Path.Combine(dir, "Config", "BusinessConfig.xml")));
            new ImportErrorTable(core, "EXAMPLE").Create();

            Importer importer = new Importer(core);
            importer.DataFile = Path.Combine(dir, "products.xml");
            importer.ActionName = "PRODUCTS";
            importer.ExchConfig = new ExchConfig(exchangeConfig, "Products");
            Console.WriteLine("Import: " + importer.Import("PRODUCT") + ", added " + importer.RecordCounts.AddedCount);

            Exporter exporter = new Exporter(core);
            exporter.ExportConfig = exchangeConfig;
            exporter.ActiveNode = "Products";
            // The inputs are read from the executable's directory, but the export is written to
            // the current working directory. The two differ when the program is started from
            // elsewhere.
            exporter.OutputFile = Path.Combine(Directory.GetCurrentDirectory(), "products-export.xml");
            Console.WriteLine("Export: " + exporter.ExportAll("PRODUCT") + ", " + exporter.OutputCount + " products to " + exporter.OutputFile);
            // This reads back the whole file that ExportAll just wrote, so the printed XML is
            // exactly what was exported.
            Console.WriteLine(File.ReadAllText(exporter.OutputFile));
            return 0;
        }
    }
}
