/*
 * Keeps knowledge items in a SQLite database with an FTS5 full-text index, and offers saving,
 * editing, listing, searching, curation and pruning as static calls. The connection string is
 * built once by a Lazy factory, which picks the folder, creates it and its blobs subfolder, and
 * ensures the schema, so the first call of any method does that setup. Each method then opens and
 * closes its own connection. Triggers keep the index in step with every insert, update and delete,
 * and each listing query skips rows stamped with deleted_at.
 */
using System.Text;
using Microsoft.Data.Sqlite;

namespace LauncherAvalonia.Knowledge;

public static class KnowledgeStore
{
    /// <summary>
    /// Values of the kind column; GetUncurated and PruneClipboardOlderThan spell clip and capture
    /// literally in SQL, so renaming them here alone leaves those queries behind.
    /// </summary>
    public const string KIND_CLIP = "clip";
    public const string KIND_CAPTURE = "capture";
    public const string KIND_NOTE = "note";
    public const string KIND_AI_GEN = "ai_gen";
    public const string KIND_BOOKMARK = "bookmark";

    /// <summary>
    /// Values of body_format; Save falls back to FORMAT_TEXT on null, and GetUncurated skips
    /// image-ref by its literal text.
    /// </summary>
    public const string FORMAT_TEXT = "text";
    public const string FORMAT_MARKDOWN = "markdown";
    public const string FORMAT_HTML = "html";
    public const string FORMAT_IMAGE_REF = "image-ref";
    public const string FORMAT_FILES = "files";

    /// <summary>The store is initialised first, since that creates the folder that callers write into.</summary>
    public static string BlobsDir { get { Init(); return Path.Combine(_dir!, "blobs"); } }

    /// <summary>
    /// Set only inside the connection factory, and null until it has run, which is why BlobsDir
    /// calls Init first.
    /// </summary>
    static string? _dir;

    /// <summary>
    /// With Lazy's default thread-safety mode this factory runs once even under concurrent first
    /// calls; an exception it throws is cached and rethrown on every later access.
    /// </summary>
    static readonly Lazy<string> _connStr = new Lazy<string>(() =>
    {
        // A knowledge base of an older version stays in its folder until moving the data folder
        // merges it into the data folder's own, which is used otherwise.
        var legacy = DataDirectoryService.LegacyKnowledgeDirectories[0];
        var dir = _dir = File.Exists(Path.Combine(legacy, "knowledge.db")) ? legacy : DataDirectoryService.KnowledgeDirectory;
        Directory.CreateDirectory(dir);
        Directory.CreateDirectory(Path.Combine(dir, "blobs"));
        var dbPath = Path.Combine(dir, "knowledge.db");
        var cs = $"Data Source={dbPath}";
        // The schema is ensured before the string is returned, so no query can run before the
        // tables, indexes and triggers exist.
        EnsureSchema(cs);
        return cs;
    });

    public static void Init()
    {
        var _ = _connStr.Value;
    }

