/*
 * Checks the core rollup over two blogs. Posts from all blogs merge newest first and stop at five,
 * and an item with a moderation status is left out. It also checks the trace list on request, the
 * message for a farm without posts, and rendering a site collection named by URL.
 */
using System;
using Xunit;
using static AEBlogRollupWebpart.Tests.FarmData;

namespace AEBlogRollupWebpart.Tests
{
    public class RollupTests
    {
        /// <summary>
        /// ADraft is the newest post at half a day old, but its _ModerationStatus='2' must keep it
        /// hidden. Post A1 gets two comments.
        /// </summary>
        private static readonly string TwoBlogs = Farm(
            Blog("alpha", "Alpha Blog",
                Post(1, 1, "A1") + Post(2, 3, "A2") + Post(3, 5, "A3") + Post(4, 7, "A4") + Post(5, 0.5, "ADraft", "_ModerationStatus='2'"),
                Comment(1, 1) + Comment(2, 1)) +
            Blog("beta", "Beta Blog", Post(1, 2, "B1") + Post(2, 4, "B2") + Post(3, 6, "B3")));

        private static int Pos(string html, string title)
        {
            // Finds a title as rendered inside its span and returns -1 when it is absent.
            return html.IndexOf(">" + title + "</span>", StringComparison.Ordinal);
        }

        [Fact]
        public void RendersNewestApprovedPostsOfAllBlogsWithinTheLimits()
        {
            string html = new PageHost(TwoBlogs).Render("ShowAuthor='true' ShowBlogName='true'");

            string[] shown = { "A1", "B1", "A2", "B2", "A3" };
            // Each title must appear after the previous one. Ages 1 to 5 days give A1, B1, A2, B2,
            // A3, while B3 at 6 days and A4 at 7 fall past the five-post limit.
            for (int i = 0; i < shown.Length; i++)
                Assert.True(Pos(html, shown[i]) > (i == 0 ? 0 : Pos(html, shown[i - 1])), shown[i] + " out of order:\n" + html);
            Assert.Equal(-1, Pos(html, "ADraft"));
            Assert.Equal(-1, Pos(html, "A4"));
            Assert.Equal(-1, Pos(html, "B3"));
            Assert.Contains("<div id=\"MSOZoneCell_WebPartg_1\"><div id=\"g_1\" class=\"AEBRg1\">", html);
            Assert.Contains("href='/alpha/Lists/Posts/Post.aspx?ID=1&Source=", html);
            // The summary stops at word 30 of the 40-word body, so w31 never appears.
            Assert.Contains("w29 w30... <span class=AEBlogmore", html);
            Assert.DoesNotContain("w31", html);
            Assert.Contains(">(read more)</a>", html);
            Assert.Contains(">Alpha Blog</a>", html);
            Assert.Contains(">Ann Author</a> | 1 day ago | ", html);
            // A1's two comments appear as its count.
            Assert.Contains("border=0> 2</nobr>", html);
            Assert.DoesNotContain("<ul style='font:8pt Consolas", html);
        }

        [Fact]
        public void TraceListFollowsThePostsWhenAsked()
        {
            string html = new PageHost(TwoBlogs).Render("", "AEtrace=1");

            Assert.True(Pos(html, "A1") > 0);
            Assert.Contains("<ul style='font:8pt Consolas", html);
            // The trace list names the current site collection as it is processed.
            Assert.Contains("<li>processing Sitecoll:current", html);
        }

        [Fact]
        public void FarmWithoutPostsSaysSo()
        {
            string html = new PageHost(Farm(Blog("alpha", "Alpha Blog", ""))).Render("");

            Assert.Contains("No posts found.", html);
        }

        [Fact]
        public void AnotherSiteCollectionByNameRendersItsPosts()
        {
            // The farm's only site has Url '/', and the page must render its posts with no error
            // text.
            string html = new PageHost(TwoBlogs).Render("SiteName='http://localhost/'");

            Assert.DoesNotContain("Error:", html);
            Assert.True(Pos(html, "A1") > 0, html);
        }
    }
}
