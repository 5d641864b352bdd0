/*
 * Data records for a catalog export: details for each library, with an optional verification
 * result, and the export's overall counts.
 */
namespace AlriMex.Generators.Catalog;

using System.Collections.Generic;
using System.Text.Json;

public sealed record LibraryInfo(string Language, string Framework, string RelativePath, int Files)
{
    /// <summary>
    /// Settable and nullable, unlike the positional properties, so a verification result can be
    /// attached after the record is built.
    /// </summary>
    public bool? Verified { get; set; }
    public string? VerifyOutput { get; set; }
}

public sealed record CatalogExportResult(
    string OutputRoot,
    List<LibraryInfo> Libraries,
    int Pages,
    int Elements,
    int Candidates);
