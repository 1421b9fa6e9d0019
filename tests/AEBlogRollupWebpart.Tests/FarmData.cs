/*
 * Builds the farm XML text that PageHost writes to farm.xml, as nested strings. Farm wraps one
 * site with two users around the given webs. Blog makes a web with Categories, Posts and Comments
 * lists. Post and Comment make list items dated relative to the current UTC time. Extra attributes
 * are passed as ready-made text such as "PostCategory='2'" and are inserted as given.
 */
using System;
using System.Linq;

namespace AEBlogRollupWebpart.Tests
{
    // Small farm data files for the SharePoint stand-in, made by the tests.
    internal static class FarmData
    {
        /// <summary>
        /// The current user u1 is user 1, who alone has AddListItems and belongs to Owners.
        /// otherSites goes inside Farm, before the root site.
        /// </summary>
        public static string Farm(string webs, string version = "15.0.4569.1000", string otherSites = "")
        {
            return "<Farm BuildVersion='" + version + "' CurrentUser='u1'>" + otherSites + "<Site Url='/'>" +
                "<User ID='1' Title='Ann Author' Name='u1' EMail='ann@x.test' Picture='/pics/ann.png' Groups='Owners' Permissions='ViewListItems;AddListItems'/>" +
                "<User ID='2' Title='Ben Writer' Name='u2' EMail='ben@x.test' Permissions='ViewListItems'/>" +
                "<Web Title='Root'>" + webs + "</Web></Site></Farm>";
        }

        public static string Site(string url, string webs)
        {
            return "<Site Url='" + url + "'><User ID='1' Title='Ann Author' Name='u1' Permissions='ViewListItems'/><Web Title='Site'>" + webs + "</Web></Site>";
        }

        /// <summary>
        /// listAttributes lands in the Posts list element, and subwebs lands after the Comments
        /// list inside the blog web. For example, a url of "alpha" gives the logo /logos/alpha.png.
        /// </summary>
        public static string Blog(string url, string title, string posts, string comments = "", string listAttributes = "", string subwebs = "")
        {
            return "<Web Url='/" + url + "' Title='" + title + "' Logo='/logos/" + url + ".png'>" +
                "<List Title='Categories' Template='100'><Item ID='1' Title='News'/><Item ID='2' Title='Tips'/><Item ID='3' Title='Misc'/></List>" +
                "<List Title='Posts' Template='301' DisplayForm='Lists/Posts/Post.aspx' NewForm='Lists/Posts/NewPost.aspx' " + listAttributes + ">" + posts + "</List>" +
                "<List Title='Comments' Template='302'>" + comments + "</List>" + subwebs + "</Web>";
        }

        // A post of forty words ("w1 w2 ... w40") published the given number of days ago.
        public static string Post(int id, double daysAgo, string title, string attributes = "", string body = null)
        {
            body = body ?? string.Join(" ", Enumerable.Range(1, 40).Select(i => "w" + i));
            // Author='1' is added only when attributes has no Author= of its own, so a caller can
            // choose another author without producing a duplicate attribute.
            return "<Item ID='" + id + (attributes.Contains("Author=") ? "" : "' Author='1") + "' PublishedDate='" + Date(daysAgo) + "' " + attributes + "><Title>" + title + "</Title><Body><![CDATA[" + body + "]]></Body></Item>";
        }

        public static string Date(double daysAgo)
        {
            // Fractional days work: 0.5 gives twelve hours ago.
            return DateTime.UtcNow.AddDays(-daysAgo).ToString("yyyy-MM-dd HH:mm:ss");
        }

        public static string Comment(int id, int postId)
        {
            // Every comment is by user 2 and dated one hour ago.
            return "<Item ID='" + id + "' PostID='" + postId + "' Author='2' Created='" + DateTime.UtcNow.AddHours(-1).ToString("yyyy-MM-dd HH:mm:ss") +
                "'><Title>c" + id + "</Title><Body>comment " + id + "</Body></Item>";
        }
    }
}
