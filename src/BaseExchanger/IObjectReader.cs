using System.Collections;
using System.Collections.Generic;
using System.Threading.Tasks;
using Quaretix.InShop.BusinessLayer;

namespace Quaretix.InShop.DataExchange
{
    public delegate void ReadIdentities(int position);

    /// <summary>
    /// Gives the business objects of an export or import one by one.
    /// </summary>
    public interface IObjectReader
    {
        BasicCollection Collection { get; }
        List<DefaultProps> DefaultProps { get; set; }
        int Count { get; }
        BaseBusinessObject GetObject(int index);
        Task<BaseBusinessObject> GetObjectAsync(int index);
        Task<int> GetCountAsync();
        void ClearItemFromMemory(int index);
        void ChangeExchangeConfig(Exporter.ExportConfigEventArgs args);
    }

    /// <summary>
    /// Reads the identities of the records of an import file.
    /// </summary>
    public interface IImportItems
    {
        void ReadObjectInfo();
        Task ReadObjectInfoAsync();
        Hashtable IDs { get; }
        List<BaseObjectInfo> BaseObjectInfos { get; }
        event ReadIdentities OnReadIdentities;
    }
}
