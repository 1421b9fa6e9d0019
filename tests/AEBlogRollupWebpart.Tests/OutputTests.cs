/*
 * Checks what the part renders from two blogs whose five posts are one to five days old and
 * alternate between the blogs by age. It covers the RSS feed mode, footers, handling of no posts,
 * the data and HTML caches with their reset button, auto refresh through the layouts page, tile
 * mode driven by the query, and page-level style options. Tests that rewrite farm.xml or depend on
 * cache state use their own PageHost, so the shared Host keeps its data as built.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using Xunit;
using static AEBlogRollupWebpart.Tests.FarmData;

namespace AEBlogRollupWebpart.Tests
{
    public class OutputTests
    {
        /// <summary>
        /// Ages 1 to 5 days interleave the blogs, which gives the order A1, B1, A2, B2, A3. Only A1
        /// has a category (1, News).
        /// </summary>
        private static readonly string Blogs = Farm(
            Blog("alpha", "Alpha Blog", Post(1, 1, "A1", "PostCategory='1'") + Post(2, 3, "A2") + Post(3, 5, "A3")) +
            Blog("beta", "Beta Blog", Post(1, 2, "B1") + Post(2, 4, "B2")));

        private static readonly PageHost Host = new PageHost(Blogs);

        [Fact]
        public void RssFeedReplacesThePageAndIsWrittenToFile()
        {
            // After "rss=", the Header holds slash-separated settings: extra channel XML, the
            // encoding, and file=layouts. The last one also saves the feed in the layouts folder,
            // named after the part title.
            PageHost.Response feed = Host.Send(Host.PageFor("Title='Team Feed' ShowAuthor='true' Header='rss=<language>en</language>/encoding=ISO-8859-1/file=layouts'"));

            Assert.Equal("text/xml", feed.ContentType.Split(';')[0]);
            Assert.StartsWith("<?xml version=\"1.0\" encoding=\"ISO-8859-1\" ?>", feed.Body);
            XElement channel = XDocument.Parse(feed.Body).Root.Element("channel");
            Assert.Equal("Team Feed", (string)channel.Element("title"));
            Assert.Equal("en", (string)channel.Element("language"));
            Assert.Equal(new[] { "A1", "B1", "A2", "B2", "A3" }, channel.Elements("item").Select(i => (string)i.Element("title")));
            // Links are absolute on the request's host and point at the Posts list's display form
            // with the item ID.
            Assert.Equal("http://127.0.0.1/alpha/Lists/Posts/Post.aspx?ID=1", (string)channel.Element("item").Element("link"));
            // The author is the email of user 1, who wrote every post.
            Assert.Equal("ann@x.test", (string)channel.Element("item").Element("author"));
            Assert.Contains("<title>A1</title>", File.ReadAllText(Path.Combine(Host.LayoutsFolder, "Team Feed.xml")));

            // With edit=1 in the query, the rss header doesn't replace the page, and the normal
            // container renders.
            Assert.Contains("class=AEBlogContainer", Host.Render("Title='Team Feed' Header='rss'", "edit=1"));
        }

        [Fact]
        public void FootersPerPostAndAfterTheList()
        {
            string each = Host.Render("Footer='By the team'");
            // A footer without a leading '@' repeats under each of the five posts.
            Assert.Equal(5, Regex.Matches(each, "<div class=AEBLfooter>By the team</div>").Count);

            // A leading '@' puts the footer once after the list. [time] and [addnewitem:text] are
            // expanded, and no "/nobreak" text remains in the output.
            string after = Host.Render("ShowCategory='true' Footer='@Updated [time] [addnewitem:Write a post]/nobreak'");
            Assert.Matches("</table>Updated \\d+:\\d\\d:\\d\\d( [AP]M)? <a class='ms-addnew' ID='idHomePageNewLink' href='#' onclick=\"javascript:function tdql1\\(\\)\\{SP.UI.ModalDialog.showModalDialog\\(\\{url:'http://127.0.0.1/\\w+/Lists/Posts/NewPost.aspx'", after);
            Assert.Contains(">Write a post</a>", after);
            Assert.Contains(" | Category: News", after);

            // User 2 has only ViewListItems, so no add-new link is rendered.
            string reader = new PageHost(Blogs.Replace("CurrentUser='u1'", "CurrentUser='u2'")).Render("Footer='@[addnewitem]'");
            Assert.DoesNotContain("ms-addnew", reader);
        }

        [Fact]
        public void NoPostsTextOrHiddenPartOutsideEditMode()
        {
            var empty = new PageHost(Farm(Blog("alpha", "Alpha Blog", "")));
            // noposts gives the text shown after the empty table. "hide" instead emits script that
            // hides the zone cell, but not in edit mode (ToolPaneView=2).
            Assert.Contains("</table>Nothing yet", empty.Render("Options='noposts=Nothing yet'"));
            string hidden = empty.Render("Options='noposts=hide'");
            Assert.Contains("document.getElementById('MSOZoneCell_WebPartg_1').style.display='none';", hidden);
            Assert.Contains("AEHideBlogWebpart();", hidden);
            Assert.DoesNotContain("AEHideBlogWebpart", empty.Render("Options='noposts=hide'", "ToolPaneView=2"));
        }

        [Fact]
        public void CachedDataHtmlCacheAndResetButton()
        {
            var host = new PageHost(Blogs);
            // resetcache adds a button with that text, shown to members of admingroup. User 1 is
            // in Owners, and with "Nobody" the button is gone.
            string page = host.PageFor("CacheDuration='5' Options='resetcache=Refresh now|admingroup=Owners'");
            string first = host.Send(page, "AEtrace=1").Body;
            Assert.Contains("Data added to cache..", first);
            Assert.Contains(">Refresh now</a>", first);

            // Rewriting farm.xml after the first request shows the source of the next one: the old
            // title means the cache, the new title means the farm. cache=0 in the query bypasses
            // the cache.
            host.Farm = Blogs.Replace("<Title>A1</Title>", "<Title>A1 new</Title>");
            string cached = host.Send(page, "AEtrace=1").Body;
            Assert.Contains("fetching Data from cache", cached);
            Assert.Contains(">A1</span>", cached);
            Assert.Contains(">A1 new</span>", host.Render("CacheDuration='5'", "cache=0"));

            // Click posts back the page's hidden fields with the cache button as the event target,
            // which makes the new title appear.
            Assert.Contains(">A1 new</span>", host.Click(page, cached, "g_1$CacheButton"));
            Assert.DoesNotContain("Refresh now", host.Render("Options='resetcache=Refresh now|admingroup=Nobody'"));

            // htmlcache keeps the rendered HTML. After farm.xml is restored, the page still shows
            // "A1 new" until aecache=0 bypasses that cache.
            string htmlPage = host.PageFor("Options='htmlcache=5'");
            host.Send(htmlPage);
            host.Farm = Blogs;
            Assert.Contains(">A1 new</span>", host.Send(htmlPage).Body);
            Assert.Contains(">A1</span>", host.Send(htmlPage, "aecache=0").Body);
        }

        [Fact]
        public void AutoRefreshLoadsTheLayoutsPageWithTheCachedSettings()
        {
            // With RefreshInterval set, the page holds only a loading placeholder and script that
            // loads the layouts page for part g_1 every 30000 ms, that is 30 seconds.
            string html = Host.Render("RefreshInterval='30' NbrItems='2'");
            Assert.Contains("<div id='AEBRajax'><img src='/_layouts/images/loadingcirclests16.gif'></div>", html);
            Assert.Contains("$('#AEBRajax').load('http://127.0.0.1/_layouts/15/AEBlogRollupWebpart/AEBlogRollup.aspx?IsDlg=1&aebrkey=g_1&tik=", html);
            Assert.Contains("setInterval(AEBRAsync,30000)", html);
            Assert.DoesNotContain("AEBlogContainer", html);

            // The layouts page renders part g_1 with the settings from the render above, so
            // NbrItems='2' limits it to A1 and B1.
            PageHost.Response async = Host.Send("/_layouts/15/AEBlogRollupWebpart/AEBlogRollup.aspx", "IsDlg=1&aebrkey=g_1");
            Assert.Equal(200, async.Status);
            Assert.Contains("<div id=\"AEBRajax\">", async.Body);
            Assert.Matches("class='AEBLitemtitle[^>]*>A1<.*class='AEBLitemtitle[^>]*>B1<", async.Body);
            Assert.DoesNotContain(">A2</span>", async.Body);
        }

        [Fact]
        public void TileModeFollowsItsQuery()
        {
            // wp=1 lets the query drive the part: count=2 items, the author shown, "Open" as the
            // read-more text, and more=3 cutting summaries to three words.
            string html = Host.Render("", "wp=1&count=2&showauthor=1&readmore=Open&more=3");

            Assert.Contains("href=\"/_layouts/15/images/AEBlogRollupWebpart/AEBlogRollupTile.css\"", html);
            Assert.Equal(2, Regex.Matches(html, "class='AEBLitemtitle").Count);
            Assert.Contains("<a class=AEBLlink onclick=\"javascript:function tdql1(){SP.UI.ModalDialog.showModalDialog({url:'/alpha/Lists/Posts/Post.aspx?ID=1', title:'Details'})}tdql1();\"  style='cursor:pointer'>", html);
            Assert.Contains("w1 w2 w3... <span class=AEBlogmore style='white-space: nowrap'><a class=AEBLlink", html);
            Assert.Contains(">Open</a></span>", html);
            Assert.Contains(">Ann Author</a>", html);
            // The evaluation notice must come after the post table.
            Assert.True(html.IndexOf("Evaluation Version</font></a><br>&copy; 2024") > html.IndexOf("</table>"), html);
        }

        [Fact]
        public void PageOptionsStyleClassTitleLinkIconFontAndIframe()
        {
            string html = Host.Render("Title='Blogs' Options='wpclass=myRollup|titleurl=/news.aspx|fontawesome=1|css=.AEBLtitle {color:red}'");
            Assert.Contains("<style>.AEBLtitle {color:red}</style>", html);
            Assert.Contains("<div id=\"g_1\" class=\"myRollup\">", html);
            Assert.Contains("<h2 class=\"ms-webpart-titleText\"><a href=\"/news.aspx\">Blogs</a></h2>", html);
            Assert.Contains("font-awesome.min.css", html);

            // ifr=f1 adds script that sizes the parent's iframe AEIF_f1 to the part's scroll
            // height, and the css value becomes a style block.
            string framed = Host.Render("DetailViewPopup='true'", "ifr=f1&css=" + Uri.EscapeDataString("b {x:1}"));
            Assert.Contains("window.parent.document.getElementById('AEIF_f1').height=document.getElementById('g_1').scrollHeight", framed);
            Assert.Contains("<style>b {x:1}</style>", framed);
            Assert.DoesNotContain("showModalDialog({url:", framed);
        }
    }
}
