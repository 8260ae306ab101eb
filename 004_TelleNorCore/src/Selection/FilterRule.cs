using System.Linq;
using TelleNor.Core.Filters;

namespace TelleNor.Core.Selection
{
    /// <summary>One parameter rule from a Filter Item; the generic parameter key may be built-in or BIP:name.</summary>
    public sealed class FilterRule
    {
        public string ParameterKey { get; }
        public FilterOperator Operator { get; }
        public string Value { get; }
        /// <summary>
        /// Stores the values as given, without any checks.
        /// </summary>
        public FilterRule(string parameterKey, FilterOperator operation, string value)
        {
            ParameterKey = parameterKey;
            Operator = operation;
            Value = value;
        }
    }
}
