/*
 * Base adapter that sends a batch write to a subclass and then copies the successfully written
 * values into scoped data caches, which raise change notifications. WriteVariableAsync returns
 * early on an empty batch, otherwise awaits OnWriteVariableAsync. If NeedCacheWriteAndNotify
 * allows it, the method builds a map of entries whose reported quality is Good, optionally
 * filtered by notifyVariables. OnWriteAndNotifying may then adjust that map and its timestamp, and
 * WriteValueToAutoDataCache groups the entries by scope and writes each group to the cache that
 * GetDataCache picks. Diagnostic activity events mark the notification and the end of the write.
 */
using TALDAREN.Framework.Variable;
using TALDAREN.Unit.RuntimeValue.Abstractions;
using TALDAREN.Unit.RuntimeValue.Models;

namespace TALDAREN.Unit.RuntimeValue.Abstractions
{
    public abstract class VariableAdapterBase : IVariableAdapter
    {
        protected VariableAdapterBase(IVariableDataCachePool dataCache)
        {
            DataCachePool = dataCache;
        }
        public IVariableDataCachePool DataCachePool { get; }

        public abstract string Name { get; }

        public abstract IReadOnlySet<string> SupportVariables { get; }

        public abstract IVariableLookup VariableLookup { get; }

        public abstract VariableInfo? GetTag(string name);

        public abstract Task<ReadWriteResult<IReadOnlyDictionary<string, IVariableValue>>> ReadVariableAsync(
            IReadOnlyList<string> names, Guid? traceId = null, CancellationToken token = default);

        protected abstract Task<ReadWriteResult<IReadOnlyDictionary<string, DataQuality?>>> OnWriteVariableAsync(
            IReadOnlyDictionary<string, object?> variables, Guid? traceId = null, bool force = false,
            CancellationToken token = default);

        /// <summary>
        /// The default of true means every write result with content is cached and notified; an
        /// override can skip caching for chosen batches.
        /// </summary>
        protected virtual bool NeedCacheWriteAndNotify(IReadOnlyDictionary<string, object?> variables,
            ReadWriteResult<IReadOnlyDictionary<string, DataQuality?>> result)
        {
            return true;
        }

        /// <summary>
        /// App and any scope not listed go to the default cache; Client uses the pool's client
        /// lookup, which may return null, and the caller then skips that group.
        /// </summary>
        protected virtual IVariableDataCache? GetDataCache(VariableScopeType scopeType)
        {
            switch (scopeType)
            {
                case VariableScopeType.App:
                    return DataCachePool.Default;
                case VariableScopeType.Client:
                    return DataCachePool.TryGetDataCacheForClientId();
                default:
                    return DataCachePool.Default;
            }
        }

        protected virtual void WriteValueToDataCache(string key,
            Dictionary<string, IVariableValue> map,
            DateTime now)
        {
            // An empty map returns before any cache lookup, so no empty notification is raised.
            if (map.Count == 0)
            {
                return;
            }

            // Picks the cache by an explicit key rather than by scope, then delegates to the
            // overload below.
            var dataCache = DataCachePool.GetDataCache(key);

            WriteValueToDataCache(dataCache, map, now);
        }

        protected virtual void WriteValueToDataCache(IVariableDataCache? dataCache,
            Dictionary<string, IVariableValue> map,
            DateTime now)
        {
            if (map.Count == 0)
            {
                return;
            }
            // A null cache drops the write without error.
            dataCache?.WriteAndNotify(map, this, now);
        }

        protected virtual void WriteValueToAutoDataCache(Dictionary<string, IVariableValue> map,
            DateTime now)
        {
            if (map.Count == 0)
            {
                return;
            }

            // Values without a tag fall back to App scope; for example, a map holding one
            // App-tagged and one Client-tagged entry forms two groups, each written with its own
            // WriteAndNotify call.
            var scopeGroups = map
            .GroupBy
            (x => x.Value.Tag?.ScopeType ?? VariableScopeType.App);

            foreach (var scopeGroup in scopeGroups)
            {
                var dataCache = GetDataCache(scopeGroup.Key);
                // A group whose scope has no cache, such as when no client cache is found, is
                // dropped silently.
                if (dataCache is null)
                {
                    continue;
                }
                dataCache.WriteAndNotify(scopeGroup
                .ToDictionary(x => x.Key, x => x.Value), this, now);
            }
        }

