/*
 * Holds the server's shared state for one workspace root: projects stored as project.json files
 * under a projects folder, an audit log file, and in-memory tables of recorder sessions, runs and
 * scan jobs keyed by id. Ids that reach the file system pass through ScanDir or ProjectDir, which
 * reject anything but 1 to 40 ASCII letters or digits. Saves of one project are serialized by a
 * per-id semaphore, while Load and List read without it.
 */
using System.Text;
using AlriMex.Core;
using AlriMex.Core.Audit;
using AlriMex.Core.Model;
using AlriMex.Core.Security;
using AlriMex.Generators.CSharp;
using AlriMex.Generators.Catalog;
using AlriMex.Recorder;

namespace AlriMex.Server;

/// <summary>All state lives in a workspace directory: projects, scans, audit log.</summary>
public sealed class Workspace
{
    /// <summary>
    /// One gate per project id, created on first save and kept afterwards, so concurrent SaveAsync
    /// calls for the same project write one at a time.
    /// </summary>
    private readonly System.Collections.Concurrent.ConcurrentDictionary<string, SemaphoreSlim> _locks = new();
    public System.Collections.Concurrent.ConcurrentDictionary<string, RecorderSession> Recorders { get; } = new();
    public System.Collections.Concurrent.ConcurrentDictionary<string, AlriMex.Recorder.Mobile.MobileRecorderSession> MobileRecorders { get; } = new();
    public System.Collections.Concurrent.ConcurrentDictionary<string, Execution> Runs { get; } = new();
    public System.Collections.Concurrent.ConcurrentDictionary<string, GeneratedRun> GeneratedRuns { get; } = new();
    public System.Collections.Concurrent.ConcurrentDictionary<string, ScanJob> Scans { get; } = new();
    public Workspace(string root)
    {
        // Made absolute once so later paths and EnsureWithin checks share a fixed base; only the
        // projects folder is created here.
        Root = Path.GetFullPath(root);
        Directory.CreateDirectory(Path.Combine(Root, "projects"));
        Audit = new AuditLog(Path.Combine(Root, "audit.jsonl"));
    }

    public string Root { get; }
    public AuditLog Audit { get; }
    public string ScanDir(string id)
    {
        // Length must be 1 to 40 and every char an ASCII letter or digit: "a1B2" passes, "../x"
        // fails at '.', so separators and dots never reach Path.Combine.
        if (id.Length is > 40 or 0 || !id.All(char.IsAsciiLetterOrDigit)) throw new ArgumentException("Invalid scan id.");
        return AlriMex.Core.Security.Sanitizer.EnsureWithin(Path.Combine(Root, "scans"), id);
    }

    public static string DefaultRoot()
    {
        // A non-empty RP_WORKSPACE is returned as given; the constructor makes it absolute.
        var configured = Environment.GetEnvironmentVariable("RP_WORKSPACE");
        if (!string.IsNullOrEmpty(configured)) return configured;
        var local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        var root = Path.Combine(local, "AlriMex", "workspace");
        var legacy = Path.Combine(local, "TestWeaver", "workspace");
        // The other workspace is copied only when the default root is missing, so an existing root
        // is never changed.
        if (!Directory.Exists(root) && Directory.Exists(legacy)) CopyDirectory(legacy, root);
        return root;
    }

    private static void CopyDirectory(string from, string to)
    {
        foreach (var directory in Directory.EnumerateDirectories(from, "*", SearchOption.AllDirectories))
            Directory.CreateDirectory(Path.Combine(to, Path.GetRelativePath(from, directory)));
        // Needed because EnumerateDirectories lists only subfolders, so an empty source would
        // leave no target.
        Directory.CreateDirectory(to);
        foreach (var file in Directory.EnumerateFiles(from, "*", SearchOption.AllDirectories))
            File.Copy(file, Path.Combine(to, Path.GetRelativePath(from, file)), overwrite: false);
    }

    public string ProjectDir(string id)
    {
        if (id.Length is > 40 or 0 || !id.All(char.IsAsciiLetterOrDigit)) throw new ArgumentException("Invalid project id.");
        return AlriMex.Core.Security.Sanitizer.EnsureWithin(Path.Combine(Root, "projects"), id);
    }

    /// <summary>
    /// Only subfolders holding a project.json are loaded, newest UpdatedAt first.
    /// </summary>
    public IEnumerable<Project> List() => Directory.EnumerateDirectories(Path.Combine(Root, "projects"))
        .Select(d => Path.Combine(d, "project.json")).Where(File.Exists).Select(IrJson.LoadProject)
        .OrderByDescending(p => p.UpdatedAt);

    public Project Load(string id) => IrJson.LoadProject(Path.Combine(ProjectDir(id), "project.json"));

    public async Task SaveAsync(Project project)
    {
        var gate = _locks.GetOrAdd(project.Id, _ => new SemaphoreSlim(1, 1));
        await gate.WaitAsync();
        // ProjectDir runs inside the try, so an invalid id throws ArgumentException yet still
        // releases the gate.
        try { IrJson.SaveProject(project, Path.Combine(ProjectDir(project.Id), "project.json")); }
        finally { gate.Release(); }
    }
}

/// <summary>An asynchronous catalogue scan whose progress lines the interface can show
/// while it runs, along with its result, catalogue or error.</summary>
public sealed class ScanJob
{
    public string Id { get; init; } = "";
    public string Url { get; init; } = "";
    public string State { get; set; } = "running";
    public List<string> Progress { get; } = [];
    public CatalogExportResult? Result { get; set; }
    public ElementCatalog? Catalog { get; set; }
    public string? Error { get; set; }
}

/// <summary>A test run started from a generated project, so the interface can follow its
/// process output and exit code the way it follows a catalogue scan.</summary>
public sealed class GeneratedRun
{
    public string Id { get; init; } = "";
    public string Framework { get; init; } = "";
    public string State { get; set; } = "running";
    public StringBuilder Log { get; } = new();
    public int? ExitCode { get; set; }
    /// <summary>
    /// Set when the object is constructed.
    /// </summary>
    public DateTimeOffset StartedAt { get; } = DateTimeOffset.Now;
}