    static void EnsureSchema(string connStr)
    {
        using var conn = new SqliteConnection(connStr);
        conn.Open();
        // knowledge_fts is an external-content table: it indexes knowledge_items by rowid = id
        // without its own copy, so the triggers must pass the exact old values to the 'delete'
        // command or the index drifts from the rows. The update trigger fires on any UPDATE, even
        // one touching only pinned or updated_at, and reindexes the row each time.
        Exec(conn, @"
    CREATE TABLE IF NOT EXISTS knowledge_items (
        id          INTEGER PRIMARY KEY AUTOINCREMENT,
        uid         TEXT    UNIQUE NOT NULL,
        kind        TEXT    NOT NULL,
        title       TEXT,
        body        TEXT,
        body_format TEXT    NOT NULL DEFAULT 'text',
        source      TEXT,
        source_ref  TEXT,
        content_hash TEXT,
        captured_at INTEGER NOT NULL,
        updated_at  INTEGER NOT NULL,
        tags_json   TEXT,
        device_id   TEXT,
        pinned      INTEGER NOT NULL DEFAULT 0,
        deleted_at  INTEGER
    );
    CREATE INDEX IF NOT EXISTS idx_ki_captured ON knowledge_items(captured_at DESC);
    CREATE INDEX IF NOT EXISTS idx_ki_kind_captured ON knowledge_items(kind, captured_at DESC);
    CREATE INDEX IF NOT EXISTS idx_ki_hash ON knowledge_items(content_hash);

    CREATE VIRTUAL TABLE IF NOT EXISTS knowledge_fts USING fts5(
        title, body, tags_json, source_ref,
        content='knowledge_items',
        content_rowid='id',
        tokenize='unicode61 remove_diacritics 2'
    );

    CREATE TRIGGER IF NOT EXISTS ki_ai AFTER INSERT ON knowledge_items BEGIN
        INSERT INTO knowledge_fts(rowid, title, body, tags_json, source_ref)
        VALUES (new.id, new.title, new.body, new.tags_json, new.source_ref);
    END;

    CREATE TRIGGER IF NOT EXISTS ki_ad AFTER DELETE ON knowledge_items BEGIN
        INSERT INTO knowledge_fts(knowledge_fts, rowid, title, body, tags_json, source_ref)
        VALUES ('delete', old.id, old.title, old.body, old.tags_json, old.source_ref);
    END;

    CREATE TRIGGER IF NOT EXISTS ki_au AFTER UPDATE ON knowledge_items BEGIN
        INSERT INTO knowledge_fts(knowledge_fts, rowid, title, body, tags_json, source_ref)
        VALUES ('delete', old.id, old.title, old.body, old.tags_json, old.source_ref);
        INSERT INTO knowledge_fts(rowid, title, body, tags_json, source_ref)
        VALUES (new.id, new.title, new.body, new.tags_json, new.source_ref);
    END;");

        // 后台 AI 整理字段(幂等,失败忽略)
        TryAlter(conn, "ALTER TABLE knowledge_items ADD COLUMN category TEXT");
        TryAlter(conn, "ALTER TABLE knowledge_items ADD COLUMN lifetime_days INTEGER");
        TryAlter(conn, "ALTER TABLE knowledge_items ADD COLUMN curated_at INTEGER");
        TryAlter(conn, "ALTER TABLE knowledge_items ADD COLUMN curator_summary TEXT");
        // These indexes come after the ALTERs because they name the columns those statements add.
        Exec(conn, "CREATE INDEX IF NOT EXISTS idx_ki_curated ON knowledge_items(curated_at)");
        Exec(conn, "CREATE INDEX IF NOT EXISTS idx_ki_category ON knowledge_items(category)");
    }

    /// <summary>
    /// Swallows every exception, so a failed ALTER just leaves its column absent; ReadAll copes
    /// with that through TryOrdinal.
    /// </summary>
    static void TryAlter(SqliteConnection c, string sql)
    {
        try { Exec(c, sql); } catch { /* column already exists etc. */ }
    }

    static void Exec(SqliteConnection c, string sql)
    {
        using var cmd = c.CreateCommand();
        cmd.CommandText = sql;
        cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// Hashes the UTF-8 bytes of s, with null taken as empty, into a 64-character uppercase hex
    /// string.
    /// </summary>
    public static string Sha256Hex(string s)
    {
        var bytes = System.Text.Encoding.UTF8.GetBytes(s ?? "");
        return Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(bytes));
    }

    /// <summary>
    /// Returns the id of either a fresh row or, when dedupHash matches a live row captured in the
    /// last 24 hours, that older row, whose updated_at alone is refreshed while the new item's
    /// fields are dropped.
    /// </summary>
    public static long Save(KnowledgeItem item, string? dedupHash = null)
    {
        using var conn = new SqliteConnection(_connStr.Value);
        conn.Open();

        // 24h 内同 hash 去重
        if (!string.IsNullOrEmpty(dedupHash))
        {
            using var dedup = conn.CreateCommand();
            dedup.CommandText = @"
    SELECT id FROM knowledge_items
    WHERE content_hash = $h AND deleted_at IS NULL AND captured_at > $cutoff
    ORDER BY captured_at DESC LIMIT 1";
            dedup.Parameters.AddWithValue("$h", dedupHash);
            // The window counts from captured_at, which the reuse branch leaves alone, so repeats
            // don't extend it: a row captured at 10:00 is reused for a match at 09:59 the next
            // day, but not at 10:01.
            dedup.Parameters.AddWithValue("$cutoff", DateTimeOffset.UtcNow.AddHours(-24).ToUnixTimeMilliseconds());
            var existId = dedup.ExecuteScalar();
            // ExecuteScalar gives null when nothing matches and a long for an INTEGER column, so
            // the pattern test is also the found check.
            if (existId is long eid)
            {
                using var upd = conn.CreateCommand();
                upd.CommandText = "UPDATE knowledge_items SET updated_at=$now WHERE id=$id";
                upd.Parameters.AddWithValue("$now", DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
                upd.Parameters.AddWithValue("$id", eid);
                upd.ExecuteNonQuery();
                return eid;
            }
        }

        using var cmd = conn.CreateCommand();
        cmd.CommandText = @"
    INSERT INTO knowledge_items
      (uid, kind, title, body, body_format, source, source_ref, content_hash,
       captured_at, updated_at, tags_json, device_id, pinned)
    VALUES
      ($uid, $kind, $title, $body, $fmt, $src, $sref, $hash,
       $cap, $upd, $tags, $dev, $pin)
    RETURNING id";
        var now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        // An empty Uid gets a new GUID in 32-hex-digit form; a supplied Uid that already exists
        // breaks the UNIQUE constraint and the insert throws.
        cmd.Parameters.AddWithValue("$uid", string.IsNullOrEmpty(item.Uid) ? Guid.NewGuid().ToString("N") : item.Uid);
        cmd.Parameters.AddWithValue("$kind", item.Kind);
        cmd.Parameters.AddWithValue("$title", (object?)item.Title ?? DBNull.Value);
        cmd.Parameters.AddWithValue("$body", (object?)item.Body ?? DBNull.Value);
        cmd.Parameters.AddWithValue("$fmt", item.BodyFormat ?? FORMAT_TEXT);
        cmd.Parameters.AddWithValue("$src", (object?)item.Source ?? DBNull.Value);
        cmd.Parameters.AddWithValue("$sref", (object?)item.SourceRef ?? DBNull.Value);
        // Rows saved without a hash keep content_hash NULL, which the dedup equality test cannot
        // match, so they never serve as a reuse target.
        cmd.Parameters.AddWithValue("$hash", (object?)dedupHash ?? DBNull.Value);
        // A CapturedAt of 0 counts as unset and becomes the current time, while updated_at is
        // always the save moment.
        cmd.Parameters.AddWithValue("$cap", item.CapturedAt == 0 ? now : item.CapturedAt);
        cmd.Parameters.AddWithValue("$upd", now);
        cmd.Parameters.AddWithValue("$tags", (object?)item.TagsJson ?? DBNull.Value);
        cmd.Parameters.AddWithValue("$dev", (object?)item.DeviceId ?? DBNull.Value);
        cmd.Parameters.AddWithValue("$pin", item.Pinned ? 1 : 0);
        return (long)cmd.ExecuteScalar()!;
    }

    /// <summary>
    /// Changes only body and updated_at, and the update trigger reindexes the text; an unknown id
    /// changes nothing and raises no error.
    /// </summary>
    public static void UpdateBody(long id, string body)
    {
        using var conn = new SqliteConnection(_connStr.Value);
        conn.Open();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = "UPDATE knowledge_items SET body=$body, updated_at=$now WHERE id=$id";
        cmd.Parameters.AddWithValue("$body", body);
        cmd.Parameters.AddWithValue("$now", DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
        cmd.Parameters.AddWithValue("$id", id);
        cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// Pinned rows sort first in Recent, Search and ListByCategory, and are left out of curation
    /// and pruning.
    /// </summary>
    public static void Pin(long id, bool pinned = true)
    {
        using var conn = new SqliteConnection(_connStr.Value);
        conn.Open();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = "UPDATE knowledge_items SET pinned=$p, updated_at=$now WHERE id=$id";
        cmd.Parameters.AddWithValue("$p", pinned ? 1 : 0);
        cmd.Parameters.AddWithValue("$now", DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
        cmd.Parameters.AddWithValue("$id", id);
        cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// Keeps the row and its index entry but hides it from every listing here, and
    /// PruneClipboardOlderThan skips it because it requires deleted_at IS NULL.
    /// </summary>
    public static void SoftDelete(long id)
    {
        using var conn = new SqliteConnection(_connStr.Value);
        conn.Open();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = "UPDATE knowledge_items SET deleted_at=$now, updated_at=$now WHERE id=$id";
        cmd.Parameters.AddWithValue("$now", DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
        cmd.Parameters.AddWithValue("$id", id);
        cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// A null kind lists all kinds; results go pinned first, then newest capture. SQLite reads a
    /// negative LIMIT as no limit.
    /// </summary>
    public static List<KnowledgeItem> Recent(int limit = 30, string? kind = null)
    {
        using var conn = new SqliteConnection(_connStr.Value);
        conn.Open();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = kind == null
            ? @"SELECT * FROM knowledge_items WHERE deleted_at IS NULL ORDER BY pinned DESC, captured_at DESC LIMIT $n"
            : @"SELECT * FROM knowledge_items WHERE deleted_at IS NULL AND kind=$k ORDER BY pinned DESC, captured_at DESC LIMIT $n";
        cmd.Parameters.AddWithValue("$n", limit);
        if (kind != null) cmd.Parameters.AddWithValue("$k", kind);
        return ReadAll(cmd);
    }

    public static List<KnowledgeItem> Search(string query, int limit = 50)
    {
        if (string.IsNullOrWhiteSpace(query)) return Recent(limit);
        var ftsQ = BuildFtsQuery(query);
        using var conn = new SqliteConnection(_connStr.Value);
        conn.Open();
        using var cmd = conn.CreateCommand();
        // bm25 scores better matches lower, so ascending order puts the best hits first, but only
        // within the same pinned value.
        cmd.CommandText = @"
    SELECT k.* FROM knowledge_items k
    JOIN knowledge_fts f ON f.rowid = k.id
    WHERE k.deleted_at IS NULL AND knowledge_fts MATCH $q
    ORDER BY k.pinned DESC, bm25(knowledge_fts) ASC, k.captured_at DESC
    LIMIT $n";
        cmd.Parameters.AddWithValue("$q", ftsQ);
        cmd.Parameters.AddWithValue("$n", limit);
        try
        {
            return ReadAll(cmd);
        }
        catch (SqliteException)
        {
            // A malformed FTS expression, such as a passed-through query ending in AND, throws
            // here, and the raw text is retried as a substring match.
            return SearchLike(query, limit);
        }
    }

    /// <summary>
    /// Free text becomes space- or tab-split words, each a quoted prefix term, joined with AND: foo
    /// bar becomes "foo"* AND "bar"*. Text holding AND, OR or NOT between spaces, a double quote, a
    /// parenthesis or a colon passes through as written FTS5 syntax; the check is case-sensitive,
    /// like FTS5's own operators.
    /// </summary>
    static string BuildFtsQuery(string q)
    {
        q = q.Trim();
        if (q.Contains(" AND ", StringComparison.Ordinal)
            || q.Contains(" OR ", StringComparison.Ordinal)
            || q.Contains(" NOT ", StringComparison.Ordinal)
            || q.Contains('"') || q.Contains('(') || q.Contains(':'))
            return q;
        var tokens = q.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
        if (tokens.Length == 0) return "\"\"";
        var sb = new System.Text.StringBuilder();
        for (int i = 0; i < tokens.Length; i++)
        {
            if (i > 0) sb.Append(" AND ");
            // Quoting keeps characters such as hyphens or asterisks inside a word from being read
            // as syntax; the asterisk after the closing quote makes it a prefix match.
            sb.Append('"').Append(tokens[i].Replace("\"", "\"\"")).Append("\"*");
        }
        return sb.ToString();
    }

    /// <summary>
    /// Matches the raw query as a substring of title, body or source_ref, without tags_json unlike
    /// the FTS path; SQLite's LIKE ignores case only for ASCII, and a typed % or _ acts as a
    /// wildcard.
    /// </summary>
    static List<KnowledgeItem> SearchLike(string query, int limit)
    {
        using var conn = new SqliteConnection(_connStr.Value);
        conn.Open();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = @"
    SELECT * FROM knowledge_items
    WHERE deleted_at IS NULL AND (title LIKE $like OR body LIKE $like OR source_ref LIKE $like)
    ORDER BY pinned DESC, captured_at DESC LIMIT $n";
        cmd.Parameters.AddWithValue("$like", "%" + query + "%");
        cmd.Parameters.AddWithValue("$n", limit);
        return ReadAll(cmd);
    }

    /// <summary>
    /// The core columns are looked up by name and must exist, which SELECT * and k.* provide; the
    /// four curation columns are resolved once before the loop and stay null when TryOrdinal
    /// reports -1.
    /// </summary>
    static List<KnowledgeItem> ReadAll(SqliteCommand cmd)
    {
        var list = new List<KnowledgeItem>();
        using var r = cmd.ExecuteReader();
        int iCategory = TryOrdinal(r, "category");
        int iLifetime = TryOrdinal(r, "lifetime_days");
        int iCurated = TryOrdinal(r, "curated_at");
        int iSummary = TryOrdinal(r, "curator_summary");
        while (r.Read())
        {
            list.Add(new KnowledgeItem
            {
                Id = r.GetInt64(r.GetOrdinal("id")),
                Uid = r.GetString(r.GetOrdinal("uid")),
                Kind = r.GetString(r.GetOrdinal("kind")),
                Title = r.IsDBNull(r.GetOrdinal("title")) ? null : r.GetString(r.GetOrdinal("title")),
                Body = r.IsDBNull(r.GetOrdinal("body")) ? null : r.GetString(r.GetOrdinal("body")),
                BodyFormat = r.GetString(r.GetOrdinal("body_format")),
                Source = r.IsDBNull(r.GetOrdinal("source")) ? null : r.GetString(r.GetOrdinal("source")),
                SourceRef = r.IsDBNull(r.GetOrdinal("source_ref")) ? null : r.GetString(r.GetOrdinal("source_ref")),
                CapturedAt = r.GetInt64(r.GetOrdinal("captured_at")),
                UpdatedAt = r.GetInt64(r.GetOrdinal("updated_at")),
                TagsJson = r.IsDBNull(r.GetOrdinal("tags_json")) ? null : r.GetString(r.GetOrdinal("tags_json")),
                DeviceId = r.IsDBNull(r.GetOrdinal("device_id")) ? null : r.GetString(r.GetOrdinal("device_id")),
                Pinned = r.GetInt32(r.GetOrdinal("pinned")) != 0,
                Category = iCategory >= 0 && !r.IsDBNull(iCategory) ? r.GetString(iCategory) : null,
                LifetimeDays = iLifetime >= 0 && !r.IsDBNull(iLifetime) ? r.GetInt32(iLifetime) : (int?)null,
                CuratedAt = iCurated >= 0 && !r.IsDBNull(iCurated) ? r.GetInt64(iCurated) : (long?)null,
                CuratorSummary = iSummary >= 0 && !r.IsDBNull(iSummary) ? r.GetString(iSummary) : null
            });
        }
        return list;
    }

    static int TryOrdinal(SqliteDataReader r, string name)
    {
        try { return r.GetOrdinal(name); } catch { return -1; }
    }

    /// <summary>取最新未整理且非截屏的条目</summary>
    public static List<KnowledgeItem> GetUncurated(int limit = 20)
    {
        using var conn = new SqliteConnection(_connStr.Value);
        conn.Open();
        using var cmd = conn.CreateCommand();
        // An item leaves these results once SetCuration stamps its curated_at, so repeated calls
        // move on to older items, newest first.
        cmd.CommandText = @"
    SELECT * FROM knowledge_items
    WHERE deleted_at IS NULL AND curated_at IS NULL AND pinned = 0
      AND body_format != 'image-ref' AND (kind = 'clip' OR kind = 'capture')
      AND body IS NOT NULL AND length(body) > 0
    ORDER BY captured_at DESC LIMIT $n";
        cmd.Parameters.AddWithValue("$n", limit);
        return ReadAll(cmd);
    }

    /// <summary>
    /// curated_at and updated_at get the same instant; a null category is stored as NULL, which
    /// keeps the row out of ListCategories.
    /// </summary>
    public static void SetCuration(long id, string? category, int lifetimeDays, string? summary)
    {
        using var conn = new SqliteConnection(_connStr.Value);
        conn.Open();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = @"
    UPDATE knowledge_items
    SET category=$cat, lifetime_days=$life, curator_summary=$sum, curated_at=$now, updated_at=$now
    WHERE id=$id";
        cmd.Parameters.AddWithValue("$cat", (object?)category ?? DBNull.Value);
        cmd.Parameters.AddWithValue("$life", lifetimeDays);
        cmd.Parameters.AddWithValue("$sum", (object?)summary ?? DBNull.Value);
        cmd.Parameters.AddWithValue("$now", DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
        cmd.Parameters.AddWithValue("$id", id);
        cmd.ExecuteNonQuery();
    }

    /// <summary>按分类返回(未删的)</summary>
    public static List<KnowledgeItem> ListByCategory(string category, int limit = 500)
    {
        using var conn = new SqliteConnection(_connStr.Value);
        conn.Open();
        using var cmd = conn.CreateCommand();
        // The = comparison is case-sensitive under SQLite's default collation.
        cmd.CommandText = @"
    SELECT * FROM knowledge_items
    WHERE deleted_at IS NULL AND category = $cat
    ORDER BY pinned DESC, captured_at DESC LIMIT $n";
        cmd.Parameters.AddWithValue("$cat", category);
        cmd.Parameters.AddWithValue("$n", limit);
        return ReadAll(cmd);
    }

    /// <summary>
    /// Counts live rows per non-empty category, largest first; ties come back in whatever order
    /// SQLite groups them.
    /// </summary>
    public static List<(string Category, int Count)> ListCategories()
    {
        using var conn = new SqliteConnection(_connStr.Value);
        conn.Open();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = @"
    SELECT category, COUNT(*) FROM knowledge_items
    WHERE deleted_at IS NULL AND category IS NOT NULL AND category != ''
    GROUP BY category ORDER BY COUNT(*) DESC";
        var list = new List<(string, int)>();
        using var r = cmd.ExecuteReader();
        while (r.Read()) list.Add((r.GetString(0), r.GetInt32(1)));
        return list;
    }

    /// <summary>清理过期剪贴板(按 captured_at,不动 pinned)</summary>
    public static int PruneClipboardOlderThan(TimeSpan retention)
    {
        // With a 7-day retention the cutoff is now minus 604,800,000 ms, and clips captured before
        // it go.
        var cutoff = DateTimeOffset.UtcNow.Subtract(retention).ToUnixTimeMilliseconds();
        using var conn = new SqliteConnection(_connStr.Value);
        conn.Open();
        using var cmd = conn.CreateCommand();
        // A hard DELETE, unlike SoftDelete; the delete trigger drops the rows from the index, and
        // the return value is how many rows went.
        cmd.CommandText = @"
    DELETE FROM knowledge_items
    WHERE kind = 'clip' AND pinned = 0 AND deleted_at IS NULL AND captured_at < $cutoff";
        cmd.Parameters.AddWithValue("$cutoff", cutoff);
        return cmd.ExecuteNonQuery();
    }
}
