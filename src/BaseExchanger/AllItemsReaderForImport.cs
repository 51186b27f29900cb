using System.Runtime.CompilerServices;
using System.Xml;
using System.Collections;
using System.Collections.Generic;
using Quaretix.InShop.BusinessLayer;
using Quaretix.InShop.Misc.General;

namespace Quaretix.InShop.DataExchange
{
    /// <summary>
    /// Reads import records into BaseObjectInfos in document order, one per distinct key, with IDs
    /// mapping each key to its info. Records whose UniqueID attribute is missing or empty are
    /// skipped.
    /// </summary>
    public class AllItemsReaderForImport : AllItemsReader, IImportItems
    {
        protected XmlDocument _document;
        protected List<BaseObjectInfo> _ObjectInfos = new List<BaseObjectInfo>();
        protected Hashtable _IDs = new Hashtable();

        public List<BaseObjectInfo> BaseObjectInfos { get { return _ObjectInfos; } }

        public Hashtable IDs { get { return _IDs; } }

        public AllItemsReaderForImport(int ISObjectType, BusinessCore inBusinessCore, XmlDocument document, List<DefaultProps> props)
            : base(ISObjectType, inBusinessCore, props)
        {
            _document = document;
        }

        protected AllItemsReaderForImport() 
        {
        }

        public virtual async System.Threading.Tasks.Task ReadObjectInfoAsync()
        {
            // Only the holder has an async path; a plain document is read synchronously.
            if (_document is XmlDocumentHolder)
                await ReadObjectInfoAsync((XmlDocumentHolder)_document);
            else
                ReadObjectInfo();
        }

        public virtual void ReadObjectInfo()
        {
            if (_document is XmlDocumentHolder)
                ReadObjectInfo((XmlDocumentHolder)_document);
            else
                ReadObjectInfo(_document);
        }


        public event ReadIdentities OnReadIdentities = null;

        private void ReadObjectInfo(XmlDocumentHolder document)
        {
            BaseObjectInfo bInfo;
            // IDs of existing objects in DB
            int counter = 0;

            int index = -1;
            foreach (XmlNode node in document.RecordNodes)
            {
                // index is advanced before the comment check so it stays the node's position in
                // RecordNodes, which BaseXmlObjectInfo is given to locate the record; counter
                // counts only non-comment nodes.
                index++;

                if (node.NodeType == XmlNodeType.Comment) continue;

                counter += 1;
                string uid = StaticFunctions.GetAttributeValue(node, "UniqueID", string.Empty);
                if (uid != string.Empty)
                {
                    bInfo = new BaseXmlObjectInfo(document, index);
                    bInfo.ExternalID = uid;
                    bInfo.Version = (int)StaticFunctions.GetAttributeValue(node, "VersionID", typeof(int), 0);
                    // Records are keyed by lExternalID; a later record whose key is already
                    // present is merged into the first one instead of being listed again.
                    if (!_IDs.ContainsKey(bInfo.lExternalID))
                    {
                        _IDs.Add(bInfo.lExternalID, bInfo);
                        _ObjectInfos.Add(bInfo);
                    }
                    else
                    {
                        BaseObjectInfo bOrigInfo = _IDs[bInfo.lExternalID] as BaseObjectInfo;
                        foreach (XmlNode snode in node.ChildNodes)
                        {
                            // The child is cloned because appending the original would move it out
                            // of node.ChildNodes while that collection is being enumerated. Only
                            // the first record's attributes, including VersionID, are kept; later
                            // duplicates contribute child nodes only.
                            XmlNode child = snode.CloneNode(true);
                            bOrigInfo.Node.AppendChild(child);
                        }
                    }

                    // counter also counts records without UniqueID, but the event fires only here,
                    // so a multiple of 1000 reached on such a record is not reported.
                    if (counter % 1000 == 0)
                        OnReadIdentities?.Invoke(counter);
                }
            }
        }

        private async System.Threading.Tasks.Task ReadObjectInfoAsync(XmlDocumentHolder document)
        {
            // IDs of existing objects in DB
            var counter = 0;

            int index = -1;
            foreach (XmlNode node in await document.GetRecordNodesAsync())
            {
                index++;

                if (node.NodeType == XmlNodeType.Comment) continue;

                counter += 1;
                string uid = StaticFunctions.GetAttributeValue(node, "UniqueID", string.Empty);
                if (uid != string.Empty)
                {
                    var bInfo = new BaseXmlObjectInfo(document, index)
                    {
                        ExternalID = uid,
                        Version = (int)StaticFunctions.GetAttributeValue(node, "VersionID", typeof(int), 0)
                    };

                    if (!_IDs.ContainsKey(bInfo.lExternalID))
                    {
                        _IDs.Add(bInfo.lExternalID, bInfo);
                        _ObjectInfos.Add(bInfo);
                    }
                    else
                    {
                        BaseObjectInfo bOrigInfo = _IDs[bInfo.lExternalID] as BaseObjectInfo;
                        foreach (XmlNode snode in node.ChildNodes)
                        {
                            XmlNode child = snode.CloneNode(true);
                            bOrigInfo.Node.AppendChild(child);
                        }
                    }

                    if (counter % 1000 == 0)
                        OnReadIdentities?.Invoke(counter);
                }
            }

        }

        private void ReadObjectInfo(XmlDocument document)
        {
            BaseObjectInfo bInfo;
            // IDs of existing objects in DB
            int counter = 0;

            // Each direct child of the root element is one record.
            foreach (XmlNode node in document.DocumentElement.ChildNodes)
            {
                if (node.NodeType == XmlNodeType.Comment) continue;

                counter++;

                string uid = StaticFunctions.GetAttributeValue(node, "UniqueID", string.Empty);
                if (uid != string.Empty)
                {
                    bInfo = new BaseObjectInfo();
                    bInfo.ExternalID = uid;
                    bInfo.Version = (int)StaticFunctions.GetAttributeValue(node, "VersionID", typeof(int), 0);
                    if (!_IDs.ContainsKey(bInfo.lExternalID))
                    {
                        _IDs.Add(bInfo.lExternalID, bInfo);
                        _ObjectInfos.Add(bInfo);
                        // Only the first record per key becomes Node; its duplicates are appended
                        // under it.
                        bInfo.Node = node;
                    }
                    else
                    {
                        BaseObjectInfo bOrigInfo = _IDs[bInfo.lExternalID] as BaseObjectInfo;
                        foreach (XmlNode snode in node.ChildNodes)
                        {
                            XmlNode child = snode.CloneNode(true);
                            bOrigInfo.Node.AppendChild(child);
                        }
                    }

                    if (counter % 1000 == 0)
                        OnReadIdentities?.Invoke(counter);
                }
            }
        }
    }
}
