using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Xml;
using GotDotNet.XPath;
using System.IO;
using System.Threading.Tasks;
using Quaretix.InShop.DataConnectors;

namespace Quaretix.InShop.DataExchange
{
	// kolekce indexu do zdrojoveho souboru (pro partial fill)
	internal class XmlCopyStoreList : List<FilePosition>
	{
        /// <summary>
        /// Largest number of adjacent records that one load reads and caches; for example,
        /// getString(0) over 250 adjacent records fills Source for indexes 0 to 99.
        /// </summary>
        const int BATCH_LOAD_LENGTH = 100;

        string fileName;
        bool ServerMode;
		/// <summary>
		/// When set, this stream is shared by every Add call; when null, each Add opens and
		/// disposes its own append stream.
		/// </summary>
		FileStream _openedFile;
        TextWriter _textWriter;
        bool _batchDisabled = false; // rozbatchovani - inkrementovani by nemuselo drzet pri vkladani zaznamu do tabulky vse live
        /// <summary>
        /// Index of the last record cached by the latest batch load, or -1 before any load;
        /// ReleasePreviousBatch walks back from here.
        /// </summary>
        int _lastBatchIndex = -1;

		/// <summary>
		/// The temporary file name is the source's base name plus a yyyyMMddhhmmss timestamp and
		/// ".xml". In server mode it sits beside the source file; otherwise it goes under the user
		/// temp path. Any existing file with that name is deleted first. Only non-server mode opens
		/// the write stream here; in server mode Load opens it.
		/// </summary>
		internal XmlCopyStoreList(string FileName, bool ServerMode)
		{
            this.ServerMode = ServerMode;

            string tempDir;
            if (ServerMode)
            {
                tempDir = System.IO.Path.GetDirectoryName(FileName);
            }
            else
            {
                tempDir = System.IO.Path.Combine(System.IO.Path.GetTempPath(), @"Quaretix\IS4\Temp\import");
                if (!System.IO.Directory.Exists(tempDir)) System.IO.Directory.CreateDirectory(tempDir);
            }          

            var tempFileName = System.IO.Path.GetFileNameWithoutExtension(FileName);
            tempFileName += DateTime.Now.ToString("yyyyMMddhhmmss") + ".xml";
			fileName = System.IO.Path.Combine(tempDir, tempFileName);
			if (System.IO.File.Exists(fileName)) System.IO.File.Delete(fileName);
			
			if (!ServerMode) CreateAndOpenFile(false); 
		}
																
		/// <summary>
		/// FileMode.Append creates the file if it is missing and starts at its end, so recorded
		/// offsets continue from the current length. FileShare.Read lets the read streams open
		/// while this stream stays open.
		/// </summary>
		public void CreateAndOpenFile(bool useAsync)
		{
			_openedFile = new FileStream(fileName, FileMode.Append, FileAccess.Write, FileShare.Read, 4096, useAsync);
			_textWriter = new StreamWriter(_openedFile, Encoding.UTF8);
		}
		
		/// <summary>
		/// Without a shared stream, each call opens, writes to and disposes an append stream of its
		/// own, so the offsets still come from the real end of the file.
		/// </summary>
		public void Add(string value)
		{
			FilePosition objPos = new FilePosition();
                        if (_openedFile == null)
                        {
                            using (FileStream fs = new FileStream(fileName, FileMode.Append, FileAccess.Write))
                            using (TextWriter tr = new StreamWriter(fs, Encoding.UTF8))
                            {
                                Add(value, objPos, fs, tr);
                            }
                        }
                        else
                        {
                            Add(value, objPos, _openedFile, _textWriter);
                        }
		}

        public async Task AddAsync(string value)
        {
            FilePosition objPos = new FilePosition();
            if (_openedFile == null)
            {
                using (FileStream fs = new FileStream(fileName, FileMode.Append, FileAccess.Write, FileShare.Read, 4096, true))
                using (TextWriter tr = new StreamWriter(fs, Encoding.UTF8))
                {
                    await AddAsync(value, objPos, fs, tr);
                }
            }
            else
            {
                await AddAsync(value, objPos, _openedFile, _textWriter);
            }
        }

