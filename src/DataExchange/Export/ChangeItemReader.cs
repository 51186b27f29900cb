/*
 * Reads an exchange XML document into one BaseObjectInfo per distinct UniqueID and serves the
 * matching business objects by position. ReadObjectInfo or ReadObjectInfoAsync picks a path by
 * document type. A plain XmlDocument keeps node references in BaseObjectInfo, while an
 * XmlDocumentHolder yields BaseXmlObjectInfo entries that store record indexes and fetch nodes
 * from the holder on demand. Records repeating an ID, compared after lowercasing, have their
 * children cloned into the first record's node. Reading must come before GetObject, because it
 * allocates _objects with one slot per info.
 */
using System;
using System.Collections;
using System.Xml;
using System.Collections.Generic;

using Quaretix.InShop.BusinessLayer;
using Quaretix.InShop.Misc.General;

namespace Quaretix.InShop.DataExchange {
	/// <summary>
	/// Describes one record: its external ID, version and XML node. Here Node is a plain field;
	/// subclasses may fetch it from elsewhere.
	/// </summary>
	public class BaseObjectInfo {
	  public virtual string ExternalID { get; set; }
    public virtual XmlNode Node { get { return _xmlNode; } set { _xmlNode = value; } }
    public virtual bool IsNodeReleased { get { return Node == null; } }
    public virtual async System.Threading.Tasks.Task<XmlNode> GetNodeAsync() { return Node; }

    private XmlNode _xmlNode = null;

    public int Version = 0;
    
    /// <summary>
    /// Lowercased ExternalID, or null when ExternalID is null; the reader uses it as the
    /// case-insensitive key of IDs.
    /// </summary>
    public string lExternalID { 
	    get { 
	      if ( ExternalID != null )
    	      return this.ExternalID.ToLower();
	      return null;
	    }
    }
    
    /// <summary>
    /// Appends deep clones of node's children to this info's own node; the index argument is not
    /// used here.
    /// </summary>
    public virtual void AddNode(XmlNode node, int index) {
      foreach (XmlNode importedNode in node.ChildNodes) {
        XmlNode childNode = importedNode.CloneNode(true);
        _xmlNode.AppendChild(childNode);
      }
    }

    /// <summary>
    /// Detaches the node from its parent and then clears Node, which makes IsNodeReleased true.
    /// </summary>
    internal virtual void releaseNode() {
      if (Node != null) {
        if (Node.ParentNode != null)
          Node.ParentNode.RemoveChild(Node);
        Node = null;
      }
    }
  }

  /// <summary>
  /// Info for records inside an XmlDocumentHolder. Instead of keeping a node, it keeps record
  /// indexes into the holder and asks the holder for the node each time Node or GetNodeAsync is
  /// read.
  /// </summary>
  public class BaseXmlObjectInfo : BaseObjectInfo
  {
    private XmlDocumentHolder _doc;

    public override async System.Threading.Tasks.Task<XmlNode> GetNodeAsync()
    {
    XmlNode xmlNode = null;
    if (_nodeIndexes.Count > 0) xmlNode = await _doc.getNodeAsync(_nodeIndexes[0]);
    // add other nodes if they exist
    for (int x = 1; x < _nodeIndexes.Count; x++)
    {
        XmlNode binaryNode = await _doc.getNodeAsync(x);
        foreach (XmlNode importedNode in binaryNode)
        {
            System.Xml.XmlNode childNode = importedNode.CloneNode(true);
            binaryNode.AppendChild(childNode);
        }
    }
    return xmlNode;
    }

    public override bool IsNodeReleased
    {
      get
      {
        return _nodeReleased;
      }
    }
    
    /// <summary>
    /// Only records the index of a repeated record; the node argument is not used.
    /// </summary>
    public override void AddNode(XmlNode node, int index) {
      _nodeIndexes.Add(index);
    }
    
    public BaseXmlObjectInfo(XmlDocumentHolder document, int nodeIndex)
    {
      _doc = document;
			_nodeIndexes.Add(nodeIndex);
    }
    
    public override string ExternalID {
      get { return base.ExternalID; }
      set { base.ExternalID = value; }
    }

    private int _nodeIndex = -1;
    private bool _nodeReleased = false;
    private List<int> _nodeIndexes = new List<int>();

    /// <summary>
    /// Returns null once released; otherwise it fetches the node of the first recorded index from
    /// the holder on every read.
    /// </summary>
    public override XmlNode Node {
      get {
        if (_nodeReleased)
          return null;

        XmlNode xmlNode = null;
				if (_nodeIndexes.Count > 0)
					xmlNode = _doc.getNode(_nodeIndexes[0]);
        
        // add other nodes if they exist
				for (int x = 1; x < _nodeIndexes.Count; x++) {
					XmlNode binaryNode = _doc.getNode(x);
          foreach (XmlNode importedNode in binaryNode) {
            System.Xml.XmlNode childNode = importedNode.CloneNode(true);
            binaryNode.AppendChild(childNode);
          }
        }
        
        return xmlNode;
      }
      set {
        base.Node = value;
      }
    }

