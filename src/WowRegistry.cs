/*
 * Collects candidate World of Warcraft folders from several independent sources: the folders of
 * running Wow, WowT and WowB processes (split by whether the folder is named _forever_), install
 * paths found in the Battle.net Agent product.db, a scan of fixed drives, and registry install and
 * uninstall entries. Callers choose which sources to use and in what order. Most failures are
 * caught, so a source yields an empty result or null instead of throwing.
 */
using System.Diagnostics;
using System.Text.RegularExpressions;
using Microsoft.Win32;

namespace AlveVex.Desktop;

// 自动发现 WoW 的 Logs 目录(区服/客户端无关):
//  - 正在运行的魔兽进程 → 从它发现所在目录（真实路径）
//  - 注册表安装路径
internal static class WowRegistry
{
    // 当前正在运行的魔兽客户端（零配置，跟随游戏客户端自动切换）
    public static IEnumerable<string> RunningRetail() =>
        RunningGames().Where(d => !IsForever(d)).ToList();

    /// <summary>
    /// ToList takes the process snapshot at call time, so enumerating the result again does not
    /// query processes again.
    /// </summary>
    public static IEnumerable<string> RunningForever() =>
        RunningGames().Where(IsForever).ToList();

    /// <summary>
    /// Trailing separators are trimmed first, so "D:\WoW\_forever_\" still yields "_forever_" and
    /// not an empty name.
    /// </summary>
    static bool IsForever(string dir) =>
        Path.GetFileName(dir.TrimEnd('\\', '/')).Equals("_forever_", StringComparison.OrdinalIgnoreCase);

    static List<string> RunningGames()
    {
        var found = new List<string>();
        foreach (var name in new[] { "Wow", "WowT", "WowB" })
        {
            foreach (var p in Process.GetProcessesByName(name))
            {
                try
                {
                    // Reading MainModule can throw for protected or elevated processes; the catch
                    // skips that process, and finally disposes every handle.
                    var exe = p.MainModule?.FileName;
                    if (exe is null) continue;
                    var dir = Path.GetDirectoryName(exe);
                    // Duplicates are kept, so two clients in one folder add it twice.
                    if (dir is not null) found.Add(dir);
                }
                catch { /* 无权访问跳过 */ }
                finally { p.Dispose(); }
            }
        }
        return found;
    }

    // 从战网 Agent 的 product.db 文本中查找魔兽安装路径
    public static IEnumerable<string> BattleNetFolders()
    {
        var roots = new List<string>();
        try
        {
            var db = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Battle.net", "Agent", "product.db");
            if (!File.Exists(db)) return roots;
            var text = System.Text.Encoding.UTF8.GetString(File.ReadAllBytes(db));
            // The lazy match runs from a drive letter to the first "World of Warcraft", excluding
            // control characters, quotes, angle brackets and pipes. For example, "D:/Games/World
            // of Warcraft" becomes "D:\Games\World of Warcraft\_retail_".
            foreach (Match m in Regex.Matches(text, @"[A-Za-z]:[\\/][^\x00-\x1f""<>|]*?World of Warcraft"))
                roots.Add(Path.Combine(m.Value.Replace('/', '\\'), "_retail_"));
        }
        catch { }
        return roots.Distinct(StringComparer.OrdinalIgnoreCase).ToList();
    }

    // 兜底：扫描各盘的常见魔兽安装路径
    public static string? DriveScan()
    {
        try
        {
            foreach (var d in DriveInfo.GetDrives().Where(d => d.DriveType == DriveType.Fixed && d.IsReady))
            {
                var candidates = new List<string> { d.RootDirectory.FullName };
                // The candidates are the drive root and each top-level folder not starting with
                // '$'. An unreadable root leaves only the root itself.
                try { candidates.AddRange(Directory.GetDirectories(d.RootDirectory.FullName).Where(p => !Path.GetFileName(p).StartsWith('$'))); } catch { }
                foreach (var root in candidates)
                {
                    var retail = Path.Combine(root, "World of Warcraft", "_retail_");
                    if (!Directory.Exists(retail)) continue;
                    var logs = Path.Combine(retail, "Logs");
                    // The first _retail_ found wins, and its Logs folder is created if missing; if
                    // creation fails, the scan moves on.
                    try { Directory.CreateDirectory(logs); return logs; } catch { }
                }
            }
        }
        catch { }
        return null;
    }

    // 注册表安装路径（兜底）
    public static IEnumerable<string> RetailFolders()
    {
        var paths = new List<string?>();
        foreach (var (hive, view) in new[]
        {
            (RegistryHive.LocalMachine, RegistryView.Registry32),
            (RegistryHive.LocalMachine, RegistryView.Registry64),
            (RegistryHive.CurrentUser, RegistryView.Default)
        })
        {
            try
            {
                using var baseKey = RegistryKey.OpenBaseKey(hive, view);

                using var legacy = baseKey.OpenSubKey(@"SOFTWARE\Blizzard Entertainment\World of Warcraft");
                paths.Add(legacy?.GetValue("InstallPath") as string);

                using var uninstall = baseKey.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall");
                foreach (var name in uninstall?.GetSubKeyNames() ?? Array.Empty<string>())
                {
                    using var sub = uninstall!.OpenSubKey(name);
                    // A missing DisplayName falls back to the key name. The match accepts the
                    // English, simplified Chinese or traditional Chinese title.
                    var display = sub?.GetValue("DisplayName") as string ?? name;
                    if (display.Contains("World of Warcraft", StringComparison.OrdinalIgnoreCase)
                        || display.Contains("魔兽世界") || display.Contains("魔獸世界"))
                        paths.Add(sub?.GetValue("InstallLocation") as string);
                }
            }
            catch { }
        }
        foreach (var raw in paths)
        {
            if (string.IsNullOrWhiteSpace(raw)) continue;
            var trimmed = raw.Trim().TrimEnd('\\', '/');
            // "C:\Games\World of Warcraft\" becomes "C:\Games\World of Warcraft\_retail_"; a path
            // already ending in _retail_ is kept. Blank entries are skipped and duplicates are not
            // removed.
            yield return Path.GetFileName(trimmed).Equals("_retail_", StringComparison.OrdinalIgnoreCase)
                ? trimmed
                : Path.Combine(trimmed, "_retail_");
        }
    }
}
