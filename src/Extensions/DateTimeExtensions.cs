/*
 * Turns a past moment into a rough English phrase by measuring the gap to the local clock and
 * picking a coarse unit.
 */
using System;

namespace TelemedicineDicomListener.Extensions
{
    public static class DateTimeExtensions
    {
        public static string ToTimeAgoString(this DateTime dateTime)
        {
            // The local clock is used, so a UTC input is off by the machine's offset.
            TimeSpan ts = DateTime.Now.Subtract(dateTime);

            if (ts < TimeSpan.Zero)
            {
                return "not yet";
            }
            else if (ts <= TimeSpan.FromSeconds(60))
            {
                // The Seconds component is used, so a gap of exactly 60 seconds gives 0 and reads
                // "a moment ago".
                return ts.Seconds > 10 ? $"{ts.Seconds} seconds ago" : "a moment ago";
            }
            else if (ts <= TimeSpan.FromMinutes(60))
            {
                return ts.Minutes > 1 ? $"{ts.Minutes} minutes ago" : "about a minute ago";
            }
            else if (ts <= TimeSpan.FromHours(24))
            {
                return ts.Hours > 1 ? $"{ts.Hours} hours ago" : "about an hour ago";
            }
            else if (ts <= TimeSpan.FromDays(30))
            {
                return ts.Days > 1 ? $"about {ts.Days} days ago" : "yesterday";
            }
            else if (ts <= TimeSpan.FromDays(365))
            {
                // A gap of 45 days gives 45 / 30 = 1, so "about 1 months ago".
                return ts.Days > 30 ? $"about {ts.Days / 30} months ago" : "about a month ago";
            }
            else
            {
                // A gap of 800 days gives 800 / 365 = 2, so "about 2 years ago".
                return ts.Days > 365 ? $"about {ts.Days / 365} years ago" : "about a year ago";
            }
        }
    }
}
