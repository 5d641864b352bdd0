namespace AlriMex.Core.Model;

/// <summary>An ordered list of recorded steps plus the test data they are bound to.</summary>
public sealed class Workflow {
  public string Id { get; set; } = Guid.NewGuid().ToString("N")[..12];
  public string Name { get; set; } = "Recorded workflow";
  public string? Description { get; set; }
  public List<string> Tags { get; set; } = [];
  public List<TestStep> Steps { get; set; } = [];
  public List<TestCase> TestCases { get; set; } = [];

  /// <summary>Numbers every step 1..n in list order, disabled steps included.</summary>
  public void Renumber() {
    for (var i = 0; i < Steps.Count; i++) Steps[i].Number = i + 1;
  }
}

public sealed class TestStep {
  public string Id { get; set; } = Guid.NewGuid().ToString("N")[..12];
  public int Number { get; set; }
  public StepAction Action { get; set; }
  public ElementTarget? Target { get; set; }
  public ParameterBinding? Parameter { get; set; }
  /// <summary>URL, key chord, dialog text, page alias or swipe direction, by action.</summary>
  public string? Literal { get; set; }
  public Assertion? Assertion { get; set; }
  public string Description { get; set; } = "";
  public string PageName { get; set; } = "";
  public StepContext Context { get; set; } = new();
  public bool Enabled { get; set; } = true;
  public ScreenshotPolicy Screenshot { get; set; } = ScreenshotPolicy.OnFailure;
  /// <summary>Alias of the popup this step opens.</summary>
  public string? OpensPage { get; set; }
  public bool ExpectsDownload { get; set; }
  public DateTimeOffset RecordedAt { get; set; }
}

public sealed class StepContext {
  public string PageAlias { get; set; } = "main";
  /// <summary>Iframe selectors, outermost first.</summary>
  public List<string> FrameChain { get; set; } = [];
  /// <summary>Shadow host selectors, outermost first.</summary>
  public List<string> ShadowHosts { get; set; } = [];
  public string? Url { get; set; }
  public string? Title { get; set; }
}

public sealed class ElementTarget {
  /// <summary>"&lt;pageSlug&gt;.&lt;name&gt;", shared by every step on the same element.</summary>
  public string Key { get; set; } = "";
  public string Description { get; set; } = "";
  public string Tag { get; set; } = "";
  public string ElementType { get; set; } = "";
  public string? Role { get; set; }
  public string? AccessibleName { get; set; }
  public string? TestId { get; set; }
  public bool Sensitive { get; set; }
  /// <summary>Ranked best first.</summary>
  public List<LocatorCandidate> Candidates { get; set; } = [];
  public LocatorCandidate? SelectedSelenium { get; set; }
  public LocatorCandidate? SelectedPlaywright { get; set; }

  /// <summary>The engine's candidates and the ones shared by both engines, in ranked order.</summary>
  public IEnumerable<LocatorCandidate> ForEngine(string engine) =>
    Candidates.Where(c => c.Engine == engine || c.Engine == "both");
}

public sealed class LocatorCandidate {
  /// <summary>"selenium", "playwright", "both" or "appium".</summary>
  public string Engine { get; set; } = "both";
  public string Strategy { get; set; } = "";
  public string Value { get; set; } = "";
  /// <summary>0..100, set by the ranker.</summary>
  public int Score { get; set; }
  /// <summary>Null when never counted, as distinct from zero matches.</summary>
  public int? MatchCount { get; set; }
  public bool Stable { get; set; }
  public List<string> Reasons { get; set; } = [];

  public override string ToString() => $"{Strategy}={Value}";
}

public sealed class ParameterBinding {
  public string Name { get; set; } = "";
  /// <summary>string, number, date, file or secret.</summary>
  public string DataType { get; set; } = "string";
  public Sensitivity Sensitivity { get; set; }
  public bool Mask { get; set; }
  public bool Required { get; set; } = true;
}

public sealed class TestCase {
  public string Id { get; set; } = "";
  public string Name { get; set; } = "";
  public List<DataValue> Values { get; set; } = [];
}

public sealed class DataValue {
  public string Parameter { get; set; } = "";
  public string? Value { get; set; }
  /// <summary>"env:NAME"; the value itself is then never stored.</summary>
  public string? SecretRef { get; set; }
}

public sealed class Assertion {
  public AssertionKind Kind { get; set; }
  /// <summary>A literal, or "${name}" for a test-data value.</summary>
  public string? Expected { get; set; }
  public string? Attribute { get; set; }
}
