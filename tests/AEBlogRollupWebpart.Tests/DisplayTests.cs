/*
 * Checks how the rollup part lays out and decorates posts: cards and carousel, templates, tabs,
 * HTML excerpts, pictures, footer items, and whether every referenced resource answers. Most facts
 * render the shared Host farm with part attributes and an Options string and then look for exact
 * markup fragments. A test that needs other data builds its own PageHost.
 */
using System;
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;
using static AEBlogRollupWebpart.Tests.FarmData;

namespace AEBlogRollupWebpart.Tests
{
    public class DisplayTests
    {
        /// <summary>
        /// Only A1 carries likes, ratings and a rank, and alpha holds one comment. Both beta posts
        /// use Author 2.
        /// </summary>
        private static readonly string Blogs = Farm(
            Blog("alpha", "Alpha Blog",
                Post(1, 1, "A1", "PostCategory='1;2' LikesCount='4' AverageRating='3.6' RatingCount='5' Rank='7.25'") + Post(2, 3, "A2") + Post(3, 5, "A3"),
                Comment(1, 1)) +
            Blog("beta", "Beta Blog", Post(1, 2, "B1", "Author='2'") + Post(2, 4, "B2", "Author='2'")));

        private static readonly PageHost Host = new PageHost(Blogs);

        [Fact]
        public void CardsAndCarouselLayouts()
        {
            string cards = Host.Render("Layout='Cards' ShowAuthor='true'");
            // One card for each of the five posts.
            Assert.Equal(5, Regex.Matches(cards, "<div class=AEBLcard>").Count);
            Assert.Contains("<span class=AEBLtitle><a class=AEBLlink", cards);
            Assert.Contains(".AEBLcard {width:280px", cards);

            // The style query parameter picks the carousel without a Layout attribute.
            string carousel = Host.Render("ShowAuthor='true'", "style=Carousel");
            Assert.Contains("<div class='owl-carousel owl-theme'><div class=AEBLcard>", carousel);
            Assert.Contains("src='/_layouts/15/images/AEBlogRollupWebpart/owl.carousel.min.js'", carousel);
            Assert.Contains("href=\"/_layouts/15/images/AEBlogRollupWebpart/owl.theme.default.min.css\"", carousel);

            // speed=4 becomes autoplayTimeout:4000, scroll=2 becomes slideBy 2, and columns=2
            // becomes two items from 768 px. The card height and background go into the card
            // style.
            string shaped = Host.Render("Layout='Carousel' Options='columns=2|speed=4|scroll=2|cardheight=300|background=#abc'");
            Assert.Contains("autoplayTimeout:4000", shaped);
            Assert.Contains("slideBy: 2", shaped);
            Assert.Contains("768:{items:2}", shaped);
            Assert.Contains("height:300px;background:#abc", shaped);
        }

        [Fact]
        public void TemplateReplacesEachPostsMarkup()
        {
            // The extrafields format 0.0 turns A1's Rank of 7.25 into 7.3. The year comes from a
            // date one day back.
            string html = Host.Render("ShowBlogName='true' ShowAuthor='true' Options='template=@{blog}@{title}@{author}@{date:yyyy}@{Rank}@|extrafields=Rank/nbr:0.0'");

            Assert.Contains("<tr>@<a class=AEBlogLink href='/alpha'>Alpha Blog</a>@<a class=AEBLlink", html);
            Assert.Contains("@" + DateTime.UtcNow.AddDays(-1).Year + "@7.3@</tr>", html);
            Assert.Contains(">Ann Author</a>&nbsp;&nbsp;@", html);
            // Each post gets the template's own markup, so one post's row ends right before the
            // next one's starts.
            Assert.Contains("</td></tr><tr><td><a class=AEBLlink", Host.Render("Options='template=<tr><td>{title}</td></tr>'"));
        }

        [Fact]
        public void TabsHoldEachBlogsPosts()
        {
            string html = Host.Render("Tabs='true'");

            // Post IDs interleave across the blogs, so the posts must be grouped by their list's folder.
            Assert.Equal(new[] { "Alpha Blog", "Beta Blog" },
                Regex.Matches(html, "<label for='aetab\\d+AEBL\\d+'>(.*?)</label>").Cast<Match>().Select(m => m.Groups[1].Value));
            string first = Regex.Match(html, "<section id='aebl1.*?</section>").Value;
            Assert.Equal(new[] { "A1", "A2", "A3" }, Regex.Matches(first, ">(A\\d)</span>").Cast<Match>().Select(m => m.Groups[1].Value));
            Assert.DoesNotContain(">B1</span>", first);
            // B2 is in the second tab even though its ID 2 is also used by A2.
            Assert.Contains(">B2</span>", Regex.Match(html, "<section id='aebl2.*?</section>").Value);
        }

