using System;
using System.Collections.Generic;
using Quaretix.InShop.BusinessLayer;
using Quaretix.InShop.BusinessLayer.DataExchangeConfig;

namespace Quaretix.InShop.DataExchange
{
    /// <summary>
    /// The objects of a type saved since a date (deleted ones too).
    /// </summary>
    public class ChangeReader : AllItemsReader
    {
        public ChangeReader(ExchConfig config, BusinessCore core, DateTime from, int ISObjectType, List<DefaultProps> props)
            : base(ISObjectType, config, core, props)
        {
            throw new NotImplementedException();
        }

        public ChangeReader(BusinessCore core, DateTime from, int ISObjectType, List<DefaultProps> props)
            : base(ISObjectType, core, props)
        {
            throw new NotImplementedException();
        }
    }

    /// <summary>
    /// The objects of a type with the given unique IDs.
    /// </summary>
    public class SelectedReader : AllItemsReader
    {
        public SelectedReader(ExchConfig config, BusinessCore core, string[] uids, int ISObjectType, List<DefaultProps> props)
            : base(ISObjectType, config, core, props)
        {
            throw new NotImplementedException();
        }

        public SelectedReader(BusinessCore core, string[] uids, int ISObjectType, List<DefaultProps> props)
            : base(ISObjectType, core, props)
        {
            throw new NotImplementedException();
        }
    }

    /// <summary>
    /// Exchange names of the business configuration.
    /// </summary>
    public static class StaticFuncs
    {
        public static ISObjectType GetIsObjectType(BusinessCore core, string name, out List<DefaultProps> props)
        {
            throw new NotImplementedException();
        }

        public static ISObjectType GetIsObjectTypeOrNull(BusinessCore core, string name, out List<DefaultProps> props)
        {
            throw new NotImplementedException();
        }

        public static void SetInitProps(BusinessCore core, string name, ISObjectBase obj)
        {
            throw new NotImplementedException();
        }
    }
}
