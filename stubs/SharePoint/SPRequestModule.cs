// Stand-in for SharePoint's request module (Microsoft.SharePoint.ApplicationRuntime), which also
// answers for the SharePoint pages and files that the part links to: list display forms and
// what it names under /_layouts. See README.
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Web;

namespace Microsoft.SharePoint.ApplicationRuntime
{
    // Windows paths such as "~\_layouts" map below the site, as ASP.NET's own worker request maps
    // them (PLATFORM.md), also under Mono's FastCGI server, whose mapping would take "\_layouts"
    // for a rooted path.
    public sealed class SPRequestModule : IHttpModule
    {
        // A blank 1x1 GIF: SharePoint's own images are not part of the stand-in.
        private static readonly byte[] BlankImage = Convert.FromBase64String("R0lGODlhAQABAIAAAAAAAP///yH5BAEAAAAALAAAAAABAAEAAAICRAEAOw==");

        public void Init(HttpApplication application)
        {
            application.BeginRequest += delegate
            {
                HttpContext context = application.Context;
                object worker = ((IServiceProvider)context).GetService(typeof(HttpWorkerRequest));
                EventInfo mapPath = worker == null ? null : worker.GetType().GetEvent("MapPathEvent");
                if (mapPath != null) mapPath.AddEventHandler(worker, Delegate.CreateDelegate(mapPath.EventHandlerType, typeof(SPRequestModule).GetMethod("MapWindowsPath")));

                string path = context.Request.Path.ToLowerInvariant();
                if (!path.StartsWith("/_layouts/"))
                {
                    // A list's display form shows the item's title and body.
                    SPWeb web = SPContext.Current.Web;
                    string form = context.Request.Path.Substring(web.ServerRelativeUrl.TrimEnd('/').Length).TrimStart('/');
                    SPList list = web.Lists.FirstOrDefault(l => string.Equals(l.Forms[PAGETYPE.PAGE_DISPLAYFORM].Url, form, StringComparison.OrdinalIgnoreCase));
                    SPListItem item = list == null ? null : list.Items.Find(i => i.ID.ToString() == context.Request.QueryString["ID"]);
                    if (item == null) return;
                    string title = HttpUtility.HtmlEncode(item.Title);
                    context.Response.Write("<!DOCTYPE html><html><head><title>" + title + "</title></head><body><h1>" + title + "</h1>" + item.Raw("Body") + "</body></html>");
                    application.CompleteRequest();
                    return;
                }
                if (path.EndsWith("/userphoto.aspx"))
                {
                    // The user's picture, found by e-mail, account or login.
                    string name = context.Request.QueryString["accountname"] ?? "";
                    SPListItem user = SPContext.Current.Web.SiteUserInfoList.Items.FirstOrDefault(u =>
                        new[] { "EMail", "Account", "Name" }.Any(f => string.Equals(u.Raw(f), name, StringComparison.OrdinalIgnoreCase)));
                    string picture = user == null ? null : user.Raw("Picture");
                    if (!string.IsNullOrEmpty(picture)) context.Response.Redirect(picture.Split(',')[0], false);
                    else WriteBlankImage(context);
                    application.CompleteRequest();
                }
                else if (new[] { ".gif", ".png", ".jpg" }.Any(path.EndsWith) && !File.Exists(context.Request.PhysicalPath))
                {
                    WriteBlankImage(context);
                    application.CompleteRequest();
                }
            };
        }

        private static void WriteBlankImage(HttpContext context)
        {
            context.Response.ContentType = "image/gif";
            context.Response.OutputStream.Write(BlankImage, 0, BlankImage.Length);
        }

        public static void MapWindowsPath(object sender, EventArgs e)
        {
            Type args = e.GetType();
            string path = (string)args.GetProperty("Path").GetValue(e, null);
            if (path == null || path.IndexOf('\\') < 0 || !path.StartsWith(HttpRuntime.AppDomainAppVirtualPath)) return;
            args.GetProperty("MappedPath").SetValue(e, HttpRuntime.AppDomainAppPath.TrimEnd('/') + "/" + path.Substring(HttpRuntime.AppDomainAppVirtualPath.Length).TrimStart('/'), null);
            args.GetProperty("IsMapped").SetValue(e, true, null);
        }

        public void Dispose() { }
    }
}
