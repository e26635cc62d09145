/*
 * Imports user data from the older launcher once at startup, without letting any error escape.
 * RunOnce calls ImportKnowledge, which copies the knowledge database files and blobs folder, then
 * ImportConfig, which parses the old JSON configuration and hands it to the settings, notes and
 * saved-command writers. Each writer returns 0 without writing when its target already exists, so
 * repeated runs never overwrite newer data. The shared knowledgeIncomplete flag, set when the
 * knowledge copy fails, stops the marker from being written, so the whole pass repeats next
 * launch.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;

namespace LauncherAvalonia;

/// <summary>
/// 一次性数据迁移：从旧版 DesktopLauncher(+LightExplorer)导入用户数据。
/// - 运行后在数据目录（DataDirectoryService.Root）写标记 .migrated-from-old
/// - 目标文件已存在则跳过（用户已在新版里自己建过，不覆盖）
/// - 全程静默：任何失败都吞掉，绝不阻塞启动
/// </summary>
public static class Migration
{
    static string DataRoot => DataDirectoryService.Root;
    static string LocalAppData => Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.DoNotVerify);
    static string Marker => Path.Combine(DataRoot, ".migrated-from-old");
    /// <summary>
    /// Set by ImportKnowledge's catch and read by RunOnce after both imports; never reset within
    /// the process.
    /// </summary>
    static bool knowledgeIncomplete;

    public static void RunOnce()
    {
        try
        {
            Directory.CreateDirectory(DataRoot);
            // The marker is the only thing that ends migration for good; without it every launch
            // re-runs the importers.
            if (File.Exists(Marker)) return; // 已跑过一次

            int imported = 0;
            imported += ImportKnowledge();
            imported += ImportConfig();
            // Config files already written stay on disk and are skipped on the retry because their
            // targets exist.
            if (knowledgeIncomplete) return; // 知识库未完整导入，下次启动重试

            // Records local time in round-trip format and how many importers wrote something, e.g.
            // knowledge plus notes gives imported=2.
            File.WriteAllText(Marker, $"{DateTime.Now:O} imported={imported}");
        }
        catch { }
    }

    // ---------- 知识库 knowledge.db ----------
    static int ImportKnowledge()
    {
        // Assigned only just before copying, so the catch deletes files this call may have
        // written, never a database that already existed.
        string? copiedDb = null;
        try
        {
            string oldDir = Path.Combine(LocalAppData, "DesktopLauncher", "knowledge");
            string newDir = DataDirectoryService.KnowledgeDirectory;
            string oldDb = Path.Combine(oldDir, "knowledge.db");
            string newDb = Path.Combine(newDir, "knowledge.db");
            // Nothing to copy is not a failure: this returns 0 without setting
            // knowledgeIncomplete.
            if (!File.Exists(oldDb) || File.Exists(newDb)) return 0;

            Directory.CreateDirectory(newDir);
            copiedDb = newDb;
            // SQLite keeps recent changes in the -wal and -shm side files, so they travel with the
            // main file; missing side files are skipped.
            foreach (var suf in new[] { "", "-wal", "-shm" })
            {
                string s = oldDb + suf, d = newDb + suf;
                if (File.Exists(s)) File.Copy(s, d, true);
            }
            // blobs 目录也搬过去（路径存在库里，必须一起移）
            string oldBlobs = Path.Combine(oldDir, "blobs");
            if (Directory.Exists(oldBlobs))
                CopyDir(oldBlobs, Path.Combine(newDir, "blobs"));
            return 1;
        }
        catch
        {
            // 删除半成品，使下次启动能重新导入
            if (copiedDb != null)
                foreach (var suf in new[] { "", "-wal", "-shm" })
                    try { File.Delete(copiedDb + suf); } catch { }
            knowledgeIncomplete = true;
            return 0;
        }
    }

    /// <summary>
    /// Recursive copy that overwrites existing files; a failing file is skipped, but errors
    /// creating or enumerating directories propagate to the caller.
    /// </summary>
    static void CopyDir(string src, string dst)
    {
        Directory.CreateDirectory(dst);
        foreach (var f in Directory.EnumerateFiles(src))
            try { File.Copy(f, Path.Combine(dst, Path.GetFileName(f)), true); } catch { }
        foreach (var d in Directory.EnumerateDirectories(src))
            CopyDir(d, Path.Combine(dst, Path.GetFileName(d)));
    }

    // ---------- 主配置 launcher-config.json ----------
    static int ImportConfig()
    {
        // The file beside the executable wins over the one under local app data; only the first
        // existing candidate is read.
        string? cfgPath = new[]
        {
            Path.Combine(AppContext.BaseDirectory, "launcher-config.json"),
            Path.Combine(LocalAppData, "DesktopLauncher", "launcher-config.json"),
        }.FirstOrDefault(File.Exists);
        if (cfgPath == null) return 0;

        OldConfig? old;
        try
        {
            old = JsonSerializer.Deserialize<OldConfig>(File.ReadAllText(cfgPath), new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
        }
        catch { return 0; }
        // A parse failure or a JSON null document returns 0 without touching knowledgeIncomplete,
        // so neither delays the marker.
        if (old == null) return 0;

        // Each sub-import returns 1 if it wrote its target, so the total ranges from 0 to 3.
        int imported = 0;
        imported += ImportSettings(old);
        imported += ImportNotes(old);
        imported += ImportRun(old);
        return imported;
    }

    sealed class OldConfig
    {
        public List<OldFav>? FileFavorites { get; set; }
        public List<OldTab>? FileTabs { get; set; }
        public int ActiveFileTabIndex { get; set; }
        public string? ActiveTabPath { get; set; }
        public Dictionary<string, OldSort>? DirSorts { get; set; }
        public List<OldNote>? Notes { get; set; }
        public List<string>? NoteCategories { get; set; }
        public List<OldCmd>? SavedCommands { get; set; }
        public bool FileMgrMaximized { get; set; }
        public int FileMgrX { get; set; }
        public int FileMgrY { get; set; }
        public int FileMgrW { get; set; }
        public int FileMgrH { get; set; }
    }
    sealed class OldFav { public string? Name { get; set; } public string? Path { get; set; } }
    sealed class OldTab { public string? Path { get; set; } }
    sealed class OldSort { public int Col { get; set; } public bool Asc { get; set; } = true; public string? View { get; set; } }
    sealed class OldNote
    {
        public string? Id { get; set; }
        public string? Title { get; set; }
        public string? Body { get; set; }
        public string? Category { get; set; }
        public DateTime CreatedAtUtc { get; set; }
        public DateTime UpdatedAtUtc { get; set; }
        public DateTime? DeletedAtUtc { get; set; }
    }
    sealed class OldCmd { public string? Command { get; set; } }

    static int ImportSettings(OldConfig old)
    {
        string target = Path.Combine(DataRoot, "filemanager.json");
        if (File.Exists(target)) return 0; // 新版已有自己的设置就不覆盖
        var s = new AppSettings();
        if (old.FileFavorites != null)
            foreach (var f in old.FileFavorites)
                if (!string.IsNullOrWhiteSpace(f.Path))
                {
                    s.Favorites.Add(f.Path);
                    // Names are keyed by path, so two favorites with the same path keep the later
                    // name.
                    if (!string.IsNullOrWhiteSpace(f.Name)) s.FavoriteNames[f.Path] = f.Name!;
                }
        if (old.FileTabs != null)
            foreach (var t in old.FileTabs)
                if (!string.IsNullOrWhiteSpace(t.Path)) s.OpenTabs.Add(t.Path!);
        s.ActiveTab = old.ActiveFileTabIndex;
        if (!string.IsNullOrWhiteSpace(old.ActiveTabPath)) s.LastPath = old.ActiveTabPath!;
        if (old.DirSorts != null)
            foreach (var kv in old.DirSorts)
                s.DirPrefs[kv.Key] = new DirPref { Col = kv.Value.Col, Asc = kv.Value.Asc, View = kv.Value.View };
        s.Maximized = old.FileMgrMaximized;
        // Non-positive sizes keep AppSettings' own defaults, while position falls back to 120, so
        // an old X of 0 or -5 becomes 120.
        if (old.FileMgrW > 0) s.Width = old.FileMgrW;
        if (old.FileMgrH > 0) s.Height = old.FileMgrH;
        s.X = old.FileMgrX > 0 ? old.FileMgrX : 120;
        s.Y = old.FileMgrY > 0 ? old.FileMgrY : 120;
        s.Save();
        return 1;
    }

    static int ImportNotes(OldConfig old)
    {
        string target = Path.Combine(DataRoot, "notes.json");
        if (File.Exists(target) || old.Notes == null || old.Notes.Count == 0) return 0;
        // Members serialize under their camelCase names. A missing Id becomes a 32-character hex
        // GUID, and a default timestamp becomes the current UTC time.
        var notes = old.Notes.Select(o => new
        {
            id = string.IsNullOrEmpty(o.Id) ? Guid.NewGuid().ToString("N") : o.Id,
            title = o.Title,
            body = o.Body,
            category = o.Category ?? "",
            createdAtUtc = o.CreatedAtUtc == default ? DateTime.UtcNow : o.CreatedAtUtc,
            updatedAtUtc = o.UpdatedAtUtc == default ? DateTime.UtcNow : o.UpdatedAtUtc,
            deletedAtUtc = o.DeletedAtUtc,
        }).ToList();
        // Defaults apply only when the list is absent; an empty old list stays empty.
        var cats = old.NoteCategories ?? new List<string> { "工作", "生活", "想法" };
        var store = new { notes, categories = cats };
        File.WriteAllText(target, JsonSerializer.Serialize(store, new JsonSerializerOptions { WriteIndented = true }));
        return 1;
    }

    static int ImportRun(OldConfig old)
    {
        string target = Path.Combine(DataRoot, "run.json");
        if (File.Exists(target) || old.SavedCommands == null || old.SavedCommands.Count == 0) return 0;
        // Blank commands are dropped, duplicates removed ignoring case keeping the first spelling,
        // then at most 50 kept; "ping a", "PING a", "" yields only "ping a".
        var cmds = old.SavedCommands.Select(c => c.Command)
                                   .Where(c => !string.IsNullOrWhiteSpace(c))
                                   .Distinct(StringComparer.OrdinalIgnoreCase)
                                   .Take(50).ToList();
        // If every command was blank, nothing is written and 0 is returned.
        if (cmds.Count == 0) return 0;
        File.WriteAllText(target, JsonSerializer.Serialize(new { Items = cmds }, new JsonSerializerOptions { WriteIndented = true }));
        return 1;
    }
}