        [Fact]
        public void HtmlExcerptKeepsMarkupAndClosesTags()
        {
            // A body of forty words, w1 to w40, opened by div and p tags.
            string body = "<div><p>w1 <b>w2</b> " + string.Join(" ", Enumerable.Range(3, 38).Select(i => "w" + i)) + "</p></div>";
            string html = new PageHost(Farm(Blog("alpha", "Alpha Blog", Post(1, 1, "A1", "", body))))
                .Render("SuppressHtml='false' More='5'");

            // The excerpt keeps the original tags inside the text paragraph.
            Assert.Contains("<p class=AEBlogText style='margin-top:2px;margin-bottom:6px'><div><p>w1 <b>w2</b>", html);
            // The cut is marked with '... ', and the open p and div are closed before the more
            // link.
            Assert.Contains("... </p></div><span class=AEBlogmore", html);
            Assert.DoesNotContain("w40", html);
        }

        [Fact]
        public void PicturesFromUserPhotoUserListBlogIconAndDefaults()
        {
            string photo = Host.Render("ShowUserPictures='true' PictureFormat='round'");
            Assert.Contains("style='border-radius:50%;margin-top:3px' width=48 src='/_layouts/15/userphoto.aspx?size=S&accountname=ann@x.test'", photo);
            // The user photo URL answers with a redirect, status 302.
            PageHost.Response redirect = Host.Send("/_layouts/15/userphoto.aspx", "size=S&accountname=ann@x.test");
            Assert.Equal(302, redirect.Status);

            // The ';size=32' part sets the width. userphoto=0 takes pictures from the user list
            // rather than the photo page.
            string listed = Host.Render("ShowUserPictures='true' DefaultThumbnail='/pics/none.png;size=32' Options='userphoto=0'");
            Assert.Contains("width=32 src='/pics/ann.png'", listed);
            Assert.Contains("width=32 src='/pics/none.png'", listed);

            Assert.Contains("class=AEBlogIcon style='margin-top:3px' width=48 src='/logos/alpha.png'></td><td class=AEBlogBody", Host.Render("ShowBlogIcon='true'"));
            Assert.Contains("src='/pics/none.png' alt='' title=''></td><td class=AEBlogBody", Host.Render("DefaultThumbnail='/pics/none.png;embedded'"));
            string dated = Host.Render("DefaultThumbnail='blogdate'");
            // The date thumbnail draws on an image under _layouts and a WebResource.axd resource.
            Assert.Contains("background-image:url(/_layouts/15/images/AEBlogRollupWebpart/blogdate.gif)", dated);
            Assert.Contains("/WebResource.axd?", dated);
        }

        [Fact]
        public void FooterItems()
        {
            string html = Host.Render("ShowCategory='true' ShowTimeDelta='false' ShowLikes='true' Options='linkcategory=1|displaycomments=1|rating=stars|extracolumn=Rank:integer/pts|dateformat=on ~yyyy-MM-dd|newflag=1'");

            Assert.Contains("Category: <a class=AEBlogLink href='/alpha/Lists/Categories/Category.aspx?CategoryId=1&Name=News'>News</a>, <a", html);
            // In 'on ~yyyy-MM-dd', the text before '~' is kept and the rest is the date format.
            Assert.Contains("AEBLfooter>on " + DateTime.UtcNow.AddDays(-1).ToString("yyyy-MM-dd") + " | ", html);
            Assert.Contains("Like.gif' title='Likes'>&nbsp;4", html);
            Assert.Contains("RatingsSmallStarFilled.png' /><img style='margin-bottom:-3px' src='/_layouts/15/images/RatingsSmallStarEmpty.png' /><img style='margin-bottom:-3px' src='/_layouts/15/images/RatingsSmallStarEmpty.png' /> (5)", html);
            // The integer format gives 7.25 as 7 and adds the 'pts' suffix.
            Assert.Contains(" | 7 pts", html);
            Assert.Contains("<strong>Comments:</strong><p style='padding:3px;margin-bottom:3px;background-color:#f0f0f0;color:black'><span class=AEBlogComment style='color:gray'>comment 1</span><br>Ben Writer", html);
            Assert.Equal(1, Regex.Matches(html, "class='ms-newgif'").Count);
        }

        [Fact]
        public void ReferencedStylesScriptsAndImagesAnswer()
        {
            var host = new PageHost(Farm(Blog("beta", "Beta Blog", Post(1, 2, "B1", "Author='2'")), "14.0.7015.1000"));
            string html = host.Render("Layout='Carousel' ShowUserPictures='true' ShowPresence='false'")
                + host.Render("ShowUserPictures='true' ShowLikes='true' DefaultThumbnail='blogdate'");

            // Attribute values are HTML-decoded so that the &amp; in query strings turns back into
            // & before the link is requested.
            var links = Regex.Matches(html, "(?:src|href)=[\"']?(/(?:_layouts|WebResource)[^\"' >]*)").Cast<Match>()
                .Select(m => System.Web.HttpUtility.HtmlDecode(m.Groups[1].Value)).Distinct().ToList();
            // In this farm the layouts path has no 15 segment.
            Assert.Contains("/_layouts/images/AEBlogRollupWebpart/AEBlogRollup.css", links);
            Assert.Contains(links, l => l.StartsWith("/WebResource.axd"));
            foreach (string link in links)
            {
                // The path and the query string are sent apart, and every link must answer with
                // status 200.
                string[] parts = link.Split('?');
                var r = host.Send(parts[0], parts.Length > 1 ? parts[1] : ""); Assert.True(200 == r.Status, link + r.Status + r.Body);
            }
        }
    }
}
