/*
 * Holds one default export condition: a property, an operator and a value, plus constraint text,
 * sort flags and an optional list of instruction names.
 */
using System.Collections.Generic;
using Quaretix.InShop.BusinessLayer.DynSql;
using Quaretix.InShop.BusinessLayer;

namespace Quaretix.InShop.DataExchange
{
  public class DefaultProps : IConstraintWithValue
  {
    public string Constraint { get; set; }
    public string ConstraintValue { get; set; }

		public string Property { get; set; }
    public object Value { get; set; }
		public EnumCompareOperator Operator { get; set; }

    public bool IsSort = false;
    public bool IsDesc = false;
		public List<string> Instructions;

		/// <summary>
		/// Creates the list on first use, so Instructions stays null until a name is added.
		/// </summary>
		internal void AddInstruction(string name) {
			if (Instructions == null)
				Instructions = new List<string>();
			Instructions.Add(name);
		}


    public DefaultProps() {
		}
  }
}
