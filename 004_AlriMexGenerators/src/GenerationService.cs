/*
 * Turns a recorded project into an export folder. It picks one workflow, fills in missing locator
 * selections, then asks the registry's generator for each distinct language and framework pair and
 * writes that pair's files under generated/<language>/<framework>. Every file goes through Write,
 * which resolves the path under the output root and records a SHA-256 hex hash in one sorted
 * manifest shared across the run, so manifest.json is written last. Shared data, a user guide,
 * validation warnings, optional builds through RunProcess and a validation report follow. Export
 * separately zips a finished folder.
 */
using System.Diagnostics;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using AlriMex.Core;
using AlriMex.Core.Data;
using AlriMex.Core.Locators;
using AlriMex.Core.Model;
using AlriMex.Core.Security;

namespace AlriMex.Generators;

/// <summary>
/// Orchestrates multi-target code generation: for every selected language × framework a
/// standalone project tree, plus the shared data package, manifest and reports.
/// </summary>
public sealed class GenerationService
{
    /// <summary>
    /// Consulted twice: once to find each pair's generator, and again after generation to look up
    /// that generator's build command.
    /// </summary>
    private readonly GeneratorRegistry _registry;
    /// <summary>
    /// Stamped into every GenerationRequest and into the manifest's ProductVersion.
    /// </summary>
    private readonly string _productVersion;

    public GenerationService(GeneratorRegistry registry, string productVersion)
    {
        _registry = registry;
        _productVersion = productVersion;
    }