        /// <summary>
        /// Flush must run before FinishIndex is read, because StreamWriter buffers; without it
        /// fs.Position would not move. For example, at offset 120 a 9-byte ASCII record gives
        /// StartIndex 120 and FinishIndex 129.
        /// </summary>
        void Add(string value, FilePosition position, FileStream fs, TextWriter tr)
        {
            position.StartIndex = fs.Position;

            tr.Write(value);
            tr.Flush();

            position.FinishIndex = fs.Position;

            base.Add(position);
        }

        /// <summary>
        /// Async twin of the writer above, with the same flush-before-read order for the offsets.
        /// </summary>
        async Task AddAsync(string value, FilePosition position, FileStream fs, TextWriter tr)
        {
            position.StartIndex = fs.Position;

            await tr.WriteAsync(value);
            await tr.FlushAsync();

            position.FinishIndex = fs.Position;

            base.Add(position);
        }

		/// <summary>
		/// In server mode the temporary file is left in place. Otherwise the handles are closed
		/// first so the delete can succeed, and any delete error is ignored.
		/// </summary>
		public void DeleteFile()
		{
			if (!ServerMode)
			{
				UnlockFile();
				try
				{
					System.IO.File.Delete(fileName);
				}
				catch (Exception)
				{
				}
			}
		}

		/// <summary>
		/// Closing the writer also closes the stream under it, so the second close is wrapped in a
		/// try block. Both fields are set to null so later Add calls open their own streams.
		/// </summary>
		void UnlockFile()
		{
			if (_textWriter != null)
			{
				try
				{
					_textWriter.Close();
					_textWriter.Dispose();
					_textWriter = null;
				}
				catch
				{ }
			}

			if (_openedFile != null)
			{
				try
				{
					try
					{
						_openedFile.Close();
						_openedFile.Dispose();
					}
					catch
					{ }
				}
				finally
				{
					_openedFile = null;
				}
			}
		}

		/// <summary>
		/// A null entry, as set by releaseNode, gives null. Cached text is returned without
		/// touching the file. Otherwise the previous batch's cache is cleared, unless batching has
		/// been switched off, and a new batch is read starting at this index.
		/// </summary>
		public string getString(int index)
		{
			if (this[index] == null) return null;
			string result = string.Empty;

            if (this[index].Source == null)
            {
                if (!_batchDisabled)
				{
					ReleasePreviousBatch();
				}
				result = LoadXmlSource(index);
			}
			else result = this[index].Source;
			return result;
		}


        /// <summary>
        /// Opens a new read stream, seeks to the first record's start and reads the following
        /// records in order while each one begins exactly where the last one ended. The loop stops
        /// at the end of the list, at a released or already cached entry, or at a gap. For example,
        /// with records at [0,10), [10,25) and [30,40), loading index 0 caches records 0 and 1,
        /// finds 25≠30 and switches batching off for good. From then on, each call reads one record
        /// and caches nothing.
        /// </summary>
        string LoadXmlSource(int index)
        {
            string result = string.Empty;
            byte[] myBuffer = new byte[16384];

            using (FileStream fs = new FileStream(fileName, FileMode.Open, FileAccess.Read, System.IO.FileShare.Read))
            using (StreamReader tr = new StreamReader(fs, Encoding.UTF8))
            {
                long prevPosition = -1;
                for (int i = 0; i < BATCH_LOAD_LENGTH; i++)
                {
					if (!(index + i < this.Count)) { break; }
                    FilePosition position = this[index + i];
                    if (position == null || position.Source != null) { break; }

                    if (prevPosition == -1) fs.Position = position.StartIndex;
                    else if (prevPosition != position.StartIndex) { _batchDisabled = true; break; }

                    // Records longer than the 16384-byte shared buffer get an array of their own;
                    // only the cnt bytes actually read are decoded.
                    int length = (int)(position.FinishIndex - position.StartIndex);

                    byte[] bytes = myBuffer;
                    if (length > myBuffer.Length) bytes = new byte[length];
                    int cnt = fs.Read(bytes, 0, length);

                    string source = Encoding.UTF8.GetString(bytes, 0, cnt).Trim();
                    if (_batchDisabled) { result = source; break; }

                    // Only the first record's text is returned; the rest sit in Source, ready for
                    // later getString calls.
                    if (i == 0) result = source;

                    position.Source = source;                    
                    
                    prevPosition = position.FinishIndex;
                    _lastBatchIndex = index + i;
                }
            }
            return result;
        }

