namespace JalveTor.WinUI.Services;

/// <summary>
/// One track of a loaded feed, in the order of the play queue.
/// </summary>
public sealed record TrackItem(string Title, string Artist, string StreamUrl, double Duration);
