using System;
using System.Threading.Tasks;
using Quaretix.InShop.BusinessLayer.DynSql;

namespace Quaretix.InShop.BusinessLayer
{
    /// <summary>
    /// A query on the saved objects of one type.
    /// </summary>
    public class BasicCollection
    {
        public BasicCollection(BusinessCore core, string name)
        {
            DynamicSql = new DynamicSql();
        }

        public DynamicSql DynamicSql { get; private set; }
        public int PageSize { get; set; }
        public string UsedQuery { get { throw new NotImplementedException(); } }
        public int Count { get { throw new NotImplementedException(); } }
        public object this[int index] { get { throw new NotImplementedException(); } }
        public Task<object> GetObjectAsync(int index) { throw new NotImplementedException(); }
        public Task<int> GetCountAsync() { throw new NotImplementedException(); }
        public int Add(object item) { throw new NotImplementedException(); }
        public void ClearItemFromMemory(int index) { throw new NotImplementedException(); }
        public void setBoolFilterConditionNullable(string constraint, bool value) { throw new NotImplementedException(); }
    }

    public class AccountCollection : BasicCollection
    {
        public AccountCollection(BusinessCore core, string name) : base(core, name) { }
    }
}