    /// <summary>
    /// Runs the export in a fixed order: prepare the workflow, reset the output folder, generate
    /// each pair, write shared data, validate, optionally build, then write manifest.json and the
    /// report. generatedAt is passed in rather than read from the clock, so the request, manifest
    /// and report all carry the same value. Throws when workflowId matches no workflow or several,
    /// or when it is null and the project has no workflows.
    /// </summary>
    public GenerationResult Generate(Project project, string outputRoot, DateTimeOffset generatedAt,
        string? workflowId = null, bool build = false)
    {
        var workflow = workflowId is null ? project.Workflows.First() : project.Workflows.Single(w => w.Id == workflowId);
        // Validation warnings quote step.Number, so renumbering has to happen before Validate
        // runs.
        workflow.Renumber();
        foreach (var step in workflow.Steps.Select(s => s.Target).OfType<ElementTarget>())
        {
            // The ranker runs only when either engine lacks a selection, so steps that already
            // have both selections keep them unchanged.
            if (step.SelectedSelenium is null || step.SelectedPlaywright is null) LocatorRanker.Apply(step);
        }

        // An absolute path, so the existence check, the deletion and every EnsureWithin call work
        // against the same root.
        var root = Path.GetFullPath(outputRoot);
        if (Directory.Exists(root))
        {
            // Only ever replace a previous AlriMex export (which contains manifest.json).
            if (!File.Exists(Path.Combine(root, "manifest.json")) && Directory.EnumerateFileSystemEntries(root).Any())
                throw new IOException($"Output folder '{root}' is not empty and is not a previous AlriMex export. Choose an empty folder.");
            // Also reached for an existing empty folder; when manifest.json is present the whole
            // tree is removed, including files a previous run did not write.
            Directory.Delete(root, recursive: true);
        }
        Directory.CreateDirectory(root);

        var request = new GenerationRequest(project, workflow, generatedAt, _productVersion);
        var generated = new List<GeneratedProjectInfo>();
        var notImplemented = new List<string>();
        // Keys are root-relative paths and values are lowercase SHA-256 hex; ordinal sorting keeps
        // the serialized Files section in a stable order.
        var manifest = new SortedDictionary<string, string>(StringComparer.Ordinal);

        // Distinct stops a duplicated selection from generating into the same folder twice; the
        // nested loops form the cross product, e.g. 2 languages and 3 frameworks give 6 pairs.
        foreach (var language in project.Generation.Languages.Distinct())
        {
            foreach (var framework in project.Generation.Frameworks.Distinct())
            {
                // A language/framework plane must match the application kind — Appium only drives
                // native and hybrid apps, web frameworks never run against one. Mobile web testing
                // (a browser automating a site on the phone) is phase M3, not a generator mismatch.
                if (project.IsMobile != (framework == "appium"))
                {
                    // Example: a web project (IsMobile false) that selects appium gives false !=
                    // true, so the pair is skipped with the mobile-configuration note instead of
                    // throwing.
                    notImplemented.Add($"{language}/{framework}: not applicable — {(project.IsMobile ? "native/hybrid apps use Appium; mobile-web testing of the same flow is phase M3" : "Appium needs a mobile app configuration")}.");
                    continue;
                }
                var generator = _registry.Find(language, framework);
                if (generator is null)
                {
                    // Planned is keyed as "language/framework"; a pair without an entry gets the
                    // generic fallback text.
                    notImplemented.Add($"{language}/{framework}: not generated — {GeneratorRegistry.Planned.GetValueOrDefault(language + "/" + framework, "no generator available")}.");
                    continue;
                }
                // This root-relative folder is both the prefix for the pair's files and, later,
                // the working directory for its build.
                var relative = $"generated/{Sanitizer.ToSafeFileName(language, "project")}/{Sanitizer.ToSafeFileName(framework, "project")}";
                var files = generator.Generate(request);
                // Generator paths are joined under the pair's folder before Write resolves them
                // against root.
                foreach (var file in files) Write(root, $"{relative}/{file.RelativePath}", file.Content, manifest);
                // The app binary is copied into every pair's folder, so each project holds its own
                // copy; nothing happens when there is no existing app path.
                CopyAppBinary(project, root, relative, manifest);
                // FileCount counts only the generator's files, not the copied app binary.
                generated.Add(new GeneratedProjectInfo(language, framework, generator.Id, relative, files.Count));
            }
        }

        // Shared data package (language independent).
        Write(root, "shared-data/test-data.csv", SharedDataFiles.BuildTestDataCsv(workflow), manifest);
        // The shared files are written once, after all pairs, from the same workflow the
        // generators received.
        Write(root, "shared-data/element-locators.csv", SharedDataFiles.BuildLocatorCsv(workflow), manifest);
        Write(root, "shared-data/environments.json", SharedDataFiles.BuildEnvironmentsJson(project) + "\n", manifest);
        Write(root, "shared-data/secrets.reference.json", SharedDataFiles.BuildSecretsReference(workflow) + "\n", manifest);
        // Serialized from a copy whose secret values are cleared; the caller's project keeps its
        // values.
        Write(root, "shared-data/workflow.ir.json", IrJson.Serialize(WithoutSecretValues(project)) + "\n", manifest);
        Write(root, "reports/README.txt", "Each generated project writes its own reports under <project>/reports. Product replay reports are stored in the AlriMex workspace.\n", manifest);
        // Receives only the pairs that produced output, so skipped pairs are not listed in the
        // guide.
        Write(root, "documentation/USER-GUIDE.md", UserGuide(project, workflow, generated), manifest);

        // Validation and optional builds.
        var warnings = Validate(workflow, project.IsMobile);
        // Validation runs whether or not builds are requested, and its warnings never stop the
        // export.
        if (build)
        {
            foreach (var g in generated)
            {
                // Uses the same pair that produced a generator earlier, and the null-forgiving
                // operator depends on the registry returning it again.
                var command = _registry.Find(g.Language, g.Framework)!.BuildCommand;
                // Pairs without a build command keep BuildSucceeded null, which the report shows
                // as "not run".
                if (command is null) continue;
                // Builds run one after another, each limited to five minutes, in the pair's own
                // folder.
                var (ok, output) = RunProcess(command.Value.Program, command.Value.Args, Path.Combine(root, g.RelativePath), TimeSpan.FromMinutes(5));
                g.BuildSucceeded = ok;
                // Keeps only the tail: a 10000-character log keeps characters 6000 to 9999.
                g.BuildOutput = output.Length > 4000 ? output[^4000..] : output;
            }
        }

        // Files is the manifest filled by every Write and CopyAppBinary call, so manifest.json and
        // validation-report.md themselves carry no hash.
        var manifestDoc = new
        {
            Product = "AlriMex",
            ProductVersion = _productVersion,
            IrSchemaVersion = project.SchemaVersion,
            GeneratedUtc = generatedAt.ToString("O"),
            ProjectId = project.Id,
            ProjectName = project.Name,
            Workflow = new { Id = workflow.Id, Name = workflow.Name, Steps = workflow.Steps.Count },
            GeneratedProjects = generated.Select(p => new { p.Language, p.Framework, p.Generator, TemplateVersion = "v1", Path = p.RelativePath }),
            NotImplemented = notImplemented,
            Files = manifest,
        };
        // The presence of this file is what the check at the start of Generate needs before it
        // will delete this folder on a later run.
        File.WriteAllText(Path.Combine(root, "manifest.json"), JsonSerializer.Serialize(manifestDoc, IrJson.Options) + "\n");
        File.WriteAllText(Path.Combine(root, "validation-report.md"), ValidationReport(project, workflow, generated, warnings, notImplemented, generatedAt));
        foreach (var g in generated)
            File.Copy(Path.Combine(root, "validation-report.md"), Path.Combine(root, g.RelativePath, "validation-report.md"), overwrite: true);

        return new GenerationResult(root, generated, warnings, notImplemented);
    }

