namespace JalveTor.WinUI.Services;

/// <summary>
/// One row of the Explore or Search list.
/// </summary>
public sealed record CatalogueRow(string Title, string Subtitle);
