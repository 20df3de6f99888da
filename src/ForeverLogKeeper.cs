using System.Text;

namespace AlveVex.Desktop;

/// <summary>Keeps Forever's combat logs: slices each one into its games' video folders and moves finished logs to an archive.</summary>
/// <remarks>
/// <para>Where videos in a game's folder point at a log the folder does not hold yet, the log's lines for those
/// fights are copied into the folder, from a while before the first hit to a while after the last. A log still
/// held open by someone else is left alone and tried again on a later pass.</para>
/// <para>Logs that nobody holds open any more are moved, oldest first, into a folder next to the videos' target
/// folder, under their own name or a numbered one if that name is taken.</para>
/// </remarks>
internal static class ForeverLogKeeper
{
    /// How far before a fight's first hit a log is cut in.
    public static readonly TimeSpan Before = TimeSpan.FromMinutes(15);

    /// How far after the last hit it runs on at most.
    public static readonly TimeSpan After = TimeSpan.FromMinutes(5);

    public static string ArchiveDir(AppSettings s)
    {
        // Trailing separators are trimmed so the parent of MoveTo is found rather than MoveTo
        // itself.
        var p = (s.MoveTo ?? "").TrimEnd('\\', '/');
        // net48 throws on an empty path where .NET 8 answers null.
        var root = p.Length > 0 ? Path.GetDirectoryName(p) : null;
        // With no parent folder the archive falls back to a AlveVex folder in Documents.
        root = root != null && root.Length > 0
            ? root : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "AlveVex");
        return Path.Combine(root, "forever-logs");
    }

    /// <summary><c>(slices written into videos' folders, logs moved to the archive)</c>, for the log's line.</summary>
    public static (int Slices, int Moved) Run(AppSettings s, Action<string> log) =>
        Run(s.ForeverLogsDir, Recorder.VideosDir(s), ArchiveDir(s), log);

    /// <inheritdoc cref="Run(AppSettings, Action{string})"/>
    public static (int Slices, int Moved) Run(
        string? logsDir, string videosDir, string archiveDir, Action<string> log)
    {
        if (string.IsNullOrEmpty(logsDir) || !Directory.Exists(logsDir))
            return (0, 0);

        // Oldest first.
        var logs = new DirectoryInfo(logsDir).GetFiles("WoWCombatLog*.txt")
            .OrderBy(f => f.LastWriteTimeUtc).ToList();
        int sliced = 0, placed = 0;

        // Videos in a game's folder that name the Forever log they came from.
        var entries = VideoLibrary.Load(videosDir)
            .Where(v => v.Fight is { } f && !string.IsNullOrEmpty(f.Log) && !string.IsNullOrEmpty(Path.GetDirectoryName(v.Name)))
            .ToList();
        // A game folder that already holds its log is not sliced again.
        foreach (var byLog in entries
            .GroupBy(v => (Dir: Path.Combine(videosDir, Path.GetDirectoryName(v.Name)!), Log: v.Fight!.Log))
            .Where(g => !File.Exists(Path.Combine(g.Key.Dir, g.Key.Log)))
            .GroupBy(g => g.Key.Log, StringComparer.OrdinalIgnoreCase))
        {
            // A log already moved by an earlier pass is still sliced from the archive.
            var source = logs.FirstOrDefault(f => f.Name.Equals(byLog.Key, StringComparison.OrdinalIgnoreCase))?.FullName
                ?? (File.Exists(Path.Combine(archiveDir, byLog.Key)) ? Path.Combine(archiveDir, byLog.Key) : null);
            // A log still open for writing may not yet hold the fight's last lines, so it is
            // skipped until it can be opened exclusively.
            if (source == null || !OpensExclusively(source))
                continue;          // missing, or still held open
            try
            {
                var games = byLog.Select(g => (g.Key.Dir, (IReadOnlyList<ForeverFight>)g.Select(v => v.Fight!).ToList())).ToList();
                sliced += Slice(source, games);
            }
            catch (Exception e) { log("Could not write the log's lines for " + byLog.Key + " into its games' folders: " + e.Message); }
        }

        // Move the logs nobody holds open into the archive, stopping at the first one still in use.
        foreach (var logFile in logs)
        {
            if (!OpensExclusively(logFile.FullName))
                break;
            Directory.CreateDirectory(archiveDir);
            var dest = Path.Combine(archiveDir, logFile.Name);
            // A taken name gets a suffix counting up from 2, so a second log of the same name
            // lands as WoWCombatLog-2.txt.
            for (int i = 2; File.Exists(dest); i++)
                dest = Path.Combine(archiveDir, Path.GetFileNameWithoutExtension(logFile.Name) + "-" + i + logFile.Extension);
            var partial = dest + ".partial";
            try
            {
                // The copy goes to a partial name and the source is deleted only once the sizes
                // match, so a failed copy leaves the log where it was.
                File.Copy(logFile.FullName, partial, overwrite: true);
                if (new FileInfo(partial).Length != logFile.Length)
                    throw new IOException("size mismatch after copy");
                File.Delete(logFile.FullName);
                File.Move(partial, dest);
                placed++;
            }
            catch (Exception e)
            {
                // Once the log itself is deleted the copy is all there is of it, so it goes back in
                // the log's place rather than being deleted.
                try
                {
                    if (!File.Exists(logFile.FullName) && File.Exists(partial)) File.Move(partial, logFile.FullName);
                    else if (File.Exists(partial)) File.Delete(partial);
                }
                catch { }
                log("Could not move the Forever log " + logFile.Name + ": " + e.Message + ". Will try again when Forever next closes.");
                break;
            }
        }

        // The summary line is logged only when something was done; an idle pass logs nothing.
        if (sliced > 0 || placed > 0)
            log("Forever's logs: " + (sliced > 0 ? sliced + " game folder" + (sliced == 1 ? "" : "s") + " given " + (sliced == 1 ? "its" : "their") + " log lines" : "")
                + (sliced > 0 && placed > 0 ? ", " : "") + (placed > 0 ? placed + " log" + (placed == 1 ? "" : "s") + " moved to " + archiveDir : "") + ".");
        return (sliced, placed);
    }

    /// <summary>Writes the source's lines from up to <see cref="Before"/> ahead of each game's first fight to at most <see cref="After"/> past its last, into every game's folder.</summary>
    private static int Slice(string source, List<(string Dir, IReadOnlyList<ForeverFight> Fights)> games)
    {
        string fileName = Path.GetFileName(source);
        var pieces = games.Select(g =>
        {
            var first = g.Fights.Min(f => f.First);
            var last = g.Fights.Max(f => f.Last);
            // A game's entry time is used only when it falls before its first hit and is later
            // than first minus Before; so entering at 10:00 with a first hit at 10:20 starts the
            // slice at 10:05, and entering at 10:12 starts it at 10:12.
            var entered = g.Fights.Where(f => f.Entered <= first).Select(f => f.Entered!.Value).DefaultIfEmpty(first - Before).Min();
            return new Piece(Path.Combine(g.Dir, fileName), g.Fights[0].Zone, entered > first - Before ? entered : first - Before, last, last + After);
        }).ToList();

        string? header = null;      // copied into each piece ahead of its first line
        string? zone = null;
        int complete = 0;
        try
        {
            using var reader = new StreamReader(new FileStream(source, FileMode.Open, FileAccess.Read, FileShare.Read),
                new UTF8Encoding(false));
            string? line;
            while ((line = reader.ReadLine()) != null)
            {
                int mark = line.IndexOf("  ", StringComparison.Ordinal);
                if (mark < 0) continue;
                // Lines without the double-space separator or a readable time are skipped and
                // count toward no piece.
                if (GameTrigger.LineTime(line) is not DateTime time) continue;
                var evt = line.AsSpan(mark + 2);
                if (header == null && evt.StartsWith("COMBAT_LOG_VERSION,"))
                    header = line;
                if (evt.StartsWith("ZONE_CHANGE,"))
                {
                    var f = line.Substring(mark + 2).Split(',');
                    zone = f.Length > 2 ? f[2].Trim('"') : null;
                }
                foreach (var p in pieces)
                {
                    if (p.Done || time < p.From) continue;
                    // After the last fight a piece ends at its stop time or as soon as the zone is no longer the game's.
                    if (time > p.Stop || time > p.Last && zone != p.Zone) { p.Done = true; continue; }
                    if (p.Writer == null)
                    {
                        // Pieces are written beside their target under a partial name and moved
                        // into place only after the whole read succeeds, so a folder never holds a
                        // cut-short log under the real name.
                        p.Writer = new StreamWriter(p.Path + ".partial", false, new UTF8Encoding(false)) { NewLine = "\r\n" };
                        // The reference check stops the version line being written twice when that
                        // very line opens the piece.
                        if (header != null && !ReferenceEquals(header, line))
                            p.Writer.WriteLine(header);
                    }
                    p.Writer.WriteLine(line);
                }
                // Stopping here saves reading the rest of a long log once every game has its
                // lines.
                if (pieces.All(p => p.Done)) break;
            }

            foreach (var p in pieces)
            {
                // A game whose span holds no line of the log gets no file, so its folder is tried
                // again on a later pass.
                if (p.Writer == null) continue;   // no line of the log fell in this game's span
                p.Writer.Dispose();
                File.Move(p.Path + ".partial", p.Path, overwrite: true);
                complete++;
            }
        }
        catch   // leave no half-written pieces behind, nor one that could not be moved into place
        {
            foreach (var p in pieces.Where(p => p.Writer != null))
            {
                p.Writer!.Dispose();
                try { File.Delete(p.Path + ".partial"); } catch { }
            }
            throw;
        }
        return complete;
    }

    /// <summary>Whether the file can be opened with no one sharing the access, retrying briefly.</summary>
    private static bool OpensExclusively(string path)
    {
        // Three refused opens are retried 250 ms apart before giving up, so about three quarters
        // of a second at most.
        for (int tries = 0; ; tries++)
        {
            try { using var _ = new FileStream(path, FileMode.Open, FileAccess.ReadWrite, FileShare.None); return true; }
            catch when (tries < 3) { Thread.Sleep(250); }
            catch { return false; }
        }
    }

    private sealed class Piece
    {
        public string Path, Zone;
        public DateTime From, Last, Stop;
        public StreamWriter? Writer;
        public bool Done;

        public Piece(string path, string zone, DateTime from, DateTime last, DateTime stop)
        {
            Path = path; Zone = zone; From = from; Last = last; Stop = stop;
        }
    }
}
