/*
 * Pairs a problem code with named text arguments. A null argument map becomes an empty dictionary,
 * so Arguments is never null.
 */
using System.Collections.Generic;

namespace TelleNor.Core.Diagnostics
{
    public sealed class Problem
    {
        public ProblemCode Code { get; }
        public IReadOnlyDictionary<string, string> Arguments { get; }

        public Problem(ProblemCode code, IReadOnlyDictionary<string, string> arguments = null)
        {
            Code = code;
            Arguments = arguments ?? new Dictionary<string, string>();
        }
    }
}
