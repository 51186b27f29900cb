/*
 * Imports into the bind collection that an exchange configuration defines, and keeps the XML
 * document and object type for the base import reader.
 */
using System.Xml;
using Quaretix.InShop.BusinessLayer;

namespace Quaretix.InShop.DataExchange
{
    public class BindItemsReaderForImport : AllItemsReaderForImport
    {
        public BindItemsReaderForImport(int ISObjectType, BusinessCore inBusinessCore, XmlDocument document, DataExchangeConfig.ExchConfig cfg)
        {
            _BusinessCore = inBusinessCore;
            _document = document;
            _ISObjectType = ISObjectType;
            _ExchConfig = cfg;
        }

        /// <summary>
        /// Replaces the base preparation entirely: the collection comes from the exchange
        /// configuration, and paging is forced off with page size 0 whatever PagingEnabled says.
        /// </summary>
        protected override void PrepareObjects()
        {
            if (_ObjectsPrepared) return;
            _Objects = _BusinessCore.GetBindCollection(_ExchConfig);
            _Objects.PageSize = 0;
            _ObjectsPrepared = true;
        }

        protected override async System.Threading.Tasks.Task PrepareObjectsAsync()
        {
            if (_ObjectsPrepared) return;
            _Objects = await _BusinessCore.GetBindCollectionAsync(_ExchConfig);
            _Objects.PageSize = 0;
            _ObjectsPrepared = true;
        }

    }
}
