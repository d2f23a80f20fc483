/*
 * Runs LocalGeminiService as MainWindow and the self-test do, with its Gemini root and the
 * config path (and so quota-cache.json) in a temporary folder: token usage from conversation
 * transcripts, quotas from a loopback language server found through a daemon file and from the
 * cache it leaves, and the CLI model in settings.json.
 */
using System.Globalization;
using System.Text.Json.Nodes;
using GeminiServerWidget.Models;
using GeminiServerWidget.Services;
using Xunit;

namespace GeminiServerWidget.Tests;

/// <summary>
/// Tests in one xUnit collection never run in parallel, and the constructor sets the static
/// WidgetConfig.ConfigPathOverride, so sharing it across tests that run at the same time would mix
/// their config folders.
/// </summary>
[Collection("Config")]
public class LocalGeminiServiceTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance for every fact, so each one starts with an empty temporary
    /// folder that Dispose deletes.
    /// </summary>
    private readonly string _dir = Directory.CreateTempSubdirectory("gsw-gemini-").FullName;
    private readonly string _root;
    private readonly LocalGeminiService _service;

    public LocalGeminiServiceTests()
    {
        _root = Directory.CreateDirectory(Path.Combine(_dir, ".gemini")).FullName;
        WidgetConfig.ConfigPathOverride = Path.Combine(_dir, "app", "config.json");
        // CustomGeminiRootPath points the service at the temporary .gemini folder, so neither
        // transcripts nor daemon files from the real profile are read.
        _service = new LocalGeminiService { CustomGeminiRootPath = _root };
    }

    public void Dispose()
    {
        // The static override is cleared before the folder goes, so a later test does not write
        // into a deleted path.
        WidgetConfig.ConfigPathOverride = null;
        Directory.Delete(_dir, true);
    }

    [Fact]
    public async Task CollectSnapshot_SumsTranscriptStepsForTodayAndTheWeek()
    {
        DateTime today = DateTime.Today;
        string a = WriteTranscript("antigravity-cli", "conv-a",
            Step("gemini-3-pro", 1000, 3000, 500, today.AddMinutes(1)),
            Step("gemini-3-flash", 2000, 0, 1000, today.AddMinutes(2)),
            Step("gemini-3-pro", 10000, 0, 2000, today.AddDays(-3)));
        // The step from twenty days ago lies outside the week, and neither the line without token
        // fields nor the cut-off last line adds anything, as the totals below show.
        WriteTranscript("antigravity-nightly", "conv-b",
            Step("gemini-3-pro", 500, 1000, 100, today.AddMinutes(3)),
            Step("gemini-3-pro", 99999, 0, 1, today.AddDays(-20)),
            """{"type":"user","text":"no tokens here"}""",
            """{"input_tokens": 5, "output_tokens": """);
        // A transcript last written long before the week is not read at all.
        string old = WriteTranscript("antigravity-cli", "conv-old", Step("gemini-3-pro", 777, 0, 7, today.AddMinutes(4)));
        // Both the file and its conversation folder (three GetDirectoryName calls up from
        // transcript.jsonl) get a time thirty days back; its 777 input tokens must appear in no
        // total.
        File.SetLastWriteTime(old, today.AddDays(-30));
        Directory.SetLastWriteTime(Path.GetDirectoryName(Path.GetDirectoryName(Path.GetDirectoryName(old)))!, today.AddDays(-30));

        var snap = await _service.CollectSnapshotAsync();

        // Today: input 1000 + 2000 + 500 = 3500, cache 3000 + 1000 = 4000, output 500 + 1000 + 100
        // = 1600, total 9100 over 3 steps; the week adds the step from three days ago (10000 in,
        // 2000 out) for 13500, 3600, 21100 and 4 steps.
        Assert.Equal((3500L, 4000L, 1600L, 9100L, 3), (snap.TodayInputTokens, snap.TodayCacheTokens, snap.TodayOutputTokens, snap.TodayTotalTokens, snap.TodaySteps));
        Assert.Equal((13500L, 4000L, 3600L, 21100L, 4), (snap.WeekInputTokens, snap.WeekCacheTokens, snap.WeekOutputTokens, snap.WeekTotalTokens, snap.WeekSteps));
        // 4000 cached out of 3500 + 4000 read gives about 53.3 percent.
        Assert.Equal(4000 * 100.0 / 7500, snap.TodayCacheHitRatio, 6);
        // USD list prices per million tokens, times 0.92: pro 2.5 / 0.625 / 10, flash 0.5 / 0.125 / 2.
        Assert.Equal(0.01525 * 0.92, snap.TodayEstimatedCostEur, 9);
        // Pro today is 1500 in, 4000 cached and 600 out, giving 0.00375 + 0.0025 + 0.006, and
        // flash adds 0.001 + 0.002, so 0.01525; the saving is 4000 cached tokens times (2.5 -
        // 0.625) per million, which is 0.0075.
        Assert.Equal(0.0075 * 0.92, snap.TodayCacheSavingsEur, 9);
        // The week adds 10000 pro input at 2.5 and 2000 output at 10 per million, 0.045, to
        // today's 0.01525.
        Assert.Equal(0.06025 * 0.92, snap.WeekEstimatedCostEur, 9);
        // conv-a and conv-b each have a step today; conv-old is skipped.
        Assert.Equal(2, snap.TodayActiveSessions);
        Assert.Equal(new DateTimeOffset(today.AddMinutes(3)), snap.LastTurnUtc);

        // Pro has 1000 + 3000 + 500 + 500 + 1000 + 100 = 6100 tokens today over two turns and
        // flash 3000, so pro's bar is 100 and flash's about 49.2; the 6.1 is formatted with the
        // current culture like the service's text.
        Assert.Equal(new[] { "Gemini 3 Pro", "Gemini 3 Flash" }, snap.TopModels.Select(m => m.ModelName));
        Assert.Equal((6.1).ToString("0.0") + "k", snap.TopModels[0].DisplayTokensText);
        Assert.Equal("2 Turns (Heute)", snap.TopModels[0].DisplayMetaText);
        Assert.Equal(100, snap.TopModels[0].SharePercent);
        Assert.Equal(3000 * 100.0 / 6100, snap.TopModels[1].SharePercent, 6);

        // Index 6 is today and index 3 is three days ago, whose 12000 tokens are the most of the
        // week, so heights scale to it: 9100 gives about 25.8, and an empty day gets the floor of
        // 3.
        Assert.Equal(7, snap.Last7Days.Count);
        var todayBar = snap.Last7Days[6];
        Assert.Equal(("Heu", 9100L), (todayBar.DayLabel, todayBar.TotalTokens));
        Assert.Equal(9100 * 34.0 / 12000, todayBar.NormalizedHeight, 6);
        Assert.Equal($"{today:dd.MM.yyyy}: {LocalGeminiService.FormatCompactTokens(9100)} Tokens", todayBar.TooltipText);
        var busiest = snap.Last7Days[3];
        Assert.Equal(today.AddDays(-3).ToString("ddd", new CultureInfo("de-DE")).TrimEnd('.'), busiest.DayLabel);
        Assert.Equal((12000L, 34.0), (busiest.TotalTokens, busiest.NormalizedHeight));
        Assert.Equal(3, snap.Last7Days[0].NormalizedHeight);

        // Appended lines count once; the unfinished last line waits for its newline.
        File.AppendAllText(a, Step("gemini-3-flash", 100, 0, 100, today.AddMinutes(5)) + "\n" + """{"input_tokens": 1""");
        var appended = await _service.CollectSnapshotAsync();
        // Only the one complete new step counts: 3 + 1 steps and 3500 + 100 input.
        Assert.Equal((4, 3600L), (appended.TodaySteps, appended.TodayInputTokens));

        // A transcript rewritten shorter is read again from its start.
        File.WriteAllText(a, Step("gemini-3-flash", 40, 0, 2, today.AddMinutes(6)) + "\n");
        var rewritten = await _service.CollectSnapshotAsync();
        // The earlier counts from the rewritten file are dropped instead of kept: its new 40 input
        // plus conv-b's 500 gives 540 over 2 steps.
        Assert.Equal((2, 540L), (rewritten.TodaySteps, rewritten.TodayInputTokens));
    }

    [Fact]
    public async Task Quotas_ComeLiveFromTheLanguageServerThenFromItsCache()
    {
        var now = DateTimeOffset.UtcNow;
        string userStatus = new JsonObject
        {
            ["userStatus"] = new JsonObject
            {
                ["planStatus"] = new JsonObject { ["planInfo"] = new JsonObject { ["planName"] = "Pro" } },
                ["cascadeModelConfigData"] = new JsonObject
                {
                    ["clientModelConfigs"] = new JsonArray(
                        Model("Claude Sonnet 4.5", 0.1, now.AddHours(2).AddMinutes(5).AddSeconds(30)),
                        Model("Gemini 3 Pro (High)", 0.8, now.AddMinutes(30).AddSeconds(30)),
                        Model("Gemini 3 Pro (Low)", 0.2, null),
                        Model("Gemini 3 Flash", 0.4, null),
                        Model("GPT-OSS 120B (Medium)", 0.3, now.AddMinutes(-5)),
                        Model("Model A", 0.5, null),
                        Model("Model B", 0.7, null),
                        new JsonObject { ["label"] = "Gemini 2.5 Flash" })
                }
            }
        }.ToJsonString();

        // The server answers only a POST to the GetUserStatus path that carries the right csrf
        // header, and 403 otherwise, so a live result shows that port and token were taken from
        // the daemon file.
        using var http = SshServerFixture.ServeHttp(async ctx =>
        {
            bool ok = ctx.Request.HttpMethod == "POST"
                && ctx.Request.Url!.AbsolutePath == "/exa.language_server_pb.LanguageServerService/GetUserStatus"
                && ctx.Request.Headers["x-codeium-csrf-token"] == "secret-token";
            ctx.Response.StatusCode = ok ? 200 : 403;
            if (ok) await ctx.Response.OutputStream.WriteAsync(System.Text.Encoding.UTF8.GetBytes(userStatus));
        }, out int port);
        string daemon = Directory.CreateDirectory(Path.Combine(_root, "antigravity-x", "daemon")).FullName;
        // The pid is this test process's own, so it names a running process.
        File.WriteAllText(Path.Combine(daemon, "1.json"), $$"""{ "httpPort": {{port}}, "csrfToken": "secret-token", "pid": {{Environment.ProcessId}} }""");
        Assert.True(_service.WriteActiveCliModel("Gemini 3 Pro (High)"));

        var live = await _service.CollectSnapshotAsync();

        Assert.True(live.LanguageServerOnline);
        Assert.Equal("Pro", live.PlanTier);
        // The expected buckets merge the High and Low Pro entries into one labelled "Gemini 3 Pro"
        // with 80 percent, drop the "(Medium)" suffix, and leave out Model B and the entry without
        // quotaInfo.
        Assert.Equal(new[] { "Gemini 3 Flash", "Gemini 3 Pro", "Claude Sonnet 4.5", "GPT-OSS 120B", "Model A" }, live.Quotas.Select(q => q.Label));
        Assert.Equal(new[] { 40.0, 80.0, 10.0, 100.0, 50.0 }, live.Quotas.Select(q => q.RemainingPercent));
        // GPT-OSS reset five minutes ago, so it shows 100 percent and "Bereit"; the extra 30
        // seconds on the other resets keep the minute text stable while the test runs.
        Assert.Equal(new[] { "", "Reset in 30m", "Reset in 2h 5m", "Bereit", "" }, live.Quotas.Select(q => q.ResetText));
        Assert.Equal(new[] { "#E0AF68", "#9ECE6A", "#F7768E", "#9ECE6A", "#E0AF68" }, live.Quotas.Select(q => q.ColorHex));
        // KnownCliModels keeps every label in server order, including the one without quota; the
        // active model written above is already among them and is not added again.
        Assert.Equal(new[] { "Claude Sonnet 4.5", "Gemini 3 Pro (High)", "Gemini 3 Pro (Low)", "Gemini 3 Flash", "GPT-OSS 120B (Medium)", "Model A", "Model B", "Gemini 2.5 Flash" },
            _service.KnownCliModels);
        // The live answer is cached beside the overridden config.json.
        Assert.True(File.Exists(Path.Combine(_dir, "app", "quota-cache.json")));

        // With the server gone the snapshot falls back to the cache: same saved time and plan,
        // reset texts marked as cached, and the bucket whose reset has passed shown as expired.
        http.Stop();
        var cached = await _service.CollectSnapshotAsync();

        Assert.False(cached.LanguageServerOnline);
        Assert.Equal(live.QuotaCacheSavedAtUtc, cached.QuotaCacheSavedAtUtc);
        Assert.Equal("Pro", cached.PlanTier);
        Assert.Equal(new[] { "Cache", "Reset in 30m (Cache)", "Reset in 2h 5m (Cache)", "Cache abgelaufen", "Cache" }, cached.Quotas.Select(q => q.ResetText));
        var expired = cached.Quotas[3];
        Assert.Equal((true, 0.0, "#565F89"), (expired.IsExpiredCache, expired.RemainingPercent, expired.ColorHex));
    }

    [Fact]
    public void CliModel_IsWrittenBesideTheOtherSettings_AndConversationsAreCounted()
    {
        // Without a settings file the active model reads as "Standard".
        Assert.Equal("Standard", _service.ReadActiveCliModel());
        string settings = _service.GetCliSettingsPath();
        Directory.CreateDirectory(Path.GetDirectoryName(settings)!);
        File.WriteAllText(settings, """{ "model": "Gemini 3 Flash", "theme": "dark", "mcp": { "servers": [1, 2] } }""");

        // Writing must keep the other keys, which the next assertions check.
        Assert.True(_service.WriteActiveCliModel("Custom Model X"));

        var written = JsonNode.Parse(File.ReadAllText(settings))!;
        Assert.Equal("dark", (string?)written["theme"]);
        Assert.Equal(2, written["mcp"]!["servers"]!.AsArray().Count);
        Assert.Equal("Custom Model X", _service.ReadActiveCliModel());
        // A model name not among the known ones is put at the front of the list.
        Assert.Equal("Custom Model X", _service.KnownCliModels[0]);
        Assert.False(_service.WriteActiveCliModel(" "));

        WriteTranscript("antigravity-cli", "one", Step("gemini-3-pro", 1, 0, 1, DateTime.Today));
        WriteTranscript("antigravity-ide", "two", Step("gemini-3-pro", 1, 0, 1, DateTime.Today));
        // A conversation folder without a transcript is not counted, so two conversations are
        // found across both folders.
        Directory.CreateDirectory(Path.Combine(_root, "antigravity-cli", "brain", "no-transcript"));

        var (exists, hasSettings, conversations, path) = LocalGeminiService.DetectEnvironment(_root);
        Assert.Equal((true, true, 2, _root), (exists, hasSettings, conversations, path));
        Assert.False(LocalGeminiService.DetectEnvironment(Path.Combine(_dir, "missing")).exists);
    }

    /// <summary>
    /// Lines are joined with a final newline, so every line counts as complete.
    /// </summary>
    private string WriteTranscript(string distro, string conversation, params string[] lines)
    {
        string logs = Directory.CreateDirectory(Path.Combine(_root, distro, "brain", conversation, ".system_generated", "logs")).FullName;
        string path = Path.Combine(logs, "transcript.jsonl");
        File.WriteAllText(path, string.Join("\n", lines) + "\n");
        return path;
    }

    /// <summary>
    /// The local time is stored as an ISO UTC string, so the today and week bounds are checked
    /// against local days.
    /// </summary>
    private static string Step(string model, long input, long cache, long output, DateTime localTime)
    {
        return new JsonObject
        {
            ["model"] = model,
            ["input_tokens"] = input,
            ["cache_read_tokens"] = cache,
            ["output_tokens"] = output,
            ["created_at"] = new DateTimeOffset(localTime).ToUniversalTime().ToString("o")
        }.ToJsonString();
    }

    /// <summary>
    /// A null reset leaves out resetTime, so that bucket shows no reset text.
    /// </summary>
    private static JsonObject Model(string label, double remaining, DateTimeOffset? reset)
    {
        var quota = new JsonObject { ["remainingFraction"] = remaining };
        if (reset != null) quota["resetTime"] = reset.Value.ToString("o");
        return new JsonObject { ["label"] = label, ["quotaInfo"] = quota };
    }
}
