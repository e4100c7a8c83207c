namespace FileSyncClient.Services;

/// <summary>
/// One row in the browser window — whatever the kind is, the single-click
/// viewer pane reads whichever of these is set: Text for a scanned document,
/// Title for a note a PC stored as a file (the note and its title are two
/// physical files). A trip — photo/video/file — has no per-item action other
/// than Reveal and opens its own mirror page, not this window.
/// </summary>
public sealed record BrowserItem(string Kind, string? Text = null, string? Title = null,
    string? FilePath = null, string? Name = null)
{
    /// <summary>What the row shows — the note's title, not its whole text.</summary>
    public string Label
    {
        get
        {
            // File rows show their name and never the text or title.
            if (Kind == "file") return Name ?? "file";
            // A non-empty Title wins over Text. Newlines become spaces so the label stays on one
            // line.
            var title = (Title is { Length: > 0 } ? Title : Text ?? "").Replace('\n', ' ').Trim();
            // For example, a 60-character title shows its first 50 characters followed by "…".
            return title.Length > 50 ? title[..50] + "…" : title;
        }
    }
}