		/// <summary>
		/// Same batch logic as LoadXmlSource, using async reads; it shares _batchDisabled and
		/// _lastBatchIndex with the sync path.
		/// </summary>
		async Task<string> LoadXmlSourceAsync(int index)
		{
			string result = string.Empty;
			byte[] myBuffer = new byte[16384];

			using (FileStream fs = new FileStream(fileName, FileMode.Open, FileAccess.Read, System.IO.FileShare.Read, 4096, true))
			using (StreamReader tr = new StreamReader(fs, Encoding.UTF8))
			{
				long prevPosition = -1;
				for (int i = 0; i < BATCH_LOAD_LENGTH; i++)
				{
					if (!(index + i < this.Count)) { break; }
					FilePosition position = this[index + i];
					if (position == null || position.Source != null) { break; }

					if (prevPosition == -1) fs.Position = position.StartIndex;
					else if (prevPosition != position.StartIndex) { _batchDisabled = true; break; }

					int length = (int)(position.FinishIndex - position.StartIndex);

					byte[] bytes = myBuffer;
					if (length > myBuffer.Length) bytes = new byte[length];
					int cnt = await fs.ReadAsync(bytes, 0, length);

					string source = Encoding.UTF8.GetString(bytes, 0, cnt).Trim();
					if (_batchDisabled) { result = source; break; }

					if (i == 0) result = source;

					position.Source = source;

					prevPosition = position.FinishIndex;
					_lastBatchIndex = index + i;
			
				}
			}
			return result;
		}



                /// <summary>
                /// Walks backward from _lastBatchIndex, clearing cached text until it reaches a
                /// released or uncached entry. Nothing is cleared while _lastBatchIndex is 0 or -1.
                /// Because the index is not reset, a second call stops at once.
                /// </summary>
                void ReleasePreviousBatch()
                {
                    // uvolni stringy nactene v predchozi davce, nemusi byt uvolnene vsechny (batch obsahuje jen prvni zaznam a posledni dalsiho souboru zaznamu)
                    if (_lastBatchIndex > 0)
                    {
                        for (int i = _lastBatchIndex; i >= 0; i--)
                        {
                            if (this[i] == null || this[i].Source == null) { break; }
                            this[i].Source = null;
                        }
                    }
                }

		/// <summary>
		/// Async twin of getString, following the same null, cache and batch rules.
		/// </summary>
		public async Task<string> getStringAsync(int index)
		{
			if (this[index] == null) return null;

			string result = string.Empty;

			if (this[index].Source == null)
			{
				if (!_batchDisabled)
				{
					ReleasePreviousBatch();
				}
				result = await LoadXmlSourceAsync(index);
			}
			else result = this[index].Source;
			return result;
			
		}


				
		/// <summary>
		/// Closes the writer after loading. Outside server mode it then reopens the file read-only;
		/// that constructor shares the file for reading, so the batch readers can still open it. In
		/// server mode the file is just closed.
		/// </summary>
		internal void LockFile()
		{
			UnlockFile();
			if (!ServerMode && _openedFile == null) _openedFile = new FileStream(fileName, FileMode.Open, FileAccess.Read);
		}
	}

	/// <summary>
	/// Passes each call either to the inherited XmlDataDocument (standard mode) or to _document,
	/// the streaming reader; _isStandardDocument chooses the path.
	/// </summary>
	public class XmlDocumentHolder : XmlDataDocument
    {
        public event ProgressEventHandler OnProgress;        

