namespace AlriMex.Generators.Catalog;

/// <summary>What the library says about itself (file headers, project metadata).</summary>
public sealed record LibraryContext(
    string ProjectName,
    string Namespace,
    string Package,
    string ProductVersion,
    DateTimeOffset GeneratedAt,
    string StartUrl);
