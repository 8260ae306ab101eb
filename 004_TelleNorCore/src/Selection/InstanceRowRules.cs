/*
 * Decides whether a sort or filter refers to per-instance data, which chooses between individual
 * instance rows and the grouped path. Both checks rely on IsInstanceParameter, which recognizes
 * fixed keys, prefixed source keys and the sort display names.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TelleNor.Core.Filters;

namespace TelleNor.Core.Selection
{
    /// <summary>Shared instance-level request rules for fast progressive row mode.</summary>
    public sealed class InstanceRowRules
    {
        private static readonly string[] InstanceSorts = { "Mark", "Comments", "From Room", "To Room", "Level" };
        /// <summary>Sorting a row given by a specific room requires that relationship. Only then may discovery
        /// materialize individual references; all other sorts stay on the fast grouped path.</summary>
        public bool SortRequiresInstances(IEnumerable<string> sorts) => sorts.Any(x => Array.IndexOf(InstanceSorts, x) >= 0 || (x != null && x.StartsWith("__", StringComparison.Ordinal) && x.IndexOf(':') > 0 && IsInstanceParameter(x)));
        /// <summary>
        /// Only active rules count: Empty and NotEmpty always, other operators only with a
        /// non-blank value. When enabled is false the result is false without reading the groups.
        /// </summary>
        public bool FilterRequiresInstances(bool enabled, IEnumerable<IEnumerable<FilterRule>> groups)
            => enabled && groups.SelectMany(x => x).Where(x => x.Operator == FilterOperator.Empty || x.Operator == FilterOperator.NotEmpty || !string.IsNullOrWhiteSpace(x.Value)).Any(x => IsInstanceParameter(x.ParameterKey));

        private static readonly string[] InstanceBuiltins = { "PHASE_CREATED", "PHASE_DEMOLISHED", "ALL_MODEL_MARK", "ALL_MODEL_INSTANCE_COMMENTS", "FAMILY_LEVEL_PARAM", "INSTANCE_SILL_HEIGHT_PARAM", "INSTANCE_HEAD_HEIGHT_PARAM" };
        private static readonly string[] InstanceKeys = { "__LEVEL__", "__FROM_ROOM__", "__TO_ROOM__", "__MARK__", "__COMMENTS__" };
        public bool IsInstanceParameter(string key)
        {
            if (Array.IndexOf(InstanceKeys, key) >= 0) return true;
            // Prefixed keys look like prefix:source:name, and the text after the first colon is
            // split once, so "__BIP__:instance:X" gives ["instance", "X"].
            int at = key.IndexOf(':'); if (key.StartsWith("__BIP__:", StringComparison.Ordinal) || key.StartsWith("__GUID__:", StringComparison.Ordinal) || key.StartsWith("__PARAMID__:", StringComparison.Ordinal) || key.StartsWith("__PARAMNAME__:", StringComparison.Ordinal))
            {
                string[] source = key.Substring(at + 1).Split(new[] { ':' }, 2); if (source.Length > 1 && source[0] == "instance") return true;
                // A __BIP__ key also counts when its name is a listed instance builtin, whatever
                // its source, as in "__BIP__:type:ALL_MODEL_MARK".
                return key.StartsWith("__BIP__:", StringComparison.Ordinal) && source.Length > 1 && Array.IndexOf(InstanceBuiltins, source[1]) >= 0;
            }
            // Unprefixed keys count only when they equal one of the sort display names.
            return Array.IndexOf(InstanceSorts, key) >= 0;
        }
    }
}
