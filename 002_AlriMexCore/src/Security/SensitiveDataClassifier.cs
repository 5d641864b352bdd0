using System.Text.RegularExpressions;
using AlriMex.Core.Model;

namespace AlriMex.Core.Security;

/// <summary>Decides whether a field holds a secret (never stored) or personal data.</summary>
public static partial class SensitiveDataClassifier {
  /// <param name="inputType">The HTML input type, e.g. "password".</param>
  /// <param name="hints">Space-joined identifying attributes: name, id, autocomplete, label, placeholder.</param>
  /// <param name="value">The value when known; a card number or token marks it secret.</param>
  public static Sensitivity Classify(string inputType, string hints, string? value) {
    if (inputType.Equals("password", StringComparison.OrdinalIgnoreCase) || SecretHint().IsMatch(hints)) return Sensitivity.Secret;
    if (value is not null && (LooksLikeCard(value) || TokenValue().IsMatch(value))) return Sensitivity.Secret;
    if (inputType is "email" or "tel" || PiiHint().IsMatch(hints)) return Sensitivity.Pii;
    return Sensitivity.None;
  }

  /// <summary>"env:" plus the parameter name in upper snake case: "userPassword" → "env:USER_PASSWORD".</summary>
  public static string SecretRefFor(string parameterName) {
    var name = Regex.Replace(Regex.Replace(parameterName, "([a-z0-9])([A-Z])", "$1_$2"), "[^A-Za-z0-9]+", "_").Trim('_').ToUpperInvariant();
    return "env:" + (name.Length == 0 ? "SECRET" : char.IsDigit(name[0]) ? "SECRET_" + name : name);
  }

  // Digits only after spaces and dashes are dropped, 13 to 19 of them, with a valid Luhn sum.
  private static bool LooksLikeCard(string value) {
    var digits = value.Replace(" ", "").Replace("-", "");
    if (digits.Length is < 13 or > 19 || !digits.All(char.IsAsciiDigit)) return false;
    var sum = 0;
    for (var i = 0; i < digits.Length; i++) {
      var d = digits[^(i + 1)] - '0';
      sum += i % 2 == 1 ? (d * 2 > 9 ? d * 2 - 9 : d * 2) : d;
    }
    return sum % 10 == 0;
  }

  [GeneratedRegex(@"pass(word|wd|code|phrase)?\b|pwd|secret|token|api[-_ ]?key|one-time-code|\botp\b|\bpin\b|\bcvv|\bcvc|\bcsc\b|\bcc-|card|\biban\b|data-rp-sensitive|\bssn\b|social security", RegexOptions.IgnoreCase)]
  private static partial Regex SecretHint();

  [GeneratedRegex(@"e-?mail|phone|\btel\b|mobile|birth|\bdob\b|address|postal|zip", RegexOptions.IgnoreCase)]
  private static partial Regex PiiHint();

  [GeneratedRegex(@"^(eyJ[\w-]{10,}\.[\w-]+\.[\w-]+|(sk|pk|ghp|xox[abp])[-_][\w-]{16,})$")]
  private static partial Regex TokenValue();
}
