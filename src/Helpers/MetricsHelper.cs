/*
 * Helpers used when a scrape task starts. They turn the per-category config into category names,
 * copy metric lists into an object-valued dictionary and bound the work with a timeout token. The
 * timeout string is parsed by ToTimeSpan, so its unit rules apply here.
 */
using System.Collections.Generic;
using System.Threading;
using Agent.Plugins.NodeInfo.Extensions;
using Agent.Plugins.NodeInfo.Models;

namespace Agent.Plugins.NodeInfo.Helpers;

/// <summary>
/// Contains helper methods for scrapping metrics.
/// </summary>
internal static class MetricsHelper
{
    /// <summary>
    /// Gets enabled metric categories by mapping metric config tree to category tree.
    /// </summary>
    public static IEnumerable<string> GetMetricCategories(TaskParameters config)
    {
        var categories = new List<string>();

        // A missing ScrapeConfig or category yields false through the null-conditional chain.
        // Because Enabled defaults to true, a present category counts unless it is switched off.
        // Names are added in a fixed order, so enabling only disk and cpu gives ["cpu", "disk"].
        if (config.ScrapeConfig?.ScrapeCpu?.Enabled is true)
        {
            categories.Add("cpu");
        }

        if (config.ScrapeConfig?.ScrapeMemory?.Enabled is true)
        {
            categories.Add("memory");
        }

        if (config.ScrapeConfig?.ScrapeOsInfo?.Enabled is true)
        {
            categories.Add("os");
        }

        if (config.ScrapeConfig?.ScrapeNetwork?.Enabled is true)
        {
            categories.Add("network");
        }

        if (config.ScrapeConfig?.ScrapeFileSystem?.Enabled is true)
        {
            categories.Add("fs");
        }

        if (config.ScrapeConfig?.ScrapeDisk?.Enabled is true)
        {
            categories.Add("disk");
        }

        if (config.ScrapeConfig?.ScrapeServices?.Enabled is true)
        {
            categories.Add("service");
        }

        if (config.ScrapeConfig?.ScrapeProcesses?.Enabled is true)
        {
            categories.Add("process");
        }

        return categories;
    }

    public static IDictionary<string, object> GetFormattedDictionary(Dictionary<string, List<string>> metrics)
    {
        var dict = new Dictionary<string, object>();

        foreach (var pair in metrics)
        {
            // The lists are added by reference, not copied, so later changes to them show through
            // the returned dictionary.
            dict.Add(pair.Key, pair.Value);
        }

        return dict;
    }

    /// <summary>
    /// Gets the cancellation token with a timeout.
    /// If <paramref name="scrapeTimeoutRaw"/> can't be converted to <see cref="System.TimeSpan"/>,
    /// it will return a passed <paramref name="token"/> without any changes.
    /// </summary>
    public static CancellationToken GetCancellationTokenWithScapeTimeout(string scrapeTimeoutRaw,
        CancellationToken token)
    {
        var scrapeTimeout = scrapeTimeoutRaw.ToTimeSpan();

        if (!scrapeTimeout.HasValue)
        {
            return token;
        }

        // The timer starts now, so "10s" cancels ten seconds after this call; the linked token
        // cancels on whichever comes first, the caller's token or the timer.
        var cancellationSource = new CancellationTokenSource(scrapeTimeout.Value);
        var linkedTs = CancellationTokenSource.CreateLinkedTokenSource(token, cancellationSource.Token);

        return linkedTs.Token;
    }
}