        private IXmlInshopDocumentReader _document;
		private string _fileName;
        private XmlNode _rootNode;

		private XmlDocumentHolder()
		{
		}

		/// <summary>
		/// With useReader, the XmlDocumentReader constructor reads only the root element's name and
		/// attributes; records are stored only when Load runs. This constructor does not forward
		/// progress events.
		/// </summary>
		public XmlDocumentHolder(string fileName, bool useReader, bool serverMode)
		{
			_fileName = fileName;
			ServerMode = serverMode;
			if (useReader) {
				_isStandardDocument = false;
				_document = new XmlDocumentReader(fileName);
				(_document as XmlDocumentReader).ServerMode = serverMode;
				_rootNode = _document.DocumentElement;
			} else {
				_isStandardDocument = true;
				_document = null;
			}
		}

		bool _isStandardDocument = true;

		/// <summary>
		/// Forwards the reader's progress events through this holder's OnProgress.
		/// </summary>
		public XmlDocumentHolder(IXmlInshopDocumentReader document, bool serverMode)
		{
			_document = document;
			_isStandardDocument = false;
			ServerMode = serverMode;
            document.OnProgress += document_OnProgress;
		}

		public bool ServerMode { get; set; }

        void document_OnProgress(object sender, ProgressEventArgs e)
        {
            if (OnProgress != null) OnProgress(sender, e);
        }

		/// <summary>
		/// Standard mode returns the loaded root's children. Reader mode returns the reader's list,
		/// which is backed by the temporary file.
		/// </summary>
		XmlNodeList getRecordNodes()
		{			
			if (IsStandardDocument)
							return this.DocumentElement.ChildNodes;
			else
                        {
                            return _document.RecordNodes;
                        }
		}

        /// <summary>
        /// Uses the reader's async method only when the reader offers it; otherwise it returns the
        /// sync list.
        /// </summary>
        public async Task<XmlNodeList> getRecordNodesAsync()
        {
            if (IsStandardDocument)
                return this.DocumentElement.ChildNodes;
            if (_document is IAsyncXmlDocumentReader)
                return await ((IAsyncXmlDocumentReader)_document).GetRecordNodesAsync();
            else
                return _document.RecordNodes;
        }

		public bool IsStandardDocument
		{
			get { return _isStandardDocument; }
		}

                /// <summary>
                /// In reader mode, _rootNode is refreshed because the reader's Load replaces its
                /// root element.
                /// </summary>
                public override void Load(string filename)
		{
			if (IsStandardDocument)
			{
				base.Load(filename);
			} else {
				_document.Load(filename);
				_rootNode = _document.DocumentElement;
			}
		}

        /// <summary>
        /// The standard branch still loads synchronously; only the reader branch can await.
        /// </summary>
        public async Task LoadAsync(string filename)
        {
            if (IsStandardDocument)
            {
                base.Load(filename);
            }
            else
            {
                if (_document is IAsyncXmlDocumentReader)
                    await ((IAsyncXmlDocumentReader)_document).LoadAsync(filename);
                else
                    _document.Load(filename);
                _rootNode = _document.DocumentElement;
            }
        }


        /// <summary>
        /// Declared with new, so code that holds this object as XmlDocument still gets the base
        /// property.
        /// </summary>
        public new XmlElement DocumentElement
		{
			get
			{
				if (_isStandardDocument) return base.DocumentElement;
				else {
					return _document.DocumentElement;
				}
			}
		}

		/// <summary>
		/// Uses the root cached at construction or load time, and falls back to the reader's
		/// current root if none is cached.
		/// </summary>
		public XmlNode RootNode
		{
			get
			{
				if (IsStandardDocument) return DocumentElement;
				else if (_rootNode != null) return _rootNode;
				else return _document.DocumentElement;
			}
		}

        public async Task<XmlNodeList> GetRecordNodesAsync()
        {
            return await getRecordNodesAsync();
        }

