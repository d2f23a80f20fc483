/*
 * Plain data holders that LocalGeminiService.CollectSnapshotAsync fills: the active CLI model,
 * the quota buckets from the language server or its cache, and the token usage summed from the
 * conversation transcripts for today and the last seven days. The totals and the cache hit ratio
 * are derived from the input, cache and output counts, as AggregateUsageLocked counts a step.
 */
using System;
using System.Collections.Generic;

namespace GeminiServerWidget.Models;

public class LocalGeminiSnapshot
{
    public string ActiveCliModel { get; set; } = "";
    public DateTime ScannedAt { get; set; }

    public bool LanguageServerOnline { get; set; }
    /// <summary>When the quota data shown was fetched; null when there is none.</summary>
    public DateTimeOffset? QuotaCacheSavedAtUtc { get; set; }
    public string PlanTier { get; set; } = "";
    public List<QuotaBucketItem> Quotas { get; set; } = new();

    public long TodayInputTokens { get; set; }
    public long TodayCacheTokens { get; set; }
    public long TodayOutputTokens { get; set; }
    public int TodaySteps { get; set; }
    public double TodayEstimatedCostEur { get; set; }
    public double TodayCacheSavingsEur { get; set; }
    public int TodayActiveSessions { get; set; }
    public long TodayTotalTokens => TodayInputTokens + TodayCacheTokens + TodayOutputTokens;

    /// <summary>
    /// The cached share of everything read as input today, in percent; 0 when nothing was read.
    /// </summary>
    public double TodayCacheHitRatio
    {
        get
        {
            long read = TodayInputTokens + TodayCacheTokens;
            return read > 0 ? TodayCacheTokens * 100.0 / read : 0;
        }
    }

    public long WeekInputTokens { get; set; }
    public long WeekCacheTokens { get; set; }
    public long WeekOutputTokens { get; set; }
    public int WeekSteps { get; set; }
    public double WeekEstimatedCostEur { get; set; }
    public long WeekTotalTokens => WeekInputTokens + WeekCacheTokens + WeekOutputTokens;

    public DateTimeOffset? LastTurnUtc { get; set; }
    public List<ModelTokenUsageItem> TopModels { get; set; } = new();
    public List<DailyTokenBar> Last7Days { get; set; } = new();
}

/// <summary>
/// One model family's remaining quota, ready for display: percent, reset text and bar colour.
/// </summary>
public class QuotaBucketItem
{
    public string Label { get; set; } = "";
    public double RemainingPercent { get; set; }
    public bool IsExpiredCache { get; set; }
    public string ResetText { get; set; } = "";
    public string ColorHex { get; set; } = "";
}

public class ModelTokenUsageItem
{
    public string ModelName { get; set; } = "";
    public long TodayTokens { get; set; }
    public int TodayTurns { get; set; }
    public long WeekTokens { get; set; }
    public int WeekTurns { get; set; }
    public string DisplayTokensText { get; set; } = "";
    public string DisplayMetaText { get; set; } = "";
    /// <summary>Bar length relative to the top model, 6 to 100.</summary>
    public double SharePercent { get; set; }
}

public class DailyTokenBar
{
    public string DayLabel { get; set; } = "";
    public long TotalTokens { get; set; }
    /// <summary>Bar height in pixels, 3 for an empty day and up to 34.</summary>
    public double NormalizedHeight { get; set; }
    public string TooltipText { get; set; } = "";
}
