/*
 * Tests that the audit log numbers appended entries from 1, finds nothing wrong in an untouched
 * file, and reports the sequence number of an entry edited on disk.
 */
using AlriMex.Core.Audit;

namespace AlriMex.Tests;

public sealed class AuditLogTests
{
    [Fact]
    public void Appends_verifies_and_reports_the_entry_edited_in_the_file()
    {
        var path = Path.Combine(Directory.CreateTempSubdirectory().FullName, "audit.jsonl");
        var log = new AuditLog(path);
        log.Append("ada", "project.save", "shop");
        log.Append("ada", "generate", "shop", "csharp/selenium");
        log.Append("bob", "replay", "shop", "passed");

        Assert.Equal([1L, 2L, 3L], log.ReadAll().Select(e => e.Seq));
        Assert.Null(log.Verify());

        var lines = File.ReadAllLines(path);
        // Changing only the second line's detail text means Verify is expected to name entry 2
        // instead of returning null.
        lines[1] = lines[1].Replace("csharp/selenium", "csharp/playwright");
        File.WriteAllLines(path, lines);
        Assert.Equal(2L, log.Verify());
    }
}
