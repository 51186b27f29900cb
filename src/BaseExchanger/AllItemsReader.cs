/*
 * Reads business objects for data exchange from a collection that is built lazily and chosen by
 * one of three constructors: an ISObjectType number, a BasicCollection subclass, or an exchange
 * configuration for a bind collection. Each constructor also switches the passed BusinessCore into
 * DB_SYNCHRONIZE export mode. Nothing is loaded until GetObject, Count or their async forms find
 * the collection unset and call PrepareObjects. PrepareObjects picks a path and marks the work
 * done, so later calls reuse the same collection. Default properties become extra filter values on
 * the collection's dynamic SQL, and enabled paging sets a page size of 50000.
 */
using System.Collections.Generic;
using Quaretix.InShop.BusinessLayer;
using Quaretix.InShop.BusinessLayer.DynSql;

namespace Quaretix.InShop.DataExchange
{
    public class AllItemsReader : IObjectReader
    {
        protected int _ISObjectType;
        protected System.Type _CollType;
        protected bool _ForBind = false;
        /// <summary>
        /// Stays null until the first read triggers preparation; subclasses assign it in their own
        /// PrepareObjects overrides.
        /// </summary>
        protected BasicCollection _Objects;
        protected BusinessCore _BusinessCore = null;
        protected DataExchangeConfig.ExchConfig _ExchConfig = null;

        // Default properties used by collection
        private List<DefaultProps> _DefaultProps = null;

        public List<DefaultProps> DefaultProps { get { return _DefaultProps; } set { _DefaultProps = value; } }

        public BasicCollection Collection { get { return _Objects; } }

        /// <summary>
        /// Export configuration
        /// </summary>
        public DataExchangeConfig.ExchConfig ExchConfig { get { return _ExchConfig; } }

        private bool _pagingEnabled = false;
        public bool PagingEnabled
        {
            get { return _pagingEnabled; }
            // The page size is set here on an already built collection and again at preparation,
            // so PagingEnabled may be set before or after the first read; a page size of 0 turns
            // paging off.
            set
            {
                _pagingEnabled = value;
                if (this._Objects != null)
                {
                    if (value) this._Objects.PageSize = 50000; else this._Objects.PageSize = 0;
                }
            }
        }

        public AllItemsReader(int ISObjectType, BusinessCore inBusinessCore, List<DefaultProps> defProps)
        {
            _ISObjectType = ISObjectType;
            _BusinessCore = inBusinessCore;
            // The export mode is set on the passed BusinessCore instance itself, so any other code
            // holding that same instance sees DB_SYNCHRONIZE too.
            _BusinessCore.ExportMode = BusinessConfig.EnumExportMode.DB_SYNCHRONIZE;
            _DefaultProps = defProps;
        }

        /// <summary>
        /// Prepares collection by ISObjectType
        /// </summary>
        private void PrepareObjectsByISObjectType()
        {
            _Objects = _BusinessCore.GetCollectionByISObjectType(_ISObjectType);
            if (this.DefaultProps != null)
            {
                for (int i = 0; i < this.DefaultProps.Count; i++)
                {
                    // Each default property adds one filter value under the filter root, which
                    // must be a FilterBindOperator or the cast throws; the constraint is resolved
                    // through the BusinessCore configuration.
                    var fVal = ((FilterBindOperator)(this._Objects.DynamicSql.FilterRoot)).AddFilterValue(_BusinessCore.Config.GetConstraint(this.DefaultProps[i].Constraint));
                    fVal.CompareOperator = this.DefaultProps[i].Operator;
                    fVal.Value = this.DefaultProps[i].ConstraintValue;
                }
            }
            if (_pagingEnabled) this._Objects.PageSize = 50000;
        }

        /// <summary>
        /// Calls the synchronous preparation without awaiting anything, so the returned task is
        /// already complete.
        /// </summary>
        private async System.Threading.Tasks.Task PrepareObjectsByISObjectTypeAsync()
        {
            PrepareObjectsByISObjectType();
        }

        public AllItemsReader(System.Type collType, BusinessCore inBusinessCore, List<DefaultProps> defProps)
        {
            // IsSubclassOf accepts only strict subclasses, so passing BasicCollection itself is
            // rejected as well.
            if (!collType.IsSubclassOf(typeof(BasicCollection))) throw new System.ArgumentException("Collection must be BasicCollection type!");

            // A value of -1 keeps PrepareObjects off the ISObjectType branch, which needs a value
            // above zero.
            _ISObjectType = -1;
            _BusinessCore = inBusinessCore;
            _BusinessCore.ExportMode = BusinessConfig.EnumExportMode.DB_SYNCHRONIZE;
            _CollType = collType;
            _DefaultProps = defProps;
        }

