/*
 * Runs the Paperless-AI part of PollVpsAsync against a real database: the node query goes over
 * the fixture's sshd into the Docker stand-in's exec, which runs this machine's node with
 * better-sqlite3 on a container folder holding config.json and paperless-ai.db.
 */
using System.Diagnostics;
using GeminiServerWidget.Services;
using Xunit;

namespace GeminiServerWidget.Tests;

/// <summary>
/// Shares the one sshd fixture with the other Ssh tests and never runs alongside them, since each
/// constructor rewrites the fixture's container list.
/// </summary>
[Collection("Ssh")]
public class PaperlessAiTests
{
    private readonly SshServerFixture _ssh;
    private readonly VpsMonitorService _service = new();

    public PaperlessAiTests(SshServerFixture ssh)
    {
        _ssh = ssh;
        _ssh.SetContainers(
            "paperless-ai|running|Up 1 hour|0%|0B / 0B",
            "paperless-empty|running|Up 1 hour|0%|0B / 0B",
            "paperless-old|exited|Exited (0) 1 day ago|0%|0B / 0B");
    }

    [Fact]
    public async Task PollVps_FillsPaperlessAiFromTheDatabase()
    {
        // Local midnight as Unix milliseconds; usage rows one or two seconds after it count as
        // today, while the history rows below are placed relative to the current instant instead.
        long todayMs = new DateTimeOffset(DateTime.Now.Date).ToUnixTimeMilliseconds();
        long nowMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        const long Day = 86_400_000;
        string data = Directory.CreateDirectory(Path.Combine(_ssh.DockerDir, "paperless-ai")).FullName;
        File.WriteAllText(Path.Combine(data, "config.json"),
            """{ "ai": { "provider": "custom", "custom": { "model": "gemini-2.5-flash" } }, "processing": { "automatic": true, "scanInterval": "*/30 * * * *" } }""");
        // Worked totals the asserts expect: today is 150 + 300 = 450 tokens at (1000 + 2000) / 2 =
        // 1500 ms, the week adds the two-day-old 1000 for 1450, and all time adds the ten-day-old
        // 5000 for 6450.
        CreateDatabase(Path.Combine(data, "paperless-ai.db"), $"""
            CREATE TABLE usage (id INTEGER PRIMARY KEY, prompt_tokens INTEGER, completion_tokens INTEGER, total_tokens INTEGER, duration_ms INTEGER, created_at INTEGER);
            CREATE TABLE documents (id INTEGER PRIMARY KEY, status TEXT);
            CREATE TABLE history (id INTEGER PRIMARY KEY, document_id INTEGER, title TEXT, total_tokens INTEGER, duration_ms INTEGER, created_at INTEGER);
            INSERT INTO usage (prompt_tokens, completion_tokens, total_tokens, duration_ms, created_at) VALUES
              (100, 50, 150, 1000, {todayMs + 1000}),
              (200, 100, 300, 2000, {todayMs + 2000}),
              (700, 300, 1000, 500, {todayMs - 2 * Day}),
              (4000, 1000, 5000, 900, {todayMs - 10 * Day});
            INSERT INTO documents (status) VALUES ('processed'), ('processed'), ('processed'), ('failed'), ('pending'), ('pending');
            INSERT INTO history (document_id, title, total_tokens, duration_ms, created_at) VALUES
              (11, 'Alt', 10, 100, {nowMs - 20 * Day}),
              (12, 'Rechnung März', 400, 1200, {nowMs - 3 * Day}),
              (13, NULL, 250, 800, {nowMs - 90 * 60_000}),
              (14, 'Vertrag', 300, 900, {nowMs - 30_000});
            """);

        // The container name matches the data folder written above, so the query reads this
        // config.json and database.
        var snap = await _service.PollVpsAsync(_ssh.Profile, "", enablePaperlessAi: true, paperlessContainerName: "paperless-ai");

        var pai = snap.PaperlessAi;
        Assert.True(pai.Available);
        Assert.Equal("gemini-2.5-flash", pai.Model);
        Assert.True(pai.AutoProcessing);
        Assert.Equal("*/30 * * * *", pai.ScanInterval);
        Assert.Equal((2, 300L, 150L, 450L, 1500), (pai.TodayRequests, pai.TodayPromptTokens, pai.TodayCompletionTokens, pai.TodayTotalTokens, pai.TodayAvgDurationMs));
        Assert.Equal((3, 1450L), (pai.WeekRequests, pai.WeekTotalTokens));
        Assert.Equal((4, 6450L), (pai.AllTimeRequests, pai.AllTimeTotalTokens));
        // Three 'processed' rows against one 'failed' plus two 'pending'.
        Assert.Equal((3, 3), (pai.ProcessedDocuments, pai.FailedOrPendingDocuments));
        // The three newest history rows, newest first, without the twenty-day-old one; a NULL
        // title is shown as 'Dokument #' plus the document id.
        Assert.Equal(new[] { "Vertrag", "Dokument #13", "Rechnung März" }, pai.RecentDocuments.Select(d => d.Title));
        // 30 seconds reads as 'gerade', 90 minutes is cut to whole hours as 'vor 1h', and three
        // days reads as 'vor 3d'.
        Assert.Equal(new[] { "gerade", "vor 1h", "vor 3d" }, pai.RecentDocuments.Select(d => d.TimeAgo));
        Assert.Equal(300, pai.RecentDocuments[0].TotalTokens);
    }

    [Fact]
    public async Task PollVps_WithoutUsableContainerLeavesPaperlessAiUnavailable()
    {
        // A running container without a database: node reports the error as not available.
        var empty = await _service.PollVpsAsync(_ssh.Profile, "", enablePaperlessAi: true, paperlessContainerName: "paperless-empty");
        // The rest of the poll still succeeds when the Paperless-AI query does not: the host is
        // online, all three containers are listed and RAM was read.
        Assert.True(empty.IsOnline);
        Assert.False(empty.PaperlessAi.Available);
        Assert.Equal(3, empty.Containers.Count);
        Assert.True(empty.RamTotalGb > 0);

        // A stopped container fails docker exec, and the script's fallback line is read instead.
        var stopped = await _service.PollVpsAsync(_ssh.Profile, "", enablePaperlessAi: true, paperlessContainerName: "paperless-old");
        Assert.True(stopped.IsOnline);
        Assert.False(stopped.PaperlessAi.Available);
        Assert.Equal(3, stopped.Containers.Count);
    }

    private static void CreateDatabase(string path, string sql)
    {
        // With -e, process.argv[1] is the database path given after the script, and file
        // descriptor 0 is standard input, from which the whole SQL text is read at once.
        var psi = new ProcessStartInfo("node", new[] { "-e", "require('better-sqlite3')(process.argv[1]).exec(require('fs').readFileSync(0, 'utf8'))", path })
        {
            RedirectStandardInput = true,
            RedirectStandardError = true
        };
        // NODE_PATH lets require find better-sqlite3 in the stubs folder's node_modules.
        psi.Environment["NODE_PATH"] = Path.Combine(SshServerFixture.StubsDir, "node_modules");
        using var node = Process.Start(psi)!;
        node.StandardInput.Write(sql);
        // Closing standard input ends the stream so readFileSync can return; node would wait for
        // more input otherwise.
        node.StandardInput.Close();
        // Standard error is drained before waiting for exit, so a full error pipe cannot stall
        // node, and its text becomes the assertion message on failure.
        string err = node.StandardError.ReadToEnd();
        node.WaitForExit();
        Assert.True(node.ExitCode == 0, err);
    }
}
