/*
 * Checks which posts the rollup part chooses and in what order, using one farm fixture that every
 * test shares through Host. Most facts pass part attributes, and sometimes a query string, to
 * Host.Render. They then compare the comma-joined titles that Shown extracts from the markup. The
 * paging test instead builds a page with PageFor, fetches it with Send and posts back with Click.
 * In this fixture the default order follows the second Post argument upward: A1 at 1, B1 at 2, A2
 * at 3, B2 at 4, A3 at 5.
 */
using System;
using System.Linq;
using Xunit;
using static AEBlogRollupWebpart.Tests.FarmData;

namespace AEBlogRollupWebpart.Tests
{
    public class ChoosingTests
    {
        /// <summary>
        /// The same id is the beta list's ID in the fixture and, wrapped in %7B and %7D
        /// (URL-encoded braces), an IncludeBlogs value.
        /// </summary>
        private const string BetaList = "11111111-2222-3333-4444-555555555555";

        /// <summary>
        /// Each post sets the columns a later filter reads, such as PostCategory, Rank, Due, Go,
        /// Expires, Stop and Tag. The beta list is the only one with Members. The other site
        /// collections are reachable only through SiteName or the site query parameter.
        /// </summary>
        private static readonly PageHost Host = new PageHost(Farm(
            Blog("alpha", "Alpha Blog",
                "<Field Name='Tag' Type='Lookup' List='Categories'/><Field Name='Due' Type='DateTime'/>" +
                Post(1, 1, "A1", "PostCategory='1;2' Rank='7' Due='" + Date(-3) + "' Go='" + Date(-2) + "'") +
                Post(2, 3, "A2", "PostCategory='2' Due='" + Date(3) + "' Expires='" + Date(1) + "'") +
                Post(3, 5, "A3", "Tag='3'") + Post(4, 8, "A4", "PostCategory='1'") + Post(5, -1, "AFuture"),
                "", "", Blog("alpha/sub", "Sub Blog", Post(1, 6, "S1"))) +
            Blog("beta", "Beta Blog",
                Post(1, 2, "B1", "Author='2' Modified='" + Date(1.5) + "' Stop='" + Date(1) + "'") + Post(2, 4, "B2", "Created='" + Date(0.2) + "'"),
                "", "ID='" + BetaList + "' Members='u2'") +
            "<Web Url='/social' Title='Social'><List Title='Microfeed' Template='120'>" +
            "<Item ID='1' Author='1' Created='" + Date(0.3) + "'><MB_Message>Hello feed</MB_Message></Item></List></Web>",
            otherSites: Site("/sites/news", Blog("sites/news/corp", "Corp News", Post(1, 0.5, "C1", "PostCategory='1'"))) +
                Site("/sites/dev", Blog("sites/dev/eng", "Eng Blog", Post(1, 1.5, "E1"))) +
                "<Site Url='/hr'><Web Title='HR'>" + Blog("hr/people", "People Blog", Post(1, 0.2, "H1")) + "</Web></Site>"));

        // The titles of the posts shown, in their order.
        private static string Shown(string html)
        {
            // Matches come in document order, so the result keeps the rendered order. Text is
            // captured up to the next '<'. When no title is found, the result is the empty string.
            return string.Join(",", System.Text.RegularExpressions.Regex.Matches(html, "class='AEBLitemtitle[^']*' style='[^']*'>([^<]*)<")
                .Cast<System.Text.RegularExpressions.Match>().Select(m => m.Groups[1].Value));
        }

        private static string ShownBy(string attributes, string query = "")
        {
            return Shown(Host.Render(attributes, query));
        }

        [Fact]
        public void PagingClicksThroughThePages()
        {
            // Two posts per page: the first page holds A1,B1 and the second A2,B2.
            string page = Host.PageFor("PageSize='2' NbrItems='10'");
            string first = Host.Send(page).Body;
            Assert.Equal("A1,B1", Shown(first));
            Assert.Contains("<</a> Page 1 of 3&nbsp;<a", first);

            // The event target is the next control's unique id under the part, g_1.
            string second = Host.Click(page, first, "g_1$AEBLnext");
            Assert.Equal("A2,B2", Shown(second));
            Assert.Contains(" Page 2 of 3&nbsp;", second);

            Assert.Equal("A1,B1", Shown(Host.Click(page, second, "g_1$AEBLprev")));
        }

        [Fact]
        public void PagerFormatAndNoPagerWithoutPageSize()
        {
            // The page size can come from the pagesize query parameter instead of the attribute.
            Assert.Contains(" Page 1 of 3&nbsp;", Host.Render("NbrItems='10'", "pagesize=2"));
            Assert.Contains("&nbsp;1/3&nbsp;", Host.Render("PageSize='2' NbrItems='10' Options='pager={page}/{pages}'"));
            // A page size of 0 turns paging off, so no previous link is written.
            Assert.DoesNotContain("AEBLprev", Host.Render("PageSize='0' NbrItems='10'"));
        }

        [Fact]
        public void LimitsRowLimitAndSortField()
        {
            Assert.Equal("A1,B1,A2,B2,A3", ShownBy("PageSize='0'"));
            Assert.Equal("A1,B1", ShownBy("NbrItems='2'"));
            // With one post per list, each list shows its first: A1 from alpha, B1 from beta and
            // S1 from alpha's sub blog.
            Assert.Equal("A1,B1,S1", ShownBy("NbrItemsPerList='1'"));
            Assert.Equal("A1,B1", ShownBy("NbrItemsPerList='1' Options='rowlimit=3'"));
            // Titles in descending order: S1 > B2 > B1 > A4 > A3.
            Assert.Equal("S1,B2,B1,A4,A3", ShownBy("Options='sortfield=Title'"));
        }

