/*
 * Import reader that narrows the loaded objects to those created in the last two months, then
 * makes sure every ID gathered by the base reader has an object. The base preparation runs first,
 * and a DateCreated filter is added after it. ReadObjectInfo matches the loaded objects against
 * the IDs by upper-cased unique ID. Any missing ones are fetched by external ID and appended to
 * the collection.
 */
using System.Collections.Generic;
using System.Xml;
using Quaretix.InShop.BusinessLayer;
using Quaretix.InShop.BusinessLayer.DynSql;
using Quaretix.InShop.Misc.General;

namespace Quaretix.InShop.DataExchange
{
    public class PartialItemsReaderForImport : AllItemsReaderForImport, IImportItems
    {
        private ISObjectType _ObjectType;

        public PartialItemsReaderForImport(int ISObjectType, BusinessCore inBusinessCore, XmlDocument document, List<DefaultProps> props)
            : base(ISObjectType, inBusinessCore, document, props)
        {
            // Resolved once from the stored type number so that the external-ID lookups in
            // ReadObjectInfo can use it.
            _ObjectType = _BusinessCore.GetISObjectType(_ISObjectType);
        }

        protected override void PrepareObjects()
        {
            base.PrepareObjects();
            var fVal = ((FilterBindOperator)_Objects.DynamicSql.FilterRoot).AddFilterValue(_BusinessCore.Config.GetConstraint("DateCreated"));
            fVal.CompareOperator = EnumCompareOperator.GreaterThanOrEqual;
            // The value is local time two months back, compared with GreaterThanOrEqual, so
            // objects created exactly at that instant are included.
            fVal.Value = System.DateTime.Now.AddMonths(-2);
        }

        protected override async System.Threading.Tasks.Task PrepareObjectsAsync()
        {
            await base.PrepareObjectsAsync();
            var fVal = ((FilterBindOperator)_Objects.DynamicSql.FilterRoot).AddFilterValue(_BusinessCore.Config.GetConstraint("DateCreated"));
            fVal.CompareOperator = EnumCompareOperator.GreaterThanOrEqual;
            fVal.Value = System.DateTime.Now.AddMonths(-2);
        }

        /// <summary>
        /// Runs ReadObjectInfo synchronously and hides the base async method rather than overriding
        /// it.
        /// </summary>
        public new async System.Threading.Tasks.Task ReadObjectInfoAsync()
        {
            ReadObjectInfo();
        }

        public override void ReadObjectInfo()
        {
            base.ReadObjectInfo();
            if (_Objects == null)
                PrepareObjects();

            // Keys are upper-cased so IDs match regardless of case; two loaded objects whose
            // unique IDs differ only in case would make Add throw.
            Dictionary<string, BaseBusinessObject> objs = new Dictionary<string, BaseBusinessObject>();
            for (int i = 0; i < _Objects.Count; i++)
            {
                ISObjectBase iso = _Objects[i] as ISObjectBase;
                if (iso != null) objs.Add(iso.UniqueID.ToUpper(), iso);
            }

            // Each non-null ID not yet loaded is fetched and added both to the lookup, so a case
            // variant of the same ID is fetched only once, and to the collection.
            foreach (string sid in IDs.Keys)
            {
                if (sid != null)
                {
                    if (!objs.ContainsKey(sid.ToUpper()))
                    {
                        ISObjectBase ob = _BusinessCore.GetISObjectByExternalID(_ObjectType, sid) as ISObjectBase;
                        objs.Add(sid.ToUpper(), ob);
                        _Objects.Add(ob);
                    }
                }
            }
        }
    }
}
