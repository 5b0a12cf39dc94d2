/*
 * Parses a timeout such as "300ms", "10s", "2m", "1h" or "1d" into a TimeSpan. Any other text
 * returns null, so callers can fall back.
 */
using System;
using System.Text.RegularExpressions;

namespace Agent.Plugins.NodeInfo.Extensions;

/// <summary>
/// Provides extension methods for working with <see cref="TimeSpan"/>.
/// </summary>
internal static class TimeSpanExtension
{
    /// <summary>
    /// Converts s, m, h, d, ms representation time to the <see cref="TimeSpan"/>.
    /// </summary>
    public static TimeSpan? ToTimeSpan(this string timeoutString)
    {
        // milliseconds, e.g. 300ms
        var matchMilliseconds = Regex.Match(timeoutString, "^(?<milliseconds>\\d+)ms$");

        if (matchMilliseconds.Success)
        {
            return TimeSpan.FromMilliseconds(double.Parse(matchMilliseconds.Groups["milliseconds"].Value));
        }

        // seconds - default value
        var matchSeconds = Regex.Match(timeoutString, "^(?<seconds>\\d+)s$|^(?<seconds>\\d+)$");

        // A bare number with no unit counts as seconds, so "15" gives 15 seconds.
        if (matchSeconds.Success)
        {
            return TimeSpan.FromSeconds(double.Parse(matchSeconds.Groups["seconds"].Value));
        }

        var matchMinutes = Regex.Match(timeoutString, "^(?<minutes>\\d+)m$");

        if (matchMinutes.Success)
        {
            // For example, "2m" gives 120 seconds.
            return TimeSpan.FromMinutes(double.Parse(matchMinutes.Groups["minutes"].Value));
        }

        var matchHours = Regex.Match(timeoutString, "^(?<hours>\\d+)h$");

        if (matchHours.Success)
        {
            return TimeSpan.FromHours(double.Parse(matchHours.Groups["hours"].Value));
        }

        var matchDays = Regex.Match(timeoutString, "^(?<days>\\d+)d$");

        if (matchDays.Success)
        {
            return TimeSpan.FromDays(double.Parse(matchDays.Groups["days"].Value));
        }

        // Decimals, spaces, upper-case units and the empty string match no pattern and end here.
        return null;
    }
}
