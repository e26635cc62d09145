using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using Avalonia.Media.Imaging;
using Microsoft.Data.Sqlite;
using LauncherAvalonia.Platform;

namespace LauncherAvalonia.Tools
{
    public sealed class ClipItem
    {
        public bool Pinned;
        public long Ticks;
        public string Id = "";
        public string Kind = "text";      // text | image | files
        public string Text = "";           // 正文（image 时是标记）
        public string[] Files => Kind == "files"
            ? Text.Split('\n', StringSplitOptions.RemoveEmptyEntries)
            : Array.Empty<string>();
        /// <summary>
        /// Ticks outside DateTime's range would throw, so a corrupt value shows as the current time
        /// instead.
        /// </summary>
        public DateTime When { get { try { return new DateTime(Ticks); } catch { return DateTime.Now; } } }
    }

    /// <summary>剪贴板历史（SQLite）。图片以 PNG BLOB 直接入库；超过一个月的未置顶条目会被清理。</summary>
    public static class ClipboardStore
    {
        static readonly object _lock = new();
        static SqliteConnection? _db;
        static string Dir => DataDirectoryService.Root;
        static string DbPath => Path.Combine(Dir, "clipboard.db");

        static SqliteConnection Db()
        {
            // The connection is opened once and reused; callers hold _lock, and this must run
            // before Exec, which assumes _db is set.
            if (_db != null) return _db;
            Directory.CreateDirectory(Dir);
            _db = new SqliteConnection("Data Source=" + DbPath);
            _db.Open();
            Exec("CREATE TABLE IF NOT EXISTS clips (id TEXT PRIMARY KEY, kind TEXT, text TEXT, img BLOB, hash TEXT, pinned INTEGER, ticks INTEGER)");
            Exec("CREATE INDEX IF NOT EXISTS ix_clips_ticks ON clips(ticks)");
            Exec("CREATE INDEX IF NOT EXISTS ix_clips_hash ON clips(hash)");
            Prune();
            return _db;
        }

        static void Exec(string sql, Action<SqliteCommand>? bind = null)
        {
            using var cmd = _db!.CreateCommand();
            cmd.CommandText = sql; bind?.Invoke(cmd); cmd.ExecuteNonQuery();
        }

        /// <summary>添加一条；相同内容已存在时只刷新时间。内容为空时返回 false。</summary>
        public static bool Add(ClipCapture cap)
        {
            // Images hash their PNG bytes; everything else hashes kind plus text, so the same
            // string copied as text and as a file list stays two entries.
            string hash = cap.Kind == "image" && cap.ImagePng != null
                ? Sha(cap.ImagePng)
                : Sha(Encoding.UTF8.GetBytes(cap.Kind + "|" + cap.Text));
            // An empty hash only comes from a failed hash computation, which is treated as nothing
            // to store.
            if (string.IsNullOrEmpty(hash)) return false;
            if (cap.Kind != "image" && string.IsNullOrWhiteSpace(cap.Text)) return false;

            lock (_lock)
            {
                Db();
                long now = DateTime.Now.Ticks;
                // 已存在相同内容：刷新时间即可
                using (var chk = _db!.CreateCommand())
                {
                    chk.CommandText = "SELECT id FROM clips WHERE hash=@h LIMIT 1";
                    chk.Parameters.AddWithValue("@h", hash);
                    var id = chk.ExecuteScalar() as string;
                    // A duplicate keeps its id, pinned state and row; only its time moves to now,
                    // which lifts it to the top of the unpinned list.
                    if (id != null)
                    {
                        Exec("UPDATE clips SET ticks=@t WHERE id=@id", c =>
                        {
                            c.Parameters.AddWithValue("@t", now);
                            c.Parameters.AddWithValue("@id", id);
                        });
                        return true;
                    }
                }
                using (var cmd = _db!.CreateCommand())
                {
                    cmd.CommandText = "INSERT INTO clips (id,kind,text,img,hash,pinned,ticks) VALUES (@id,@k,@t,@img,@h,0,@ts)";
                    cmd.Parameters.AddWithValue("@id", Guid.NewGuid().ToString("N"));
                    cmd.Parameters.AddWithValue("@k", cap.Kind);
                    // Images store a fixed marker as text, so a text search never matches image
                    // contents.
                    cmd.Parameters.AddWithValue("@t", cap.Kind == "image" ? "[图片]" : cap.Text);
                    // Non-image kinds always store NULL in img, so GetImage returns null for them.
                    cmd.Parameters.AddWithValue("@img", (object?)(cap.Kind == "image" ? cap.ImagePng : null) ?? DBNull.Value);
                    cmd.Parameters.AddWithValue("@h", hash);
                    cmd.Parameters.AddWithValue("@ts", now);
                    cmd.ExecuteNonQuery();
                }
                // Pruning here keeps the table bounded by age without a timer; the duplicate path
                // above returns before it.
                Prune();
                return true;
            }
        }

