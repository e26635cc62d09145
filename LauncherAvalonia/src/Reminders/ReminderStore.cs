/*
 * Persists reminders in one SQLite table, opening a new connection for each call and creating the
 * database folder and schema lazily when the connection string is first used. Times are stored as
 * Unix milliseconds, the repeat rule as JSON text, and enums and flags as integers. Read and
 * Upsert map these columns to and from Reminder field by field. Upsert inserts or overwrites by
 * id, and LoadAll returns either every non-deleted row or only the schedulable ones.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.IO;
using Microsoft.Data.Sqlite;

namespace LauncherAvalonia.Reminders;

/// <summary>
/// 提醒数据：SQLite。
/// 库位置：数据目录（DataDirectoryService.RemindersDirectory）下的 reminders.db
/// </summary>
public static class ReminderStore
{
    /// <summary>
    /// Lazy runs the directory and schema set-up once, on the first store call, before any query
    /// uses the string.
    /// </summary>
    private static readonly Lazy<string> ConnStr = new(() =>
    {
        // The data folder the user chose; a relocation moves the old LocalAppData folder there.
        var dir = DataDirectoryService.RemindersDirectory;
        Directory.CreateDirectory(dir);
        var s = "Data Source=" + Path.Combine(dir, "reminders.db");
        EnsureSchema(s);
        return s;
    });

    private static void EnsureSchema(string cs)
    {
        using var c = new SqliteConnection(cs);
        c.Open();
        // IF NOT EXISTS leaves an existing table and index as they are.
        Exec(c,
@"CREATE TABLE IF NOT EXISTS reminders(
    id           TEXT PRIMARY KEY,
    title        TEXT NOT NULL,
    body         TEXT,
    trigger_utc  INTEGER NOT NULL,   -- Unix ms
    snooze_utc   INTEGER,            -- Unix ms, 可空
    repeat_json  TEXT NOT NULL,
    enabled      INTEGER NOT NULL,
    created_by   INTEGER NOT NULL,   -- 0 User / 1 AI
    tags         TEXT,
    created_utc  INTEGER NOT NULL,
    updated_utc  INTEGER NOT NULL,
    state        INTEGER NOT NULL,   -- 0 Pending/1 Fired/2 Done/3 Missed
    scope        INTEGER NOT NULL,   -- 0 Local/1 Network
    sound        TEXT,
    device_id    TEXT,
    rev          INTEGER NOT NULL,
    deleted      INTEGER NOT NULL
);");
        // The index columns match LoadAll's schedulable filter on state and enabled, plus its
        // ordering by trigger time.
        Exec(c, "CREATE INDEX IF NOT EXISTS ix_rem_due ON reminders(state, enabled, trigger_utc);");
    }

    public static List<Reminder> LoadAll(bool includeInactive = true)
    {
        var list = new List<Reminder>();
        using var conn = new SqliteConnection(ConnStr.Value);
        conn.Open();
        using var cmd = conn.CreateCommand();
        // Per the schema comment, states 0 and 1 are Pending and Fired; both queries leave out
        // deleted rows.
        cmd.CommandText = includeInactive
            ? "SELECT * FROM reminders WHERE deleted=0 ORDER BY trigger_utc ASC;"
            : "SELECT * FROM reminders WHERE deleted=0 AND enabled=1 AND state IN (0,1) ORDER BY trigger_utc ASC;";
        using var r = cmd.ExecuteReader();
        while (r.Read()) list.Add(Read(r));
        return list;
    }

    public static Reminder? Get(string id)
    {
        using var conn = new SqliteConnection(ConnStr.Value);
        conn.Open();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = "SELECT * FROM reminders WHERE id=$id;";
        cmd.Parameters.AddWithValue("$id", id);
        using var r = cmd.ExecuteReader();
        // Unlike LoadAll, this also returns tombstoned rows, which MergeFromRemote compares Rev
        // against.
        return r.Read() ? Read(r) : null;
    }

    public static void Upsert(Reminder m)
    {
        using var conn = new SqliteConnection(ConnStr.Value);
        conn.Open();
        using var cmd = conn.CreateCommand();
        // On an existing id, every column except id and created_utc is overwritten, so the first
        // creation time is kept.
        cmd.CommandText =
@"INSERT INTO reminders
  (id,title,body,trigger_utc,snooze_utc,repeat_json,enabled,created_by,tags,
   created_utc,updated_utc,state,scope,sound,device_id,rev,deleted)
VALUES
  ($id,$title,$body,$trig,$snooze,$repeat,$enabled,$by,$tags,
   $created,$updated,$state,$scope,$sound,$dev,$rev,$deleted)
ON CONFLICT(id) DO UPDATE SET
  title=$title, body=$body, trigger_utc=$trig, snooze_utc=$snooze, repeat_json=$repeat,
  enabled=$enabled, created_by=$by, tags=$tags, updated_utc=$updated, state=$state,
  scope=$scope, sound=$sound, device_id=$dev, rev=$rev, deleted=$deleted;";
        cmd.Parameters.AddWithValue("$id", m.Id);
        cmd.Parameters.AddWithValue("$title", m.Title ?? "");
        cmd.Parameters.AddWithValue("$body", (object?)m.Body ?? DBNull.Value);
        cmd.Parameters.AddWithValue("$trig", ToMs(m.TriggerAtUtc));
        // A null snooze is stored as SQL NULL, which Read maps back to null.
        cmd.Parameters.AddWithValue("$snooze", (object?)(m.SnoozeUntilUtc is { } s ? ToMs(s) : DBNull.Value));
        cmd.Parameters.AddWithValue("$repeat", m.Repeat.ToJson());
        cmd.Parameters.AddWithValue("$enabled", m.Enabled ? 1 : 0);
        cmd.Parameters.AddWithValue("$by", (int)m.CreatedBy);
        cmd.Parameters.AddWithValue("$tags", (object?)m.Tags ?? DBNull.Value);
        // An unset DateTime (default) is stored as the current time rather than year 1.
        cmd.Parameters.AddWithValue("$created", ToMs(m.CreatedAtUtc == default ? DateTime.UtcNow : m.CreatedAtUtc));
        cmd.Parameters.AddWithValue("$updated", ToMs(m.UpdatedAtUtc == default ? DateTime.UtcNow : m.UpdatedAtUtc));
        cmd.Parameters.AddWithValue("$state", (int)m.State);
        cmd.Parameters.AddWithValue("$scope", (int)m.Scope);
        cmd.Parameters.AddWithValue("$sound", (object?)m.Sound ?? DBNull.Value);
        cmd.Parameters.AddWithValue("$dev", (object?)m.DeviceId ?? DBNull.Value);
        cmd.Parameters.AddWithValue("$rev", m.Rev);
        cmd.Parameters.AddWithValue("$deleted", m.Deleted ? 1 : 0);
        cmd.ExecuteNonQuery();
    }

    /// <summary>真从库移除（本机纯本地提醒删除时用）。</summary>
    public static void HardDelete(string id)
    {
        // Removes the row outright, leaving no tombstone to sync.
        using var conn = new SqliteConnection(ConnStr.Value);
        conn.Open();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = "DELETE FROM reminders WHERE id=$id;";
        cmd.Parameters.AddWithValue("$id", id);
        cmd.ExecuteNonQuery();
    }

    // ---------- DB row ↔ Reminder ----------

    private static Reminder Read(SqliteDataReader r) => new()
    {
        Id = r.GetString(r.GetOrdinal("id")),
        Title = r.GetString(r.GetOrdinal("title")),
        Body = Str(r, "body"),
        TriggerAtUtc = FromMs(r.GetInt64(r.GetOrdinal("trigger_utc"))),
        SnoozeUntilUtc = r.IsDBNull(r.GetOrdinal("snooze_utc"))
            ? (DateTime?)null : FromMs(r.GetInt64(r.GetOrdinal("snooze_utc"))),
        Repeat = Recurrence.FromJson(r.GetString(r.GetOrdinal("repeat_json"))),
        Enabled = r.GetInt32(r.GetOrdinal("enabled")) != 0,
        CreatedBy = (ReminderSource)r.GetInt32(r.GetOrdinal("created_by")),
        Tags = Str(r, "tags"),
        CreatedAtUtc = FromMs(r.GetInt64(r.GetOrdinal("created_utc"))),
        UpdatedAtUtc = FromMs(r.GetInt64(r.GetOrdinal("updated_utc"))),
        State = (ReminderState)r.GetInt32(r.GetOrdinal("state")),
        Scope = (ReminderScope)r.GetInt32(r.GetOrdinal("scope")),
        Sound = Str(r, "sound"),
        DeviceId = Str(r, "device_id") ?? "",
        Rev = r.GetInt64(r.GetOrdinal("rev")),
        Deleted = r.GetInt32(r.GetOrdinal("deleted")) != 0,
    };

    /// <summary>
    /// Reads a nullable text column by name and turns NULL into null; Read uses it for body, tags,
    /// sound and device_id.
    /// </summary>
    private static string? Str(SqliteDataReader r, string col)
    {
        var o = r.GetOrdinal(col);
        return r.IsDBNull(o) ? null : r.GetString(o);
    }

    // ---------- 工具 ----------

    private static long ToMs(DateTime utc)
        => new DateTimeOffset(DateTime.SpecifyKind(utc, DateTimeKind.Utc)).ToUnixTimeMilliseconds();

    /// <summary>
    /// Returns a Utc-kind value. Its pair ToMs relabels any input as UTC without converting it and
    /// keeps only whole milliseconds, so 08:00:00.1234 comes back as 08:00:00.123.
    /// </summary>
    private static DateTime FromMs(long ms) => DateTimeOffset.FromUnixTimeMilliseconds(ms).UtcDateTime;

    /// <summary>
    /// Runs one statement with no parameters and no result; it is used only for the schema
    /// statements.
    /// </summary>
    private static void Exec(SqliteConnection c, string sql)
    {
        using var cmd = c.CreateCommand();
        cmd.CommandText = sql;
        cmd.ExecuteNonQuery();
    }
}
