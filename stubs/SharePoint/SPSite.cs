// Stand-in for SharePoint's server object model (Microsoft.SharePoint): site collections, webs,
// users, the request context and elevation, over the farm data file. See README.
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Web;
using System.Xml.Linq;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint.WebControls;

namespace Microsoft.SharePoint
{
    public sealed class SPContext
    {
        public static SPContext Current
        {
            get
            {
                HttpContext http = HttpContext.Current;
                if (http == null) return null;
                SPContext context = http.Items[typeof(SPContext)] as SPContext;
                if (context == null) http.Items[typeof(SPContext)] = context = new SPContext(http.Request);
                return context;
            }
        }

        private SPContext(HttpRequest request)
        {
            // The context's site acts as the requesting user, even when first asked for elevated.
            Site = new SPSite(request.Url.AbsoluteUri) { Elevated = false };
            Web = Site.OpenWeb();
            FormContext = new SPFormContext();
            // SharePoint's tool pane query puts the page in edit mode.
            FormContext.FormMode = request.QueryString["ToolPaneView"] == "2" ? SPControlMode.Edit : SPControlMode.Display;
        }

        public SPSite Site { get; private set; }
        public SPWeb Web { get; private set; }
        public SPFormContext FormContext { get; private set; }
    }

    public static class SPSecurity
    {
        public delegate void CodeToRunElevated();

        [ThreadStatic] internal static bool Elevated;

        // Sites opened while the code runs act as the system account.
        public static void RunWithElevatedPrivileges(CodeToRunElevated secureCode)
        {
            // Only a thread-local flag is set, which each SPSite reads when it is created. The
            // thread keeps its Windows identity, whereas SharePoint runs the code as the
            // application pool account.
            bool was = Elevated;
            Elevated = true;
            try { secureCode(); }
            finally { Elevated = was; }
        }
    }

    [Flags]
    public enum SPBasePermissions : ulong
    {
        EmptyMask = 0,
        ViewListItems = 1,
        AddListItems = 2,
        FullMask = 0x7FFFFFFFFFFFFFFF
    }

    public sealed class SPSite : IDisposable
    {
        internal readonly XElement Element;
        private readonly string requestedPath;
        internal bool Elevated = SPSecurity.Elevated;

        // Opens the site collection that holds the URL (absolute, or server-relative).
        public SPSite(string requestUrl)
        {
            requestedPath = FarmData.PathOf(requestUrl);
            Element = FarmData.Root.Elements("Site")
                .Where(s => FarmData.IsUnder(requestedPath, (string)s.Attribute("Url")))
                .OrderByDescending(s => ((string)s.Attribute("Url")).Length).FirstOrDefault();
            if (Element == null) throw new FileNotFoundException("The site " + requestUrl + " could not be found in the Web application.");
        }

        internal string ServerRelativeUrl { get { return (string)Element.Attribute("Url"); } }
        public string Url { get { return FarmData.Origin + ServerRelativeUrl.TrimEnd('/'); } }

        internal IEnumerable<XElement> AllWebs { get { return Element.Descendants("Web"); } }

        // Opens the deepest web that holds the URL the site was opened with.
        public SPWeb OpenWeb()
        {
            return new SPWeb(this, AllWebs.Where(w => FarmData.IsUnder(requestedPath, SPWeb.PathOf(this, w)))
                .OrderByDescending(w => SPWeb.PathOf(this, w).Length).First());
        }

        public SPWeb OpenWeb(Guid webId)
        {
            XElement web = AllWebs.FirstOrDefault(w => FarmData.IdOf(w, SPWeb.PathOf(this, w)) == webId);
            if (web == null) throw new FileNotFoundException("There is no Web with the ID " + webId + ".");
            return new SPWeb(this, web);
        }

        /// <summary>
        /// Dispose does nothing in this stub, as with SPWeb below. SharePoint's SPSite and SPWeb
        /// release the unmanaged resources they hold when disposed.
        /// </summary>
        public void Dispose() { }
    }

    public sealed class SPWeb : IDisposable
    {
        internal readonly XElement Element;

        internal SPWeb(SPSite site, XElement element)
        {
            Site = site;
            Element = element;
        }

        internal static string PathOf(SPSite site, XElement web)
        {
            return (string)web.Attribute("Url") ?? site.ServerRelativeUrl;
        }

        public SPSite Site { get; private set; }
        internal Guid ID { get { return FarmData.IdOf(Element, ServerRelativeUrl); } }
        internal string ServerRelativeUrl { get { return PathOf(Site, Element); } }
        public string Url { get { return FarmData.Origin + ServerRelativeUrl.TrimEnd('/'); } }
        public string Title { get { return (string)Element.Attribute("Title"); } }
        public uint Language { get { return (uint?)Element.Attribute("Language") ?? 1033; } }
        public string SiteLogoUrl { get { return (string)Element.Attribute("Logo") ?? ""; } }
        public SPRegionalSettings RegionalSettings { get { return new SPRegionalSettings((string)Element.Attribute("TimeZone")); } }

