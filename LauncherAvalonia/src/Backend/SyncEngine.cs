namespace LauncherAvalonia.Backend;

/// <summary>An item that <see cref="SyncEngine"/> can sync: its id, and whether it is a tombstone.</summary>
public interface ISyncItem
{
    string Id { get; }
    bool IsDeleted { get; }
}

/// <summary>What one sync did: records sent, records taken in, and conflicts (each kept as a copy).</summary>
public sealed record SyncReport(int Pushed, int Pulled, int Conflicts);

/// <summary>
/// Two-way sync of an in-memory list with a store. The last state both sides agreed on (the base) is kept
/// per record in the local store, so each side's change is seen: a change on one side goes to the other;
/// an edit wins over a delete; when both sides edited, the store's version keeps the id and this device's
/// version becomes a conflict copy, which is sent too.
/// </summary>
public static class SyncEngine
{
    /// <summary>Syncs with <see cref="AppBackend.Store"/>, keeping the base in this machine's <see cref="LocalSyncStore"/>.</summary>
    public static Task<SyncReport> SyncAsync<T>(string collection, List<T> items, Func<T, string> serialize,
        Func<string, T> deserialize, Func<T, T, bool> same, Func<T, T> conflictCopy, Action<T> markDeleted,
        CancellationToken ct = default) where T : ISyncItem
        => SyncAsync(AppBackend.Store, new LocalSyncStore(), collection, items, serialize, deserialize, same, conflictCopy, markDeleted, ct);

    public static async Task<SyncReport> SyncAsync<T>(ISyncStore store, ISyncStore baseStore, string collection, List<T> items,
        Func<T, string> serialize, Func<string, T> deserialize, Func<T, T, bool> same, Func<T, T> conflictCopy,
        Action<T> markDeleted, CancellationToken ct = default) where T : ISyncItem
    {
        string baseCol = collection + ".base";
        var remote = (await store.ListAsync(collection, true, ct)).ToDictionary(r => r.Id);
        var bases = (await baseStore.ListAsync(baseCol, true, ct)).ToDictionary(r => r.Id);
        // What the store holds once this sync is done: it becomes the next base.
        var known = remote.Values.ToDictionary(r => r.Id, r => (r.Json, r.Deleted));
        int pushed = 0, pulled = 0, conflicts = 0;

        async Task Push(T item)
        {
            string json = serialize(item);
            if (item.IsDeleted) await store.DeleteAsync(collection, item.Id, ct);
            else await store.PutAsync(collection, item.Id, json, ct);
            known[item.Id] = (json, item.IsDeleted);
            pushed++;
        }

        // A tombstone's value does not count: only live values are compared.
        bool Same(T item, SyncRecord r) => item.IsDeleted == r.Deleted && (item.IsDeleted || same(item, deserialize(r.Json)));

        for (int i = 0, n = items.Count; i < n; i++)
        {
            var l = items[i];
            if (!remote.TryGetValue(l.Id, out var r))
            {
                if (!l.IsDeleted) await Push(l);
                continue;
            }
            if (Same(l, r)) continue;
            bases.TryGetValue(l.Id, out var b);
            bool localChanged = b is null || !Same(l, b);
            bool remoteChanged = b is null || r.Deleted != b.Deleted || (!r.Deleted && r.Json != b.Json);
            if (localChanged && remoteChanged)
            {
                if (r.Deleted) await Push(l);
                else if (l.IsDeleted) { items[i] = deserialize(r.Json); pulled++; }
                else
                {
                    var copy = conflictCopy(l);
                    items[i] = deserialize(r.Json);
                    items.Add(copy);
                    await Push(copy);
                    conflicts++;
                }
            }
            else if (localChanged) await Push(l);
            else if (r.Deleted) { markDeleted(l); pulled++; }
            else { items[i] = deserialize(r.Json); pulled++; }
        }

        var have = items.Select(x => x.Id).ToHashSet();
        foreach (var r in remote.Values)
            if (!r.Deleted && have.Add(r.Id)) { items.Add(deserialize(r.Json)); pulled++; }

        foreach (var (id, (json, deleted)) in known)
        {
            if (bases.TryGetValue(id, out var b) && b.Json == json && b.Deleted == deleted) continue;
            await baseStore.PutAsync(baseCol, id, json, ct);
            if (deleted) await baseStore.DeleteAsync(baseCol, id, ct);
        }
        return new SyncReport(pushed, pulled, conflicts);
    }
}
