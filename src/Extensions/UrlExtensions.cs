/*
 * Overloads that turn a value into a string, through the caller's converter if one is given, then
 * URL-encode it.
 */
using System;
using System.Web;

namespace TelemedicineDicomListener.Extensions
{
    public static class UrlExtensions
    {
        public static string EncodeUriComponent(this string value, Func<string, string> convert = null)
        {
            // HttpUtility.UrlEncode writes spaces as '+', not as %20.
            return HttpUtility.UrlEncode(convert != null ? convert(value) : value);
        }

        public static string EncodeUriComponent(this int value, Func<int, string> convert = null)
        {
            return HttpUtility.UrlEncode(convert != null ? convert(value) : value.ToString());
        }

        public static string EncodeUriComponent(this DateTime value, Func<DateTime, string> convert = null)
        {
            // The round-trip "O" format keeps fractional seconds and any offset; its colons and
            // '+' get percent-encoded.
            return HttpUtility.UrlEncode(convert != null ? convert(value) : value.ToString("O"));
        }

        public static string EncodeUriComponent(this Guid value, Func<Guid, string> convert = null)
        {
            // The "D" format gives hyphen-separated hex digits, which encoding leaves unchanged.
            return HttpUtility.UrlEncode(convert != null ? convert(value) : value.ToString("D"));
        }
    }

}
