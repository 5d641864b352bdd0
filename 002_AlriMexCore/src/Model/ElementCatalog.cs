namespace AlriMex.Core.Model;

/// <summary>The elements found by a site scan, page by page, with their ranked locators.</summary>
public sealed class ElementCatalog {
  public string StartUrl { get; set; } = "";
  public string Browser { get; set; } = "";
  public DateTimeOffset ScannedAt { get; set; } = DateTimeOffset.UtcNow;
  public List<CatalogPage> Pages { get; set; } = [];
  public List<string> Problems { get; set; } = [];
  public int ElementCount => Pages.Sum(p => p.Elements.Count);
}

public sealed class CatalogPage {
  public string Url { get; set; } = "";
  public string Title { get; set; } = "";
  public string PageName { get; set; } = "";
  public List<CatalogElement> Elements { get; set; } = [];
}

public sealed class CatalogElement {
  public string Category { get; set; } = "";
  public bool Visible { get; set; }
  public ElementTarget Target { get; set; } = new();
  public StepContext Context { get; set; } = new();
}