		public XmlNodeList RecordNodes
		{
			get
			{
				return getRecordNodes();
			}
		}

		/// <summary>
		/// Does nothing in standard mode, where _document is null.
		/// </summary>
		public void releaseNode(int index)
		{
			if (_document != null) _document.releaseNode(index);
		}

		/// <summary>
		/// Standard mode indexes the child list and throws when the index is out of range. Reader
		/// mode re-parses the stored record, and returns null when there is no reader.
		/// </summary>
		public XmlNode getNode(int index)
		{
			if (IsStandardDocument)
			{
				return RecordNodes[index];
			}
			else {
				if (_document != null) return _document.getNode(index);
				else
				{
					return null;
				}
			}
		}

		/// <summary>
		/// Falls back to getNode when there is no async reader.
		/// </summary>
		public async Task<XmlNode> getNodeAsync(int index)
		{
			if (IsStandardDocument || !(_document is IAsyncXmlDocumentReader))
				return getNode(index);
			else
				return await (_document as IAsyncXmlDocumentReader).getNodeAsync(index);
		}

		/// <summary>
		/// For XmlDocumentReader this deletes the temporary file, except in server mode.
		/// </summary>
		public void Release()
		{
			if (!IsStandardDocument)
			{
				_document.Release();
			}
		}


	}

	/// <summary>
	/// Trida slouzi jako proxy pro XmlNodeList, ktera umoznuje
	/// vraceni elementu z zaznamu
	/// </summary>
	class MyXmlNodeList : XmlNodeList, IEnumerator<XmlNode>
	{

		XmlCopyStoreList _items = null;
		XmlDocument _doc = null;

		/// <summary>
		/// An out-of-range index returns null instead of throwing. Record text is parsed by setting
		/// the InnerXml of a scratch "parent" element and taking its first element child, so each
		/// call builds a fresh node, and changes to it are never stored.
		/// </summary>
		XmlNode getNode(int index)
		{
			if (_items == null || index < 0 || index > _items.Count - 1) return null;

			string xml = _items.getString(index);
			if (xml != null)
			{

				XmlNode parent = _doc.CreateElement("parent");
				parent.InnerXml = xml;
				return GetChildElementNode(parent);

			}
			else
			{
				return null;
			}
		}

		/// <summary>
		/// Skips text, whitespace and comment nodes and returns the first element child, or null if
		/// there is none.
		/// </summary>
		public static XmlNode GetChildElementNode(XmlNode parentNode)
		{
			foreach (XmlNode n in parentNode.ChildNodes)
			{ 
				if (n is XmlElement) return n;
			}
			return null;
		}


		public MyXmlNodeList(XmlDocument document, XmlCopyStoreList items)
		{
			_doc = document;
			_items = items;

		}

		int _currentIndex = -1;


		/// <summary>
		/// Each enumeration gets a new instance with its own cursor at -1 over the same store, so
		/// enumerations do not disturb each other.
		/// </summary>
		public override IEnumerator GetEnumerator()
		{
			return new MyXmlNodeList(_doc, _items);
		}

		public override int Count
		{
			get
			{
				return _items != null ? _items.Count : 0;
			}
		}

		XmlNode IEnumerator<XmlNode>.Current
		{
			get
			{
				return getNode(_currentIndex);
			}
		}

		#region IEnumerator<XmlNode> Members

		void IDisposable.Dispose()
		{
			_items = null;
		}

		#endregion

		#region IEnumerator Members

		object System.Collections.IEnumerator.Current
		{
			get
			{
				return getNode(_currentIndex);
			}
		}

		/// <summary>
		/// Moves forward while the cursor is below Count-1; for example, Count 3 yields indexes 0,
		/// 1 and 2.
		/// </summary>
		bool System.Collections.IEnumerator.MoveNext()
		{
			if (_currentIndex < (_items.Count - 1))
			{
				_currentIndex++;
				return true;
			}
			else
				return false;
		}

		void System.Collections.IEnumerator.Reset()
		{
			_currentIndex = -1;
		}

