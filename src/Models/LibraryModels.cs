namespace Haruspis.Models;

/// <summary>
/// One patch-notes item in the library's activity list; Markdown is the body the dialog renders.
/// </summary>
public sealed class ActivityEntry
{
    public string Title { get; init; } = string.Empty;
    public string ImagePath { get; init; } = string.Empty;
    public DateOnly Date { get; init; }
    public string Tag { get; init; } = string.Empty;
    public string Summary { get; init; } = string.Empty;
    public string Markdown { get; init; } = string.Empty;
}

/// <summary>
/// A packing level offered by the pack dialog: Algorithm is the compact.exe /exe: value.
/// </summary>
public sealed record PackChoice(string Label, string Algorithm, string Description);
