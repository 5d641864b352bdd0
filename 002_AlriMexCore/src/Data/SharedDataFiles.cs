using System.Text.Json;
using System.Text.Json.Nodes;
using AlriMex.Core.Model;
using AlriMex.Core.Security;

namespace AlriMex.Core.Data;

/// <summary>
/// The language-neutral data package every generated project reads: test data, element locators,
/// environments and the list of secret references. Secret values are never written.
/// </summary>
public static class SharedDataFiles {
  public static readonly string[] TestDataColumns = ["test_case_id", "test_case_name", "parameter", "value", "data_type", "secret_ref", "required"];
  public static readonly string[] LocatorColumns = ["element_key", "engine", "primary", "fallback", "frame_chain", "shadow_hosts", "window", "description"];

  /// <summary>
  /// One row per parameter per test case. Values that no step binds are the expectations of
  /// assertions and get the data type "expected_result".
  /// </summary>
  public static string BuildTestDataCsv(Workflow workflow) {
    var bindings = workflow.Steps.Select(s => s.Parameter).OfType<ParameterBinding>()
      .GroupBy(p => p.Name).ToDictionary(g => g.Key, g => g.First());
    var rows = new List<IReadOnlyList<string>> { TestDataColumns };
    foreach (var tc in workflow.TestCases)
      foreach (var v in tc.Values) {
        var binding = bindings.GetValueOrDefault(v.Parameter);
        var secret = v.SecretRef is not null || binding?.Sensitivity == Sensitivity.Secret;
        rows.Add([tc.Id, tc.Name, v.Parameter, secret ? "" : v.Value ?? "", binding?.DataType ?? "expected_result",
          secret ? v.SecretRef ?? SensitiveDataClassifier.SecretRefFor(v.Parameter) : "", binding?.Required == false ? "false" : "true"]);
      }
    return CsvCodec.Write(rows);
  }

  /// <summary>
  /// One row per element key and engine: the primary locator and up to three stable fallbacks, each
  /// "strategy=value", fallbacks one per line. Web elements get Selenium and Playwright rows, app
  /// elements an Appium row. Inside shadow roots Selenium keeps CSS only.
  /// </summary>
  public static string BuildLocatorCsv(Workflow workflow) {
    var rows = new List<IReadOnlyList<string>> { LocatorColumns };
    foreach (var step in workflow.Steps.Where(s => s.Target is not null).DistinctBy(s => s.Target!.Key)) {
      var t = step.Target!;
      var inShadow = step.Context.ShadowHosts.Count > 0;
      string[] engines = t.Candidates.Any(c => c.Engine == "appium") ? ["appium"] : ["selenium", "playwright"];
      foreach (var engine in engines) {
        var usable = t.ForEngine(engine).Where(c => c.MatchCount != 0 && !(inShadow && engine == "selenium" && c.Strategy != "css")).ToList();
        var selected = engine switch { "selenium" => t.SelectedSelenium, "playwright" => t.SelectedPlaywright, _ => null };
        var primary = usable.FirstOrDefault(c => c.Strategy == selected?.Strategy && c.Value == selected.Value) ?? usable.FirstOrDefault();
        if (primary is null) continue;
        var fallbacks = usable.Where(c => c != primary && c.Stable).Take(3);
        rows.Add([t.Key, engine, primary.ToString(), string.Join("\n", fallbacks), string.Join(" >> ", step.Context.FrameChain),
          string.Join(" >> ", step.Context.ShadowHosts), step.Context.PageAlias, t.Description]);
      }
    }
    return CsvCodec.Write(rows);
  }

  /// <summary>Environments keyed by name (the first is the default), without a trailing newline.</summary>
  public static string BuildEnvironmentsJson(Project project) {
    var root = new JsonObject();
    var t = project.Generation.Timeouts;
    foreach (var env in project.Environments)
      root[env.Name] = new JsonObject {
        ["baseUrl"] = env.BaseUrl, ["startPath"] = env.StartPath,
        ["browsers"] = new JsonArray(project.Generation.Browsers.Select(b => (JsonNode?)b).ToArray()),
        ["proxy"] = env.Proxy, ["ignoreCertificateErrors"] = env.IgnoreCertificateErrors, ["retryCount"] = 0,
        ["timeouts"] = new JsonObject { ["actionMs"] = t.ActionMs, ["navigationMs"] = t.NavigationMs, ["assertionMs"] = t.AssertionMs, ["downloadMs"] = t.DownloadMs },
      };
    return root.ToJsonString(new JsonSerializerOptions { WriteIndented = true });
  }

  /// <summary>The secret references of the workflow (names only, never values), without a trailing newline.</summary>
  public static string BuildSecretsReference(Workflow workflow) {
    var refs = workflow.TestCases.SelectMany(tc => tc.Values).Where(v => v.SecretRef is not null).Select(v => (v.Parameter, Ref: v.SecretRef!))
      .Concat(workflow.Steps.Select(s => s.Parameter).OfType<ParameterBinding>().Where(p => p.Sensitivity == Sensitivity.Secret)
        .Select(p => (Parameter: p.Name, Ref: SensitiveDataClassifier.SecretRefFor(p.Name))))
      .DistinctBy(r => r.Ref).OrderBy(r => r.Ref, StringComparer.Ordinal);
    var doc = new JsonObject {
      ["$comment"] = "Secret values are never stored here. Set each variable in the environment (or the Windows Credential Manager entry AlriMex/<NAME>).",
      ["secrets"] = new JsonArray(refs.Select(r => (JsonNode?)new JsonObject {
        ["parameter"] = r.Parameter, ["secretRef"] = r.Ref, ["environmentVariable"] = r.Ref.StartsWith("env:") ? r.Ref[4..] : r.Ref,
      }).ToArray()),
    };
    return doc.ToJsonString(new JsonSerializerOptions { WriteIndented = true });
  }
}
