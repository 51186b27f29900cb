/*
 * Loads one fixed exchange file through the document holder in three modes and checks that the
 * records come back alike. Client mode is expected to copy the records to a temp file in a fixed
 * folder under the user temp path. Server mode places that copy beside the data file, and standard
 * mode keeps an ordinary XML document. Each test writes its file into a per-test folder removed on
 * dispose, and the client test also checks that Release deletes its temp copy.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Xml;
using Quaretix.InShop.DataExchange;
using Xunit;

namespace Quaretix.InShop.DataExchange.Tests
{
    public class XmlDocumentHolderTests : IDisposable
    {
        readonly string _dir = Path.Combine(Path.GetTempPath(), "xdh" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// Folder where client mode is expected to put its temp copy; tests find their own copy
        /// there by the data file's name.
        /// </summary>
        static readonly string ClientTempDir = Path.Combine(Path.GetTempPath(), @"Quaretix\IS4\Temp\import");

        public XmlDocumentHolderTests()
        {
            Directory.CreateDirectory(_dir);
        }

        public void Dispose()
        {
            Directory.Delete(_dir, true);
        }

        string WriteFile(string name)
        {
            string file = Path.Combine(_dir, name);
            // Three PRODUCT records with a comment between the first two, P2's name in non-ASCII
            // text and P3 without a VersionID. The comment lets the tests see which modes treat it
            // as a node.
            File.WriteAllText(file,
                "<?xml version=\"1.0\" encoding=\"utf-8\"?>\n<DATA Mode=\"all\" ImportType=\"normal\">\n" +
                "  <PRODUCT UniqueID=\"P1\" VersionID=\"3\"><NAME>Chair</NAME><STOREROOM UniqueID=\"S1\"/></PRODUCT>\n" +
                "  <!-- a comment between the records -->\n" +
                "  <PRODUCT UniqueID=\"P2\" VersionID=\"1\"><NAME>Table \u010derven\u00fd</NAME></PRODUCT>\n" +
                "  <PRODUCT UniqueID=\"P3\"><NAME>Lamp</NAME></PRODUCT>\n</DATA>\n");
            return file;
        }

        static string[] TempFiles(string dir, string name)
        {
            // Matches files starting with the data file's base name, so a test sees only copies of
            // its own GUID-named file; a missing folder counts as no files.
            return Directory.Exists(dir) ? Directory.GetFiles(dir, Path.GetFileNameWithoutExtension(name) + "*.xml") : new string[0];
        }

        [Fact]
        public void ClientModeKeepsRecordsInTempFileAndReadsThemBackByIndex()
        {
            string file = WriteFile("client" + Guid.NewGuid().ToString("N") + ".xml");
            XmlDocumentHolder holder = new XmlDocumentHolder(file, true, false);
            holder.Load(file);

            Assert.False(holder.IsStandardDocument);
            Assert.Equal("DATA", holder.DocumentElement.Name);
            // Three records although the root also holds a comment, so the comment is not counted
            // here.
            Assert.Equal(3, holder.RecordNodes.Count);
            Assert.Single(TempFiles(ClientTempDir, file));

            XmlNode second = holder.getNode(1);
            Assert.Equal("PRODUCT", second.Name);
            Assert.Equal("P2", second.Attributes["UniqueID"].Value);
            Assert.Equal("Table \u010derven\u00fd", second.SelectSingleNode("NAME").InnerText);
            Assert.Equal("S1", holder.getNode(0).SelectSingleNode("STOREROOM").Attributes["UniqueID"].Value);
            Assert.Equal("P3", holder.getNode(2).Attributes["UniqueID"].Value);
            // The list is enumerated twice to show it yields the same records on each pass.
            XmlNodeList records = holder.RecordNodes;
            Assert.Equal(new[] { "P1", "P2", "P3" }, records.Cast<XmlNode>().Select(n => n.Attributes["UniqueID"].Value));
            Assert.Equal(3, records.Count);
            Assert.Equal(new[] { "P1", "P2", "P3" }, records.Cast<XmlNode>().Select(n => n.Attributes["UniqueID"].Value));
            Assert.Equal(3, holder.RootNode.ChildNodes.Count);

            // After releaseNode(0), getNode(0) returns null; the other indexes are not checked
            // afterwards.
            holder.releaseNode(0);
            Assert.Null(holder.getNode(0));

            holder.Release();
            Assert.Empty(TempFiles(ClientTempDir, file));
        }

        [Fact]
        public async Task ServerModeKeepsTempFileBesideDataFileAndAsyncFormsGiveTheSame()
        {
            string file = WriteFile("server" + Guid.NewGuid().ToString("N") + ".xml");
            XmlDocumentHolder holder = new XmlDocumentHolder(file, true, true);
            await holder.LoadAsync(file);
            // Queried with the lower-case name mode, unlike Mode in the standard test, and still
            // expected to yield all.
            Assert.Equal("all", ((XmlElement)holder.RootNode).GetAttribute("mode"));
            Assert.Equal(3, holder.RootNode.ChildNodes.Count);

            // The predicate excludes the data file itself, which shares the folder and the name
            // prefix, leaving exactly one temp copy.
            Assert.Single(TempFiles(_dir, file), f => f != file);
            Assert.Equal(3, (await holder.GetRecordNodesAsync()).Count);
            XmlNode first = await holder.getNodeAsync(0);
            Assert.Equal("P1", first.Attributes["UniqueID"].Value);
            Assert.Equal("3", first.Attributes["VersionID"].Value);
            Assert.Equal("Lamp", (await holder.getNodeAsync(2)).SelectSingleNode("NAME").InnerText);
            holder.Release();
        }

        [Fact]
        public void StandardDocumentHoldsTheSameRecords()
        {
            string file = WriteFile("standard" + Guid.NewGuid().ToString("N") + ".xml");
            XmlDocumentHolder holder = new XmlDocumentHolder(file, false, false);
            holder.Load(file);

            Assert.True(holder.IsStandardDocument);
            Assert.Equal("all", holder.DocumentElement.GetAttribute("Mode"));
            Assert.Equal("P2", holder.getNode(2).Attributes["UniqueID"].Value);
            // In standard mode index 1 is the comment, so P2 sits at index 2, whereas client
            // mode's getNode(1) is P2.
            Assert.Equal(XmlNodeType.Comment, holder.getNode(1).NodeType);
        }
    }
}
