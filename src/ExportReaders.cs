using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Xml;
using Quaretix.InShop.BusinessLayer;
using Quaretix.InShop.BusinessLayer.DataExchangeConfig;
using Quaretix.InShop.BusinessLayer.DynSql;
using Quaretix.InShop.Misc.General;

namespace Quaretix.InShop.DataExchange
{
    /// <summary>
    /// The objects of a type saved since a date, the deleted ones too.
    /// </summary>
    public class ChangeReader : AllItemsReader
    {
        private readonly DateTime _From;

        public ChangeReader(ExchConfig config, BusinessCore core, DateTime from, int ISObjectType, List<DefaultProps> props)
            : base(ISObjectType, config, core, props)
        {
            _From = from;
        }

        public ChangeReader(BusinessCore core, DateTime from, int ISObjectType, List<DefaultProps> props)
            : base(ISObjectType, core, props)
        {
            _From = from;
        }

        /// <summary>
        /// Runs the base preparation first so that _Objects and its filter root exist before the
        /// change filter is added to them.
        /// </summary>
        protected override void PrepareObjects()
        {
            base.PrepareObjects();
            // Deleted objects must be read too, so that the output can carry their deletion.
            _Objects.IncludeDeleted = true;
            // The root filter is cast to FilterBindOperator, so the base preparation must leave
            // one there.
            FilterValue changed = ((FilterBindOperator)_Objects.DynamicSql.FilterRoot).AddFilterValue(_BusinessCore.Config.GetConstraint("DateChanged"));
            // The bound is inclusive: an object saved exactly at the given date is still read.
            changed.CompareOperator = EnumCompareOperator.GreaterThanOrEqual;
            changed.Value = _From;
        }

        protected override async Task PrepareObjectsAsync()
        {
            // Preparation is synchronous, so the returned task has already completed.
            PrepareObjects();
        }
    }

    /// <summary>
    /// The objects of a type with the given unique IDs.
    /// </summary>
    public class SelectedReader : AllItemsReader
    {
        private readonly string[] _UniqueIDs;

        public SelectedReader(ExchConfig config, BusinessCore core, string[] uids, int ISObjectType, List<DefaultProps> props)
            : base(ISObjectType, config, core, props)
        {
            _UniqueIDs = uids;
        }

        public SelectedReader(BusinessCore core, string[] uids, int ISObjectType, List<DefaultProps> props)
            : base(ISObjectType, core, props)
        {
            _UniqueIDs = uids;
        }

        protected override void PrepareObjects()
        {
            base.PrepareObjects();
            // Limits the read to these unique IDs. An ID with no stored object gives no record,
            // and an empty array gives an empty export rather than a failure.
            _Objects.DynamicSql.InStrArgs = _UniqueIDs;
        }

        protected override async Task PrepareObjectsAsync()
        {
            PrepareObjects();
        }
    }

    /// <summary>
    /// Exchange names of the business configuration.
    /// </summary>
    public static class StaticFuncs
    {
        /// <summary>
        /// The object type of the exchange name (else of the object type of that name) and the exchange's default props;
        /// null where the configuration has neither.
        /// </summary>
        public static ISObjectType GetIsObjectType(BusinessCore core, string name, out List<DefaultProps> props)
        {
            // An exchange definition wins over an object type of the same name. In the fallback,
            // props stays null because no exchange was found.
            ISObjectType result = GetIsObjectTypeOrNull(core, name, out props);
            if (result == null)
            {
                ObjectTypeDef def = core.Config.GetObjectType(name);
                if (def != null)
                    result = core.GetISObjectType(def.ID);
            }
            return result;
        }

        /// <summary>
        /// The object type of the exchange name and its default props, null where the configuration has no such exchange.
        /// </summary>
        public static ISObjectType GetIsObjectTypeOrNull(BusinessCore core, string name, out List<DefaultProps> props)
        {
            // Callers get null props whenever the name is not an exchange.
            props = null;
            ExchangeDef exchange = core.Config.GetExchange(name);
            if (exchange == null)
                return null;
            props = new List<DefaultProps>();
            foreach (XmlNode node in exchange.DefaultProps)
            {
                DefaultProps prop = new DefaultProps();
                prop.Constraint = StaticFunctions.GetAttributeValue(node, "Constraint");
                prop.ConstraintValue = StaticFunctions.GetAttributeValue(node, "ConstraintValue");
                // Falls back to Equal when the node has no Operator attribute.
                prop.Operator = (EnumCompareOperator)StaticFunctions.GetAttributeValue(node, "Operator", typeof(EnumCompareOperator), EnumCompareOperator.Equal);
                prop.Property = StaticFunctions.GetAttributeValue(node, "Property");
                prop.Value = StaticFunctions.GetAttributeValue(node, "Value");
                props.Add(prop);
            }
            return core.GetISObjectType(exchange.ObjectTypeID);
        }

        /// <summary>
        /// Sets the values that the default props of the exchange give to the objects it imports.
        /// </summary>
        public static void SetInitProps(BusinessCore core, string name, ISObjectBase obj)
        {
            List<DefaultProps> props;
            // A name that is not an exchange sets nothing.
            if (GetIsObjectTypeOrNull(core, name, out props) == null)
                return;
            foreach (DefaultProps prop in props)
                if (!string.IsNullOrEmpty(prop.Property))
                    obj.SetPropertyValue(prop.Property, prop.Value);
        }
    }
}
