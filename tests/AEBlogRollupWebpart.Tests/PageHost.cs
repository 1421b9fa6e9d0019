using System;
using System.IO;
using System.Web;
using System.Web.Hosting;

namespace AEBlogRollupWebpart.Tests
{
    // Runs pages of a site made for the test through ASP.NET's own pipeline, in-process
    // (PLATFORM.md): the part inside the stand-in's web part zone, over the test's farm data.
    public sealed class PageHost
    {
        private readonly string siteDir;
        private readonly Runner runner;

        public PageHost(string farmXml)
        {
            siteDir = Path.Combine(Path.GetTempPath(), "aebl-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Path.Combine(siteDir, "bin"));
            Directory.CreateDirectory(Path.Combine(siteDir, "_layouts"));
            foreach (string dll in new[] { "AEBlogRollupWebpart.dll", "Microsoft.SharePoint.dll", "AEBlogRollupWebpart.Tests.dll" })
                File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, dll), Path.Combine(siteDir, "bin", dll));
            File.WriteAllText(Path.Combine(siteDir, "web.config"),
                "<configuration><appSettings><add key='SPFarmData' value='~/farm.xml'/></appSettings>" +
                "<system.web><compilation debug='true'/><customErrors mode='Off'/></system.web></configuration>");
            Farm = farmXml;
            runner = (Runner)ApplicationHost.CreateApplicationHost(typeof(Runner), "/", siteDir);
        }

        public string Farm { set { File.WriteAllText(Path.Combine(siteDir, "farm.xml"), value); } }

        public string LayoutsFolder { get { return Path.Combine(siteDir, "_layouts"); } }

        // Requests a page that holds the part, with the given attributes, in a web part zone.
        public string Render(string partAttributes, string query = "")
        {
            string page = "p" + Math.Abs((partAttributes ?? "").GetHashCode()) + ".aspx";
            File.WriteAllText(Path.Combine(siteDir, page),
                "<%@ Page Language='C#' %>" +
                "<%@ Register TagPrefix='WPP' Namespace='Microsoft.SharePoint.WebPartPages' Assembly='Microsoft.SharePoint' %>" +
                "<%@ Register TagPrefix='AE' Namespace='AEBlogRollupWebpart' Assembly='AEBlogRollupWebpart' %>" +
                "<html><head runat='server'><title>t</title></head><body><form id='f' runat='server'>" +
                "<WPP:WebPartZone ID='Zone1' runat='server'><AE:AEBlogRollup ID='g_1' runat='server' " + partAttributes + " /></WPP:WebPartZone>" +
                "</form></body></html>");
            return runner.Get(page, query);
        }

        public sealed class Runner : MarshalByRefObject
        {
            public string Get(string page, string query)
            {
                using (StringWriter output = new StringWriter())
                {
                    HttpRuntime.ProcessRequest(new SimpleWorkerRequest(page, query, output));
                    return output.ToString();
                }
            }

            public override object InitializeLifetimeService() { return null; }
        }
    }
}
