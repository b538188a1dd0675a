/*
 * Base for variable adapters built from a fixed list of variables. The variables are available by
 * name, as a list, and as the immutable name set reported through SupportVariables.
 */
using TALDAREN.Framework.Variable;
using System.Collections.Generic;
using System.Linq;

namespace TALDAREN.Unit.RuntimeValue.Abstractions
{
    public abstract class KnowsVariableAdapter : VariableAdapterBase
    {
        public Dictionary<string, VariableInfo> DicVariables { get; }

        public IReadOnlyList<VariableInfo> Variables { get; }

        readonly System.Collections.Immutable.ImmutableHashSet<string> supportVariables;

        public override IReadOnlySet<string> SupportVariables => supportVariables;

        protected KnowsVariableAdapter(IReadOnlyList<VariableInfo> varables, IVariableDataCachePool dataCache) : base(dataCache)
        {
            // ToDictionary throws if two variables share a name, so names must be unique.
            DicVariables = varables.ToDictionary(k => k.Name, v => v);
            Variables = DicVariables.Values.ToList();
            supportVariables = System.Collections.Immutable.ImmutableHashSet.CreateRange(varables.Select(x => x.Name));

        }
    }
}
