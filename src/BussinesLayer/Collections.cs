/*
 * Resolves an object type by name, then holds the IDs of that type's objects that pass its
 * filters. On the first Count, indexer or Add call, EnsureQuery records the query text in
 * UsedQuery and applies the same conditions to the rows of the core's ObjectTable, giving a list
 * of object IDs. The indexer loads objects through the core one at a time and caches them by
 * index. With a page size, the cache is dropped whenever a different page is reached.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Quaretix.InShop.BusinessLayer.DynSql;

namespace Quaretix.InShop.BusinessLayer
{
    /// <summary>
    /// A query on the saved objects of one type: its filter values (DynamicSql.FilterRoot), the unique IDs it is
    /// limited to (DynamicSql.InStrArgs) and its page size decide what it holds. The query runs on first use;
    /// each object is loaded when it is first asked for.
    /// </summary>
    public class BasicCollection
    {
        private readonly BusinessCore _Core;
        private readonly ObjectTypeDef _Type;
        /// <summary>
        /// Object IDs in query order. Null means the query has not run yet.
        /// </summary>
        private List<int> _IDs;
        /// <summary>
        /// Loaded objects, keyed by their index in _IDs, not by object ID.
        /// </summary>
        private readonly Dictionary<int, object> _Loaded = new Dictionary<int, object>();
        /// <summary>
        /// The page whose objects _Loaded holds. The value -1 makes the first paged access start a
        /// page.
        /// </summary>
        private int _LoadedPage = -1;

        public BasicCollection(BusinessCore core, string name)
        {
            _Core = core;
            _Type = core.Config.GetObjectType(name);
            if (_Type == null)
                throw new ArgumentException("Object type not found: " + name);
            DynamicSql = new DynamicSql();
        }

        public DynamicSql DynamicSql { get; private set; }
        public int PageSize { get; set; }

        /// <summary>
        /// The collection holds the deleted objects too.
        /// </summary>
        public bool IncludeDeleted { get; set; }

        /// <summary>
        /// The text of the query the collection ran.
        /// </summary>
        public string UsedQuery { get; private set; }

        private void EnsureQuery()
        {
            // The IDs are computed only once, so filters, conditions or unique IDs changed after
            // first use have no effect.
            if (_IDs != null)
                return;
            // A null InStrArgs means no unique-ID limit. An empty array is rejected instead of
            // giving an empty collection.
            if (DynamicSql.InStrArgs != null && DynamicSql.InStrArgs.Length == 0)
                throw new Misc.Exceptions.ESQLQueryForCollectionNotFound(_Type.Name + " with an empty list of unique IDs");
            // The filter values are combined with AND, both in the query text and in the row test
            // below.
            List<FilterValue> filters = ((FilterBindOperator)DynamicSql.FilterRoot).Values;
            StringBuilder query = new StringBuilder("SELECT * FROM ISObject WHERE intIDISObjectType = " + _Type.ID);
            if (!IncludeDeleted)
                query.Append(" AND bitIsDeleted = 0");
            foreach (FilterValue filter in filters)
                query.AppendFormat(CultureInfo.InvariantCulture, " AND [{0}] {1} '{2}'", filter.Constraint.Column, filter.CompareOperator, filter.Value);
            foreach (KeyValuePair<string, bool> condition in _BoolConditions)
                query.AppendFormat(" AND ISNULL([{0}], 0) = {1}", condition.Key, condition.Value ? 1 : 0);
            // DateTime.MinValue means no limit. Otherwise only objects changed on or before the
            // limit are kept.
            DateTime limit = _Core.LimitExportTo;
            if (limit != DateTime.MinValue)
                query.AppendFormat(CultureInfo.InvariantCulture, " AND datChangedOn <= '{0:s}'", limit);
            if (DynamicSql.InStrArgs != null)
                query.Append(" AND strUniqueID IN ('" + string.Join("', '", DynamicSql.InStrArgs) + "')");
            // The page size only appears as a remark in the query text. It does not change which
            // IDs are found.
            if (PageSize > 0)
                query.Append(" -- page size " + PageSize);
            UsedQuery = query.ToString();
            // Unique IDs match regardless of case, so "abc" selects a row with "ABC".
            HashSet<string> uids = DynamicSql.InStrArgs == null ? null : new HashSet<string>(DynamicSql.InStrArgs, StringComparer.OrdinalIgnoreCase);
            // The ObjectTable rows are read while holding the engine's SyncRoot lock.
            lock (_Core.DBEngineMod.SyncRoot)
            {
                DataColumn changedOn = _Core.MapColumn("datChangedOn");
                _IDs = _Core.ObjectTable.Rows.Cast<DataRow>()
                    .Where(r => (int)r["intIDISObjectType"] == _Type.ID && (IncludeDeleted || !(bool)r["bitIsDeleted"])
                        && (uids == null || uids.Contains((string)r["strUniqueID"]))
                        && (limit == DateTime.MinValue || (DateTime)r[changedOn] <= limit)
                        && filters.All(f => Matches(r[_Core.MapColumn(f.Constraint.Column)], f))
                        && _BoolConditions.All(c => Misc.General.StaticFunctions.BoolFromString(r[_Core.MapColumn(c.Key)] as string) == c.Value))
                    .Select(r => (int)r["intIDISObject"]).ToList();
            }
        }

        private static bool Matches(object column, FilterValue filter)
        {
            // Reached when either side is empty. NotEqual holds unless both sides are empty, Equal
            // holds only when both are empty, and every other operator fails.
            if (column == DBNull.Value || filter.Value == null)
                return filter.CompareOperator == EnumCompareOperator.NotEqual ? column != DBNull.Value || filter.Value != null
                    : filter.CompareOperator == EnumCompareOperator.Equal && column == DBNull.Value && filter.Value == null;
            int cmp;
            double number;
            // Dates are compared when either side is a DateTime. Numbers are compared when the
            // filter value is not a string, or when both sides parse as numbers. Otherwise the
            // text is compared ignoring case. For example, "10" against a column value "9"
            // compares numerically as greater, not as smaller text.
            if (column is DateTime || filter.Value is DateTime)
                cmp = Convert.ToDateTime(column, CultureInfo.InvariantCulture).CompareTo(Convert.ToDateTime(filter.Value, CultureInfo.InvariantCulture));
            else if (!(filter.Value is string) || (double.TryParse((string)filter.Value, NumberStyles.Any, CultureInfo.InvariantCulture, out number)
                && double.TryParse(Convert.ToString(column, CultureInfo.InvariantCulture), NumberStyles.Any, CultureInfo.InvariantCulture, out number)))
                cmp = Convert.ToDouble(column, CultureInfo.InvariantCulture).CompareTo(Convert.ToDouble(filter.Value, CultureInfo.InvariantCulture));
            else
                cmp = string.Compare(Convert.ToString(column, CultureInfo.InvariantCulture), (string)filter.Value, StringComparison.OrdinalIgnoreCase);
            switch (filter.CompareOperator)
            {
                case EnumCompareOperator.NotEqual: return cmp != 0;
                case EnumCompareOperator.GreaterThan: return cmp > 0;
                case EnumCompareOperator.GreaterThanOrEqual: return cmp >= 0;
                case EnumCompareOperator.LessThan: return cmp < 0;
                case EnumCompareOperator.LessThanOrEqual: return cmp <= 0;
                case EnumCompareOperator.Like:
                    // Like ignores cmp. It trims % from both ends and tests whether the column
                    // text contains the rest, ignoring case, so "%shoe%" matches "Snowshoe".
                    return Convert.ToString(column, CultureInfo.InvariantCulture).IndexOf(((string)filter.Value).Trim('%'), StringComparison.OrdinalIgnoreCase) >= 0;
                // This default branch covers Equal.
                default: return cmp == 0;
            }
        }

        public int Count
        {
            get
            {
                EnsureQuery();
                return _IDs.Count;
            }
        }

        public Task<int> GetCountAsync()
        {
            // Completes synchronously, running the query if it has not run yet.
            return Task.FromResult(Count);
        }

        /// <summary>
        /// The object at the index; with a page size, only the objects of the current page stay loaded.
        /// </summary>
        public object this[int index]
        {
            get
            {
                EnsureQuery();
                object result;
                // A cached object is returned without the page check.
                if (_Loaded.TryGetValue(index, out result))
                    return result;
                // With PageSize 50, index 49 is on page 0 and index 50 is on page 1. Reading index
                // 50 after 49 therefore unloads every cached object.
                if (PageSize > 0 && index / PageSize != _LoadedPage)
                {
                    _Loaded.Clear();
                    _LoadedPage = index / PageSize;
                }
                result = _Core.LoadObject(_IDs[index]);
                _Loaded[index] = result;
                return result;
            }
        }

        public Task<object> GetObjectAsync(int index)
        {
            return Task.FromResult(this[index]);
        }

        /// <summary>
        /// Appends an object to what the query found.
        /// </summary>
        public int Add(object item)
        {
            // The query runs first, so the added object comes after the query results. Its new
            // index is returned, and the object is cached under that index.
            EnsureQuery();
            _IDs.Add(((BaseBusinessObject)item).ID);
            _Loaded[_IDs.Count - 1] = item;
            return _IDs.Count - 1;
        }

        public void ClearItemFromMemory(int index)
        {
            // Only the cache entry is removed. The next access loads the object again from its ID.
            _Loaded.Remove(index);
        }

        private readonly Dictionary<string, bool> _BoolConditions = new Dictionary<string, bool>();

        /// <summary>
        /// Holds only the objects whose boolean constraint has the value, an empty one counting as false.
        /// </summary>
        public void setBoolFilterConditionNullable(string constraint, bool value)
        {
            // Conditions are keyed by the constraint's column, so calling again for the same
            // constraint replaces its value. A condition only applies if it is set before the
            // first query.
            _BoolConditions[_Core.Config.GetConstraint(constraint).Column] = value;
        }
    }

    public class AccountCollection : BasicCollection
    {
        /// <summary>
        /// The name argument is not used; the collection always holds the Account type.
        /// </summary>
        public AccountCollection(BusinessCore core, string name) : base(core, "Account") { }
    }
}
