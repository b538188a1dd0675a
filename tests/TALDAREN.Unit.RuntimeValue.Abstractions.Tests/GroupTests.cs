/*
 * Checks VariableAdapterGroup and the helper methods on adapter lists. A group sends each name to
 * the first member that supports it and drops names that no member supports. It merges the
 * members' codes, contents and check results, and forwards received changes and disposal to every
 * member. The list helpers find tags, names and adapters across all adapters.
 */
using TALDAREN.Framework.Variable;
using TALDAREN.Unit.RuntimeValue.Models;
using static TALDAREN.Unit.RuntimeValue.Abstractions.Tests.MemoryAdapter;
using static TALDAREN.Unit.RuntimeValue.Abstractions.Tests.TestHost;

namespace TALDAREN.Unit.RuntimeValue.Abstractions.Tests;

public class GroupTests
{
    [Fact]
    public async Task Group_RoutesEachNameToFirstSupportingAdapter_AndReachesEveryMember()
    {
        var pool = NewPool();
        var first = new MemoryAdapter("first", pool, Speed, Temperature);
        var second = new MemoryAdapter("second", pool, Temperature, Label);
        // Members are added in order, and that order decides which supporting member a name goes
        // to.
        var group = new VariableAdapterGroup("group") { first, second };

        // Temperature goes to first even though second also supports it, and nowhere is dropped
        // while the code stays Ok.
        var written = await group.WriteVariableAsync(Values(("temperature", 2.5), ("label", "x"), ("nowhere", 1)), CancellationToken.None);
        Assert.Equal(ReadWriteCodeResult.Ok, written.Code);
        Assert.Equal(["temperature"], first.Values.Keys);
        Assert.Equal(["label"], second.Values.Keys);

        // Second's own temperature is changed, to show that first answers the read.
        second.Values["temperature"] = 9.0;
        var read = await group.ReadVariableAsync(["speed", "temperature", "label", "nowhere"]);
        Assert.Equal(ReadWriteCodeResult.Ok, read.Code);
        // Nowhere is missing from the read content.
        Assert.Equal(["label", "speed", "temperature"], read.Content!.Keys.Order());
        Assert.Equal(2.5, read.Content["temperature"].Value);
        Assert.Same(Label, group.GetTag("label"));
        Assert.Equal(VariableConfig.ReadWriteMode.ReadWrite, group.GetReadWriteMode("label"));
        Assert.Equal(["label", "speed", "temperature"], group.SupportVariables.Order());
        // Four tags, because temperature is listed once per member.
        Assert.Equal(4, group.Lookup().Count());

        var args = new TagChangedEventArgs([], group, DateTime.Now);
        await group.ReceivedTagChangedAsync(this, args);
        group.Dispose();
        // Both members received the same args instance, and both were disposed.
        Assert.Equal((true, true), (first.Received.Contains(args), second.Received.Contains(args)));
        Assert.Equal((true, true), (first.Disposed, second.Disposed));
    }

    [Fact]
    public async Task Group_MergesCodesAndCheckResults_AsDocumented()
    {
        var group = new VariableAdapterGroup("group");
        var check = new VarValueCheckResult();
        // Feeds each code to RunVariableAsync as one member's result, to test merging alone.
        async Task<ReadWriteResult<IReadOnlyDictionary<string, int>>> Merge(params ReadWriteCodeResult[] codes)
            => await group.RunVariableAsync(codes, (code, _) => Task.FromResult(new ReadWriteResult<IReadOnlyDictionary<string, int>>
            {
                Code = code,
                Content = new Dictionary<string, int> { [code.ToString()] = (int)code },
                CheckResults = new Dictionary<string, VarValueCheckResult> { [code.ToString()] = check },
            }));

        var mixed = await Merge(ReadWriteCodeResult.DenyError, ReadWriteCodeResult.Ok);
        // DenyError mixed with Ok merges to Error, and the contents and check results of both are
        // kept.
        Assert.Equal(ReadWriteCodeResult.Error, mixed.Code);
        Assert.Equal(["DenyError", "Ok"], mixed.Content!.Keys.Order());
        Assert.Equal(["DenyError", "Ok"], mixed.CheckResults!.Keys.Order());
        // All DenyError stays DenyError, all NoInit stays NoInit, and no results at all give
        // DenyError.
        Assert.Equal(ReadWriteCodeResult.DenyError, (await Merge(ReadWriteCodeResult.DenyError, ReadWriteCodeResult.DenyError)).Code);
        Assert.Equal(ReadWriteCodeResult.NoInit, (await Merge(ReadWriteCodeResult.NoInit, ReadWriteCodeResult.NoInit)).Code);
        Assert.Equal(ReadWriteCodeResult.DenyError, (await Merge()).Code);
    }

    [Fact]
    public void Find_AnswersOverEveryAdapter_AndSkipsLookupsWithoutSupport()
    {
        var pool = NewPool();
        var first = new MemoryAdapter("first", pool, Speed, Temperature);
        // Second's lookup reports no support.
        var second = new MemoryAdapter("second", pool, Temperature, Label) { LookupSupport = false };
        IVariableAdapter[] adapters = [first, second];

        // The tag map and the names still include label from second.
        Assert.Equal(["label", "speed", "temperature"], adapters.GetTagMap().Keys.Order());
        Assert.Equal(["label", "speed", "temperature"], adapters.GetTagNames().Order());
        Assert.Same(Speed, adapters.FindTag("speed"));
        Assert.Same(Speed, adapters.FindTag());
        // FindTag skips lookups without support, so label is not found, and FindTag with no name
        // returns speed.
        Assert.Null(adapters.FindTag("label"));
        Assert.Equal([Temperature], adapters.FindTags(x => x.DataType == typeof(double)));
        Assert.Same(second, adapters.GetAdapterByName("second"));
        // GetAdapterByVariable still finds second for label.
        Assert.Same(second, adapters.GetAdapterByVariable("label"));
        Assert.True(adapters.IsSupports("label"));
        Assert.False(adapters.IsSupports("nowhere"));
    }
}
