// Stand-in for SharePoint's utility classes (Microsoft.SharePoint.Utilities). See README.
using System;
using System.Globalization;
using System.Web;

namespace Microsoft.SharePoint.Utilities
{
    public static class SPUtility
    {
        public static string CreateISO8601DateTimeFromSystemDateTime(DateTime dtValue)
        {
            return dtValue.ToString("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture);
        }

        // The stand-in has one language for its resources: a resource's text is its name.
        public static string GetLocalizedString(string source, string defaultResourceFile, uint language)
        {
            return source.StartsWith("$Resources:") ? source.Substring("$Resources:".Length) : source;
        }

        /// <summary>
        /// The web argument is ignored and the current UTC time is returned, whereas SharePoint
        /// gives the server's current time in the web's regional time zone.
        /// </summary>
        public static DateTime GetServerNow(SPWeb web)
        {
            return DateTime.UtcNow;
        }

        // How long before the second date the first one lies, in the largest whole unit.
        public static string TimeDeltaAsString(DateTime dtStart, DateTime dtEnd)
        {
            TimeSpan delta = dtEnd - dtStart;
            if (delta.TotalMinutes < 1) return "No Date";
            if (delta.TotalHours < 1) return Ago((int)delta.TotalMinutes, "minute");
            if (delta.TotalDays < 1) return Ago((int)delta.TotalHours, "hour");
            if (delta.TotalDays < 30) return Ago((int)delta.TotalDays, "day");
            if (delta.TotalDays < 365) return Ago((int)(delta.TotalDays / 30), "month");
            return Ago((int)(delta.TotalDays / 365), "year");
        }

        private static string Ago(int n, string unit)
        {
            return n + " " + unit + (n == 1 ? "" : "s") + " ago";
        }
    }

    public static class SPHttpUtility
    {
        public static string HtmlEncode(string s) { return HttpUtility.HtmlEncode(s); }

        public static string EcmaScriptStringLiteralEncode(string scriptLiteralToEncode)
        {
            return HttpUtility.JavaScriptStringEncode(scriptLiteralToEncode);
        }
    }

    public static class SPEncode
    {
        public static string UrlEncode(string urlToEncode) { return Uri.EscapeDataString(urlToEncode); }
    }
}
