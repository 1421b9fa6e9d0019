/*
 * Tests behaviour that depends on the hosting page against one blog with three dated, categorised
 * posts. It covers edit mode's tool pane, a filter part connected in the same zone, the licence's
 * evaluation expiry and key errors, and the trace, log and disable switches. The shared Host is
 * built once in static fields. Tests that write files or need other configuration create their own
 * PageHost, so each gets a separate site folder.
 */
using System;
using System.IO;
using Xunit;
using static AEBlogRollupWebpart.Tests.FarmData;

namespace AEBlogRollupWebpart.Tests
{
    public class HostTests
    {
        /// <summary>
        /// This is the first day of the previous month in UTC. The posts are placed relative to it,
        /// so the month filter has a fixed target.
        /// </summary>
        private static readonly DateTime LastMonth = new DateTime(DateTime.UtcNow.Year, DateTime.UtcNow.Month, 1).AddMonths(-1);

        /// <summary>
        /// Turns an absolute date into the days-ago value that Post expects.
        /// </summary>
        private static string PostOn(int id, DateTime date, string title, string attributes = "")
        {
            return Post(id, (DateTime.UtcNow - date).TotalDays, title, attributes);
        }

        /// <summary>
        /// "Now" falls in the month after LastMonth, "Last" on its tenth day, and "Older" in the
        /// month before. Categories 2, 1 and 2 are Tips, News and Tips in the blog's Categories
        /// list.
        /// </summary>
        private static readonly string Blogs = Farm(Blog("alpha", "Alpha Blog",
            PostOn(1, LastMonth.AddDays(40), "Now", "PostCategory='2'") + PostOn(2, LastMonth.AddDays(9), "Last", "PostCategory='1'") +
            PostOn(3, LastMonth.AddDays(-20), "Older", "PostCategory='2'")));

        private static readonly PageHost Host = new PageHost(Blogs);

        /// <summary>
        /// The filter takes its value from the query parameter "value". The month test passes a
        /// date there and the category test passes a category title.
        /// </summary>
        private const string Filter = "<WPP:QueryStringFilterWebPart ID='f1' runat='server' QueryStringParameterName='value' />";

        [Fact]
        public void EditModeShowsTheToolPaneWithTheLicenceInformation()
        {
            // ToolPaneView=2 in the query puts the page into edit mode, which shows the tool pane.
            string edit = Host.Render("", "ToolPaneView=2");
            Assert.Contains("<div class=\"ms-ToolPaneOuter\" id=\"ToolPane_g_1\"><div class=\"ms-TPBody\">ALTEVEL Blog Rollup Web Part", edit);
            Assert.Contains("Version 2.0.66", edit);
            Assert.Contains("<font color=green>30 day Evaluation period: 30 days left</font>", edit);
            Assert.DoesNotContain("ms-ToolPaneOuter", Host.Render(""));

            // A part without editor parts (the filter) leaves the tool pane and the page working.
            string filtered = Host.Send(Host.PageFor("Header='Posts of {month} {year}'", "", Filter), "ToolPaneView=2&value=" + LastMonth.ToString("yyyy-MM-dd")).Body;
            Assert.Contains("Posts of " + LastMonth.ToString("MMMM yyyy"), filtered);
            Assert.Contains("<font color=green>30 day Evaluation period: 30 days left</font>", filtered);
        }

        [Fact]
        public void ConnectedFilterSelectsAMonthOrACategory()
        {
            string page = Host.PageFor("Header='Posts of {month} {year}'", "", Filter);
            string month = Host.Send(page, "value=" + LastMonth.ToString("yyyy-MM-dd")).Body;
            Assert.Contains("Posts of " + LastMonth.ToString("MMMM yyyy"), month);
            Assert.Contains(">Last</span>", month);
            Assert.DoesNotContain(">Now</span>", month);
            Assert.DoesNotContain(">Older</span>", month);

            // The filter's value replaces {filter} in the Category property. "Tips" therefore
            // keeps posts 1 and 3, which have category 2, and drops post 2.
            string category = Host.Send(Host.PageFor("Category='PostCategory={filter}'", "", Filter), "value=Tips").Body;
            Assert.Contains(">Now</span>", category);
            Assert.Contains(">Older</span>", category);
            Assert.DoesNotContain(">Last</span>", category);
        }

        [Fact]
        public void LicenceEvaluationExpiryAndMalformedKeys()
        {
            // The page code moves the part's install date 31 days back, one day past the 30-day
            // evaluation. The part then shows the expiry notice instead of the post container.
            string expired = Host.Send(Host.PageFor("", "", "", "void Page_Load() { g_1.InstallDate = DateTime.Now.AddDays(-31); }")).Body;
            Assert.Contains("<div id=\"g_1\" class=\"AEBRg1\">30 day Evaluation period has expired!<br><b><a href=", expired);
            Assert.Contains(">Evaluation Version</font></a></b>", expired);
            Assert.DoesNotContain("AEBlogContainer", expired);

            Assert.Contains("class=\"AEBRg1\">Invalid License Key<br>", Host.Render("LicenseKey='NOT-A-KEY'"));
            Assert.Contains("class=\"AEBRg1\">License Key Error<br>", Host.Render("LicenseKey='AEBL-2-x-1-1-1'"));
            // Keys are also read from web.config appSettings, given as PageHost's second argument,
            // and below from License.txt in the feature folder.
            Assert.Contains("class=\"AEBRg1\">Invalid License Key<br>", new PageHost(Blogs, "<add key='AEWB' value='XYZ-1'/>").Render(""));

            var site = new PageHost(Blogs);
            Directory.CreateDirectory(site.FeatureFolder);
            File.WriteAllText(Path.Combine(site.FeatureFolder, "License.txt"), "AEWB-1-2");
            Assert.Contains("class=\"AEBRg1\">License Key Error<br>", site.Render(""));
        }

        [Fact]
        public void TraceLogAndDisable()
        {
            Assert.Contains("<li>SP Version=15|Build=4569", Host.Render("Options='trace=1'"));
            // With wp=1 the options come from the query. The '<' comes back HTML-encoded in the
            // trace list.
            Assert.Contains("<li>Option size&lt;10=1", Host.Render("", "wp=1&options=" + Uri.EscapeDataString("trace=1|size<10=1")));

            var site = new PageHost(Blogs);
            // Logging to aelog.txt in the layouts folder is switched on once by the AElog query
            // and once by the log option.
            site.Render("", "AElog=1");
            site.Render("Options='log=1'");
            string log = File.ReadAllText(Path.Combine(site.LayoutsFolder, "aelog.txt"));
            Assert.Matches("AEBL \\d+:\\d\\d:\\d\\d( [AP]M)?:Render", log);
            Assert.Contains(":trace started", log);

            // Both AEdisabled in the query and a title ending in "/disabled" leave an empty part
            // div.
            Assert.Contains("<div id=\"g_1\" class=\"\"></div>", Host.Render("", "AEdisabled=1"));
            Assert.Contains("<div id=\"g_1\" class=\"\"></div>", Host.Render("Title='News/disabled'"));
        }
    }
}