        public SPListCollection Lists
        {
            get { return new SPListCollection(Element.Elements("List").Select(l => new SPList(this, l, l.Elements("Item")))); }
        }

        // The site's users, as SharePoint keeps them in the hidden user information list.
        public SPList SiteUserInfoList
        {
            get { return new SPList(this, new XElement("List", new XAttribute("Title", "User Information List")), Site.Element.Elements("User")); }
        }

        public SPUserCollection SiteUsers { get { return new SPUserCollection(Site.Element.Elements("User").Select(u => new SPUser(u))); } }

        public SPUser CurrentUser
        {
            get
            {
                if (Site.Elevated) return SPUser.SystemAccount;
                string login = (string)FarmData.Root.Attribute("CurrentUser") ?? "";
                return SiteUsers.FirstOrDefault(u => u.LoginName == login) ?? new SPUser(new XElement("User", new XAttribute("Name", login)));
            }
        }

        public SPList GetList(string strUrl)
        {
            string path = FarmData.PathOf(strUrl);
            foreach (SPList list in Lists)
                if (FarmData.IsUnder(path, list.RootFolderPath)) return list;
            throw new FileNotFoundException("The list " + strUrl + " does not exist.");
        }

        // Webs in the query's scope: this web alone, the whole site collection, or this web with
        // everything below it.
        internal IEnumerable<SPWeb> WebsInScope(string scope)
        {
            if (scope == "SiteCollection") return Site.AllWebs.Select(w => new SPWeb(Site, w));
            if (scope != "Recursive") return new[] { this };
            return Site.AllWebs.Select(w => new SPWeb(Site, w)).Where(w => FarmData.IsUnder(w.ServerRelativeUrl, ServerRelativeUrl));
        }

        public DataTable GetSiteData(SPSiteDataQuery query)
        {
            return query.Run(this);
        }

        public void Dispose() { }
    }

    public sealed class SPRegionalSettings
    {
        internal SPRegionalSettings(string timeZoneId)
        {
            TimeZone = new SPTimeZone(string.IsNullOrEmpty(timeZoneId) ? TimeZoneInfo.Utc : TimeZoneInfo.FindSystemTimeZoneById(timeZoneId));
        }

        public SPTimeZone TimeZone { get; private set; }
    }

    public sealed class SPTimeZone
    {
        private readonly TimeZoneInfo zone;

        internal SPTimeZone(TimeZoneInfo zone) { this.zone = zone; }

        public DateTime UTCToLocalTime(DateTime date)
        {
            return TimeZoneInfo.ConvertTimeFromUtc(DateTime.SpecifyKind(date, DateTimeKind.Utc), zone);
        }
    }

    public sealed class SPUser
    {
        internal static readonly SPUser SystemAccount = new SPUser(new XElement("User", new XAttribute("ID", "1073741823"),
            new XAttribute("Title", "System Account"), new XAttribute("Name", "SHAREPOINT\\system"), new XAttribute("Permissions", "FullMask")));

        private readonly XElement element;

        internal SPUser(XElement element) { this.element = element; }

        public int ID { get { return (int?)element.Attribute("ID") ?? 0; } }
        internal string Name { get { return (string)element.Attribute("Title"); } }
        public string LoginName { get { return (string)element.Attribute("Name"); } }
        public string Email { get { return (string)element.Attribute("EMail") ?? ""; } }

        // The user's groups, one name after another, separated by ';'.
        public SPGroupCollection Groups { get { return new SPGroupCollection(((string)element.Attribute("Groups") ?? "").Split(';')); } }

        internal SPBasePermissions Permissions
        {
            get { return (SPBasePermissions)Enum.Parse(typeof(SPBasePermissions), ((string)element.Attribute("Permissions") ?? "EmptyMask").Replace(';', ',')); }
        }
    }

    public sealed class SPUserCollection : List<SPUser>
    {
        internal SPUserCollection(IEnumerable<SPUser> users) : base(users) { }

        public SPUser GetByID(int id)
        {
            SPUser user = Find(u => u.ID == id);
            if (user == null) throw new SPException("User cannot be found.");
            return user;
        }
    }

    public sealed class SPGroup
    {
        internal SPGroup(string name) { Name = name; }

        public string Name { get; private set; }
    }

    public sealed class SPGroupCollection
    {
        private readonly string[] names;

        internal SPGroupCollection(string[] names) { this.names = names; }

        // A group that the user is not a member of answers null.
        public SPGroup this[string name]
        {
            // SharePoint's group collection throws SPException for a name it does not hold, rather
            // than answering null.
            get { return names.Contains(name, StringComparer.OrdinalIgnoreCase) ? new SPGroup(name) : null; }
        }
    }

    public class SPException : Exception
    {
        public SPException(string message) : base(message) { }
    }
}
