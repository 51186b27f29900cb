using System;
using System.Collections.Generic;

namespace Quaretix.InShop.BusinessLayer.DynSql
{
    public enum EnumCompareOperator
    {
        Equal, NotEqual, GreaterThan, GreaterThanOrEqual, LessThan, LessThanOrEqual, Like
    }

    /// <summary>
    /// A constraint of the business configuration with the value it is compared with.
    /// </summary>
    public interface IConstraintWithValue
    {
        string Constraint { get; }
        string ConstraintValue { get; }
        EnumCompareOperator Operator { get; }
    }

    /// <summary>
    /// The query of a collection: its filter tree, the unique IDs it is limited to.
    /// </summary>
    public class DynamicSql
    {
        public DynamicSql()
        {
            FilterRoot = new FilterBindOperator();
        }

        public FilterNode FilterRoot { get; private set; }
        public string[] InStrArgs { get; set; }
    }

    public abstract class FilterNode
    {
    }

    /// <summary>
    /// Filter node that binds its values with AND.
    /// </summary>
    public class FilterBindOperator : FilterNode
    {
        public FilterBindOperator()
        {
            Values = new List<FilterValue>();
        }

        public List<FilterValue> Values { get; private set; }

        public FilterValue AddFilterValue(ConstraintDef constraint)
        {
            FilterValue value = new FilterValue(constraint);
            Values.Add(value);
            return value;
        }
    }

    public class FilterValue : FilterNode
    {
        public FilterValue(ConstraintDef constraint)
        {
            Constraint = constraint;
        }

        public ConstraintDef Constraint { get; private set; }
        public EnumCompareOperator CompareOperator { get; set; }
        public object Value { get; set; }
    }
}