        /// <summary>
        /// Prepares collection of the given collection type
        /// </summary>
        private void PrepareObjectsByCollType()
        {
            // The collection type needs a public constructor that takes the BusinessCore and a
            // string; the type's own name is passed as that string.
            this._Objects = System.Activator.CreateInstance(_CollType, new object[2] { _BusinessCore, _CollType.Name }) as BasicCollection;
            if (this._Objects is AccountCollection)
            {
                // Unless the core is set to include them, accounts whose personal data has been
                // erased are filtered out.
                if (!_BusinessCore.ExportIncludingAnonymizedAccounts)
                {
                    _Objects.setBoolFilterConditionNullable("PersonalDataHolderIsErased", false);
                }
            }

            if (this.DefaultProps != null)
            {
                for (int i = 0; i < this.DefaultProps.Count; i++)
                {
                    var fVal = ((FilterBindOperator)(this._Objects.DynamicSql.FilterRoot)).AddFilterValue(_BusinessCore.Config.GetConstraint(this.DefaultProps[i].Constraint));
                    fVal.CompareOperator = this.DefaultProps[i].Operator;
                    fVal.Value = this.DefaultProps[i].ConstraintValue;
                    // Enum values are bound as their integer value; for example, an enum member
                    // whose underlying value is 3 is stored as 3.
                    if (fVal.Value != null && fVal.Value is System.Enum)
                    {
                        fVal.Value = System.Convert.ToInt32(fVal.Value);
                    }
                }
            }
            if (_pagingEnabled) this._Objects.PageSize = 50000;
        }

        private async System.Threading.Tasks.Task PrepareObjectsByCollTypeAsync()
        {
            PrepareObjectsByCollType();
        }


        protected AllItemsReader()
        {
        }

        public AllItemsReader(int ISObjectType, DataExchangeConfig.ExchConfig ExchCfg, BusinessCore inBusinessCore, List<DefaultProps> defProps)
        {
            _BusinessCore = inBusinessCore;
            _BusinessCore.ExportMode = BusinessConfig.EnumExportMode.DB_SYNCHRONIZE;
            _ISObjectType = ISObjectType;
            _ForBind = true;
            _ExchConfig = ExchCfg;
            _DefaultProps = defProps;
        }

        /// <summary>
        /// Guards against preparing twice; it is set after the dispatch even when no branch
        /// matched.
        /// </summary>
        protected bool _ObjectsPrepared = false;

        protected virtual void PrepareObjects()
        {
            if (_ObjectsPrepared) return;

            // Bind mode takes precedence over the other two paths; an ISObjectType of zero or less
            // with no collection type leaves the collection unassigned.
            if (_ForBind)
                PrepareObjectsForBind();
            else if (_ISObjectType > 0)
                PrepareObjectsByISObjectType();
            else if (_CollType != null)
                PrepareObjectsByCollType();

            _ObjectsPrepared = true;
        }

        protected virtual async System.Threading.Tasks.Task PrepareObjectsAsync()
        {
            if (_ObjectsPrepared) return;

            if (_ForBind)
                await PrepareObjectsForBindAsync();
            else if (_ISObjectType > 0)
                await PrepareObjectsByISObjectTypeAsync();
            else if (_CollType != null)
                await PrepareObjectsByCollTypeAsync();

            _ObjectsPrepared = true;
        }

        private void PrepareObjectsForBind()
        {
            // The default properties are handed to the BusinessCore here instead of being turned
            // into filters by this class.
            _Objects = _BusinessCore.GetBindCollectionWithAllISObjects(ExchConfig, _ISObjectType, this.DefaultProps);
            if (_pagingEnabled) this._Objects.PageSize = 50000;
        }

        private async System.Threading.Tasks.Task PrepareObjectsForBindAsync()
        {
            _Objects = await _BusinessCore.GetBindCollectionWithAllISObjectsAsync(ExchConfig, _ISObjectType, this.DefaultProps);
            if (_pagingEnabled) this._Objects.PageSize = 50000;
        }

        public void ClearItemFromMemory(int index)
        {
            // This call requires an already prepared collection, because it does not trigger
            // preparation itself.
            _Objects.ClearItemFromMemory(index);
        }

        public virtual BaseBusinessObject GetObject(int index)
        {
            // Preparation depends on the collection being null, so a collection that was assigned
            // elsewhere is used as it is.
            if (_Objects == null) PrepareObjects();
            return (BaseBusinessObject)_Objects[index];
        }

        public virtual async System.Threading.Tasks.Task<BaseBusinessObject> GetObjectAsync(int index)
        {
            if (_Objects == null) await PrepareObjectsAsync();
            return (BaseBusinessObject)await _Objects.GetObjectAsync(index);
        }

        public int Count
        {
            get
            {
                if (_Objects == null) PrepareObjects();
                return _Objects.Count;
            }
        }

        public async System.Threading.Tasks.Task<int> GetCountAsync()
        {
            if (_Objects == null) await PrepareObjectsAsync();
            return await _Objects.GetCountAsync();
        }

        public void ChangeExchangeConfig(Exporter.ExportConfigEventArgs args)
        {
        }
    }
}
