/*
 * Keeps a history of commands run in the `>` mode, stored as JSON in run.json under
 * DataDirectoryService.Root. The data loads lazily the first time D is read, so any public call
 * triggers the load. Each mutating method (Add, Edit, Remove) changes the in-memory entries and
 * then rewrites the whole file. Find, Top and Match only read the entries and rank them by recent
 * and total run counts.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace LauncherAvalonia.Tools;

/// <summary>
/// 運行記錄單元：指令本身是合成鍵，[Name] 別名（父模式條目顯示 "[Name] 指令"）。
/// 計數＝90天內記錄數；降序層級 90天次數 → 總次數 → 最近日期。
/// </summary>
public sealed class RunEntry
{
    public string Cmd { get; set; } = "";
    public string? Name { get; set; }
    public int Count { get; set; }
    public long LastTicks { get; set; }
    public List<long> Ticks { get; set; } = new();
    /// <summary>
    /// Equals the number of stored run timestamps; these are trimmed to the last 90 days only when
    /// RunStore.Add runs for this entry.
    /// </summary>
    [JsonIgnore] public int Count90 => Ticks.Count;
    [JsonIgnore] public int Count30
    {
        get
        {
            // The 30-day cutoff is taken from the local clock on every read, so the result can
            // change between reads without any new runs.
            long cut = DateTime.Now.AddDays(-30).Ticks;
            int n = 0;
            foreach (var t in Ticks) if (t >= cut) n++;
            return n;
        }
    }
}

/// <summary>
/// `>` 運行 子模式記錄器：記錄已執行的指令，供主畫面 `>` 模式建議。
/// </summary>
public static class RunStore
{
    private sealed class Data
    {
        public List<RunEntry> Entries { get; set; } = new();
        public List<string>? Items { get; set; }   // 舊格式，僅供遷移
    }

    private static Data? _data;
    /// <summary>
    /// The first access loads the data and caches it, so later calls share one Data instance for
    /// the life of the process.
    /// </summary>
    private static Data D => _data ??= Load();
    private static string NewDir => DataDirectoryService.Root;
    private static string FilePath => Path.Combine(NewDir, "run.json");
    private static string OldFilePath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "OmniDesk", "run.json");

    private static Data Load()
    {
        try
        {
            if (File.Exists(FilePath))
            {
                var d = JsonSerializer.Deserialize<Data>(File.ReadAllText(FilePath)) ?? new Data();
                MigrateItems(d);
                return d;
            }
            // The old location is read only when the new file is missing; the next Save writes to
            // the new path, leaving the old file as it was.
            if (File.Exists(OldFilePath))
            {
                var d = JsonSerializer.Deserialize<Data>(File.ReadAllText(OldFilePath)) ?? new Data();
                MigrateItems(d);
                return d;
            }
        }
        catch { }
        // A missing file, a read error or invalid JSON (swallowed above) all give an empty store.
        return new Data();
    }

    /// <summary>舊格式 Items（純字串清單）遷移成 Entries（保留原順序與重複計數）。</summary>
    private static void MigrateItems(Data d)
    {
        if (d.Items == null || d.Items.Count == 0) { d.Items = null; return; }
        long baseTicks = DateTime.Now.Ticks;
        for (int i = d.Items.Count - 1; i >= 0; i--)   // 舊清單最新在前，倒序寫入使最新=最大 ticks
        {
            var it = (d.Items[i] ?? "").Trim();
            if (it.Length == 0) continue;
            // Matching ignores case and includes entries added earlier in this loop, so repeated
            // Items collapse into one entry with Count 1.
            var exist = d.Entries.FirstOrDefault(e => string.Equals(e.Cmd, it, StringComparison.OrdinalIgnoreCase));
            if (exist == null)
                d.Entries.Add(new RunEntry { Cmd = it, Count = 1, LastTicks = baseTicks, Ticks = { baseTicks } });
            // 已存在則略過（保留既有較完整資料）
        }
        d.Items = null;
    }

    private static void Save()
    {
        try
        {
            Directory.CreateDirectory(NewDir);
            // Serializes the whole store each time; write errors are swallowed, so the in-memory
            // data can be ahead of the file.
            File.WriteAllText(FilePath, JsonSerializer.Serialize(D, new JsonSerializerOptions { WriteIndented = true }));
        }
        catch { }
    }

    public static void Add(string cmd)
    {
        cmd = (cmd ?? "").Trim();
        if (cmd.Length == 0) return;
        long now = DateTime.Now.Ticks;
        long cut = DateTime.Now.AddDays(-90).Ticks;
        var e = Find(cmd);
        // Lookup ignores case, so "Notepad" and "notepad" update the same entry, which keeps the
        // casing it was first added with.
        if (e == null) { e = new RunEntry { Cmd = cmd }; D.Entries.Add(e); }
        e.Count++;
        e.LastTicks = now;
        e.Ticks.Add(now);
        e.Ticks.RemoveAll(t => t < cut);   // 清理僅保留近 90 天
        Save();
    }

    /// <summary>依指令搜尋已有的條目（不分大小寫）。</summary>
    public static RunEntry? Find(string cmd) =>
        D.Entries.FirstOrDefault(e => string.Equals(e.Cmd, cmd, StringComparison.OrdinalIgnoreCase));

    /// <summary>降序：90天次數 → 總次數 → 最近日期，前 n 筆（預設建議用）。</summary>
    public static List<RunEntry> Top(int n) =>
        D.Entries.OrderByDescending(e => e.Count90).ThenByDescending(e => e.Count).ThenByDescending(e => e.LastTicks).Take(n).ToList();

    /// <summary>依關鍵字過濾（指令或別名含關鍵字，不分大小寫）；空字串不過濾。依 90天次數 → 最近日期排序，前 max 筆。</summary>
    public static List<RunEntry> Match(string? q, int max)
    {
        q = (q ?? "").Trim();
        var src = q.Length == 0 ? D.Entries.AsEnumerable()
            : D.Entries.Where(e => e.Cmd.Contains(q, StringComparison.OrdinalIgnoreCase)
                                || (e.Name is string nm && nm.Contains(q, StringComparison.OrdinalIgnoreCase)));
        // Unlike Top, total Count plays no part in this ordering.
        return src.OrderByDescending(e => e.Count90).ThenByDescending(e => e.LastTicks).Take(max).ToList();
    }

    /// <summary>編輯 [Name] 別名與指令（合成鍵）。</summary>
    public static void Edit(string oldCmd, string newCmd, string? name)
    {
        var e = Find(oldCmd);
        if (e == null) return;
        newCmd = (newCmd ?? "").Trim();
        // A blank new command keeps the old one, but the alias is still replaced or cleared.
        if (newCmd.Length > 0) e.Cmd = newCmd;
        e.Name = string.IsNullOrWhiteSpace(name) ? null : name.Trim();
        Save();
    }

    public static void Remove(string cmd)
    {
        // Removes every entry whose command matches ignoring case, and saves even if nothing
        // matched.
        D.Entries.RemoveAll(e => string.Equals(e.Cmd, cmd, StringComparison.OrdinalIgnoreCase));
        Save();
    }
}
