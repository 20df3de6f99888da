/*
 * Plain data holders. FileProgress keeps two offsets plus a seen length and write-tick stamp for a
 * file. AppNote carries round, lobby and visit context, kind and text, and a sent or refused
 * status.
 */
namespace AlveVex.Desktop;

public sealed class FileProgress
{
    public long Offset { get; set; }
    public long SeenLength { get; set; }
    public long SeenWriteTicks { get; set; }
    public long LocalOffset { get; set; }
}

public sealed class AppNote
{
    /// <summary>
    /// Each new note gets a fresh GUID in "N" format, which is 32 hex digits with no hyphens.
    /// </summary>
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public string? RoundStart { get; set; }
    public int Round { get; set; }
    public string? Lobby { get; set; }
    public string? Visit { get; set; }
    public string Kind { get; set; } = "note";
    public string Text { get; set; } = "";
    public string At { get; set; } = "";
    public bool Sent { get; set; }
    public string? Refused { get; set; }
}