    /// <summary>
    /// Marks the info released first, so Node returns null from then on. It then asks the holder to
    /// release every recorded index and empties the list, so a second call releases nothing more.
    /// </summary>
    internal override void releaseNode() {
      _nodeReleased = true;
			if (_nodeIndexes.Count > 0) {
				foreach (int nodeIndex in _nodeIndexes) {
					_doc.releaseNode(nodeIndex);
				}
				base.Node = null;
				_nodeIndexes.Clear();
			}
    }
  }

  /// <summary>
  /// Pairs a record's node and external ID, copied from another info, with its loaded business
  /// object. Reading source.Node on a BaseXmlObjectInfo fetches the node from its holder.
  /// </summary>
  public class BaseObjectDataInfo : BaseObjectInfo {
    private ISObjectBase _ISObjectBase;

    public ISObjectBase ISObjectBase {
      get { return _ISObjectBase; }
      private set { _ISObjectBase = value; } 
    }

    public BaseObjectDataInfo(BaseObjectInfo source, ISObjectBase isObjectBase) {
      this._ISObjectBase = isObjectBase;      
      this.Node = source.Node;
      this.ExternalID = source.ExternalID;
    }
  }

	
	public class ChangeItemReader : IObjectReader, IImportItems {
    
    public event ReadIdentities OnReadIdentities;

    protected int _ISObjectType;
    protected BusinessCore _BusinessCore;

    private ISObjectType _ObjectType;
    
    private XmlDocument _document;
	  #region Construct
	
	  public ChangeItemReader(int ISObjectType, BusinessCore inBusinessCore, XmlDocument document) {
	    _ISObjectType = ISObjectType;
	    _BusinessCore = inBusinessCore;
      _document = document;
	    _ObjectType = _BusinessCore.GetISObjectType(_ISObjectType);
	  }
	
	  #endregion

    public BasicCollection Collection {
      get { return null; }
    }
    
    private List<DefaultProps> _DefaultProps = null;
    public List<DefaultProps> DefaultProps {
      get { return _DefaultProps;}
      set { _DefaultProps = value; }
    }

    /// <summary>
    /// Distinct infos in document order; index i here is index i in _objects and in the batch
    /// reader's ID list.
    /// </summary>
    protected List<BaseObjectInfo> _ObjectInfos = new List<BaseObjectInfo>();
    public List<BaseObjectInfo> BaseObjectInfos {
      get { return _ObjectInfos;}
    }
    
    /// <summary>
    /// Drops the cached object; a later GetObject call loads it again.
    /// </summary>
    public void ClearItemFromMemory(int index) {
      _objects[index] = null;
    }

    /// <summary>
    /// Maps a lowercased external ID to its first info; used to detect repeated IDs while reading.
    /// </summary>
    private Hashtable _IDs = new Hashtable();
    public Hashtable IDs {
      get { return _IDs;}
    }

    protected BaseBusinessObject[] _objects = null;
    /// <summary>
    /// Loads by external ID on first request and caches the result. A null result is not cached, so
    /// the lookup repeats on the next call. Needs a prior read so that _objects exists and index is
    /// below the info count.
    /// </summary>
    public virtual BaseBusinessObject GetObject(int index) {
			if (_objects[index] == null)
				_objects[index] = _BusinessCore.GetISObjectByExternalID(_ObjectType, BaseObjectInfos[index].ExternalID);
      return _objects[index];
    }
       
	  public virtual async System.Threading.Tasks.Task<BaseBusinessObject> GetObjectAsync(int index) {
    if (_objects[index] == null)
			  _objects[index] = await _BusinessCore.GetISObjectByExternalIDAsync(_ObjectType, BaseObjectInfos[index].ExternalID);
      return _objects[index];
    }

    #region reading
    
    /// <summary>
    /// A plain XmlDocument has no async path, so it is read synchronously inside this task.
    /// </summary>
    public async System.Threading.Tasks.Task ReadObjectInfoAsync() {
      if (_document is XmlDocumentHolder)
        await ReadObjectInfoAsync(_document as XmlDocumentHolder);
      else
        ReadObjectInfo();
    }

    public void ReadObjectInfo() {
      if (_document is XmlDocumentHolder)
        ReadObjectInfo(_document as XmlDocumentHolder);
      else
        ReadObjectInfo(_document);
    }
    
