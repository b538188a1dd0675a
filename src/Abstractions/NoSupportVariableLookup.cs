/*
 * Null-object lookup with a single shared instance. It reports Support as false, and its Lookup
 * yields an empty sequence.
 */
using TALDAREN.Framework.Variable;
using System.Collections.Generic;
using System.Linq;

namespace TALDAREN.Unit.RuntimeValue.Abstractions
{
    public sealed class NoSupportVariableLookup : IVariableLookup
    {
        private NoSupportVariableLookup() { }
        public static readonly NoSupportVariableLookup Instance = new NoSupportVariableLookup();

        public bool Support => false;

        public IEnumerable<VariableInfo> Lookup()
        {
            yield break;
        }
    }
}
