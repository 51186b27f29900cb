// STAND-IN for GotDotNet's XPathReader (not served by any registry): a forward-only reader over System.Xml.XmlReader
// that stops on the elements matched by a simple location path. A path is a list of steps from the root, each step
// an element name or '*', so "/*/*" matches the children of the root element.
using System;
using System.Threading.Tasks;
using System.Xml;

namespace GotDotNet.XPath
{
    public class XPathReader : XmlReader
    {
        private readonly XmlReader _reader;
        private readonly string[] _steps;

        public XPathReader(string fileName, string path) : this(fileName, path, new XmlReaderSettings())
        {
        }

        public XPathReader(string fileName, string path, XmlReaderSettings settings)
        {
            _steps = path.Trim('/').Split('/');
            _reader = XmlReader.Create(fileName, settings);
        }

        /// <summary>
        /// True where the reader stands on an element that the path matches.
        /// </summary>
        public bool Match()
        {
            if (_reader.NodeType != XmlNodeType.Element || _reader.Depth != _steps.Length - 1)
                return false;
            string last = _steps[_steps.Length - 1];
            return last == "*" || last == _reader.Name;
        }

        /// <summary>
        /// Moves to the next element that the path matches; with skipCurrent false, the element the reader stands on
        /// counts where it matches (as after ReadOuterXml, which leaves the reader on the node after the record).
        /// </summary>
        public bool ReadUntilMatch(bool skipCurrent)
        {
            if (_reader.NodeType == XmlNodeType.Attribute)
                _reader.MoveToElement();
            if (!skipCurrent && Match())
                return true;
            while (_reader.Read())
            {
                if (Match())
                    return true;
            }
            return false;
        }

        public async Task<bool> ReadUntilMatchAsync(bool skipCurrent)
        {
            if (_reader.NodeType == XmlNodeType.Attribute)
                _reader.MoveToElement();
            if (!skipCurrent && Match())
                return true;
            while (await _reader.ReadAsync())
            {
                if (Match())
                    return true;
            }
            return false;
        }

        public override XmlNodeType NodeType { get { return _reader.NodeType; } }
        public override string LocalName { get { return _reader.LocalName; } }
        public override string Name { get { return _reader.Name; } }
        public override string NamespaceURI { get { return _reader.NamespaceURI; } }
        public override string Prefix { get { return _reader.Prefix; } }
        public override string Value { get { return _reader.Value; } }
        public override int Depth { get { return _reader.Depth; } }
        public override string BaseURI { get { return _reader.BaseURI; } }
        public override bool IsEmptyElement { get { return _reader.IsEmptyElement; } }
        public override int AttributeCount { get { return _reader.AttributeCount; } }
        public override bool EOF { get { return _reader.EOF; } }
        public override ReadState ReadState { get { return _reader.ReadState; } }
        public override XmlNameTable NameTable { get { return _reader.NameTable; } }
        public override XmlReaderSettings Settings { get { return _reader.Settings; } }
        public override string GetAttribute(string name) { return _reader.GetAttribute(name); }
        public override string GetAttribute(string name, string namespaceURI) { return _reader.GetAttribute(name, namespaceURI); }
        public override string GetAttribute(int i) { return _reader.GetAttribute(i); }
        public override bool MoveToAttribute(string name) { return _reader.MoveToAttribute(name); }
        public override bool MoveToAttribute(string name, string ns) { return _reader.MoveToAttribute(name, ns); }
        public override bool MoveToFirstAttribute() { return _reader.MoveToFirstAttribute(); }
        public override bool MoveToNextAttribute() { return _reader.MoveToNextAttribute(); }
        public override bool MoveToElement() { return _reader.MoveToElement(); }
        public override bool ReadAttributeValue() { return _reader.ReadAttributeValue(); }
        public override bool Read() { return _reader.Read(); }
        public override Task<bool> ReadAsync() { return _reader.ReadAsync(); }
        public override Task<string> GetValueAsync() { return _reader.GetValueAsync(); }
        public override string ReadOuterXml() { return _reader.ReadOuterXml(); }
        public override Task<string> ReadOuterXmlAsync() { return _reader.ReadOuterXmlAsync(); }
        public override XmlNodeType MoveToContent() { return _reader.MoveToContent(); }
        public override Task<XmlNodeType> MoveToContentAsync() { return _reader.MoveToContentAsync(); }
        public override string LookupNamespace(string prefix) { return _reader.LookupNamespace(prefix); }
        public override void ResolveEntity() { _reader.ResolveEntity(); }
        public override void Close() { _reader.Close(); }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
                _reader.Dispose();
            base.Dispose(disposing);
        }
    }
}