    private void ReadObjectInfo(XmlDocument document) {
      BaseObjectInfo info;
      // Every child of the root element is a record; comments are skipped, and records whose
      // UniqueID attribute is missing or empty are ignored.
      foreach (XmlNode node in document.DocumentElement.ChildNodes) {
        if (node.NodeType == XmlNodeType.Comment)
          continue;


        string externalID = Quaretix.InShop.Misc.General.StaticFunctions.GetAttributeValue(node, "UniqueID", string.Empty);
        if (externalID != string.Empty) {

          info = new BaseObjectInfo();
          info.ExternalID = externalID;
					info.Node = node;
          // Version comes from VersionID, defaulting to 0 when the attribute is missing.
          info.Version = (int) Quaretix.InShop.Misc.General.StaticFunctions.GetAttributeValue(node, "VersionID", typeof(int), 0);

          if (_IDs.ContainsKey(info.lExternalID)==false) {
            _IDs.Add(info.lExternalID, info);
            _ObjectInfos.Add(info);
          }
          else {
                        // A repeated ID keeps the first record: this record's children are cloned
                        // onto it and no new info is added.
                        BaseObjectInfo original = _IDs[info.lExternalID] as BaseObjectInfo;

						// add other nodes if they exist
						 foreach (XmlNode importedNode in node.ChildNodes) {
              System.Xml.XmlNode childNode = importedNode.CloneNode(true);
              original.Node.AppendChild(childNode);
             }
          }
        }

      }

      // Sized by the number of distinct IDs, which equals _ObjectInfos.Count because both are
      // filled together.
      _objects = new BaseBusinessObject[IDs.Count];
    }

    private async System.Threading.Tasks.Task ReadObjectInfoAsync(XmlDocumentHolder document) {
    // count starts at -1 and is incremented before the comment check, so it equals the record's
    // position in the holder's list, comments included; the info stores that index.
    int count = -1;
    XmlNodeList recordNodes = await document.GetRecordNodesAsync();
    for (int i = 0; i < recordNodes.Count; i++)
    {
        XmlNode node = await document.getNodeAsync(i);
        count++;
        if (node.NodeType == XmlNodeType.Comment)
          continue;
        
        
        string externalID = StaticFunctions.GetAttributeValue(node, "UniqueID", string.Empty);
        if (externalID != string.Empty) {
          BaseXmlObjectInfo info = new BaseXmlObjectInfo(document, count);
          info.ExternalID = externalID;          
          info.Version = (int) StaticFunctions.GetAttributeValue(node, "VersionID", typeof(int), 0);

          if (_IDs.ContainsKey(info.lExternalID)==false) {
            _IDs.Add(info.lExternalID, info);
            _ObjectInfos.Add(info);
          }
          else {
                BaseObjectInfo original = _IDs[info.lExternalID] as BaseObjectInfo;
                // add other nodes if they exist
            	foreach (XmlNode importedNode in node.ChildNodes) {
                System.Xml.XmlNode childNode = importedNode.CloneNode(true);
                // original.Node on a BaseXmlObjectInfo fetches the first record's node from the
                // holder, so the clones are appended to that node.
                original.Node.AppendChild(childNode);
            	}

          }          
        }
      }

      _objects = new BaseBusinessObject[IDs.Count];
    }

    private void ReadObjectInfo(XmlDocumentHolder document) {
      BaseXmlObjectInfo info;
      int count = -1;
      foreach (XmlNode node in document.RecordNodes) {
        count++;
        if (node.NodeType == XmlNodeType.Comment)
          continue;
        
        
        string externalID = Quaretix.InShop.Misc.General.StaticFunctions.GetAttributeValue(node, "UniqueID", string.Empty);
        if (externalID != string.Empty) {
          info = new BaseXmlObjectInfo(document, count);
          info.ExternalID = externalID;          
          info.Version = (int) Quaretix.InShop.Misc.General.StaticFunctions.GetAttributeValue(node, "VersionID", typeof(int), 0);

          if (_IDs.ContainsKey(info.lExternalID)==false) {
            _IDs.Add(info.lExternalID, info);
            _ObjectInfos.Add(info);
          }
          else {
                BaseObjectInfo original = _IDs[info.lExternalID] as BaseObjectInfo;
            // add other nodes if they exist
            foreach (XmlNode importedNode in node.ChildNodes) {
              System.Xml.XmlNode childNode = importedNode.CloneNode(true);
              original.Node.AppendChild(childNode);
            }
          }
        }
      }

      _objects = new BaseBusinessObject[IDs.Count];
    }

    #endregion
    
    #region IObjectReader
    /// <summary>
    /// Counts distinct IDs, not raw records, because repeated IDs were merged.
    /// </summary>
    int IObjectReader.Count {
      get { return _ObjectInfos.Count; }
    }

    /// <summary>
    /// Completes synchronously; there is no await inside.
    /// </summary>
    public async System.Threading.Tasks.Task<int> GetCountAsync() {
       return _ObjectInfos.Count; 
       }

    void IObjectReader.ChangeExchangeConfig(DataExchange.Exporter.ExportConfigEventArgs args){
    }
    #endregion
	}

}