    /// <summary>Validation of locators and test data; warnings do not block export.</summary>
    public static List<string> Validate(Workflow workflow, bool mobile = false)
    {
        // Disabled steps and steps without a target are skipped; mobile projects check only Appium
        // candidates, web projects check both the Selenium and the Playwright selections.
        var warnings = new List<string>();
        foreach (var step in workflow.Steps.Where(s => s.Enabled && s.Target is not null))
        {
            var target = step.Target!;
            if (mobile)
            {
                // Takes the first Appium candidate in ForEngine's order whose MatchCount is not
                // zero.
                var best = target.ForEngine("appium").FirstOrDefault(c => c.MatchCount != 0);
                if (best is null) warnings.Add($"Step {step.Number} ({target.Key}): no usable Appium locator.");
                else if (LocatorRanker.IsFragile(best)) warnings.Add($"Step {step.Number} ({target.Key}): Appium locator {best} is fragile (score {best.Score}; {string.Join(" ", best.Reasons)}).");
            }
            else
            {
                if (target.SelectedSelenium is null) warnings.Add($"Step {step.Number} ({target.Key}): no usable Selenium locator.");
                if (target.SelectedPlaywright is null) warnings.Add($"Step {step.Number} ({target.Key}): no usable Playwright locator.");
                // Missing selections were already reported above, so nulls are skipped here rather
                // than warned about twice.
                foreach (var (engine, c) in new[] { ("Selenium", target.SelectedSelenium), ("Playwright", target.SelectedPlaywright) })
                {
                    if (c is not null && LocatorRanker.IsFragile(c))
                        warnings.Add($"Step {step.Number} ({target.Key}): {engine} locator {c} is fragile (score {c.Score}; {string.Join(" ", c.Reasons)}).");
                }
            }
        }
        foreach (var tc in workflow.TestCases)
        {
            // Deduplicated by name with the first binding kept, so a parameter bound by several
            // steps is checked once per test case.
            foreach (var parameter in workflow.Steps.Select(s => s.Parameter).OfType<ParameterBinding>().DistinctBy(p => p.Name))
            {
                var value = tc.Values.FirstOrDefault(v => v.Parameter == parameter.Name);
                // Warns only for a non-empty value; WithoutSecretValues clears such values from
                // the exported IR.
                if (parameter.Sensitivity == Sensitivity.Secret && value?.Value is { Length: > 0 })
                    warnings.Add($"Test case {tc.Id}: secret parameter '{parameter.Name}' has a plain value in the IR; it was NOT exported.");
                // Only an absent entry counts as missing: an entry whose Value is null passes, and
                // secret parameters are never checked here.
                if (parameter.Sensitivity != Sensitivity.Secret && parameter.Required && value is null)
                    warnings.Add($"Test case {tc.Id}: required parameter '{parameter.Name}' has no value.");
            }
        }
        return warnings;
    }