        /// <summary>
        /// Today means the last 24 hours rather than since midnight; any other value, including an
        /// unknown one, falls back to one month, the same span Prune keeps.
        /// </summary>
        static long Cutoff(ClipRange range) => range switch
        {
            ClipRange.Today => DateTime.Now.AddDays(-1).Ticks,
            ClipRange.Week => DateTime.Now.AddDays(-7).Ticks,
            _ => DateTime.Now.AddMonths(-1).Ticks
        };

        static string Where(ClipRange range, string? kind, string? search, SqliteCommand cmd)
        {
            // Pinned rows always pass, whatever the range, so they show in every range and sort
            // first in Query.
            var sb = new StringBuilder(" WHERE (pinned=1 OR ticks>=@cut)");
            cmd.Parameters.AddWithValue("@cut", Cutoff(range));
            if (!string.IsNullOrEmpty(kind)) { sb.Append(" AND kind=@k"); cmd.Parameters.AddWithValue("@k", kind); }
            // Wildcards typed by the user are not escaped, so a percent or underscore in the
            // search acts as a LIKE pattern.
            if (!string.IsNullOrWhiteSpace(search)) { sb.Append(" AND text LIKE @q"); cmd.Parameters.AddWithValue("@q", "%" + search.Trim() + "%"); }
            return sb.ToString();
        }

        public static int Count(ClipRange range, string? kind, string? search)
        {
            lock (_lock)
            {
                Db();
                using var cmd = _db!.CreateCommand();
                cmd.CommandText = "SELECT COUNT(*) FROM clips" + Where(range, kind, search, cmd);
                return Convert.ToInt32(cmd.ExecuteScalar());
            }
        }

        public static List<ClipItem> Query(ClipRange range, string? kind, string? search, int offset, int limit)
        {
            var list = new List<ClipItem>();
            lock (_lock)
            {
                Db();
                using var cmd = _db!.CreateCommand();
                cmd.CommandText = "SELECT id,kind,text,pinned,ticks FROM clips" + Where(range, kind, search, cmd)
                                  + " ORDER BY pinned DESC, ticks DESC LIMIT @lim OFFSET @off";
                cmd.Parameters.AddWithValue("@lim", limit);
                cmd.Parameters.AddWithValue("@off", offset);
                using var r = cmd.ExecuteReader();
                while (r.Read())
                    list.Add(new ClipItem
                    {
                        Id = r.GetString(0), Kind = r.GetString(1), Text = r.GetString(2),
                        Pinned = r.GetInt32(3) != 0, Ticks = r.GetInt64(4)
                    });
            }
            return list;
        }

        public static byte[]? GetImage(string id)
        {
            lock (_lock)
            {
                Db();
                using var cmd = _db!.CreateCommand();
                cmd.CommandText = "SELECT img FROM clips WHERE id=@id";
                cmd.Parameters.AddWithValue("@id", id);
                return cmd.ExecuteScalar() as byte[];
            }
        }

        /// <summary>
        /// Flips between 0 and 1 in one statement, so it relies on pinned never holding other
        /// values.
        /// </summary>
        public static void TogglePin(string id) { lock (_lock) { Db(); Exec("UPDATE clips SET pinned = 1 - pinned WHERE id=@id", c => c.Parameters.AddWithValue("@id", id)); } }
        public static void Delete(string id) { lock (_lock) { Db(); Exec("DELETE FROM clips WHERE id=@id", c => c.Parameters.AddWithValue("@id", id)); } }
        /// <summary>
        /// Pinned entries are the only ones that survive a clear, matching how Prune treats them.
        /// </summary>
        public static void ClearUnpinned() { lock (_lock) { Db(); Exec("DELETE FROM clips WHERE pinned=0"); } }

        static void Prune()
        {
            // Anything unpinned not touched for a month is deleted on open and after each insert;
            // re-copying refreshes the age.
            long cut = DateTime.Now.AddMonths(-1).Ticks;
            Exec("DELETE FROM clips WHERE pinned=0 AND ticks<@cut", c => c.Parameters.AddWithValue("@cut", cut));
        }

        static string Sha(byte[] bytes)
        {
            try { return Convert.ToHexString(SHA256.HashData(bytes)); } catch { return ""; }
        }
    }
}