        /// <summary>
        /// Overload with the token first; it forwards with force set to false.
        /// </summary>
        public Task<ReadWriteResult<IReadOnlyDictionary<string, DataQuality?>>> WriteVariableAsync(
            IReadOnlyDictionary<string, object?> variables,
            CancellationToken token = default,
            IEnumerable<string>? notifyVariables = null,
            Guid? traceId = null)
        {
            return WriteVariableAsync(variables, traceId, notifyVariables, false, token);
        }

        public async Task<ReadWriteResult<IReadOnlyDictionary<string, DataQuality?>>> WriteVariableAsync(
            IReadOnlyDictionary<string, object?> variables,
            Guid? traceId = null,
            IEnumerable<string>? notifyVariables = null,
            bool force = false,
            CancellationToken token = default)
        {
            // An empty batch succeeds immediately without calling OnWriteVariableAsync, so
            // subclasses never receive an empty dictionary.
            if (variables.Count == 0)
            {
                return new ReadWriteResult<IReadOnlyDictionary<string, DataQuality?>>()
                {
                    Code = ReadWriteCodeResult.Success,
                    Content = new Dictionary<string, DataQuality?>(0),
                };
            }
            var result = await OnWriteVariableAsync(variables, traceId, force, token);
            if (NeedCacheWriteAndNotify(variables, result))
            {
                // A null result or null content skips caching entirely, although the result is
                // still returned.
                if (result?.Content != null)
                {
                    var map = new Dictionary<string, IVariableValue>();
                    // One timestamp is shared by every entry in the batch; OnWriteAndNotifying can
                    // replace it through ref.
                    var now = DateTime.Now;
                    foreach (var item in variables)
                    {
                        // An entry is cached only if the adapter knows its tag and the result
                        // holds a quality for that key; keys missing from the result are skipped.
                        if (GetTag(item.Key) is { } tag &&
                            result.Content.TryGetValue(item.Key, out var q))
                        {
                            // A null notifyVariables caches every written key; otherwise only the
                            // listed keys are cached.
                            if (notifyVariables == null || notifyVariables.Contains(item.Key))
                            {
                                // Only Good writes reach the cache; other qualities leave the
                                // cached value as it was.
                                if (q == DataQuality.Good)
                                {
                                    try
                                    {
                                        // The written object is converted to a string and then
                                        // parsed by the tag; if conversion throws, the entry is
                                        // left out of the map while the write result is returned
                                        // unchanged.
                                        var val = tag.ToValue(item.Value?.ToString());
                                        map[item.Key] = new VariableValue()
                                        {
                                            DataQuality = q,
                                            Tag = tag,
                                            UpdateTime = now,
                                            Value = val,
                                            Mode = GetReadWriteMode(item.Key) ?? default
                                        };
                                    }
                                    catch (Exception)
                                    {
                                    }
                                }
                            }
                        }
                    }
                    // This hook runs before the cache write, so overrides can add, remove or alter
                    // entries and change the time passed to the caches.
                    OnWriteAndNotifying(map, ref now);
                    WriteValueToAutoDataCache(map, now);
                    System.Diagnostics.Activity.Current?.
                                                AddEvent(new System.Diagnostics.ActivityEvent("Notified"));
                }
            }
            if (result?.Content != null)
            {
                // When content exists, the End event carries each key's quality as a tag.
                System.Diagnostics.Activity.Current?.
                                            AddEvent(new System.Diagnostics.ActivityEvent("End",
                                            tags: new System.Diagnostics.ActivityTagsCollection(result.Content.Select(x => new KeyValuePair<string, object?>(x.Key, x.Value)))
                                                                ));
            }
            else
            {
                System.Diagnostics.Activity.Current?.AddEvent(new System.Diagnostics.ActivityEvent("End"));
            }
            return result;
        }

        protected virtual void OnWriteAndNotifying(Dictionary<string, IVariableValue> map, ref DateTime now)
        {
        }

        public abstract VariableConfig.ReadWriteMode? GetReadWriteMode(string name);

        /// <summary>
        /// Subclasses override this to release resources; the public Dispose calls it with true and
        /// suppresses finalization.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
        }

        public void Dispose()
        {
            // 不要更改此代码。请将清理代码放入“Dispose(bool disposing)”方法中
            Dispose(disposing: true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Forwards tag-change notifications to the overridable hook, which by default completes at
        /// once.
        /// </summary>
        public Task ReceivedTagChangedAsync(object sender, TagChangedEventArgs args)
        {
            return OnReceivedTagChangedAsync(sender, args);
        }

        protected virtual Task OnReceivedTagChangedAsync(object sender, TagChangedEventArgs args)
        {
            return Task.CompletedTask;
        }
    }
}
