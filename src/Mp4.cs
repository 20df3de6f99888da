namespace AlveVex.Desktop;

/// <summary>
/// Reads a recording's duration from the mvhd box in its own MP4 header — no ffmpeg/ffprobe needed. A
/// recorder that crashed, or still has a file open, just means there's no mvhd to find: Duration() returns
/// null instead of throwing.
/// </summary>
static class Mp4
{
    public static TimeSpan? Duration(string path)
    {
        try
        {
            // FileShare.ReadWrite and Delete let the header be read while a recorder still holds
            // the file open for writing or deleting.
            using var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
            using var r = new BinaryReader(fs);
            var moov = Find(r, 0, fs.Length, "moov");
            // No moov box at top level, so the movie header isn't present and there is no duration
            // to report.
            if (moov is not (var ms, var me)) return null;
            var mvhd = Find(r, ms, me, "mvhd");
            return mvhd is (var vs, _) ? ReadMvhd(r, vs) : null;
        }
        catch { return null; }
    }

    // Walks the box list between from and to, skipping each one's contents, returning its body range.
    static (long Start, long End)? Find(BinaryReader r, long from, long to, string type)
    {
        var p = from;
        while (p + 8 <= to)
        {
            r.BaseStream.Seek(p, SeekOrigin.Begin);
            // Box size counts its own 8-byte header; 1 means a 64-bit size follows the tag, 0
            // means the box runs to the end.
            long size = (long)BigEndian(r.ReadBytes(4));
            var tag = System.Text.Encoding.ASCII.GetString(r.ReadBytes(4));
            long header = 8;

            if (size == 1) { size = (long)BigEndian(r.ReadBytes(8)); header = 16; }
            else if (size == 0) size = to - p;              // box runs to the end of the enclosing range
            if (size < header) return null;                 // malformed: would loop forever, or seek backwards

            // Returns the body only, after the 8- or 16-byte header, so a caller can search inside
            // it with the same walk.
            if (tag == type) return (p + header, p + size);
            p += size;
        }
        return null;
    }

    // mvhd v0: [4 version+flags][4 ctime][4 mtime][4 timescale][4 duration]. v1 stretches
    // the two timestamps to 8 bytes each and carries the duration after them, as 8.
    static TimeSpan? ReadMvhd(BinaryReader r, long start)
    {
        r.BaseStream.Seek(start, SeekOrigin.Begin);
        byte version = r.ReadByte(); r.ReadBytes(3);
        ulong timescale, ticks;
        // Version 1 skips 16 bytes of 64-bit timestamps, then reads a 4-byte timescale and an
        // 8-byte duration.
        if (version == 1) { r.ReadBytes(16); timescale = BigEndian(r.ReadBytes(4)); ticks = BigEndian(r.ReadBytes(8)); }
        else              { r.ReadBytes(8);  timescale = BigEndian(r.ReadBytes(4)); ticks = BigEndian(r.ReadBytes(4)); }
        // A timescale of 1000 with 90500 ticks gives 90.5 seconds; a zero timescale would divide
        // by zero, so it yields null.
        return timescale > 0 ? TimeSpan.FromSeconds(ticks / (double)timescale) : null;
    }

    /// <summary>
    /// Folds bytes most significant first, so 00 00 03 E8 becomes 1000; a short read at end of file
    /// just gives a smaller number.
    /// </summary>
    static ulong BigEndian(byte[] b) { ulong n = 0; foreach (var v in b) n = (n << 8) | v; return n; }
}