		#endregion

		public override XmlNode Item(int index)
		{
			return getNode(index);
		}

	}

	/// <summary>
	/// An element that rebuilds its children from _outerXml instead of keeping real child nodes.
	/// </summary>
	class XmlInshopElement : XmlElement
	{
		string _outerXml;

		public static XmlNode getNode(string xmlSource, XmlDocument document)
		{
			XmlNode parent = document.CreateElement("parent");
			parent.InnerXml = xmlSource;
			return MyXmlNodeList.GetChildElementNode(parent);
		}

		XmlNode getNode(string xmlSource)
		{
			return getNode(xmlSource, this.OwnerDocument);
		}

		public XmlNode getNode()
		{
			return this.getNode(_outerXml);
		}

		public XmlInshopElement(string tagName, string outerXml, XmlDocument document)
			: base(string.Empty, tagName, string.Empty, document)
		{
			_outerXml = outerXml;
		}

		/// <summary>
		/// _outerXml is refreshed from the element's serialized form, so a later getNode includes
		/// the appended child.
		/// </summary>
		public override XmlNode AppendChild(XmlNode newChild)
		{
			XmlNode child = base.AppendChild(newChild);
			_outerXml = base.OuterXml;
			return child;
		}

		public override XmlNodeList ChildNodes
		{
			get
			{
				return getChildNodes();
			}
		}

		/// <summary>
		/// When the owner is an XmlDocumentReader in reader mode, the reader's root element reports
		/// the stored records as its children, and any other element re-parses its own _outerXml.
		/// In every other case the base children are used.
		/// </summary>
		XmlNodeList getChildNodes()
		{
			if (this.OwnerDocument is XmlDocumentReader)
			{
				XmlDocumentReader document = this.OwnerDocument as XmlDocumentReader;
				if (document.IsStandardDocument) return base.ChildNodes;
				else
				{
					if (this == document.DocumentElement)
					{
						return document.RecordNodes;
					}
					else
					{
						XmlNode n = getNode();
						return n.ChildNodes;
					}

				}
			}
			else return base.ChildNodes;
		}
	}


	/// <summary>
	/// Keeps each record as UTF-8 bytes in memory; a null entry gives null.
	/// </summary>
	class XmlStoreList : List<byte[]>
	{
		public void Add(string value)
		{
			byte[] bytes = Encoding.UTF8.GetBytes(value);
			base.Add(bytes);
		}

		public string getString(int index)
		{
			if (this[index] == null) return null;

			byte[] bytes = this[index];
			string result = Encoding.UTF8.GetString(bytes);
			return result;
		}
	}


	public class XmlDocumentReader : XmlDataDocument, IXmlInshopDocumentReader, IAsyncXmlDocumentReader
	{


		XmlElement _rootElement;
		String rootElementName;
		String recordElementName;

		XmlCopyStoreList _nodes;

		XmlDocument _doc = null;
		bool _isStandardDocument = false;


		int _loadedItems = 0;

		/// <summary>
		/// Reads only the first content element, to build the root, and closes the file; records
		/// are gathered by Load.
		/// </summary>
		public XmlDocumentReader(string fileName)
		{
			_rootElement = loadRootNode(fileName) as XmlElement;
		}

                /// <summary>
                /// Attribute names are lower-cased, so names that differ only in case (for example
                /// "ID" and "id") make Dictionary.Add throw. The attributes are created on the
                /// given document but not attached. The reader is left on the last attribute.
                /// </summary>
                internal static Dictionary<string, XmlAttribute> getAttributes(XPathReader reader, XmlDocument document)
                {
                    var Result = new Dictionary<string, XmlAttribute>();
                    if (reader.HasAttributes)
                    {
						reader.MoveToFirstAttribute();

                        for (int i = 0; i < reader.AttributeCount; i++)
                        {
                            var attrName = reader.Name.ToLower();
                            XmlAttribute attr = document.CreateAttribute(attrName);
                            attr.Value = reader.Value;
                            Result.Add(attrName, attr);

							reader.MoveToNextAttribute();
                        }
                    }
                    return Result;
                }

