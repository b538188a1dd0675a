/*
 * Combines several variable adapters into one: reads and writes are split by the child adapter
 * that serves each variable, sent to those children one after another, and merged into one result
 * with one summary code. Per-name lookups go to the first child whose supported set holds the
 * name. Catalogue lookups, change notifications and disposal go to every child in list order.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using TALDAREN.Framework.Variable;
using TALDAREN.Unit.RuntimeValue.Models;

namespace TALDAREN.Unit.RuntimeValue.Abstractions;
/// <summary>
/// The group is itself the list of children, so insertion order decides which child answers when
/// two support the same name.
/// </summary>
public class VariableAdapterGroup : List<IVariableAdapter>, IVariableAdapter, IDisposable, IVariableLookup
{
    public VariableAdapterGroup(string name)
    {

        Name = name;
    }
    public string Name { get; }

    /// <summary>
    /// Builds a new union set on every access, so a name supported by several children appears
    /// once.
    /// </summary>
    public IReadOnlySet<string> SupportVariables => new HashSet<string>(this.SelectMany(x => x.SupportVariables));

    public IVariableLookup VariableLookup => this;

    public bool Support => true;

    /// <summary>
    /// Returns the first matching child's tag even if that is null, and null when no child lists
    /// the name.
    /// </summary>
    public VariableInfo GetTag(string name)
    {
        foreach (var adapter in this)
        {
            if (adapter.SupportVariables.Contains(name))
            {
                return adapter.GetTag(name);
            }
        }
        return null;
    }

    /// <summary>
    /// Awaits func for each input in turn; for a key seen twice, the later entry overwrites the
    /// earlier one in both Content and CheckResults.
    /// </summary>
    public async Task<ReadWriteResult<IReadOnlyDictionary<string, TOutValue>>> RunVariableAsync<TInValue, TOutValue>(IEnumerable<TInValue> values, Func<TInValue, CancellationToken, Task<ReadWriteResult<IReadOnlyDictionary<string, TOutValue>>>> func, CancellationToken token = default)
    {
        Dictionary<string, TOutValue> resultMap = [];
        Dictionary<string, VarValueCheckResult> checkResult = [];

        ReadWriteResult<IReadOnlyDictionary<string, TOutValue>> result = new()
        {
            Code = ReadWriteCodeResult.Ok,
            Content = resultMap,
            CheckResults = checkResult
        };

        // A flag stays true only while every result with non-null Content has that code; a null
        // result, or one without Content, changes none of them.
        var allFail = true;
        var allNoInit = true;
        var allUnknown = true;

        foreach (var value in values)
        {
            var x = await func(value, token);


            if (x?.Content != null)
            {
                foreach (var kp in x.Content)
                {
                    resultMap[kp.Key] = kp.Value;
                }

                // Any DenyError or Error turns the overall Ok into Error; NoInit or Unknown alone
                // keeps Ok unless every result has that code.
                if (x.Code is ReadWriteCodeResult.DenyError or ReadWriteCodeResult.Error)
                {
                    result.Code = ReadWriteCodeResult.Error;
                }

                if (x.Code is not ReadWriteCodeResult.DenyError) allFail = false;
                if (x.Code is not ReadWriteCodeResult.NoInit) allNoInit = false;
                if (x.Code is not ReadWriteCodeResult.Unknown) allUnknown = false;
            }

            if (x?.CheckResults != null)
            {
                foreach (var item in x.CheckResults)
                {
                    checkResult[item.Key] = item.Value;
                    Activity.Current?.SetTag("code." + item.Key, item.Value);
                }
            }
        }

        // Checked in this order, so an empty input, or one where no result carried Content, ends
        // as DenyError. Example: Ok plus DenyError gives Error, NoInit plus NoInit gives NoInit,
        // and Unknown plus Ok stays Ok.
        if (allFail)
        {
            result.Code = ReadWriteCodeResult.DenyError;
        }
        else if (allNoInit)
        {
            result.Code = ReadWriteCodeResult.NoInit;
        }
        else if (allUnknown)
        {
            result.Code = ReadWriteCodeResult.Unknown;
        }
        Activity.Current?.SetTag("total.code", result.Code);
        return result;
    }

    public virtual Task<ReadWriteResult<IReadOnlyDictionary<string, IVariableValue>>> ReadVariableAsync(IReadOnlyList<string> names, Guid? traceId = default, CancellationToken token = default)
    {
        // Names rejected by IsSupports are dropped and appear in neither Content nor CheckResults;
        // the rest are batched so each child gets one call.
        var group = names
            .Where(x => this.IsSupports(x))
            .GroupBy(x => this.GetAdapterByVariable(x))
            .ToDictionary(x => x.Key, x => x.ToList());
        var span = Activity.Current;
        if (span is not null)
        {
            foreach (var item in group)
            {
                // One event per child, with the names sent to it as the names tag.
                span.AddEvent(new ActivityEvent($"Raise({item.Key.Name})", default, new ActivityTagsCollection(new KeyValuePair<string, object>[]{
                    new ("names",item.Value)
                 })));
            }
        }
        return RunVariableAsync(group.AsEnumerable(), (item, tk) =>
        {
            return item.Key.ReadVariableAsync(item.Value, traceId, token);
        }, token);
    }
    /// <summary>
    /// Forwards to the main overload with force false; the parameter order differs between the two.
    /// </summary>
    public Task<ReadWriteResult<IReadOnlyDictionary<string, DataQuality?>>> WriteVariableAsync(IReadOnlyDictionary<string, object> variables, CancellationToken token = default, IEnumerable<string> notifyVariables = null, Guid? traceId = default)
    {
        return WriteVariableAsync(variables, traceId, notifyVariables, false, token);
    }
    public virtual Task<ReadWriteResult<IReadOnlyDictionary<string, DataQuality?>>> WriteVariableAsync(IReadOnlyDictionary<string, object> variables, Guid? traceId = null, IEnumerable<string> notifyVariables = null, bool force = false, CancellationToken token = default)
    {
        var group = variables
            .Where(x => this.IsSupports(x.Key))
            .GroupBy(x => this.GetAdapterByVariable(x.Key))
            .ToDictionary(x => x.Key, x => x.ToDictionary(y => y.Key, y => y.Value));

        var span = Activity.Current;
        if (span is not null)
        {
            foreach (var item in group)
            {
                span.AddEvent(new ActivityEvent("Raise" + item.Key.Name, default, new ActivityTagsCollection(item.Value)));
            }
        }
        return RunVariableAsync(group.AsEnumerable(), (item, tk) =>
        {
            return item.Key.WriteVariableAsync(item.Value, traceId, notifyVariables, force, token);
        }, token);
    }

    /// <summary>
    /// Disposes every child in list order; an exception from one stops the rest.
    /// </summary>
    public void Dispose()
    {
        foreach (var item in this)
            item.Dispose();
        GC.SuppressFinalize(this);

    }
    public IEnumerable<VariableInfo> Lookup()
    {
        return this.Where(x => x.VariableLookup.Support).SelectMany(x => x.VariableLookup.Lookup());
    }

    public virtual async Task ReceivedTagChangedAsync(object sender, TagChangedEventArgs args)
    {

        // Each child is awaited before the next, so a child that throws stops notification of
        // later children.
        foreach (var item in this)
        {
            await item.ReceivedTagChangedAsync(sender, args);
        }
    }

    /// <summary>
    /// Unlike GetTag, a supporting child that returns no mode does not end the search; the next
    /// supporting child is asked.
    /// </summary>
    public VariableConfig.ReadWriteMode? GetReadWriteMode(string name)
    {
        foreach (var item in this)
        {
            if (item.SupportVariables.Contains(name))
            {
                var mode = item.GetReadWriteMode(name);
                if (mode.HasValue)
                {
                    return mode;
                }
            }
        }
        return default;
    }
}
