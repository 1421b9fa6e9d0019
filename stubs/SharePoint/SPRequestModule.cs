// Stand-in for SharePoint's request module (Microsoft.SharePoint.ApplicationRuntime). See README.
using System;
using System.Reflection;
using System.Web;

namespace Microsoft.SharePoint.ApplicationRuntime
{
    // Windows paths such as "~\_layouts" map below the site, as ASP.NET's own worker request maps
    // them (PLATFORM.md), also under Mono's FastCGI server, whose mapping would take "\_layouts"
    // for a rooted path.
    public sealed class SPRequestModule : IHttpModule
    {
        public void Init(HttpApplication application)
        {
            application.BeginRequest += delegate
            {
                object worker = ((IServiceProvider)application.Context).GetService(typeof(HttpWorkerRequest));
                EventInfo mapPath = worker == null ? null : worker.GetType().GetEvent("MapPathEvent");
                if (mapPath != null) mapPath.AddEventHandler(worker, Delegate.CreateDelegate(mapPath.EventHandlerType, typeof(SPRequestModule).GetMethod("MapWindowsPath")));
            };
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