        [Fact]
        public void DatesExpiryFutureStartEndWelcomeAndDateColumn()
        {
            // Only A1 and B1 remain, the posts whose second Post argument is 1 and 2.
            Assert.Equal("A1,B1", ShownBy("Expires='2'"));
            Assert.Equal("B1,A2,B2,A3,S1,A4", ShownBy("NbrItems='9' Options='startdate=Go'"));
            Assert.Equal("A1,A2,B2,A3,S1", ShownBy("NbrItems='9' Options='startdate=|enddate=Stop'"));
            Assert.Equal("B1,A2,B2,A3,A4", ShownBy("Options='suppresswelcomeposts=1'"));
            Assert.Equal("B2,A1,B1,A2,A3", ShownBy("Options='datecolumn=Created|culture=de-DE'"));
            // The future post stays hidden even with limits larger than the number of posts.
            Assert.DoesNotContain("AFuture", Host.Render("NbrItems='20' NbrItemsPerList='20'"));
        }

        [Fact]
        public void BlogsByNameListIdUrlMicroblogSubsitesAndAccess()
        {
            Assert.Equal("A1,A2,A3", ShownBy("IncludeBlogs='alpha'"));
            // A leading '!' excludes the named blog, so beta and alpha's sub blog remain.
            Assert.Equal("B1,B2,S1", ShownBy("IncludeBlogs='!alpha'"));
            Assert.Equal("B1,B2", ShownBy("IncludeBlogs='%7B" + BetaList + "%7D'"));
            Assert.Equal("A1,A2,A3", ShownBy("IncludeBlogs='http://localhost/alpha/Lists/Posts/AllPosts.aspx'"));
            string feed = Host.Render("IncludeBlogs='Microblog'");
            Assert.Contains(">Hello feed</p>", feed);
            // The page sits at alpha/, so only alpha and its sub blog count.
            Assert.Equal("A1,A2,A3,S1", Shown(Host.Send(Host.PageFor("SubsitesOnly='true'", "alpha/")).Body));
            // With the access check, beta is dropped. It is the only blog whose list sets Members.
            Assert.Equal("A1,A2,A3,S1", ShownBy("Options='checkblogaccess=1'"));
        }

        [Fact]
        public void CategoriesIncludeExcludeExpiryOtherFieldAndExtraCheck()
        {
            Assert.Equal("A1,A2", ShownBy("Category='Tips'"));
            // AEtrace=1 writes the query into the markup, so the assertion below can see it.
            string many = Host.Render("Category='News;Tips;Misc'", "AEtrace=1");
            Assert.Equal("A1,A2,A4", Shown(many));
            Assert.Contains("[In][FieldRef Name='PostCategory' /][Values]", many);
            // '!' excludes posts in News, so A1 and A4 drop out.
            Assert.Equal("B1,A2,B2,A3,S1", ShownBy("Category='!News'"));
            Assert.Equal("A1", ShownBy("Category='NotExpired;Tips'"));
            Assert.Equal("A1", ShownBy("Category='SuppressExpired;NotExpired' Expires='2'"));
            Assert.Equal("A3", ShownBy("Category='Tag=Misc'"));
            Assert.Equal("A1,A2", ShownBy("Category='Tips!' ShowCategory='true'"));

            // A category name with markup is matched and shown as text.
            string lab = new PageHost(Farm(Blog("alpha", "Alpha Blog", Post(1, 1, "A1", "PostCategory='3'") + Post(2, 2, "A2"))
                .Replace("'Misc'", "'R&amp;D &lt;Lab&gt;'"))).Render("", "wp=1&showcategory=1&category=" + Uri.EscapeDataString("R&D <Lab>"));
            Assert.Equal("A1", Shown(lab));
            // The fixture's &amp; reads as & from the XML, and the shown name is encoded again.
            Assert.Contains("Category: R&amp;D &lt;Lab&gt;", lab);
        }

        [Fact]
        public void PropertyFilterOnColumnsDatesAndToday()
        {
            Assert.Equal("A1", ShownBy("PropertyFilter=\"[Rank] = '7'\""));
            Assert.Equal("A1", ShownBy("PropertyFilter='[@Due] > {today}'"));
            // The filter query parameter takes over from the PropertyFilter attribute, so B1 is
            // shown rather than A1.
            Assert.Equal("B1", ShownBy("PropertyFilter=\"[Rank] = '7'\"", "filter=" + Uri.EscapeDataString("Title = 'B1'")));
        }

        [Fact]
        public void OtherAndSeveralSiteCollections()
        {
            string other = Host.Render("SiteName='http://localhost/sites/news' ShowBlogName='true'");
            Assert.Equal("C1", Shown(other));
            Assert.Contains("href='http://localhost/sites/news/corp/Lists/Posts/Post.aspx?ID=1", other);
            // Posts from both collections are merged by the same order, so C1 at 0.5 comes before
            // A1 at 1.
            Assert.Equal("C1,A1,B1,A2,B2", ShownBy("SiteName='http://localhost/;http://localhost/sites/news' PageSize='0'"));
            // The '=Misc' suffix limits the news collection to that category, and C1 is in
            // category 1, so only E1 remains.
            Assert.Equal("E1", ShownBy("SiteName='http://localhost/sites/news=Misc;http://localhost/sites/dev'"));
            // The '*' takes every collection under /sites, even when the host is given as
            // 127.0.0.1.
            Assert.Equal("C1,E1", ShownBy("SiteName='http://127.0.0.1/sites/*'"));

            // A tile's site shows only the posts that the user may read there.
            Assert.Equal("", ShownBy("", "wp=1&site=http://localhost/hr"));
            Assert.Equal("C1", ShownBy("", "wp=1&site=http://localhost/sites/news"));
        }
    }
}
