/*
 * Immutable records define the request payloads the server accepts, one per operation, with value
 * equality and positional properties.
 */
namespace AlriMex.Server;

public sealed record ReplayRequest(string Browser,string Environment,string TestCaseId,bool Headless);
public sealed record GenerateRequest(bool Build);
/// <summary>
/// Headless defaults to true when the caller leaves it out.
/// </summary>
public sealed record RunGeneratedRequest(string Framework,string Browsers,bool Headless=true);
public sealed record CsvValidateRequest(string Kind,string Text);
public sealed record CleanupRequest(bool Apply);
/// <summary>
/// Browser and Name are nullable, so they may be omitted.
/// </summary>
public sealed record ScanRequest(string Url,string? Browser,int MaxPages,bool IncludeHidden,bool Headed,string? Name,bool Authorized);
public sealed record SecretWriteRequest(string Name,string Value);
public sealed record LocatorSelectRequest(string StepId,string Engine,string Strategy,string Value);