		/// <summary>
		/// Async twin of getAttributes; only the value read is awaited.
		/// </summary>
		internal static async Task<Dictionary<string, XmlAttribute>> getAttributesAsync(XPathReader reader, XmlDocument document)
		{
			var res = new Dictionary<string, XmlAttribute>();
			if (reader.HasAttributes)
			{
				reader.MoveToFirstAttribute();
				for (int i = 0; i < reader.AttributeCount; i++)
				{
					var attrName = reader.Name.ToLower();
					var attr = document.CreateAttribute(attrName);
					attr.Value = await reader.GetValueAsync();
					
					res.Add(attrName, attr);
					reader.MoveToNextAttribute();
				}
			}
			return res;
		}

                Dictionary<string, XmlAttribute> getAttributes(XPathReader reader)
                {
                    return getAttributes(reader, this);
                }

		async Task<Dictionary<string, XmlAttribute>> getAttributesAsync(XPathReader reader)
		{
			return await getAttributesAsync(reader, this);
		}


		/// <summary>
		/// Builds a new list over _nodes on each call; before Load, _nodes is null and the list
		/// reports Count 0.
		/// </summary>
		XmlNodeList getRecordNodes()
		{

			return new MyXmlNodeList(this.OwnerDocument, _nodes);
		}

		/// <summary>
		/// SetNamedItem replaces an attribute that has the same name, so the result has each key's
		/// attribute once.
		/// </summary>
		XmlElement createEmptyElement(string name, Dictionary<string, XmlAttribute> attrs)
		{
			XmlElement result = new XmlInshopElement(name, name, this.OwnerDocument);
			foreach (string key in attrs.Keys)
			{
				XmlAttribute attr = attrs[key];
				result.Attributes.SetNamedItem(attr);
			}
			return result;
		}

		public bool IsStandardDocument
		{
			get { return _isStandardDocument; }
		}

		/// <summary>
		/// In reader mode the reader is its own owner, so nodes are created on it and
		/// XmlInshopElement can recognise it.
		/// </summary>
		public override XmlDocument OwnerDocument
		{
			get
			{
				if (IsStandardDocument) return base.OwnerDocument;
				else return this;
			}
		}

		#region testing
                public XmlNode loadRootNode(string fileName)
                {
                    XPathReader reader = new XPathReader(fileName, "/*/*");
                    try
                    {
						reader.MoveToContent();
                        string nodeName = reader.Name;
                        var attrs = this.getAttributes(reader);                        
                        XmlNode node = createEmptyElement(nodeName, attrs);
                        return node;
                    }
                    finally
                    {
                        reader.Close();
                    }
                }
		#endregion


		public bool ServerMode { get; set; }

        public event ProgressEventHandler OnProgress;

                public override void Load(string filename)
		{			

			var settings = new XmlReaderSettings();
			settings.IgnoreComments = true;
			settings.IgnoreWhitespace = true;
			settings.CheckCharacters = false;

			using (XPathReader reader = new XPathReader(filename, "/*/*", settings))
			{
				reader.MoveToContent();
				rootElementName = reader.Name;
				var rootAttrs = this.getAttributes(reader);

				_rootElement = createEmptyElement(rootElementName, rootAttrs);
				try
				{

					_nodes = new XmlCopyStoreList(filename, ServerMode);
					// Outside server mode the store's constructor has already opened the write
					// stream.
					if (ServerMode) _nodes.CreateAndOpenFile(false);
					
					try
					{
                        while (reader.ReadUntilMatch(false))
                        {
                            try
                            {
                                string strRecordNode = reader.ReadOuterXml();
                                XmlNode parentNode = this.CreateElement("data");  //zde jsme pomoci uzlu data zajistili, aby zpracovavany uzel nebyl body a nemel v puvodnim elementu atribut serialize("parent")
                                parentNode.InnerXml = strRecordNode;
                                XmlNode recordNode = parentNode.ChildNodes[0];
                                if (String.IsNullOrEmpty(recordElementName)) recordElementName = recordNode.Name;
                                if (recordNode != null)
                                {
                                    _nodes.Add(strRecordNode);
                                }

                            }
                            catch (Exception err)
                            {
                                throw err;
                            }
                        }
                    }
                    finally                    
                    {
						// Runs in finally so the writer is closed and the file switches to reading
						// even when a record fails.
						_nodes.LockFile();
					}
					

				}
				finally
				{
					reader.Close();
				}
			}	
		}

