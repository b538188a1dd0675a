/*
 * Single-variable shortcuts over the batch read and write of IVariableAdapter: each wraps one name
 * in a collection, calls the batch method and keeps only the code and the first value.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using TALDAREN.Unit.RuntimeValue.Models;

namespace TALDAREN.Unit.RuntimeValue.Abstractions;

public static class VariableAdapterReadWriteExtensions
{
    public static async Task<ReadWriteResult<IVariableValue>> ReadVariableAsync(this IVariableAdapter adapter, string name, Guid? traceId = default, CancellationToken token = default)
    {

        // CheckResults are not copied; a null batch result gives null, and an empty one gives null
        // Content.
        return await adapter.ReadVariableAsync([name], traceId, token) is { } result ? new ReadWriteResult<IVariableValue>()
        {
            Code = result.Code,
            Content = result.Content?.Values.FirstOrDefault()
        } : default;
    }

    public static async Task<ReadWriteResult<DataQuality>> WriteVariableAsync(this IVariableAdapter adapter, string name, object value, CancellationToken token = default)
    {
        // When the batch result has no content, no entry or a null entry, the quality falls back
        // to DataQuality.Good alongside the batch code.
        return await adapter.WriteVariableAsync(new Dictionary<string, object>(1) { [name] = value }, token) is { } result ? new ReadWriteResult<DataQuality>()
        {
            Code = result.Code,
            Content = result.Content?.Values.FirstOrDefault() ?? DataQuality.Good,
        } : default;
    }

}
