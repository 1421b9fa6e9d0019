using System;
using System.IO;
using System.Web;
using System.Web.Hosting;

// Each test class starts ASP.NET application domains of its own; they start one after another.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace AEBlogRollupWebpart.Tests
{
    // Runs pages of a site made for the test through ASP.NET's own pipeline, in-process
    // (PLATFORM.md): the part inside the stand-in's web part zone, over the test's farm data.
    public sealed class PageHost
    {
        private readonly string siteDir;
        private readonly Runner runner;

        public PageHost(string farmXml, string appSettings = "")
        {
            siteDir = Path.Combine(Path.GetTempPath(), "aebl-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Path.Combine(siteDir, "bin"));
            Directory.CreateDirectory(Path.Combine(siteDir, "_layouts"));
            foreach (string dll in new[] { "AEBlogRollupWebpart.dll", "Microsoft.SharePoint.dll", "AEBlogRollupWebpart.Tests.dll" })
                File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, dll), Path.Combine(siteDir, "bin", dll));
            Deploy("Images", Path.Combine(siteDir, "_layouts", "15", "images"));
            Deploy("Images", Path.Combine(siteDir, "_layouts", "images"));
            Deploy("Layouts", Path.Combine(siteDir, "_layouts", "15"));
            File.WriteAllText(Path.Combine(siteDir, "web.config"),
                "<configuration><appSettings><add key='SPFarmData' value='~/farm.xml'/>" + appSettings + "</appSettings>" +
                "<system.web><httpRuntime requestValidationMode='2.0'/><compilation debug='true'/><customErrors mode='Off'/><pages validateRequest='false' enableEventValidation='false'/><httpModules><add name='SPRequestModule' " +
                "type='Microsoft.SharePoint.ApplicationRuntime.SPRequestModule, Microsoft.SharePoint'/></httpModules></system.web></configuration>");
            Farm = farmXml;
            runner = (Runner)ApplicationHost.CreateApplicationHost(typeof(Runner), "/", siteDir);
        }

        // Copies a folder of the build's output into the site, as the solution's deployment does.
        private static void Deploy(string folder, string target)
        {
            string source = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, folder);
            if (!Directory.Exists(source)) return;
            foreach (string file in Directory.GetFiles(source, "*", SearchOption.AllDirectories))
            {
                string copy = Path.Combine(target, file.Substring(source.Length + 1));
                Directory.CreateDirectory(Path.GetDirectoryName(copy));
                File.Copy(file, copy, true);
            }
        }

        public string Farm { set { File.WriteAllText(Path.Combine(siteDir, "farm.xml"), value); } }

        public string LayoutsFolder { get { return Path.Combine(siteDir, "_layouts"); } }

        public string FeatureFolder { get { return Path.Combine(siteDir, "Features", "AEBlogRollupWebpart"); } }

        // Requests a page that holds the part, with the given attributes, in a web part zone; with a
        // form body, the request posts it back.
        public string Render(string partAttributes, string query = "", string form = null)
        {
            return Send(PageFor(partAttributes), query, form).Body;
        }

        // Other parts may stand before the rollup in the zone, and the page may run code of its own.
        public string PageFor(string partAttributes, string folder = "", string otherParts = "", string pageCode = "")
        {
            string page = folder + "p" + Math.Abs((partAttributes + otherParts + pageCode).GetHashCode()) + ".aspx";
            Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(siteDir, page)));
            File.WriteAllText(Path.Combine(siteDir, page),
                "<%@ Page Language='C#' %>" +
                "<%@ Register TagPrefix='WPP' Namespace='Microsoft.SharePoint.WebPartPages' Assembly='Microsoft.SharePoint' %>" +
                "<%@ Register TagPrefix='AE' Namespace='AEBlogRollupWebpart' Assembly='AEBlogRollupWebpart' %>" +
                "<script runat='server'>" + pageCode + "</script>" +
                "<html><head runat='server'><title>t</title></head><body><form id='f' runat='server'>" +
                "<WPP:WebPartZone ID='Zone1' runat='server'>" + otherParts + "<AE:AEBlogRollup ID='g_1' runat='server' " + partAttributes + " /></WPP:WebPartZone>" +
                "</form></body></html>");
            return page;
        }

        // Posts the page back as a browser does when the control with the given UniqueID is clicked.
        public string Click(string page, string html, string target)
        {
            string form = "__EVENTTARGET=" + HttpUtility.UrlEncode(target) + "&__EVENTARGUMENT=";
            foreach (System.Text.RegularExpressions.Match input in System.Text.RegularExpressions.Regex.Matches(html, "<input type=\"hidden\"[^>]*>"))
            {
                string name = System.Text.RegularExpressions.Regex.Match(input.Value, "name=\"([^\"]*)\"").Groups[1].Value;
                string value = System.Text.RegularExpressions.Regex.Match(input.Value, "value=\"([^\"]*)\"").Groups[1].Value;
                if (!name.StartsWith("__EVENT")) form += "&" + HttpUtility.UrlEncode(name) + "=" + HttpUtility.UrlEncode(HttpUtility.HtmlDecode(value));
            }
            return Send(page, "", form).Body;
        }

        public Response Send(string path, string query = "", string form = null)
        {
            string[] answer = runner.Send(path.TrimStart('/'), query, form);
            return new Response { Status = int.Parse(answer[0]), ContentType = answer[1], Body = answer[2] };
        }

        public sealed class Response
        {
            public int Status;
            public string ContentType;
            public string Body;
        }

        public sealed class Runner : MarshalByRefObject
        {
            public string[] Send(string page, string query, string form)
            {
                using (StringWriter output = new StringWriter())
                {
                    Request request = new Request(page, query, form, output);
                    HttpRuntime.ProcessRequest(request);
                    return new[] { request.Status.ToString(), request.ContentType, output.ToString() };
                }
            }

            public override object InitializeLifetimeService() { return null; }
        }

        // A request for any path of the site (not only a page at its root) that can post a form
        // back and tells the status and content type it got.
        private sealed class Request : SimpleWorkerRequest
        {
            private readonly string path;
            private readonly byte[] body;
            public int Status = 200;
            public string ContentType = "";

            public Request(string page, string query, string form, TextWriter output) : base(page, query, output)
            {
                path = page;
                body = form == null ? null : System.Text.Encoding.UTF8.GetBytes(form);
            }

            public override string GetUriPath() { return "/" + path; }

            public override string GetFilePath() { return "/" + path; }

            public override string GetPathInfo() { return ""; }

            public override string GetFilePathTranslated() { return Path.Combine(HttpRuntime.AppDomainAppPath, path); }

            // Windows paths such as "~\_layouts" map below the site, as the host's request module
            // maps them under the FastCGI server.
            public override string MapPath(string virtualPath)
            {
                return virtualPath.Contains("\\") ? HttpRuntime.AppDomainAppPath + virtualPath.TrimStart('/') : base.MapPath(virtualPath);
            }

            public override string GetHttpVerbName() { return body == null ? "GET" : "POST"; }

            public override byte[] GetPreloadedEntityBody() { return body; }

            public override string GetKnownRequestHeader(int index)
            {
                if (body != null && index == HeaderContentType) return "application/x-www-form-urlencoded";
                if (body != null && index == HeaderContentLength) return body.Length.ToString();
                return base.GetKnownRequestHeader(index);
            }

            public override void SendStatus(int statusCode, string statusDescription) { Status = statusCode; }

            public override void SendKnownResponseHeader(int index, string value)
            {
                if (index == HeaderContentType) ContentType = value;
            }
        }
    }
}
