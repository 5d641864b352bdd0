using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using AlriMex.Core.Model;

namespace AlriMex.Core.Audit;

public sealed record AuditEvent(
  long Seq,
  DateTimeOffset Timestamp,
  string Actor,
  string Action,
  string Target,
  string? Details,
  string PrevHash,
  string Hash);

/// <summary>Append-only, hash-chained JSONL ledger. Every appended event carries the SHA-256 of
/// itself + the previous event's hash (IR: genesis prevHash = 64 zeros). Any edit breaks the
/// chain and `Verify` pinpoints it. This is the "trustworthy logs" requirement.</summary>
public sealed class AuditLog(string path) {
  /// <summary>
  /// The lock is static, so it serializes appends across all instances in this process but not
  /// across separate processes.
  /// </summary>
  private static readonly Lock Gate = new();

  public string Path { get; } = path;

  public AuditEvent Append(string actor, string action, string target, string? details = null) {
    using var _ = Gate.EnterScope();
    // The sequence number and previous hash come from re-reading the whole file, so each append
    // costs time linear in the log size.
    var last = ReadAll().LastOrDefault();
    long seq = (last?.Seq ?? 0) + 1;
    // The first event links to 64 zeros, the genesis hash that Verify also expects.
    string prev = last?.Hash ?? new string('0', 64);
    var ts = DateTimeOffset.UtcNow;
    string hash = ComputeHash(seq, ts, actor, action, target, details, prev);
    var evt = new AuditEvent(seq, ts, actor, action, target, details, prev, hash);
    Directory.CreateDirectory(System.IO.Path.GetDirectoryName(System.IO.Path.GetFullPath(Path))!);
    // Line endings are stripped so each event stays on exactly one JSONL line.
    File.AppendAllText(Path, JsonSerializer.Serialize(evt, IrJson.Options).ReplaceLineEndings("") + "\n");
    return evt;
  }

  public List<AuditEvent> ReadAll() {
    if (!File.Exists(Path)) return [];
    return File.ReadAllLines(Path).Where(l => l.Length > 0)
      .Select(l => JsonSerializer.Deserialize<AuditEvent>(l, IrJson.Options)!).ToList();
  }

  /// <summary>Returns the sequence of the first broken link, or null if the chain is intact.</summary>
  public long? Verify() {
    string expectedPrev = new string('0', 64);
    foreach (var e in ReadAll()) {
      // A wrong PrevHash or a recomputed mismatch reports that event's Seq. Deleting the last
      // entries cannot be detected, because the chain only links backward.
      if (e.PrevHash != expectedPrev || e.Hash != ComputeHash(e.Seq, e.Timestamp, e.Actor, e.Action, e.Target, e.Details, e.PrevHash)) return e.Seq;
      expectedPrev = e.Hash;
    }
    return null;
  }

  private static string ComputeHash(long seq, DateTimeOffset ts, string actor, string action,
    string target, string? details, string prev) {
    // Fields are joined with the unit separator (U+001F), so moving text between adjacent fields
    // changes the hash. The timestamp is hashed as Unix milliseconds, so sub-millisecond precision
    // is never covered by the hash.
    string canon = string.Join('\u001F', seq, ts.ToUnixTimeMilliseconds(), actor, action, target, details ?? "", prev);
    return Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(canon)));
  }
}