        /// <summary>
        /// Async twin of Load, with the same steps; the records are still added through the
        /// synchronous Add.
        /// </summary>
        public async Task LoadAsync(string filename)
        {

            var settings = new XmlReaderSettings();
            settings.IgnoreComments = true;
            settings.IgnoreWhitespace = true;
            settings.CheckCharacters = false;
			settings.Async = true;

            using (XPathReader reader = new XPathReader(filename, "/*/*", settings))
            {
				await reader.MoveToContentAsync();
                rootElementName = reader.Name;
                var rootAttrs = await getAttributesAsync(reader);

                _rootElement = createEmptyElement(rootElementName, rootAttrs);
                try
                {

                    _nodes = new XmlCopyStoreList(filename, ServerMode);
                    if (ServerMode) _nodes.CreateAndOpenFile(true);
                    
                    try
                    {
						
                        while (await reader.ReadUntilMatchAsync(false))
                        {
                            try
                            {
                                string strRecordNode = await reader.ReadOuterXmlAsync();
								XmlNode parentNode = this.CreateElement("data");  //zde jsme pomoci uzlu data zajistili, aby zpracovavany uzel nebyl body a nemel v puvodnim elementu atribut serialize("parent")
                                parentNode.InnerXml = strRecordNode;
                                XmlNode recordNode = parentNode.ChildNodes[0];
                                if (String.IsNullOrEmpty(recordElementName)) recordElementName = recordNode.Name;
                                if (recordNode != null)
                                {
                                    _nodes.Add(strRecordNode);
                                }

                            }
                            catch (Exception err)
                            {
                                throw err;
                            }
                        }
						
                    }
                    finally
                    {
						_nodes.LockFile();
					}
                }
                finally
                {
                    reader.Close();
                }
            }
        }

		/// <summary>
		/// Declared with new; returns the detached root element built during load.
		/// </summary>
		public new XmlElement DocumentElement
		{
			get
			{
				if (_isStandardDocument) return base.DocumentElement;
				else return _rootElement;
			}
		}

		public XmlNodeList RecordNodes
		{
			get
			{
				return getRecordNodes();
			}
		}

		/// <summary>
		/// Contains no await, so it finishes synchronously and returns the same list as
		/// RecordNodes.
		/// </summary>
		public async Task<XmlNodeList> GetRecordNodesAsync()
		{
			return getRecordNodes();
		}

		/// <summary>
		/// Each call re-parses the stored text and may start a batch read from the file; a released
		/// record gives null.
		/// </summary>
		public XmlNode getNode(int index)
		{
			string xml = _nodes.getString(index);
			if (xml != null)
			{
				return XmlInshopElement.getNode(xml, this);
			}
			else return null;
		}

		public async Task<XmlNode> getNodeAsync(int index)
		{
			string xml = await _nodes.getStringAsync(index);
			if (xml != null)
			{
				return XmlInshopElement.getNode(xml, this);
			}
			return null;
		}

		/// <summary>
		/// Only the entry is set to null, and its bytes stay in the file. getString then returns
		/// null for it, and batch loads stop there.
		/// </summary>
		public void releaseNode(int index)
		{
			if (_nodes != null) _nodes[index] = null;
		}

                /// <summary>
                /// Deletes the temporary file outside server mode; before Load, nothing happens.
                /// </summary>
                public virtual void Release()
		{
			if (_nodes != null) _nodes.DeleteFile();
		}
	}
}
