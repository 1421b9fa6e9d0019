// Stand-in for SharePoint's server object model (Microsoft.SharePoint): the farm, its web
// application and site collections, read from the farm data file (XML) named by the appSetting
// "SPFarmData" (default ~/App_Data/farm.xml). See README.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Web;
using System.Web.Configuration;
using System.Web.Hosting;
using System.Xml.Linq;

namespace Microsoft.SharePoint.Administration
{
    public sealed class SPFarm
    {
        public static SPFarm Local { get { return new SPFarm(); } }

        public Version BuildVersion { get { return new Version((string)FarmData.Root.Attribute("BuildVersion") ?? "15.0.0.0"); } }
    }

    public sealed class SPWebApplication
    {
        // The farm has one web application, which holds every site collection of the farm data.
        public static SPWebApplication Lookup(Uri requestUri) { return new SPWebApplication(); }

        public SPSiteCollection Sites { get { return new SPSiteCollection(); } }
    }

    public sealed class SPSiteCollection : IEnumerable<SPSite>
    {
        public IEnumerator<SPSite> GetEnumerator()
        {
            return FarmData.Root.Elements("Site").Select(s => new SPSite(FarmData.Origin + (string)s.Attribute("Url"))).GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator() { return GetEnumerator(); }
    }

    internal static class FarmData
    {
        private static XDocument doc;
        private static string loadedFrom;
        private static DateTime loadedStamp;
        private static readonly object sync = new object();

        // The farm data is read again whenever its file changes.
        public static XElement Root
        {
            get
            {
                string path = WebConfigurationManager.AppSettings["SPFarmData"];
                if (string.IsNullOrEmpty(path)) path = "~/App_Data/farm.xml";
                if (path.StartsWith("~")) path = HostingEnvironment.MapPath(path);
                lock (sync)
                {
                    DateTime stamp = File.GetLastWriteTimeUtc(path);
                    if (doc == null || path != loadedFrom || stamp != loadedStamp)
                    {
                        doc = XDocument.Load(path);
                        loadedFrom = path;
                        loadedStamp = stamp;
                    }
                    return doc.Root;
                }
            }
        }

        // Scheme, host and port of the request being served: SharePoint's URLs are absolute.
        public static string Origin
        {
            get
            {
                HttpContext context = HttpContext.Current;
                return context == null ? "http://localhost" : context.Request.Url.GetLeftPart(UriPartial.Authority);
            }
        }

        // The server-relative path of an absolute or relative URL, without a trailing slash.
        public static string PathOf(string url)
        {
            Uri uri;
            string path = Uri.TryCreate(url, UriKind.Absolute, out uri) && uri.Scheme.StartsWith("http") ? uri.AbsolutePath : url;
            path = Uri.UnescapeDataString(path.Split('?')[0]).TrimEnd('/');
            return path.StartsWith("/") ? path : "/" + path;
        }

        public static bool IsUnder(string path, string root)
        {
            root = root.TrimEnd('/');
            return path.Equals(root, StringComparison.OrdinalIgnoreCase) || path.StartsWith(root + "/", StringComparison.OrdinalIgnoreCase);
        }

        // Elements that name no ID get a stable one made from their URL or title.
        public static Guid IdOf(XElement element, string seed)
        {
            string id = (string)element.Attribute("ID");
            if (!string.IsNullOrEmpty(id)) return new Guid(id);
            using (var md5 = System.Security.Cryptography.MD5.Create())
                return new Guid(md5.ComputeHash(System.Text.Encoding.UTF8.GetBytes(seed.ToLowerInvariant())));
        }
    }
}
