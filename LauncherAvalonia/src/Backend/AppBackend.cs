using System.Text.Json;
using System.Text.Json.Serialization;

namespace LauncherAvalonia.Backend;

/// <summary>
/// The app's data access point. Everything reads and writes through the sync store; it's
/// initialised once at startup (<see cref="Init"/>) and then used from every service/ViewModel.
/// </summary>
/// <remarks>
/// <para><see cref="Of{T}"/> gives you the typed, change-notifying view for a collection.</para>
/// </remarks>
public static class AppBackend
{
    /// <summary>
    /// Stays null until the first Store access or Init.
    /// </summary>
    private static ISyncStore _store;
    private static IAttachmentStore _att;

    /// <summary>
    /// The sync store. Before <see cref="Init"/> is called it lazily uses the process-local
    /// <see cref="LocalSyncStore"/> (so a service constructed early still works); otherwise it returns
    /// whatever <see cref="Init"/> installed.
    /// </summary>
    public static ISyncStore Store => _store ??= new LocalSyncStore();

    /// <summary>The attachment store (Local SQLite by default, or whatever <see cref="Init"/> installs).</summary>
    public static IAttachmentStore Attachments => _att ??= new LocalAttachmentStore();

    /// <summary>
    /// Install the sync and attachment backends. Arguments left null keep the current store, or fall back
    /// to the local one.
    /// </summary>
    public static void Init(ISyncStore store = null, IAttachmentStore attachments = null)
    {
        // Precedence is the argument, then the current store (even one created lazily before
        // Init), then a new local store. Passing null never discards an existing store.
        _store = store ?? _store ?? new LocalSyncStore();
        _att = attachments ?? _att ?? new LocalAttachmentStore();
    }

    /// <summary>This machine's device id (<see cref="LocalSyncStore.DeviceId"/>).</summary>
    public static string DeviceId => LocalSyncStore.DeviceId;

    /// <summary>
    /// The typed view of a collection — <c>AppBackend.Of&lt;Note&gt;("notes")</c>. Every view over the
    /// same store instance shares change events through the store's <c>CollectionChanged</c>.
    /// </summary>
    public static Collection<T> Of<T>(string collection) where T : class =>
        new(Store, collection, Json);

    /// <summary>JSON options used for collection values — nulls dropped, no indentation.</summary>
    private static readonly System.Text.Json.JsonSerializerOptions Json = new()
    {
        WriteIndented = false,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    };

    /// <summary>
    /// A typed view over one backend collection. Stateless — the source of truth is the sync store, so
    /// any view over the same store sees every edit.
    /// </summary>
    public sealed class Collection<T> where T : class
    {
        private readonly ISyncStore _s;
        private readonly string _col;
        private readonly JsonSerializerOptions _json;
        private Action _handlers;

        internal Collection(ISyncStore s, string col, JsonSerializerOptions json)
        { _s = s; _col = col; _json = json; }

        /// <summary>Collection name this view reads and writes.</summary>
        public string Name => _col;

        /// <summary>Fires when the store reports a change to this collection.</summary>
        public event Action Changed
        {
            add
            {
                // Subscribe to the store only when the first handler arrives, so a view nobody
                // listens to adds no handler to the store's event.
                if (_handlers is null) _s.CollectionChanged += OnCol;
                _handlers += value;
            }
            remove
            {
                _handlers -= value;
                // Once the last handler is removed, detach from the store so its event no longer
                // references this view.
                if (_handlers is null) _s.CollectionChanged -= OnCol;
            }
        }

        /// <summary>
        /// The store raises one event for every collection, so only changes naming this view's
        /// collection reach its handlers.
        /// </summary>
        private void OnCol(string c) { if (c == _col) _handlers?.Invoke(); }

        /// <summary>The row's value (null if missing or undecodable). The <c>id</c> is whatever you passed to <see cref="PutAsync"/>.</summary>
        public async Task<T> GetAsync(string id, CancellationToken ct = default)
        {
            var r = await _s.GetAsync(_col, id, ct).ConfigureAwait(false);
            return r is null ? null : Decode(r.Json);
        }

        /// <summary>Rows in this collection, id → value (rows whose value no longer decodes are skipped).</summary>
        public async Task<IReadOnlyList<(string Id, T Value)>> ListAsync(CancellationToken ct = default)
        {
            var rows = await _s.ListAsync(_col, false, ct).ConfigureAwait(false);
            var list = new List<(string, T)>(rows.Count);
            foreach (var r in rows)
            {
                var v = Decode(r.Json);
                // Rows that decode to null are dropped, so the result can be shorter than
                // rows.Count. The capacity given above is only an upper bound.
                if (v is not null) list.Add((r.Id, v));
            }
            return list;
        }

        /// <summary>Upsert a row by id (overwritten wholesale — no per-field merge at this level).</summary>
        public Task PutAsync(string id, T value, CancellationToken ct = default)
            => _s.PutAsync(_col, id, JsonSerializer.Serialize(value, _json), ct);

        /// <summary>Delete a row by id.</summary>
        public Task DeleteAsync(string id, CancellationToken ct = default) => _s.DeleteAsync(_col, id, ct);

        private T Decode(string json)
        {
            if (string.IsNullOrEmpty(json)) return null;
            // Any deserialisation failure becomes null, so a corrupt row reads as missing in
            // GetAsync and is skipped by ListAsync. A stored JSON "null" also yields null.
            try { return JsonSerializer.Deserialize<T>(json, _json); }
            catch { return null; }
        }
    }
}
