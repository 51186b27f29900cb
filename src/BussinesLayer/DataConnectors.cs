using System;
using System.Threading.Tasks;
using System.Xml;
using Quaretix.InShop.BusinessLayer;
using Quaretix.InShop.BusinessLayer.DataExchangeConfig;

namespace Quaretix.InShop.DataConnectors
{
    public delegate void ProgressEventHandler(object sender, ProgressEventArgs e);

    public class ProgressEventArgs : EventArgs
    {
        /// <summary>
        /// Set by a handler to stop the reading.
        /// </summary>
        public bool Cancel;

        public ProgressEventArgs(int progressPercentage, int maxCount, object userState)
        {
            ProgressPercentage = progressPercentage;
            MaxCount = maxCount;
            UserState = userState;
        }

        public int ProgressPercentage { get; private set; }
        public int MaxCount { get; private set; }
        public object UserState { get; private set; }
    }

    /// <summary>
    /// Reader of an exchange document that keeps its records out of memory.
    /// </summary>
    public interface IXmlInshopDocumentReader
    {
        XmlElement DocumentElement { get; }
        XmlNodeList RecordNodes { get; }
        void Load(string filename);
        XmlNode getNode(int index);
        void releaseNode(int index);
        void Release();
        event ProgressEventHandler OnProgress;
    }

    public interface IAsyncXmlDocumentReader
    {
        Task LoadAsync(string filename);
        Task<XmlNodeList> GetRecordNodesAsync();
        Task<XmlNode> getNodeAsync(int index);
    }

    /// <summary>
    /// Writer of an exchange document.
    /// </summary>
    public interface IXmlInshopDocumentWriter
    {
        void StartWriteWithMode(bool isChange, bool isBind, bool AppliedFilter, string ISObjectTypeConfig, ExchConfig config);
        XmlElement CreateElement(string ElementName);
        bool InsertElement(XmlElement Element);
        void CloseRootElement();
        void Save();
        int Count { get; }
    }

    /// <summary>
    /// A data connector that reads and writes the exchange documents itself.
    /// </summary>
    public interface IContinuousDataAccessProvider
    {
        IXmlInshopDocumentWriter GetXmlWriter();
        IXmlInshopDocumentReader GetXmlReader();
        bool ImplementXmlReaderElementOperations { get; }
    }

    /// <summary>
    /// Connection of an exchange to its other side; the program that runs the exchange hands it in through UserData.
    /// This base connector lets the import delete every object the file lacks.
    /// </summary>
    public class DataConnector
    {
        public virtual bool GetCanDeleteItem(BaseBusinessObject item, string configName, ExchConfigItem configItem, int importMode)
        {
            return true;
        }
    }
}
