// Stand-in for a device adapter: it keeps the variables in memory instead of talking to hardware.
using TALDAREN.Framework.Variable;
using TALDAREN.Unit.RuntimeValue.Abstractions;
using TALDAREN.Unit.RuntimeValue.Models;

namespace TALDAREN.Unit.RuntimeValue.Example;

/// <summary>
/// A device knowing three tags; it stores what is written as given and answers Good.
/// </summary>
public sealed class MemoryDevice : KnowsVariableAdapter
{
    /// <summary>
    /// Last value written for each name; a name never written reads back as null.
    /// </summary>
    private readonly Dictionary<string, object?> values = new();

    /// <summary>
    /// Declares speed as int, temperature as double and label as string, and hands these tags and
    /// the pool to the base class.
    /// </summary>
    public MemoryDevice(IVariableDataCachePool pool)
        : base([new("speed", typeof(int)), new("temperature", typeof(double)), new("label", typeof(string))], pool)
    {
    }

    public override string Name => "memory";

    public override IVariableLookup VariableLookup => NoSupportVariableLookup.Instance;

    public override VariableInfo? GetTag(string name) => DicVariables.GetValueOrDefault(name);

    /// <summary>
    /// Every name, even one it has no tag for, is reported read-write.
    /// </summary>
    public override VariableConfig.ReadWriteMode? GetReadWriteMode(string name) => VariableConfig.ReadWriteMode.ReadWrite;

    public override Task<ReadWriteResult<IReadOnlyDictionary<string, IVariableValue>>> ReadVariableAsync(
        IReadOnlyList<string> names, Guid? traceId = null, CancellationToken token = default)
    {
        // One entry per requested name; an unknown or unwritten name still gets an entry with a
        // null tag or value and Good quality. Duplicate names make ToDictionary throw.
        IReadOnlyDictionary<string, IVariableValue> read = names.ToDictionary(name => name, name => (IVariableValue)new VariableValue
        {
            // UpdateTime is the local time of the read, not of the write.
            Tag = GetTag(name),
            Value = values.GetValueOrDefault(name),
            DataQuality = DataQuality.Good,
            UpdateTime = DateTime.Now,
        });
        // The read completes synchronously with code Ok.
        return Task.FromResult(new ReadWriteResult<IReadOnlyDictionary<string, IVariableValue>> { Code = ReadWriteCodeResult.Ok, Content = read });
    }

    protected override Task<ReadWriteResult<IReadOnlyDictionary<string, DataQuality?>>> OnWriteVariableAsync(
        IReadOnlyDictionary<string, object?> variables, Guid? traceId = null, bool force = false,
        CancellationToken token = default)
    {
        // Stores each value as given, unconverted, under any name.
        foreach (var variable in variables)
        {
            values[variable.Key] = variable.Value;
        }
        // Every written name is answered Good.
        IReadOnlyDictionary<string, DataQuality?> qualities = variables.Keys.ToDictionary(name => name, _ => (DataQuality?)DataQuality.Good);
        return Task.FromResult(new ReadWriteResult<IReadOnlyDictionary<string, DataQuality?>> { Code = ReadWriteCodeResult.Ok, Content = qualities });
    }
}
