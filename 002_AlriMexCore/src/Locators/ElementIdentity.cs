using AlriMex.Core.Model;

namespace AlriMex.Core.Locators;

/// <summary>Tells whether two captured targets are the same element on the page.</summary>
public static class ElementIdentity {
  /// <summary>
  /// Same tag and type, and either the same test id or a stable candidate in common. Targets with no
  /// stable candidate at all compare by their whole candidate set.
  /// </summary>
  public static bool Same(ElementTarget a, ElementTarget b) {
    if (a.Tag != b.Tag || a.ElementType != b.ElementType) return false;
    if (a.TestId is not null && a.TestId == b.TestId) return true;
    var stableA = a.Candidates.Where(c => c.Stable && c.MatchCount is null or 1).Select(Key).ToHashSet();
    var stableB = b.Candidates.Where(c => c.Stable && c.MatchCount is null or 1).Select(Key).ToHashSet();
    if (stableA.Count > 0 || stableB.Count > 0) return stableA.Overlaps(stableB);
    return a.Candidates.Select(Key).ToHashSet().SetEquals(b.Candidates.Select(Key));
  }

  private static string Key(LocatorCandidate c) => c.Engine + "\u001F" + c.Strategy + "\u001F" + c.Value;
}