    /// <summary>A copy of the project with secret values removed (security requirements:
    /// exports must not contain resolved secrets).</summary>
    public static Project WithoutSecretValues(Project project)
    {
        // A deep copy made by a JSON round trip, so clearing values leaves the caller's project
        // untouched; only what IrJson serializes survives in the copy.
        var copy = IrJson.Deserialize<Project>(IrJson.Serialize(project))!;
        foreach (var workflow in copy.Workflows)
        {
            // Secret names are gathered per workflow, so a name marked secret in one workflow does
            // not clear values in another.
            var secrets = workflow.Steps.Select(s => s.Parameter).Where(p => p?.Sensitivity == Sensitivity.Secret)
                .Select(p => p!.Name).ToHashSet();
            // A value is cleared when its parameter is secret or when it has a SecretRef, even if
            // its parameter is not marked secret.
            foreach (var value in workflow.TestCases.SelectMany(t => t.Values).Where(v => secrets.Contains(v.Parameter) || v.SecretRef is not null))
                value.Value = null;
        }
        return copy;
    }

    /// <summary>Zip the generated folders (excluding bin/obj) so users have one artefact to commit.</summary>
    public static string Export(string outputRoot, string zipPath)
    {
        var root = Path.GetFullPath(outputRoot);
        // ZipFile.Open in Create mode fails on an existing file, so an earlier archive is deleted
        // first.
        if (File.Exists(zipPath)) File.Delete(zipPath);
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(zipPath))!);
        using var zip = ZipFile.Open(zipPath, ZipArchiveMode.Create);
        // Ordinal ordering of the full paths gives the same entry order on every run.
        foreach (var file in Directory.EnumerateFiles(root, "*", SearchOption.AllDirectories).Order(StringComparer.Ordinal))
        {
            // Entry names use forward slashes on every platform.
            var relative = Path.GetRelativePath(root, file).Replace('\\', '/');
            // A whole path segment must match: generated/x/bin/a.dll is excluded, but a file named
            // binary is kept.
            if (relative.Split('/').Any(part => part is "bin" or "obj" or ".vs")) continue;
            zip.CreateEntryFromFile(file, relative, CompressionLevel.Optimal);
        }
        return zipPath;
    }

    /// <summary>Run a build/test tool in a project directory with a timeout (never use shell=true).</summary>
    public static (bool Success, string Output) RunProcess(string fileName, IEnumerable<string> args, string workingDirectory, TimeSpan timeout)
    {
        // Redirecting output requires UseShellExecute false; each argument goes into ArgumentList
        // separately, so it reaches the tool as one argument without manual quoting.
        var info = new ProcessStartInfo(fileName)
        {
            WorkingDirectory = workingDirectory,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
            CreateNoWindow = true,
        };
        foreach (var arg in args) info.ArgumentList.Add(arg);
        try
        {
            using var process = Process.Start(info)!;
            // Both streams are drained asynchronously before the wait, so the child cannot stall
            // on a full pipe while the parent waits for it to exit.
            var stdout = process.StandardOutput.ReadToEndAsync();
            var stderr = process.StandardError.ReadToEndAsync();
            // On timeout the whole process tree is killed and any output captured so far is
            // replaced by the timeout message.
            if (!process.WaitForExit(timeout)) { process.Kill(entireProcessTree: true); return (false, $"Timed out after {timeout.TotalSeconds:0} s."); }
            // Success means exit code zero; the output is stdout followed by stderr, not
            // interleaved.
            return (process.ExitCode == 0, stdout.Result + stderr.Result);
        }
        catch (System.ComponentModel.Win32Exception ex) { return (false, $"'{fileName}' could not be started: {ex.Message}. Is it installed and on PATH?"); }
    }

    private static void CopyAppBinary(Project project, string root, string relative, SortedDictionary<string, string> manifest)
    {
        // With no mobile configuration, an empty path or a missing file, nothing is copied and no
        // manifest entry is added.
        var source = project.Mobile?.AppPath;
        if (string.IsNullOrEmpty(source) || !File.Exists(source)) return;
        var relativeApp = $"{relative}/TestData/app/{Sanitizer.ToSafeFileName(Path.GetFileName(source), "project")}";
        var destination = Sanitizer.EnsureWithin(root, relativeApp);
        Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
        File.Copy(source, destination, overwrite: true);
        // The hash is taken from the copied file, which is read fully into memory.
        manifest[relativeApp] = Convert.ToHexStringLower(SHA256.HashData(File.ReadAllBytes(destination)));
    }

    private static void Write(string root, string relative, string content, SortedDictionary<string, string> manifest)
    {
        // The write uses the resolved full path, while the manifest key keeps the relative form
        // the caller passed.
        var full = Sanitizer.EnsureWithin(root, relative);
        Directory.CreateDirectory(Path.GetDirectoryName(full)!);
        // No BOM, so the hashed bytes are exactly the bytes on disk.
        var bytes = new UTF8Encoding(encoderShouldEmitUTF8Identifier: false).GetBytes(content);
        File.WriteAllBytes(full, bytes);
        manifest[relative] = Convert.ToHexStringLower(SHA256.HashData(bytes));
    }

    /// <summary>
    /// Builds the Markdown report; the Compiled column separates null (not run), true and false.
    /// </summary>
    private static string ValidationReport(Project project, Workflow workflow, List<GeneratedProjectInfo> projects, List<string> warnings, List<string> notImplemented, DateTimeOffset at)
    {
        var sb = new StringBuilder();
        // The time is converted to UTC, whatever offset it was given with, to match its label.
        sb.Append($"# Validation report\n\nProject **{project.Name}** · workflow **{workflow.Name}** · {workflow.Steps.Count} steps · generated {at.UtcDateTime:yyyy-MM-dd HH:mm} UTC\n\n");
        sb.Append("## Generated projects\n\n| Language | Framework | Generator | Files | Compiled |\n|---|---|---|---|---|\n");
        foreach (var p in projects) sb.Append($"| {p.Language} | {p.Framework} | {p.Generator} | {p.FileCount} | {(p.BuildSucceeded is null ? "not run" : p.BuildSucceeded.Value ? "yes" : "**FAILED**")} |\n");
        if (notImplemented.Count > 0)
        {
            sb.Append("\n## Selected but not yet supported\n\n");
            foreach (var line in notImplemented) sb.Append($"- {line}\n");
        }
        sb.Append("\n## Warnings\n\n");
        if (warnings.Count == 0) sb.Append("None.\n");
        foreach (var warning in warnings) sb.Append($"- {warning}\n");
        // Only failed builds get a section, showing the 4000-character tail kept earlier.
        foreach (var p in projects.Where(p => p.BuildSucceeded == false))
            sb.Append($"\n## Build output: {p.Language}/{p.Framework}\n\n```\n{p.BuildOutput}\n```\n");
        // These security lines are fixed text, appended to every report unchanged.
        sb.Append("\n## Security checks\n\n");
        sb.Append("- Secret parameters exported as references only (`secret_ref`), values empty.\n");
        sb.Append("- CSV cells neutralised against formula injection.\n");
        sb.Append("- No credentials in pipeline files.\n");
        return sb.ToString();
    }

    /// <summary>
    /// ReplaceLineEndings forces LF, so the guide's bytes and its manifest hash do not depend on
    /// the source file's line endings.
    /// </summary>
    private static string UserGuide(Project project, Workflow workflow, List<GeneratedProjectInfo> projects) =>
        $"""
        # User guide — {project.Name}

        This export contains one independent project per selected language × framework:

        {string.Join("\n", projects.Select(p => $"- `{p.RelativePath}` — {p.Language} / {p.Framework} ({p.Generator})"))}

        Each project carries its own copy of the data in `TestData/`. The `shared-data/` folder holds the same files plus
        `workflow.ir.json` (the language-neutral recording) so you can re-import the workflow into AlriMex.

        1. Install the prerequisites listed in each project's README (the tests also check them and report anything missing).
        2. Provide secrets as environment variables (see `shared-data/secrets.reference.json`).
        3. `dotnet test` inside a project folder; open `reports/index.html`.

        Environments: {string.Join(", ", project.Environments.Select(e => $"`{e.Name}` → {e.BaseUrl}{e.StartPath}"))}. Select one with `RP_ENV`.

        Only record and test applications you are authorized to access.

        """ .ReplaceLineEndings("\n");
}

/// <summary>
/// RelativePath is relative to the pair's folder; Generate prefixes it and writes Content as UTF-8
/// without a BOM.
/// </summary>
public sealed record GeneratedFile(string RelativePath, string Content);
