/*
 * Renders a blog rollup from a site data query whose result is kept in the ASP.NET cache per web
 * part instance and site collection. Configured date columns get parsed DateTime twins so the row
 * filter can compare real dates. Each remaining row is then checked against per-blog limits,
 * include lists, date windows, permissions, paging and categories. Accepted rows become HTML table
 * rows or template markup, plus an RSS item in State.rss. Output goes to owner.html, to
 * State.blogTitles/blogDivs for tabs, or to State.rows/rowDates when several site collections are
 * merged.
 */
using System;
using System.Web;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Text.RegularExpressions;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Utilities;

namespace AEBlogRollupWebpart
{
    public partial class AEBlogRollup : System.Web.UI.WebControls.WebParts.WebPart
    {
        private sealed partial class ElevatedRollup
        {
            /// <summary>
            /// Does the whole rollup in one pass. It returns early only when the site data query
            /// throws, after the message has been written to Settings.writer. Failures while
            /// handling a single row are caught inside the row loop, so the loop moves on to the
            /// next row. Parse errors in the cache settings and an invalid row filter are not
            /// caught here, so they leave the method. State.query, State.dateColumns and the
            /// Settings values must be filled before the call.
            /// </summary>
            public void LoadRollup()
            {
                // owner is the hosting web part. It supplies the trace flag, debugLog, the html
                // accumulator and most display switches, so everything rendered here ends up in
                // its fields or in State.
                AEBlogRollup owner = Settings.Owner;
                owner.LogEvent("Elevated entered");
                // The literal value "current" selects the site of the current request. Any other
                // value is treated as a site collection URL and opened with a new SPSite, which
                // then serves every later OpenWeb call in this method.
                if ( siteCollection != "current" )
                {
                    State.mySite = new SPSite(siteCollection);
                }
                else
                {
                    State.mySite = SPContext.Current.Site;
                }

                // siteData is assigned on both branches below: the query branch either assigns it
                // or returns from its catch, and the cache branch assigns it.
                DataTable siteData;
                // web is the root web of the chosen collection and is disposed at the end of this
                // using, so all row processing happens inside it. It also serves later as the
                // scope of the query and of the SiteUsers lookup.
                using ( SPWeb web = State.mySite.OpenWeb() )
                {
                    // Logs the SharePoint user of this web beside the request identity, so a
                    // difference between the two shows up in the trace output.
                    if (owner.trace) { owner.debugLog += "<li>System Account=" + web.CurrentUser.LoginName + "|" + owner.Context.User.Identity.Name; }
                    owner.LogEvent("Current User=" + web.CurrentUser.LoginName);
                    owner.LogEvent("System Account=" + owner.Context.User.Identity.Name);
                    // The cache key combines a fixed prefix, the web part ID and the
                    // siteCollection value. Two web parts, or one web part pointed at different
                    // collections, therefore keep separate cached tables. For example, ID "g_1"
                    // with "current" gives "AEBlogg_1current".
                    string cacheKey = "AEBlog" + owner.ID + siteCollection;
                    // The cache duration in minutes is resolved in three layers, each overriding
                    // the one before: the web part property, then the AEBL_CacheDuration app
                    // setting, then the "cache" query string parameter. For example, a property of
                    // 60, an app setting of "10" and "?cache=0" resolve to 0.
                    int cacheDuration = owner._CacheDuration;
                    string confDuration = System.Configuration.ConfigurationSettings.AppSettings["AEBL_CacheDuration"];
                    // Int32.Parse throws on non-numeric text. No try is around it here, so a bad
                    // app setting or query value stops the whole method.
                    if (!String.IsNullOrEmpty(confDuration)) { cacheDuration = System.Int32.Parse(confDuration); }
                    if (HttpContext.Current.Request.QueryString["cache"] != null)
                    {
                        cacheDuration = System.Int32.Parse(HttpContext.Current.Request.QueryString["cache"]);
                    }
                    // The query runs again when nothing is cached under the key, when the duration
                    // is exactly 0, or when the reset button was clicked. A negative duration
                    // still reads an existing entry but never stores a new one.
                    if (HttpContext.Current.Cache[cacheKey] == null || cacheDuration == 0 || owner.resetCacheClicked)
                    {
                        // A reset clears the entry before querying. If the query then fails and
                        // the method returns, the stale table is already gone.
                        if (owner.resetCacheClicked && HttpContext.Current.Cache[cacheKey] != null)
                        {
                            HttpContext.Current.Cache.Remove(cacheKey);
                            if (owner.trace) { owner.debugLog += "<br>Cache manually removed"; }
                        }
                        try
                        {
                            owner.LogEvent("SiteDataQuery..");
                            // GetSiteData runs the configured SPSiteDataQuery across the webs
                            // below this web and returns one DataTable row per matching item. It
                            // includes the WebId and ListId columns that the row loop uses to
                            // reopen each item's web and list.
                            siteData = web.GetSiteData(State.query);
                            if (owner.trace) { owner.debugLog += "<li>Rows found=" + siteData.Rows.Count; }
                            owner.LogEvent("Rows found=" + siteData.Rows.Count);
                            // Only a positive duration stores the result. The cache holds this
                            // same DataTable instance, so the date columns and values added
                            // further down are also present the next time it is read from the
                            // cache.
                            if (cacheDuration > 0)
                            {
                                // Uses an absolute expiry of now plus cacheDuration minutes and no
                                // sliding expiration, so reads do not extend the entry's lifetime.
                                HttpContext.Current.Cache.Insert(cacheKey, siteData,
                                    null,
                                    System.DateTime.Now.AddMinutes(cacheDuration),
                                    System.TimeSpan.Zero);
                                if (owner.trace) { owner.debugLog += "<br>Data added to cache.."; }
                            }
                            else if (HttpContext.Current.Cache[cacheKey] != null) 
                            {
                                // With caching off, any leftover entry is dropped so a later
                                // request with a positive duration does not serve old data.
                                HttpContext.Current.Cache.Remove(cacheKey);
                                if (owner.trace) { owner.debugLog += "<br>Cache removed"; }
                            }
                        }
                        catch (Exception ex)
                        {
                            // On failure, only the message reaches the page through
                            // Settings.writer. The stack trace goes to the event log and, when
                            // tracing, to debugLog. Nothing else is rendered by this method.
                            owner.LogEvent(ex.StackTrace);
                            Settings.writer.Write("GetSiteData Error: " + ex.Message);
                            if (owner.trace) { owner.debugLog += "<br>" + ex.StackTrace; }
                            return;
                        }
                    }
                    else
                    {
                        if (owner.trace) { owner.debugLog += "<br>fetching Data from cache  using " + cacheKey; }
                        // Entries under this key are stored above as DataTable, so the cast
                        // matches what this method inserts.
                        siteData = (DataTable)(HttpContext.Current.Cache[cacheKey]);
                    }

                    // For each configured date column X, a DateTime column named X + "2" is added.
                    // For example, "PublishedDate" gets "PublishedDate2". The Contains check
                    // matters because a table read back from the cache already carries these
                    // columns from an earlier request, and adding a column twice would throw.
                    for (int a = 0; a < State.dateColumns.Count; a++)
                    {
                        if (owner.trace) { owner.debugLog += "<li>adding Date Column:" + State.dateColumns[a]; }
                        if (!siteData.Columns.Contains(State.dateColumns[a] + "2"))
                        {
                            DataColumn dcID = new DataColumn();
                            // Type.GetType with this name yields the DateTime type, so the new
                            // column holds DateTime values that the row filter can compare
                            // chronologically.
                            dcID.DataType = System.Type.GetType("System.DateTime");
                            dcID.ColumnName = State.dateColumns[a] + "2"; siteData.Columns.Add(dcID);

                            if (owner.trace) { owner.debugLog += " ..added"; }
                        }
                    }

                    //DataView
                    State.dataView = new DataView(siteData);

                    //look for date columns in statement - datestamp2 is loaded by copying values from datestamp if exists
                    if (owner.trace) { owner.debugLog += "<li>Nbr. of rows returned=" + siteData.Rows.Count; }
                    // A new DataView is wrapped around the table before this loop, and this loop
                    // fills the X2 cells. Each row's columns are matched by Caption against the
                    // configured date names. Caption defaults to the column name. The work grows
                    // with rows times columns times date columns. No RowFilter is set yet, so
                    // every row of the table is visited here.
                    foreach (DataRowView dr in State.dataView)
                    {
                        foreach (DataColumn col in dr.Row.Table.Columns)
                        {
                            string cName = col.Caption;
                            for (int d = 0; d < State.dateColumns.Count; d++)
                            {
                                if (cName == State.dateColumns[d].ToString())
                                {
                                    if (owner.trace) { owner.debugLog += "<br>Date Filter:" + cName; }
                                    try
                                    {
                                        // Empty cells are skipped and their X2 cell stays DBNull.
                                        if (!String.IsNullOrEmpty(dr[cName].ToString()))
                                        {
                                            string datt = dr[cName].ToString();
                                            // Lookup-style values come as "id;#text", so
                                            // everything up to and including the first ";#" is
                                            // dropped. For example, "12;#<date text>" becomes
                                            // "<date text>".
                                            if (datt.Contains(";#"))
                                            {
                                                int dpos = datt.IndexOf(";#");
                                                datt = datt.Substring(dpos + 2);
                                            }
                                            // DateTime.Parse uses the thread's current culture. A
                                            // value that does not parse is reported in owner.html,
                                            // and that row keeps an empty X2 cell while the loop
                                            // continues.
                                            DateTime sDat = DateTime.Parse(datt);
                                            dr[cName + "2"] = sDat;
                                        }
                                    }
                                    catch (Exception ex) { owner.html += "<br>Date Column Error: " + ex.Message; }
                                }
                            }
                        }
                    }

                    // The configured filter is written against the original date column names.
                    // Every occurrence of each name is rewritten to its "2" twin, so expressions
                    // compare the parsed DateTime values instead of text. For example,
                    // "PublishedDate > #...#" becomes "PublishedDate2 > #...#".
                    if (!String.IsNullOrEmpty(State.propertyFilter))
                    {
                        string mylitfilter = State.propertyFilter;
                        for (int a = 0; a < State.dateColumns.Count; a++)
                        {
                            string dateColumnName = State.dateColumns[a].ToString();
                            if (owner.trace) { owner.debugLog += "<br>DateColumn=" + dateColumnName; }
                            mylitfilter = mylitfilter.Replace(dateColumnName, dateColumnName + "2");
                        }
                        if (mylitfilter.Contains("{"))
                        {
                            // "{today}" is the only placeholder replaced. It becomes a DataColumn
                            // expression date literal such as #MM/dd/yyyy#, formatted with the
                            // invariant culture that those literals are read with.
                            mylitfilter = mylitfilter.Replace("{today}", "#" + System.DateTime.Today.ToString("d", CultureInfo.InvariantCulture) + "#");
                        }
                        if (owner.trace) { owner.debugLog += "<li>Property Filter=" + mylitfilter; }
                        // An invalid expression makes the RowFilter setter throw. No try is around
                        // it here, so the exception leaves the method before any row is rendered.
                        State.dataView.RowFilter = mylitfilter;
                    }
                    // entryCount counts rendered entries on the current page and is compared with
                    // pageSize. lasttitle holds the previous web title so tab mode knows when a
                    // new blog starts. webCount is the number of tabs created so far and indexes
                    // State.blogDivs.
                    int entryCount = 0;
                    string lasttitle = "";
                    int webCount = 0;
                    owner.LogEvent("processing rows..");

                    // Rows are visited in the view's order. No Sort is set on the new view, so
                    // this is the order of the rows in the returned table. Each row is handled
                    // inside its own try, so one bad item does not stop the loop.
                    foreach (DataRowView dr in State.dataView)
                    {
                        try
                        {
                            // WebId holds the item's web GUID as text. The web opened from it is
                            // disposed at the end of each row's iteration.
                            using ( var dvWeb = State.mySite.OpenWeb(new Guid(dr["WebId"].ToString())) )
                            {
                                owner.LogEvent("processing row:");
                                // isListAuthor and newItemURL are overwritten for every row that
                                // gets this far, so after the loop they describe the list of the
                                // last such row.
                                SPList dvList = dvWeb.Lists[new Guid(dr["ListId"].ToString())];
                                State.isListAuthor = dvList.DoesUserHavePermissions(SPBasePermissions.AddListItems);
                                // The form Url is relative to the web, so joining it to the web's
                                // absolute URL with "/" gives an absolute new-item link.
                                State.newItemURL = dvWeb.Url + "/" + dvList.Forms[PAGETYPE.PAGE_NEWFORM].Url;
                                if (owner.trace) { owner.debugLog += "<li style='border-top:1px solid gray'>finding " + dvList.ParentWebUrl + " ID=" + dr["ID"].ToString(); }
                                owner.LogEvent(dvList.ParentWebUrl);

                                //check for duplicates
                                bool duplicate = false;
                                // Counts the posts from the same blog web that were already
                                // accepted. State.Blogs gains one entry per accepted post further
                                // down. Once the count reaches nbrItemsPerList, this row is a
                                // duplicate. For example, with a limit of 2 and "/blogs/a" listed
                                // twice, a third post from /blogs/a is dropped. A limit of 0 acts
                                // like 1, because the check comes after the increment.
                                int nbrDupes = 0;
                                for (int a = 0; a < State.Blogs.Count; a++)
                                {
                                    if (dvList.ParentWebUrl == (string)State.Blogs[a])
                                    {
                                        nbrDupes++;
                                        if (nbrDupes >= Settings.nbrItemsPerList)
                                        {
                                            if (owner.trace) { owner.debugLog += "<br>duplicate found"; }
                                            duplicate = true;
                                            break;
                                        }
                                    }
                                }

                                // Without an include list every post starts as included. With one,
                                // a post starts as excluded and must be switched back on by an
                                // entry.
                                bool includePost = !State.hasIncludes;
                                if (State.hasIncludes)
                                {
                                    // The web URL is lower-cased but the entries are not, so
                                    // entries must be in lower case to match. Entries are compared
                                    // against the URL with a leading "/" added.
                                    string curWeb = dvList.ParentWebUrl.ToLower();
                                    for (int a = 0; a < State.includes.Length; a++)
                                    {
                                        // Trims the entries in place inside State.includes. This
                                        // runs again for every row, which has no further effect
                                        // after the first trim.
                                        State.includes[a] = State.includes[a].Trim();
                                        if (owner.trace) { owner.debugLog += "<br>checking " + curWeb + " - " + State.includes[a]; }
                                        // A "!" entry excludes a web. A match stops the loop with
                                        // the post excluded, while a non-match switches the post
                                        // on and the loop goes on. A plain entry that matches
                                        // includes the post and stops the loop. For example, with
                                        // ["!blogs/a"], a post from "/blogs/b" is kept and one
                                        // from "/blogs/a" is dropped. With ["blogs/a","blogs/c"],
                                        // a post from "/blogs/b" stays excluded.
                                        if (State.includes[a].StartsWith("!"))
                                        {
                                            if (curWeb == "/" + State.includes[a].Substring(1))
                                            {
                                                if (owner.trace) { owner.debugLog += " ..excluding"; }
                                                includePost = false;
                                                break;
                                            }
                                            else includePost = true;
                                        }
                                        else if (curWeb == "/" + State.includes[a])
                                        {
                                            includePost = true;
                                            break;
                                        }
                                        if (owner.trace) { owner.debugLog += " ..skipping"; }
                                    }
                                }
                                if (owner.trace) { owner.debugLog += "|Date=" + dr[Settings.dateField].ToString(); }
                                // The publish date comes from the Settings.dateField column. It is
                                // parsed with the configured culture when one is set, otherwise
                                // with the thread culture. A value that does not parse throws into
                                // the row's catch.
                                DateTime postDate;
                                if (!String.IsNullOrEmpty(Settings.culture))
                                {
                                    CultureInfo ci = new CultureInfo(Settings.culture);
                                    postDate = DateTime.Parse(dr[Settings.dateField].ToString(), ci);
                                }
                                else postDate = DateTime.Parse(dr[Settings.dateField].ToString());
                                // GetServerNow's result is passed through the web's regional
                                // TimeZone.UTCToLocalTime. The result, utcNow3, is the reference
                                // "now" for the future-post check and for the relative date texts
                                // in the footer and comments.
                                DateTime utcNow1 = SPUtility.GetServerNow(dvWeb);
                                DateTime utcNow3 = dvWeb.RegionalSettings.TimeZone.UTCToLocalTime(utcNow1);
                                if (owner.trace) { owner.debugLog += "<br>PubDate=" + postDate.ToString() + "|" + System.DateTime.Now.ToString() + "|utcdate=" + utcNow3; }
                                // Posts dated after that reference time are hidden until their
                                // date arrives.
                                if (postDate > utcNow3)
                                {
                                    includePost = false;
                                    if (owner.trace) { owner.debugLog += "..future post"; }
                                }
                                else if (owner._Expires > 0 && postDate.AddDays(owner._Expires) < System.DateTime.Today)
                                {
                                    // Expiry uses the server's local DateTime.Today. For example,
                                    // with _Expires at 30, a post dated 40 days ago fails because
                                    // its date plus 30 days is before today. An _Expires of 0 or
                                    // less turns the check off.
                                    includePost = false;
                                    if (owner.trace) { owner.debugLog += "..expired post"; }
                                }

                                // The connected date filter is checked again here only when
                                // caching is on. The connected value in owner.myConnField must
                                // parse as a date. Posts are then kept from that moment up to, but
                                // not including, one month later. For example, the 1st of a month
                                // keeps that calendar month. A value that does not parse leaves
                                // the post unfiltered.
                                if (State.usesConnectedDateFilter && cacheDuration > 0)
                                {
                                    //if there is cacheDuration>0 and we can parse the connectedDateFilterURL, we have to make certain manually
                                    if (includePost)
                                    {
                                        DateTime connDate;
                                        if (DateTime.TryParse(owner.myConnField, out connDate))
                                        {
                                            if ((postDate < connDate) || (postDate >= connDate.AddMonths(+1)))
                                            {
                                                includePost = false;
                                                if (owner.trace) { owner.debugLog += "<br>ConnDate excluding.."; }
                                            }
                                        }
                                    }
                                }

                                // Hides an item with ID "1" whose Created and Modified texts are
                                // identical, meaning the first item of the list that has never
                                // been edited. Both values are compared as strings.
                                if (Settings.suppressDefaultPosts)
                                {
                                    if (owner.trace) { owner.debugLog += "<li>" + dr["Created"] + ";" + dr["Modified"]; }
                                    if (dr["Created"].ToString() == dr["Modified"].ToString() && dr["ID"].ToString() == "1")
                                    {
                                        includePost = false;
                                    }
                                }

                                // With checkBlogAccess on, the user of the current request context
                                // must have ViewListItems on the post's list. This is checked
                                // separately from the AddListItems test above, which uses the
                                // list's own context.
                                bool hasBlogAccess = true;
                                if (Settings.checkBlogAccess)
                                {
                                    hasBlogAccess = dvList.DoesUserHavePermissions(SPContext.Current.Web.CurrentUser, SPBasePermissions.ViewListItems);
                                }

                                // A post is rendered only if it is not a duplicate, still
                                // included, and accessible. The category filter is applied later,
                                // after rendering.
                                if (!duplicate)
                                {
                                    if (includePost)
                                    {
                                        if (hasBlogAccess)
                                        {
                                            if (owner.trace) { owner.debugLog += " ..adding"; }
                                            // The blog is recorded before the paging and category
                                            // checks, so posts skipped for paging or rejected by
                                            // category still count toward the per-blog limit.
                                            State.Blogs.Add(dvList.ParentWebUrl);

                                            // In tab mode, a change of blog clears the top border
                                            // style, so the first entry of each tab has no
                                            // separator line.
                                            if (owner._Tabs && dvList.ParentWeb.Title != lasttitle) { State.topline = ""; }

                                            // Paging applies only when a single site collection is
                                            // rolled up. pageNbr is zero-based: rows whose running
                                            // count is below pageNbr*pageSize are skipped, and
                                            // once pageSize entries are rendered the remaining
                                            // rows are only counted. For example, with pageSize 10
                                            // and pageNbr 1, count 0–9 are skipped and the next
                                            // ten are rendered. State.count finally holds the
                                            // number of eligible rows.
                                            if (owner.paging && !State.multipleSiteCollections)
                                            {
                                                if (owner.trace) { owner.debugLog += "<br>paging check=" + State.count + "/" + owner.pageNbr + "/" + entryCount; }
                                                if (State.count < (owner.pageNbr * owner.pageSize) || entryCount >= owner.pageSize)
                                                {
                                                    if (owner.trace)
                                                    {
                                                        if (entryCount >= owner.pageSize) { owner.debugLog += "<br>page size reached"; }
                                                        else { owner.debugLog += "<br>skipping page " + State.count; }
                                                    }
                                                    // Skipped rows still advance State.count, so the
                                                    // page window and the final total both count them.
                                                    // The continue also bypasses the nbrBlogItems break,
                                                    // so paging visits every row.
                                                    State.count++;
                                                    continue;
                                                }
                                            }

                                            // The detail URL starts from the list's display form.
                                            // That URL is relative to the web and is rewritten
                                            // step by step below, and the order of the steps
                                            // matters.
                                            string nID = dr["ID"].ToString();
                                            string mydst = dvList.Forms[PAGETYPE.PAGE_DISPLAYFORM].Url;
                                            if (owner.trace) { owner.debugLog += "<br>Detail page=" + mydst; }
                                            // A configured detail page replaces the file name
                                            // after the last "/". For example,
                                            // "Lists/Posts/Post.aspx" with "MyView.aspx" becomes
                                            // "Lists/Posts/MyView.aspx". A URL with no "/" after
                                            // its first character stays as it is.
                                            if (!String.IsNullOrEmpty(State.detailPage))
                                            {
                                                int lastSlash = mydst.LastIndexOf("/");
                                                if (lastSlash > 0)
                                                {
                                                    mydst = mydst.Substring(0, lastSlash + 1) + State.detailPage;
                                                }
                                            }
                                            // Renames a "/Posts/" path segment. For example,
                                            // "Lists/Posts/Post.aspx" with postListname "Articles"
                                            // becomes "Lists/Articles/Post.aspx".
                                            if (!String.IsNullOrEmpty(Settings.postListname)) { mydst = mydst.Replace("/Posts/", "/" + Settings.postListname + "/"); }
                                            // blogListname replaces the whole URL, discarding the
                                            // detail page and postListname rewrites made just
                                            // before. postBlogPage afterwards only acts on a URL
                                            // that contains "/ViewPost.aspx".
                                            if (!String.IsNullOrEmpty(Settings.blogListname)) { mydst = "Lists/" + Settings.blogListname + "/Post.aspx"; }
                                            if (!String.IsNullOrEmpty(Settings.postBlogPage)) { mydst = mydst.Replace("/ViewPost.aspx", "/" + Settings.postBlogPage + ".aspx"); }
                                            // ParentWebUrl is server-relative. The root "/"
                                            // becomes empty so the later joins do not produce a
                                            // double slash.
                                            string parentUrl = dvList.ParentWebUrl;
                                            if (parentUrl == "/") parentUrl = "";
                                            // For a remote collection, parentUrl is turned into an
                                            // absolute URL under siteCollection. A root web uses
                                            // siteCollection itself, and personal sites use the
                                            // web's own absolute Url.
                                            if (siteCollection != "current")
                                            {
                                                if (parentUrl == "") { parentUrl = siteCollection; }
                                                else
                                                {
                                                    if (owner.trace) { owner.debugLog += "<br>ParentURL=" + parentUrl; }
                                                    int persPos = siteCollection.IndexOf("/personal/");
                                                    if (persPos >= 0)
                                                    {
                                                        parentUrl = dvWeb.Url;
                                                        if (owner.trace) { owner.debugLog += "<br>ParentWebURL=" + parentUrl; }
                                                    }
                                                    else
                                                    {
                                                        // Removes overlap between the web's path and the
                                                        // collection path. For example, with a collection
                                                        // path of /sites/blogs and parentUrl
                                                        // "/sites/blogs/team", parentPath is "/sites/blogs".
                                                        // The collection ends with it, so parentUrl becomes
                                                        // "/team" and finally siteCollection + "/team".
                                                        int colpos = parentUrl.LastIndexOf("/");
                                                        if (colpos > 0)
                                                        {
                                                            string parentPath = parentUrl.Substring(0, colpos);
                                                            if (owner.trace) { owner.debugLog += "|" + parentPath; }
                                                            if (siteCollection.EndsWith(parentPath)) { parentUrl = parentUrl.Substring(colpos); }
                                                            if (owner.trace) { owner.debugLog += "|" + parentUrl; }
                                                        }
                                                        string sColl2 = siteCollection;
                                                        colpos = sColl2.IndexOf("//");
                                                        if (colpos > 0) { sColl2 = sColl2.Substring(colpos + 2); }
                                                        colpos = sColl2.IndexOf("/");
                                                        if (colpos > 0) { sColl2 = sColl2.Substring(colpos); }
                                                        if (owner.trace) { owner.debugLog += "|" + sColl2; }
                                                        // A web at the collection's root, such as
                                                        // "/sites/blogs", does not lose its prefix in the
                                                        // step above because "/sites" is not a suffix. The
                                                        // prefix is stripped here instead, leaving "", so
                                                        // the result is siteCollection alone.
                                                        if (parentUrl.ToLower().StartsWith(sColl2.ToLower())) { parentUrl = parentUrl.Substring(sColl2.Length); }
                                                        if (owner.trace) { owner.debugLog += "<br>parentUrl 2=" + parentUrl; }

                                                        parentUrl = siteCollection + parentUrl;
                                                    }
                                                }
                                            }
                                            string Aelink = "";
                                            // fullURL is what the on-page links use and may be
                                            // relative to the server. localDisplayUrl is always
                                            // built from the web's absolute Url and feeds the RSS
                                            // guid and link, so the feed carries absolute
                                            // addresses.
                                            string fullURL = parentUrl + "/" + mydst + "?ID=" + nID;
                                            string localDisplayUrl = dvWeb.Url + "/" + mydst + "?ID=" + nID;
                                            if (owner.trace) { owner.debugLog += "<br>Post URL=" + localDisplayUrl; }
                                            // A custom detail URL template replaces both URLs. It
                                            // supports {Title}, {yyyy}, {mm} and {dd}.
                                            if (!String.IsNullOrEmpty(Settings.customDetailUrl))
                                            {
                                                fullURL = Settings.customDetailUrl;
                                                if (fullURL.Contains("{Title}"))
                                                {
                                                    string myTit = dr["Title"].ToString();
                                                    // Turns the title into a slug. Double spaces, then
                                                    // single spaces, become hyphens, and "--" is
                                                    // collapsed. For example, "A - B" gives "A---B", and
                                                    // one collapse pass leaves "A--B". That is why the
                                                    // collapse is repeated after the mappings.
                                                    myTit = myTit.Replace("  ", "-");
                                                    myTit = myTit.Replace(" ", "-");
                                                    myTit = myTit.Replace("--", "-");
                                                    if (State.hasCksMappings)
                                                    {
                                                        // Each mapping reads "find=replace" and is split at
                                                        // its first "=". With a "regex:" prefix on the
                                                        // right-hand side, the rest is a pattern whose
                                                        // matches are removed from the slug, and the
                                                        // left-hand side is ignored. Otherwise a plain text
                                                        // replace is done. Entries with no "=", or one at
                                                        // position 0, are skipped.
                                                        for (int dd = 0; dd < State.cksMappings.Length; dd++)
                                                        {
                                                            string nextField = "";
                                                            string matchField = "";
                                                            int eqPos = State.cksMappings[dd].IndexOf("=");
                                                            if (eqPos > 0)
                                                            {
                                                                matchField = State.cksMappings[dd].Substring(eqPos + 1);
                                                                nextField = State.cksMappings[dd].Substring(0, eqPos);
                                                                if (matchField.StartsWith("regex:"))
                                                                {
                                                                    matchField = matchField.Substring(6);
                                                                    myTit = System.Text.RegularExpressions.Regex.Replace(myTit, matchField, string.Empty);
                                                                }
                                                                else myTit = myTit.Replace(nextField, matchField);
                                                            }
                                                        }
                                                    }
                                                    // A single Replace("--","-") pass works on
                                                    // non-overlapping pairs, so "A---B" becomes "A--B".
                                                    // Running it twice more reduces runs of up to about
                                                    // five hyphens to one.
                                                    myTit = myTit.Replace("--", "-");
                                                    myTit = myTit.Replace("--", "-");
                                                    if (owner.trace) { owner.debugLog += "<br>CKS mapped=" + myTit; }
                                                    // The slug is URL-encoded before insertion. The
                                                    // "%24percent" replacement then turns a "$percent"
                                                    // sequence, which encodes to "%24percent", back into
                                                    // a literal "%" in the final URL.
                                                    fullURL = fullURL.Replace("{Title}", SPEncode.UrlEncode(myTit));
                                                    fullURL = fullURL.Replace("%24percent", "%");
                                                }
                                                // The date placeholders come from the Created column
                                                // and are handled only when {yyyy} is present. A
                                                // template with {mm} or {dd} but no {yyyy} keeps
                                                // them as literal text. "MM" and "dd" are
                                                // zero-padded, so March gives "03".
                                                if (fullURL.Contains("{yyyy}"))
                                                {
                                                    DateTime dt1 = DateTime.Parse(dr["Created"].ToString());
                                                    fullURL = fullURL.Replace("{yyyy}", dt1.Year.ToString());
                                                    fullURL = fullURL.Replace("{mm}", String.Format("{0:MM}", dt1));
                                                    fullURL = fullURL.Replace("{dd}", String.Format("{0:dd}", dt1));
                                                }
                                                // With a custom URL, the RSS guid and link use the
                                                // same custom address.
                                                localDisplayUrl = fullURL;
                                                if (owner.trace) { owner.debugLog += "<br>Custom Detail URL=" + fullURL; }
                                            }
                                            // The link markup is chosen in order of precedence: a
                                            // script template (AEBLDetailLink), then a modal
                                            // dialog popup, then a plain link to the custom URL,
                                            // and finally the default link with a Source parameter
                                            // pointing back to this page.
                                            if (!String.IsNullOrEmpty(State.AEBLDetailLink))
                                            {
                                                Aelink = "<a class=AEBLlink href='#' onclick=\"" + State.AEBLDetailLink + "\">";
                                                // The title is encoded for a script string literal
                                                // first and then for HTML, because it ends up inside
                                                // an HTML attribute that holds script.
                                                Aelink = Aelink.Replace("{Title}", SPHttpUtility.HtmlEncode(SPHttpUtility.EcmaScriptStringLiteralEncode(dr["Title"].ToString())));
                                                Aelink = Aelink.Replace("{Url}", fullURL);
                                            }
                                            else if (State.detailViewPopup)
                                            {
                                                string dvURL = "href='#'";
                                                // In tile mode the popup anchor gets a pointer
                                                // cursor style instead of href='#'.
                                                if (owner.isTile) { dvURL = " style='cursor:pointer'"; }
                                                Aelink = "<a class=AEBLlink onclick=\"javascript:function tdql1(){SP.UI.ModalDialog.showModalDialog({url:'" + fullURL + "', title:'" + Settings.popupTitle + "'})}tdql1();\" " + dvURL + ">";
                                            }
                                            else if (!String.IsNullOrEmpty(Settings.customDetailUrl))
                                            {
                                                // The custom URL gets no "&Source=" parameter. The
                                                // default link below appends it to the "?ID=" query.
                                                Aelink = "<a class=AEBLlink target='_top' href='" + fullURL + "'>";
                                            }
                                            else Aelink = "<a class=AEBLlink target='_top' href='" + fullURL + "&Source=" + State.pageUrl + "'>";
                                            string newFlag = "";
                                            string newFlagClass = "";
                                            // The "new" marker is shown while the publish date
                                            // plus newFlagDays is today or later. For example,
                                            // with newFlagDays 2, a post from yesterday is flagged
                                            // and one from three days ago is not.
                                            if (owner._NewFlag && postDate.AddDays(Settings.newFlagDays) >= System.DateTime.Today)
                                            {
                                                newFlag = "<img src='/_layouts/" + State.currentLCID + "/images/new.gif' alt='New' title='New' class='ms-newgif' />";
                                                newFlagClass = " AEBLitemtitlenew";
                                            }
                                            // Opens the RSS item for this post. It is closed after
                                            // the table row is finished, so every accepted post
                                            // adds exactly one item.
                                            State.rss += "<item>" + System.Environment.NewLine;
                                            State.rss += "<title>" + SPHttpUtility.HtmlEncode(dr["Title"].ToString()) + "</title>" + System.Environment.NewLine;
                                            State.rss += "<guid isPermaLink=\"true\">" + localDisplayUrl + "</guid>" + System.Environment.NewLine;
                                            State.rss += "<link>" + localDisplayUrl + "</link>" + System.Environment.NewLine;
                                            // The title is HTML-encoded and wrapped in the chosen
                                            // link. Tags that do not start with "h" get a trailing
                                            // <br/>, so the body starts on its own line. Heading
                                            // tags already break the line.
                                            string myTitle = Aelink + "<" + Settings.titleTag + " class='AEBLitemtitle" + newFlagClass + "' style='" + Settings.titleStyle + "'>" + SPHttpUtility.HtmlEncode(dr["Title"].ToString()) + "</" + Settings.titleTag + "></a>" + newFlag;
                                            if (!Settings.titleTag.ToLower().StartsWith("h")) { myTitle += "<br/>"; }


                                            // Non-breaking space entities become spaces and one
                                            // pass turns double spaces into single ones, so the
                                            // later split on spaces gives fewer empty words.
                                            string bodyText = dr[Settings.bodyField].ToString();
                                            bodyText = bodyText.Replace("&nbsp;", " ");
                                            bodyText = bodyText.Replace("  ", " ");
                                            // fImage, fAlt and fLink describe the first <img> in
                                            // the raw body. They are used when the first body
                                            // image is shown as the entry's picture.
                                            string fImage = "";
                                            string fAlt = "";
                                            string fLink = "";
                                            int imgPos = bodyText.IndexOf("<img");
                                            if (imgPos >= 0)
                                            {
                                                // Attribute offsets assume a quoted value. "src=" is
                                                // 4 characters plus one quote, so the value starts 5
                                                // characters after the match and ends at the next
                                                // double quote. For <img src="/a.png">, this gives
                                                // "/a.png". The search starts after the first "<img"
                                                // but does not stop at that tag's ">".
                                                int srcPos = bodyText.IndexOf("src=", imgPos + 4);
                                                int srcPos2;
                                                if (srcPos > 0)
                                                {
                                                    srcPos2 = bodyText.IndexOf("\"", srcPos + 5);
                                                    fImage = bodyText.Substring(srcPos + 5, srcPos2 - srcPos - 5);
                                                }
                                                srcPos = bodyText.IndexOf("alt=", imgPos + 4);
                                                if (srcPos > 0)
                                                {
                                                    srcPos2 = bodyText.IndexOf("\"", srcPos + 5);
                                                    fAlt = bodyText.Substring(srcPos + 5, srcPos2 - srcPos - 5);
                                                    // Single quotes are removed from the alt text
                                                    // because it is written into single-quoted alt and
                                                    // title attributes later.
                                                    fAlt = fAlt.Trim().Replace("'", "");
                                                }
                                                // The image counts as linked when its tag is
                                                // directly followed by "</a>". The nearest " href="
                                                // before the image then supplies the link. Its value
                                                // starts 7 characters in, after the leading space,
                                                // "href=" and the quote.
                                                srcPos = bodyText.IndexOf(">", imgPos + 1);
                                                if (bodyText.Substring(srcPos + 1).StartsWith("</a>"))
                                                {
                                                    if (owner.trace) { owner.debugLog += "<br>img is linked:"; }
                                                    int linkPos = bodyText.LastIndexOf(" href=", imgPos);
                                                    if (linkPos > 0)
                                                    {
                                                        srcPos2 = bodyText.IndexOf("\"", linkPos + 7);
                                                        fLink = bodyText.Substring(linkPos + 7, srcPos2 - linkPos - 7);
                                                        if (owner.trace) { owner.debugLog += fLink; }
                                                    }
                                                }
                                            }
                                            // With a word limit of 0 and no "more" text, the body
                                            // is dropped and the entry shows only title, picture
                                            // and footer.
                                            if (State.more == 0 && State.moreText == "") bodyText = "";
                                            else
                                            {
                                                // Removes <style> blocks, at most 9 of them, which
                                                // keeps the loop finite. A block with no closing tag
                                                // is left in place.
                                                for (int c = 0; bodyText.Contains("<style") && c < 9; c++)
                                                {
                                                    int styleStart = bodyText.IndexOf("<style");
                                                    int styleEnd = bodyText.IndexOf("</style>");
                                                    if (styleEnd > 0)
                                                    {
                                                        bodyText = bodyText.Substring(0, styleStart) + bodyText.Substring(styleEnd + 8);
                                                    }
                                                }
                                                // bodyText2 is the plain text with every tag removed
                                                // by the regex. It is used for counting words
                                                // whether or not HTML is kept in the output.
                                                string bodyText2 = Regex.Replace(bodyText, @"<[^>]*>", String.Empty);
                                                if (owner._SuppressHtml)
                                                {
                                                    bodyText = bodyText2;
                                                }
                                                else
                                                {
                                                    // Every "<img " in the kept HTML gets the
                                                    // AEBlogImage class so all inline images can be
                                                    // styled together.
                                                    imgPos = bodyText.IndexOf("<img");
                                                    if (owner.trace) { owner.debugLog += "<br>Check body for embedded IMG=" + imgPos; }
                                                    if (imgPos >= 0) { bodyText = bodyText.Replace("<img ", "<img class=AEBlogImage "); }

                                                    // When the first image is shown as the entry
                                                    // picture, its tag is removed from the body so it
                                                    // does not appear twice. imgPos still points at the
                                                    // tag, because the class was inserted after the
                                                    // "<img " text.
                                                    if (State.extractImage && imgPos >= 0)
                                                    {
                                                        int gtPos = bodyText.IndexOf(">", imgPos + 5);
                                                        if (owner.trace) { owner.debugLog += "<br>removing embedded IMG=" + gtPos; }
                                                        if (gtPos > 0) { bodyText = bodyText.Substring(0, imgPos) + bodyText.Substring(gtPos + 1); }
                                                    }
                                                    else if (!String.IsNullOrEmpty(siteCollection) && siteCollection != "current" && imgPos >= 0)
                                                    {
                                                        // For a remote collection, the first image's
                                                        // relative src is made absolute under
                                                        // siteCollection. Replace changes every occurrence
                                                        // of that exact URL string in the body. For example,
                                                        // with a collection path of /sites/blogs,
                                                        // "/sites/blogs/team/a.png" becomes siteCollection +
                                                        // "/team/a.png".
                                                        imgPos = bodyText.IndexOf("src=", imgPos + 1);
                                                        if (imgPos > 0)
                                                        {
                                                            int imgPos2 = bodyText.IndexOf("\"", imgPos + 5);
                                                            string imgUrl = bodyText.Substring(imgPos + 5, imgPos2 - imgPos - 5);
                                                            if (owner.trace) { owner.debugLog += "<br>embedded IMG URL=" + imgUrl; }
                                                            if (!imgUrl.StartsWith("http"))
                                                            {
                                                                string sColl2 = siteCollection;
                                                                int colpos = sColl2.IndexOf("//");
                                                                if (colpos > 0) { sColl2 = sColl2.Substring(colpos + 2); }
                                                                colpos = sColl2.IndexOf("/");
                                                                if (colpos > 0) { sColl2 = sColl2.Substring(colpos); }
                                                                string relativeUrl = imgUrl;
                                                                if (imgUrl.ToLower().StartsWith(sColl2.ToLower())) { relativeUrl = imgUrl.Substring(sColl2.Length); }
                                                                if (owner.trace) { owner.debugLog += "<br>embedded IMG URL 2=" + siteCollection + relativeUrl; }


                                                                bodyText = bodyText.Replace(imgUrl, siteCollection + relativeUrl);
                                                            }
                                                        }
                                                    }
                                                    // Rewrites the first <a href> the same way. Its
                                                    // value starts 6 characters after the match, "href="
                                                    // plus the quote. Only values that do not start with
                                                    // "http" are changed.
                                                    imgPos = bodyText.IndexOf("<a ");
                                                    if (owner.trace) { owner.debugLog += "<br>Check body for embedded link=" + imgPos; }
                                                    if (!String.IsNullOrEmpty(siteCollection) && siteCollection != "current" && imgPos >= 0)
                                                    {
                                                        imgPos = bodyText.IndexOf("href=", imgPos + 1);
                                                        if (imgPos > 0)
                                                        {
                                                            int imgPos2 = bodyText.IndexOf("\"", imgPos + 6);
                                                            string imgUrl = bodyText.Substring(imgPos + 6, imgPos2 - imgPos - 6);
                                                            if (owner.trace) { owner.debugLog += "<br>embedded link=" + imgUrl; }
                                                            if (!imgUrl.StartsWith("http"))
                                                            {
                                                                string sColl2 = siteCollection;
                                                                int colpos = sColl2.IndexOf("//");
                                                                if (colpos > 0) { sColl2 = sColl2.Substring(colpos + 2); }
                                                                colpos = sColl2.IndexOf("/");
                                                                if (colpos > 0) { sColl2 = sColl2.Substring(colpos); }
                                                                string relativeUrl = imgUrl;
                                                                if (imgUrl.ToLower().StartsWith(sColl2.ToLower())) { relativeUrl = imgUrl.Substring(sColl2.Length); }
                                                                if (owner.trace) { owner.debugLog += "<br>embedded link 2=" + siteCollection + relativeUrl; }

                                                                bodyText = bodyText.Replace(imgUrl, siteCollection + relativeUrl);
                                                            }
                                                        }
                                                    }
                                                }

                                                // Words are counted by splitting the plain text on
                                                // single spaces. The word limit applies only when
                                                // the text has more words than State.more.
                                                string[] bodys = bodyText2.Split(' ');
                                                if (bodys.Length > State.more && owner._SuppressHtml)
                                                {
                                                    // In plain-text mode the first State.more words are
                                                    // joined again with single spaces. For example, with
                                                    // a limit of 3, "one two three four" becomes "one
                                                    // two three" followed by "... " and the "more" link.
                                                    bodyText = "";
                                                    for (int e = 0; e < State.more; e++)
                                                    {
                                                        bodyText += bodys[e];
                                                        if (e < State.more - 1) { bodyText += " "; }
                                                    }
                                                    // A zero-width space after every "/" lets long paths
                                                    // wrap in narrow columns.
                                                    if (owner._SuppressHtml) { bodyText = bodyText.Replace("/", "/&#8203;"); }
                                                    bodyText += "... <span class=AEBlogmore style='white-space: nowrap'>" + Aelink + State.moreText + "</a></span>";
                                                }
                                                else if (bodys.Length > State.more && !owner.SuppressHtml)
                                                {
                                                    // When HTML is kept, the character length of the
                                                    // first State.more plain words is passed with the
                                                    // HTML body to owner.TruncateHtml. For example, with
                                                    // a limit of 2, "Hello big world" gives "Hello big",
                                                    // so 9 is passed. A limit of 0 leaves sbody empty,
                                                    // so only the "more" link is shown.
                                                    string sbody = "";
                                                    if (State.more > 0)
                                                    {
                                                        string bodyPart = "";
                                                        for (int e = 0; e < State.more; e++)
                                                        {
                                                            bodyPart += bodys[e];
                                                            if (e < State.more - 1) { bodyPart += " "; }
                                                        }
                                                        sbody = owner.TruncateHtml(bodyText, bodyPart.Length);
                                                    }
                                                    if (owner._SuppressHtml) { bodyText = bodyText.Replace("/", "/&#8203;"); }
                                                    bodyText = sbody + "<span class=AEBlogmore style='white-space: nowrap'>" + Aelink + State.moreText + "</a></span>";
                                                }
                                                else
                                                {
                                                    if (owner._SuppressHtml) { bodyText = bodyText.Replace("/", "/&#8203;"); }
                                                }
                                            }
                                            //RSS efforts
                                            State.rss += "<description><![CDATA[" + bodyText + "]]></description>" + System.Environment.NewLine;

                                            // The author column is read as "id;#name". Splitting
                                            // on ';' gives ["12", "#Display Name"]. The number is
                                            // the user ID used for the lookups below, and the name
                                            // drops its leading "#" and is HTML-encoded. A value
                                            // without ';' makes the index access throw into the
                                            // row's catch.
                                            string author = dr[Settings.author].ToString();
                                            if (owner.trace) { owner.debugLog += "<br>Author=" + author; }
                                            string[] sauth1 = author.Split(';');
                                            int userID = int.Parse(sauth1[0]);
                                            string authorName = SPHttpUtility.HtmlEncode(sauth1[1].Substring(1));
                                            string email = "";
                                            string account="";

                                            // Layout "1" puts the title in a two-column header
                                            // cell that contains a [footer] placeholder, filled
                                            // after the footer is built. Layout "2" puts the title
                                            // in a row of its own. Other layouts add no title row
                                            // here.
                                            string dst = "<tr class=AEBlogTitle>";

                                            switch (Settings.blogLayout)
                                            {
                                                case "1":
                                                    dst += "<td colspan=2>" + myTitle + "[footer]</td></tr><tr class=AEBlogCell>";
                                                    break;
                                                case "2":
                                                    dst += "<td>" + myTitle + "</td></tr><tr class=AEBlogCell>";
                                                    break;
                                            }
                                            string categoryHtml = "";
                                            string catLine = "";
                                            Boolean categoryOK = true;
                                            // The list item itself is loaded by ID whenever
                                            // categories are shown or drive the picture, and the
                                            // category field is read from that item.
                                            if (Settings.showCategory || State.catPicture)
                                            {
                                                SPListItem postItem = dvList.Items.GetItemById(int.Parse(nID));
                                                if (postItem[Settings.categoryField] != null)
                                                {
                                                    try
                                                    {
                                                        catLine = postItem[Settings.categoryField].ToString();
                                                        // The encoded text of the field value is the default
                                                        // display. Multi-value lookups replace it below with
                                                        // a list built from the single values.
                                                        categoryHtml = SPHttpUtility.HtmlEncode(catLine);
                                                        if (postItem.Fields.GetFieldByInternalName(Settings.categoryField).Type == SPFieldType.Lookup)
                                                        {
                                                            if (owner.trace) { owner.debugLog += "<br>Category Lookup:" + categoryHtml; }
                                                            if (!String.IsNullOrEmpty(categoryHtml))
                                                            {
                                                                if (postItem[Settings.categoryField] is SPFieldLookupValueCollection)
                                                                {
                                                                    categoryHtml = "";
                                                                    string ctList = "";
                                                                    // With linkCategory, the lookup field's target list
                                                                    // is resolved to its title. Each category then links
                                                                    // to Category.aspx under parentUrl +
                                                                    // "/Lists/<title>".
                                                                    if (Settings.linkCategory)
                                                                    {
                                                                        SPFieldLookup lookupField = (dvList.Fields.GetFieldByInternalName(Settings.categoryField) as SPFieldLookup);
                                                                        ctList = lookupField.LookupList;
                                                                        Guid ctListid = new Guid(ctList);
                                                                        ctList = dvWeb.Lists.GetList(ctListid, true).Title;
                                                                        if (owner.trace) { owner.debugLog += "|" + ctList; }
                                                                    }
                                                                    // With the extra category check, a post starts as
                                                                    // rejected. The loop below can only switch it back
                                                                    // on, so one qualifying value is enough.
                                                                    if (extraCatCheck)
                                                                    {
                                                                        categoryOK = false;
                                                                    }
                                                                    foreach (SPFieldLookupValue clValue in (List<SPFieldLookupValue>)postItem[Settings.categoryField])
                                                                    {
                                                                        // Categories are compared in lower case. An included
                                                                        // category passes when a value equals it. A "!"
                                                                        // category passes as soon as any value differs from
                                                                        // it. For example, with ["!news"], values
                                                                        // ["news","tech"] pass because of "tech", while
                                                                        // ["news"] alone fails.
                                                                        if (owner.filteredByCats && extraCatCheck)
                                                                        {
                                                                            for (int e = 0; e < owner.cats.Length; e++)
                                                                            {
                                                                                string curCat = owner.cats[e].ToLower();
                                                                                if (owner.trace) { owner.debugLog += "|" + curCat; }
                                                                                if (curCat.StartsWith("!"))
                                                                                {
                                                                                    if (owner.trace) { owner.debugLog += "..exclude check"; }
                                                                                    if (clValue.LookupValue.ToLower() != curCat.Substring(1))
                                                                                    {
                                                                                        categoryOK = true;
                                                                                    }
                                                                                }
                                                                                else if (clValue.LookupValue.ToLower() == curCat)
                                                                                {
                                                                                    categoryOK = true;
                                                                                }

                                                                            }
                                                                        }
                                                                        // catLine is left holding the last value of the
                                                                        // loop, and the category-based picture below uses
                                                                        // it.
                                                                        if (!String.IsNullOrEmpty(categoryHtml)) { categoryHtml += ", "; }
                                                                        catLine = clValue.LookupValue;
                                                                        if (Settings.linkCategory)
                                                                        {
                                                                            // Apostrophes in the name become %27 so they do not
                                                                            // end the single-quoted href early.
                                                                            categoryHtml += "<a class=AEBlogLink href='" + parentUrl + "/Lists/" + ctList + "/Category.aspx?CategoryId=" + clValue.LookupId + "&Name=" + catLine.Replace("'", "%27") + "'>" + SPHttpUtility.HtmlEncode(catLine) + "</a>";
                                                                        }
                                                                        else categoryHtml += SPHttpUtility.HtmlEncode(catLine);
                                                                    }
                                                                }
                                                            }
                                                        }
                                                        if (!String.IsNullOrEmpty(categoryHtml))
                                                        {
                                                            // A single lookup value comes as "id;#text" and is
                                                            // cut to the text. For example, "4;#Tech" becomes
                                                            // "Tech".
                                                            int catPos = categoryHtml.IndexOf(";#");
                                                            if (catPos > 0) { categoryHtml = categoryHtml.Substring(catPos + 2); }
                                                            if (owner.trace) { owner.debugLog += "|" + categoryHtml; }
                                                        }
                                                        else if (owner.filteredByCats)
                                                        {
                                                            // With a category filter and no category text, any
                                                            // "!" entry lets the post through, so uncategorized
                                                            // posts pass exclusion filters.
                                                            for (int e = 0; e < owner.cats.Length; e++)
                                                            {
                                                                if (owner.cats[e].StartsWith("!")) { categoryOK = true; }
                                                            }
                                                        }
                                                    }
                                                    catch (Exception ex2)
                                                    {
                                                        // Category failures are reported on the page and in
                                                        // debugLog, and the post is still rendered.
                                                        owner.html += "<br>Category Error:" + ex2.Message;
                                                        owner.debugLog += "<br><font color=red>Category Error:" + ex2.Message + "</font><br>" + ex2.StackTrace;
                                                    }
                                                }
                                            }

                                            // thumb is the picture used by card and layout
                                            // templates. The sections below overwrite it in turn:
                                            // the picture column, then the extracted image, the
                                            // author photo and the blog logo.
                                            string thumb = "";
                                            string pictureCell = "";
                                            if (!String.IsNullOrEmpty(State.picColumn))
                                            {
                                                // Category pictures treat picColumn as a URL
                                                // template in which {Category} is replaced by the
                                                // encoded last category value. Without a category,
                                                // the default thumbnail is used.
                                                if (State.catPicture)
                                                {
                                                    if (!String.IsNullOrEmpty(categoryHtml))
                                                    {
                                                        //system is using Category based pictures
                                                        thumb = State.picColumn.Replace("{Category}", SPHttpUtility.HtmlEncode(catLine));
                                                    }
                                                    else thumb = State.defaultThumb;
                                                }
                                                else
                                                {
                                                    // A value read from a picture column falls back to
                                                    // the default thumbnail when it is empty.
                                                    thumb = dr[State.picColumn].ToString();
                                                    if (String.IsNullOrEmpty(thumb)) { thumb = State.defaultThumb; }
                                                    else if (State.picColumn == "PublishingRollupImage")
                                                    {
                                                        // Publishing rollup images hold HTML, so the src
                                                        // value is cut out of it. For example, <img alt=""
                                                        // src="/x.png"> gives "/x.png".
                                                        int imgpos = thumb.IndexOf("src=");
                                                        if (imgpos > 0)
                                                        {
                                                            thumb = thumb.Substring(imgpos + 5);
                                                            imgpos = thumb.IndexOf("\"");
                                                            if (imgpos > 0) thumb = thumb.Remove(imgpos);
                                                        }
                                                    }
                                                    else
                                                    {
                                                        // URL fields come as "url, description", so the text
                                                        // after the comma becomes the alt text. For example,
                                                        // "/img/a.png, Photo" gives "/img/a.png" with alt
                                                        // "Photo".
                                                        int commapos = thumb.IndexOf(",");
                                                        if (commapos >= 0)
                                                        {
                                                            fAlt = thumb.Substring(commapos + 1);
                                                            fAlt = fAlt.Trim().Replace("'", "");
                                                            thumb = thumb.Substring(0, commapos);
                                                        }
                                                    }
                                                }
                                                // Opens the picture cell when there is a thumbnail,
                                                // or whenever user pictures are turned off.
                                                if (!String.IsNullOrEmpty(thumb) || !owner._ShowUserPictures)
                                                {
                                                    dst += "<td class=AEBlogPicture valign=top style='" + State.topline + ";padding-right:10px'>";
                                                }
                                                if (!String.IsNullOrEmpty(thumb))
                                                {
                                                    // picturePath replaces the whole folder and keeps
                                                    // only "/file". For example, "/assets" with
                                                    // "/sites/a/img/p.png" gives "/assets/p.png".
                                                    if (!String.IsNullOrEmpty(Settings.picturePath))
                                                    {
                                                        int dPath = thumb.LastIndexOf("/");
                                                        if (dPath >= 0)
                                                        {
                                                            thumb = Settings.picturePath + thumb.Substring(dPath);
                                                            if (owner.trace) { owner.debugLog += "<li>Modified Picture URL=" + thumb; }
                                                        }
                                                    }
                                                    if (Settings.linkPicture) { dst += Aelink; }
                                                    dst += "<img class=AEBlogImage border=0 style='" + Settings.imageBorder + "margin-top:3px' width=" + State.thumbSize + " src='" + thumb + "' alt='" + fAlt + "' title='" + fAlt + "'></td>";
                                                    if (Settings.linkPicture) { dst += "</a>"; }
                                                    // Clearing showAuthorPic on the shared Settings
                                                    // object suppresses author pictures for this and
                                                    // every later row in this call once one thumbnail
                                                    // has been drawn.
                                                    Settings.showAuthorPic = false;
                                                }
                                            }

                                            // The first body image, or the default thumbnail,
                                            // becomes the picture. Here picturePath is prefixed to
                                            // the whole src rather than replacing its folder.
                                            if (State.extractImage)
                                            {
                                                // With alternateImages the picture has no cell of
                                                // its own. It is floated inside the body cell
                                                // instead.
                                                if (!Settings.alternateImages) { pictureCell = "<td class=AEBlogPicture valign=top style='" + State.topline + ";padding-right:10px'>"; }
                                                if (fImage == "") fImage = State.defaultThumb;
                                                else
                                                {
                                                    if (!String.IsNullOrEmpty(Settings.picturePath)) { fImage = Settings.picturePath + fImage; }
                                                }
                                                if (Settings.linkPicture) { dst += Aelink; }
                                                if (!String.IsNullOrEmpty(fImage))
                                                {
                                                    string ffa = "";
                                                    if (Settings.alternateImages)
                                                    {
                                                        // Even counts float left and odd counts float right,
                                                        // so pictures alternate sides from entry to entry.
                                                        if (State.count % 2 == 0) { ffa = "float:left;margin-right:9px;"; }
                                                        else ffa = "float:right;";
                                                    }
                                                    if (!String.IsNullOrEmpty(fLink)) pictureCell += "<a href='" + fLink + "'>";
                                                    pictureCell += "<img border=0 class=AEBlogAuthor style='" + ffa + Settings.imageBorder + "margin-top:3px' width=" + State.thumbSize + " src='" + fImage + "' alt='" + fAlt + "' title='" + fAlt + "'>";
                                                    if (!String.IsNullOrEmpty(fLink)) pictureCell += "</a>";
                                                    // The extracted image also becomes the {picture}
                                                    // value for templates.
                                                    thumb = fImage;
                                                }
                                                if (!Settings.alternateImages) { pictureCell += "</td>"; }
                                                if (Settings.linkPicture) { dst += "</a>"; }
                                            }

                                            // Looks up author details for the author picture or
                                            // for the presence icon. Presence needs the email even
                                            // when no picture is drawn.
                                            if ((Settings.showAuthorPic && !State.extractImage) || Settings.showPresence)
                                            {
                                                // A default thumbnail that starts with "!" means the
                                                // text after "!" is one fixed image used for every
                                                // author, with no user lookup.
                                                if (State.defaultThumb.StartsWith("!") && !State.extractImage)
                                                {
                                                    string defThumb = State.defaultThumb.Substring(1);
                                                    pictureCell = "<td class=AEBlogPicture valign=top style='" + State.topline + ";padding-right:10px'>";
                                                    string thSize = "";
                                                    // The size "t" selects thumbnail file names further
                                                    // down. In that case no width attribute is written.
                                                    if (State.thumbSize != "t") thSize = "width=" + State.thumbSize;
                                                    pictureCell += "<img class=AEBlogAuthor style='" + Settings.imageBorder + "margin-top:3px' " + thSize + " src='" + defThumb + "'></td>";
                                                }
                                                else
                                                {
                                                    try
                                                    {
                                                        string pictureURL = "";
                                                        // On versions above 14 with user photos on, the
                                                        // login and email come from the web's SiteUsers by
                                                        // ID, without using the cache.
                                                        if (owner.SPVersion > 14 && Settings.userPhoto)
                                                        {
                                                            SPUser myu = web.SiteUsers.GetByID(userID);
                                                            account = myu.LoginName;
                                                            email = myu.Email;
                                                            if (owner.trace) { owner.debugLog += "<br>UserInfo=" + account + "|" + email; }
                                                        }
                                                        else
                                                        {
                                                            // Other cases cache the author's details per user ID
                                                            // and collection as "picture|email|account", with
                                                            // the same duration rules as the site data.
                                                            string cacheKey5 = "AEBlogUserData" + userID + siteCollection;
                                                            if (HttpContext.Current.Cache[cacheKey5] == null || cacheDuration == 0)
                                                            {
                                                                string siteUrl = SPContext.Current.Web.Url;
                                                                // A configured blogSite replaces the current web as
                                                                // the place where the User Information List is read.
                                                                if (!string.IsNullOrEmpty(State.blogSite))
                                                                {
                                                                    siteUrl = State.blogSite;
                                                                }
                                                                // The User Information List is read with elevated
                                                                // privileges. The SPSite objects are created inside
                                                                // the delegate so that they carry the elevated
                                                                // rights.
                                                                SPSecurity.RunWithElevatedPrivileges(delegate()
                                                                {
                                                                    if (siteCollection == "current")
                                                                    {
                                                                        SPSite siteSearched = new SPSite(siteUrl);
                                                                        SPWeb userListWeb = siteSearched.OpenWeb();
                                                                        try
                                                                        {
                                                                            // The Picture and EMail fields come from the user's
                                                                            // list item. The account comes from the item Title
                                                                            // on version 15 and later, otherwise from
                                                                            // State.accountColumn.
                                                                            SPList userList = userListWeb.SiteUserInfoList;
                                                                            SPListItem userItem = userList.Items.GetItemById(userID);
                                                                            pictureURL = (string)userItem["Picture"];
                                                                            email = (string)userItem["EMail"];
                                                                            if (owner.SPVersion >= 15) { account = userItem.Title; }
                                                                            else { account = (string)userItem[State.accountColumn]; }
                                                                            if ( owner.trace ) { owner.debugLog += "<br>UserInfo=" + email + "|" + account; }
                                                                        }
                                                                        catch ( Exception ex1 )
                                                                        {
                                                                            // A lookup failure is logged and leaves the three
                                                                            // values empty. They are still cached below when
                                                                            // caching is on.
                                                                            owner.debugLog += "<li><b>User Information List Error</b>:" + ex1.Message;
                                                                        }
                                                                        userListWeb.Dispose();
                                                                        siteSearched.Dispose();
                                                                    }
                                                                    else
                                                                    {
                                                                        SPWeb tmpWeb;
                                                                        SPSite tmpSite = null;
                                                                        // A siteCollection ending in "/de-de" is opened with
                                                                        // that segment removed, and on versions before 15
                                                                        // its account is read from the "Konto" field. All
                                                                        // other collections reuse State.mySite.
                                                                        if (siteCollection.EndsWith( "/de-de" ))
                                                                        {
                                                                            if (owner.trace) { owner.debugLog += "<br>Variation found=" + siteCollection; }
                                                                            tmpSite = new SPSite(siteCollection.Replace( "/de-de", "" ));
                                                                            tmpWeb = tmpSite.OpenWeb();
                                                                        }
                                                                        else tmpWeb = State.mySite.OpenWeb();

                                                                        try
                                                                        {
                                                                            SPList userList = tmpWeb.SiteUserInfoList;
                                                                            SPListItem userItem = userList.Items.GetItemById(userID);
                                                                            pictureURL = (string)userItem["Picture"];
                                                                            email = (string)userItem["EMail"];
                                                                            if (owner.SPVersion >= 15) { account = userItem.Title; }
                                                                            else if ( siteCollection.EndsWith( "/de-de" ) ) { account = (string)userItem["Konto"]; }
                                                                            else { account = (string)userItem[State.accountColumn]; }
                                                                            if (owner.trace) { owner.debugLog += "<br>UserInfo=" + email + "|" + account; }
                                                                        }
                                                                        finally
                                                                        {
                                                                            // Disposes the web in finally whether or not the
                                                                            // read succeeded. The extra site exists, and is
                                                                            // disposed, only in the "/de-de" case.
                                                                            tmpWeb.Dispose();
                                                                            if (siteCollection.EndsWith( "/de-de" ))
                                                                            {
                                                                                tmpSite.Dispose();
                                                                            }
                                                                        }
                                                                    }

                                                                }
                                                                );
                                                                if (cacheDuration > 0)
                                                                {
                                                                    // The three values are stored as one pipe-joined
                                                                    // string and split back apart on read.
                                                                    HttpContext.Current.Cache.Insert(cacheKey5, pictureURL + "|" + email + "|" + account,
                                                                        null,
                                                                        System.DateTime.Now.AddMinutes(cacheDuration),
                                                                        System.TimeSpan.Zero);
                                                                    if (owner.trace) { owner.debugLog += "<br>User Data added to cache:" + userID; }
                                                                }
                                                            }
                                                            else
                                                            {
                                                                string dPair = (string)HttpContext.Current.Cache[cacheKey5];
                                                                int dpos = dPair.IndexOf("|");
                                                                if (dpos > 0)
                                                                {
                                                                    // Split on '|' restores the three parts in order:
                                                                    // picture, email, account.
                                                                    string[] sPair = dPair.Split('|');
                                                                    pictureURL = sPair[0];
                                                                    email = sPair[1];
                                                                    account = sPair[2];
                                                                }
                                                                if (owner.trace) { owner.debugLog += "<br>fetched User Data from cache for user " + cacheKey5 + "=" + dPair; }
                                                            }
                                                        }


                                                        // Decides the final author picture URL. The first
                                                        // two branches build it from userPhotoPath plus the
                                                        // email or the account. The third uses the profile
                                                        // Picture value.
                                                        if (owner.SPVersion > 14 || !String.IsNullOrEmpty(pictureURL))
                                                        {
                                                            if (owner.trace) { owner.debugLog += "<br>UserPhoto=" + Settings.userPhoto + "|" + email; }
                                                            // With useAccountEmail and a known email, the photo
                                                            // address is userPhotoPath followed by the email.
                                                            if (Settings.userPhoto && !string.IsNullOrEmpty(email) && Settings.useAccountEmail)
                                                            {
                                                                pictureURL = owner.userPhotoPath + email;
                                                            }
                                                            else if (Settings.userPhoto || !Settings.useAccountEmail)
                                                            {
                                                                string aAccount = account;
                                                                // For accounts containing "|", only the text after
                                                                // the first "|" is appended to userPhotoPath.
                                                                if (aAccount.Contains("|"))
                                                                {
                                                                    int pipe1 = aAccount.IndexOf("|");
                                                                    aAccount = aAccount.Substring(pipe1 + 1);
                                                                }
                                                                pictureURL = owner.userPhotoPath + aAccount;
                                                            }
                                                            else
                                                            {
                                                                if (owner.trace) { owner.debugLog += "<br>PictureURL=" + pictureURL; }
                                                                // An empty profile picture falls back to the default
                                                                // thumbnail. Otherwise the ", description" part of
                                                                // the URL value is cut off.
                                                                if (String.IsNullOrEmpty(pictureURL)) { pictureURL = State.defaultThumb; }
                                                                else
                                                                {
                                                                    int thumb2 = pictureURL.IndexOf(",");
                                                                    if (thumb2 > 0)
                                                                    {
                                                                        pictureURL = pictureURL.Substring(0, thumb2);
                                                                    }
                                                                    // AEBLImagePath keeps only the file name and puts it
                                                                    // under that folder. For example, "/u/p/a.jpg"
                                                                    // becomes AEBLImagePath + "/a.jpg".
                                                                    if (!String.IsNullOrEmpty(State.AEBLImagePath))
                                                                    {
                                                                        int thumb3 = pictureURL.LastIndexOf("/");
                                                                        if (thumb3 > 0) { pictureURL = pictureURL.Substring(thumb3 + 1); }
                                                                        pictureURL = State.AEBLImagePath + "/" + pictureURL;
                                                                    }
                                                                    // Size "t" switches to thumbnail naming. "/_w" is
                                                                    // dropped from the folder, "/_t" is added, and the
                                                                    // file's last "." becomes "_" with ".jpg" appended.
                                                                    // For example, "/pics/_w/a.png" becomes
                                                                    // "/pics/_t/a_png.jpg".
                                                                    if (State.thumbSize == "t")
                                                                    {
                                                                        string thumbfile = pictureURL;
                                                                        string thumbfolder = "";
                                                                        int thumbpos = pictureURL.LastIndexOf("/");
                                                                        if (thumbpos > 0)
                                                                        {
                                                                            thumbfolder = pictureURL.Substring(0, thumbpos);
                                                                            thumbfile = pictureURL.Substring(thumbpos);
                                                                        }
                                                                        thumbfolder = thumbfolder.Replace("/_w", "");
                                                                        int thumbpos2 = thumbfile.LastIndexOf(".");
                                                                        if (thumbpos2 > 0)
                                                                        {
                                                                            thumbfile = thumbfile.Remove(thumbpos2, 1);
                                                                            thumbfile = thumbfile.Insert(thumbpos2, "_");
                                                                        }
                                                                        pictureURL = thumbfolder + "/_t" + thumbfile + ".jpg";
                                                                        // A file already named like "a_jpg.jpg" would become
                                                                        // "a_jpg_jpg.jpg". This replace turns it back into
                                                                        // "a_jpg.jpg".
                                                                        pictureURL = pictureURL.Replace("_jpg_jpg", "_jpg");
                                                                    }
                                                                    else if (!String.IsNullOrEmpty(Settings.thumbnailSize))
                                                                    {
                                                                        // Otherwise a configured size swaps the "_MThumb"
                                                                        // suffix. For example, "L" gives "_LThumb".
                                                                        pictureURL = pictureURL.Replace("_MThumb", "_" + Settings.thumbnailSize + "Thumb");
                                                                    }
                                                                }
                                                            }
                                                        }
                                                        else if (!String.IsNullOrEmpty(State.defaultThumb))
                                                        {
                                                            // When no picture URL was found on version 14 or
                                                            // earlier, the default thumbnail is used. Without
                                                            // one, the person image or, before version 15, the
                                                            // embedded avatar resource is used.
                                                            pictureURL = State.defaultThumb;
                                                        }
                                                        else
                                                        {
                                                            pictureURL = "/_layouts/images/person.gif";
                                                            if (owner.SPVersion < 15)
                                                            {
                                                                pictureURL = owner.Page.ClientScript.GetWebResourceUrl(owner.GetType(), "AEBlogRollupWebpart.avatar.gif");
                                                            }
                                                        }
                                                        if (Settings.showAuthorPic)
                                                        {
                                                            // The author picture gets its own cell unless
                                                            // alternateImages floats it inside the body cell.
                                                            if (!Settings.alternateImages) { pictureCell = "<td class=AEBlogPicture valign=top style='" + State.topline + ";padding-right:10px'>"; }
                                                            string thSize = "";
                                                            if (State.thumbSize != "t") thSize = "width=" + State.thumbSize;

                                                            if (!string.IsNullOrEmpty(Settings.photoPath))
                                                            {
                                                                // photoPath replaces everything before
                                                                // "/User%20Photos/". For example,
                                                                // ".../my/User%20Photos/x.jpg" becomes photoPath +
                                                                // "/User%20Photos/x.jpg".
                                                                int apos = pictureURL.IndexOf("/User%20Photos/");
                                                                if (apos >= 0)
                                                                {
                                                                    pictureURL = Settings.photoPath + pictureURL.Substring(apos);
                                                                    if (owner.trace) { owner.debugLog += "<li>Modified PictureURL=" + pictureURL; }
                                                                }
                                                            }
                                                            string ffa = "";
                                                            if (Settings.alternateImages)
                                                            {
                                                                if (State.count % 2 == 0) { ffa = "float:left;margin-right:9px;"; }
                                                                else ffa = "float:right;";
                                                            }
                                                            pictureCell += "<img class=AEBlogAuthor style='" + ffa + Settings.imageBorder + "margin-top:3px' " + thSize + " src='" + pictureURL + "'>";
                                                            if (!Settings.alternateImages) { pictureCell += "</td>"; }
                                                            // The author photo becomes the {picture} value for
                                                            // templates.
                                                            thumb = pictureURL;

                                                        }
                                                    }
                                                    catch (Exception ex)
                                                    {
                                                        // Author lookup errors are rendered as a cell in the
                                                        // entry itself, and the rest of the entry continues.
                                                        dst += "<td><b>Author Error</b>:" + ex.Message + "</td>";
                                                        if (owner.trace) { owner.debugLog += "<br>Author Error:" + ex.StackTrace; }
                                                    }
                                                }
                                            }

                                            // Shows the blog web's site logo in its own cell. This
                                            // takes priority over the date icon below.
                                            if (owner._ShowBlogIcon)
                                            {
                                                string logoUrl = dvWeb.SiteLogoUrl;
                                                if (owner.trace) { owner.debugLog += "<br>SiteLogo URL=" + logoUrl; }
                                                // A relative logo is made absolute under
                                                // siteCollection only when blogSite is set, using
                                                // the same path reduction as for parentUrl.
                                                if (!string.IsNullOrEmpty(State.blogSite) && !String.IsNullOrEmpty(logoUrl) && !logoUrl.StartsWith("http"))
                                                {
                                                    string sColl2 = siteCollection;
                                                    int colpos = sColl2.IndexOf("//");
                                                    if (colpos > 0) { sColl2 = sColl2.Substring(colpos + 2); }
                                                    colpos = sColl2.IndexOf("/");
                                                    if (colpos > 0) { sColl2 = sColl2.Substring(colpos); }
                                                    if (logoUrl.ToLower().StartsWith(sColl2.ToLower())) { logoUrl = logoUrl.Substring(sColl2.Length); }


                                                    logoUrl = siteCollection + logoUrl;
                                                    if (owner.trace) { owner.debugLog += "|" + logoUrl; }
                                                }
                                                dst += "<td class=AEBlogPicture valign=top style='" + State.topline + ";padding-right:10px'>";
                                                if (!String.IsNullOrEmpty(logoUrl))
                                                {
                                                    dst += "<img class=AEBlogIcon style='" + Settings.imageBorder + "margin-top:3px' width=" + State.thumbSize + " src='" + logoUrl + "'>";
                                                }
                                                dst += "</td>";
                                                // The logo also becomes the {picture} value.
                                                thumb = logoUrl;
                                            }
                                            else if (State.defaultThumb.StartsWith("blogdate"))
                                            {
                                                // A default thumbnail starting with "blogdate" draws
                                                // a calendar-style cell with the month name and the
                                                // day. "blogdate/FMT" supplies a custom month format
                                                // through Substring(9), which skips "blogdate/". For
                                                // example, "blogdate/MMM" shows abbreviated month
                                                // names.
                                                string dsp = "MMMM";
                                                int dposs = State.defaultThumb.IndexOf("/");
                                                if (dposs > 0) dsp = State.defaultThumb.Substring(9);
                                                string nullgif = owner.Page.ClientScript.GetWebResourceUrl(owner.GetType(), "AEBlogRollupWebpart.null.gif");
                                                dst += "<td class=AEBlogPicture valign=top width=90 style='width:90px;text-align:center;padding-top:11px;background-image:url(" + State.blogdateGif + ");background-repeat:no-repeat;padding-left:0px;padding-right:10px'>";
                                                // The 1-pixel-high, 77-pixel-wide transparent image
                                                // keeps the date cell at a fixed width.
                                                dst += "<img src='" + nullgif + "' border=0 height=1 width=77>";
                                                DateTime bDate = DateTime.Parse(dr[Settings.dateField].ToString());
                                                dst += String.Format("{0:" + dsp + "}", bDate)
                                                    + "&nbsp;&nbsp;<br/>" + bDate.Day + "&nbsp;&nbsp;</td>";
                                            }

                                            // Layout "2" closes the title row and starts the
                                            // content row.
                                            if (Settings.blogLayout == "2") { dst += "</tr><tr class=AEBlogCell>"; }
                                            // The picture cell goes before the body cell, or
                                            // inside it when images alternate and float.
                                            if (!Settings.alternateImages) { dst += pictureCell; }
                                            dst += "<td class=AEBlogBody valign=top style='" + State.topline + "'>";
                                            if (Settings.alternateImages) { dst += pictureCell; }

                                            // The title is placed in the body cell only for
                                            // layouts other than "1" and "2", which already render
                                            // it in a header row.
                                            if (Settings.showTitle && Settings.blogLayout != "1" && Settings.blogLayout != "2")
                                            { dst += myTitle; }

                                            if (!String.IsNullOrEmpty(bodyText))
                                            { dst += "<p class=AEBlogText style='margin-top:2px;margin-bottom:6px'>" + bodyText + "</p>"; }

                                            // These pieces are kept separately because layout
                                            // templates below insert them again by name.
                                            string myFooter = "";
                                            string blogLink = "";
                                            string xDate = "";
                                            string commentLink = "";
                                            string myLikes = "";
                                            Boolean hasFooter = false;
                                            // A per-item footer that is not marked global replaces
                                            // the generated one. Blog name, author, date,
                                            // comments, category, likes, ratings and the extra
                                            // column are built only in the else branch, so their
                                            // template values stay empty in that case.
                                            if (!string.IsNullOrEmpty(State.footer) && !State.globalFooter)
                                            {
                                                myFooter += State.footer;
                                            }
                                            else
                                            {
                                                if (Settings.showBlogName)
                                                {
                                                    // The blog name links to the blog's URL, or runs the
                                                    // script template with the encoded blog title and
                                                    // URL.
                                                    blogLink = "<a class=AEBlogLink href='" + parentUrl + "'>";
                                                    if (!String.IsNullOrEmpty(State.AEBLDetailLink))
                                                    {
                                                        blogLink = "<a class=AEBlogLink href=\"#\" onclick=\"" + State.AEBLDetailLink + "\">";
                                                        blogLink = blogLink.Replace("{Title}", SPHttpUtility.HtmlEncode(SPHttpUtility.EcmaScriptStringLiteralEncode(dvList.ParentWeb.Title)));
                                                        blogLink = blogLink.Replace("{Url}", parentUrl);
                                                    }
                                                    blogLink += SPHttpUtility.HtmlEncode(dvList.ParentWeb.Title) + "</a>";
                                                    myFooter += blogLink;
                                                    hasFooter = true;
                                                }
                                                if (Settings.showAuthor)
                                                {
                                                    // hasFooter tracks whether anything has been written
                                                    // yet, so " | " separators appear only between
                                                    // parts.
                                                    if (hasFooter) { myFooter += " | "; }
                                                    if (Settings.showPresence)
                                                    {
                                                        // The presence icon is keyed by the author's email.
                                                        // On version 15 and later, different markup is used,
                                                        // with an id made unique by the web part instance
                                                        // counter and the entry count.
                                                        string pawntag = "<span><img border=0 height=\"12\" src=\"/_layouts/images/imnhdr.gif\" onload=\"IMNRC('" + email + "')\" ShowOfflinePawn=\"1\" alt=\"presence info\" id=\"AEBL_pawn_" + State.count + "_" + email + "\" >&nbsp;</span>";
                                                        if (owner.SPVersion >= 15)
                                                        {
                                                            pawntag = "<span class='ms-imnSpan'><a class='ms-imnlink ms-spimn-presenceLink' onclick='IMNImageOnClick(event);return false;' href='#'><span class='ms-spimn-presenceWrapper ms-imnImg ms-spimn-imgSize-10x10'><img name='imnmark' title='' class='ms-spimn-img ms-spimn-presence-offline-10x10x32' id='imn_" + owner.blogRollupInstanceCounter + "_" + State.count + ",type=smtp' alt='Offline' src='/_layouts/15/images/spimn.png' sip=\"" + email + "\" showofflinepawn='1'></span></a></span>";
                                                        }
                                                        // The RSS author element is written only when
                                                        // presence is shown, because that is the only case
                                                        // with an email here.
                                                        State.rss += "<author>" + email + "</author>" + System.Environment.NewLine;
                                                        myFooter += pawntag;
                                                    }

                                                    if (owner.SPVersion >= 15)
                                                    {
                                                        // From version 15 on, the author links to
                                                        // userdisp.aspx by user ID under mySubsite. For
                                                        // remote collections without one, parentUrl is used.
                                                        // An empty site yields a "/_layouts/15/..."
                                                        // server-relative link.
                                                        string authorSite = Settings.mySubsite;
                                                        if (siteCollection != "current" && String.IsNullOrEmpty(Settings.mySubsite)) { authorSite = parentUrl; }
                                                        authorName = "<a class=AEBlogLink href='" + authorSite + "/_layouts/15/userdisp.aspx?ID=" + userID + "'>" + authorName + "</a>";
                                                    }

                                                    else if (!String.IsNullOrEmpty(Settings.mySiteLink) && !String.IsNullOrEmpty(account))
                                                    {
                                                        // Earlier versions link to a My Site URL built by
                                                        // putting the account name into the configured
                                                        // pattern.
                                                        string mySiteUrl = Settings.mySiteLink.Replace("{accountname}", account);
                                                        authorName = "<a class=AEBlogLink href='" + mySiteUrl + "'>" + authorName + "</a>";
                                                    }

                                                    myFooter += authorName;
                                                    hasFooter = true;
                                                }

                                                if (State.showDate)
                                                {
                                                    if (hasFooter) { myFooter += " | "; }
                                                    hasFooter = true;
                                                    // The date is parsed again from the same column with
                                                    // the thread culture, not with Settings.culture. The
                                                    // RSS pubDate uses the RFC1123 "R" format of the UTC
                                                    // time.
                                                    DateTime bDate = DateTime.Parse(dr[Settings.dateField].ToString());
                                                    State.rss += "<pubDate>" + bDate.ToUniversalTime().ToString("R") + "</pubDate>" + System.Environment.NewLine;
                                                    if (State.showTimeDelta)
                                                    {
                                                        // The relative text is measured against utcNow3. A
                                                        // "No Date" result is shown as "Today".
                                                        xDate = SPUtility.TimeDeltaAsString(bDate, utcNow3);
                                                        if (xDate == "No Date") { xDate = "Today"; }
                                                        myFooter += xDate;
                                                    }
                                                    else
                                                    {
                                                        // Otherwise the configured date format is applied
                                                        // and datePrefix is written in front of the date.
                                                        xDate = String.Format("{0:" + Settings.dateFormat + "}", bDate);
                                                        myFooter += State.datePrefix + xDate;
                                                    }
                                                }
                                                if (Settings.showComments && !State.microBlog)
                                                {
                                                    if (hasFooter) { myFooter += " | "; }
                                                    hasFooter = true;
                                                    // The comment count is linked to the post only when
                                                    // it is not "0". An image is used before version 15,
                                                    // and another from version 15 on.
                                                    string numC = dr["NumComments"].ToString();
                                                    string commentURL = "/_layouts/images/notescallout.gif";
                                                    if (owner.SPVersion < 15)
                                                    {
                                                        commentURL = owner.Page.ClientScript.GetWebResourceUrl(owner.GetType(), "AEBlogRollupWebpart.CommentsIcon.gif");
                                                    }
                                                    if (numC != "0")
                                                    {
                                                        commentLink = Aelink;
                                                    }
                                                    commentLink += "<nobr><img style='display:inline-block' src='" + commentURL + "' title='Comments' border=0> " + numC + "</nobr>";
                                                    if (numC != "0")
                                                    {
                                                        commentLink += "</a>";
                                                    }
                                                    myFooter += commentLink;
                                                }

                                                if (Settings.showCategory && !String.IsNullOrEmpty(categoryHtml))
                                                {
                                                    if (hasFooter)
                                                    {
                                                        // Categories follow on the same line for layout "1"
                                                        // or when categoryNoLineBreak is set, and on a new
                                                        // line otherwise.
                                                        if (State.categoryNoLineBreak || Settings.blogLayout == "1")
                                                        {
                                                            myFooter += " | ";
                                                        }
                                                        else myFooter += "<br/>";
                                                    }
                                                    myFooter += Settings.categoryLabel + ": " + categoryHtml;
                                                }
                                                if (Settings.displayComments)
                                                {
                                                    // NumComments must hold an integer. Int32.Parse
                                                    // throws into the row's catch otherwise.
                                                    int nbrComments = Int32.Parse(dr["NumComments"].ToString());
                                                    if (nbrComments > 0)
                                                    {
                                                        myFooter += "<hr style='margin-bottom:0px'><strong>Comments:</strong>";
                                                        try
                                                        {
                                                            SPList commentsList = dvWeb.Lists["Comments"];
                                                            // Reads every item of the web's "Comments" list for
                                                            // each post that has comments, so the cost grows
                                                            // with the size of that list times the number of
                                                            // such posts.
                                                            foreach (SPListItem cmItem in commentsList.Items)
                                                            {
                                                                string cmPostId = cmItem["PostID"].ToString();
                                                                // PostID is a lookup stored as "id;#title". The part
                                                                // before the first ';' is compared with the post's
                                                                // ID text.
                                                                int cmPstPos = cmPostId.IndexOf(";");
                                                                if (cmPstPos > 0) { cmPostId = cmPostId.Substring(0, cmPstPos); }
                                                                if (owner.trace) { owner.debugLog += "<br>checking comment " + nID + "-" + cmPostId; }
                                                                if (cmPostId == nID)
                                                                {
                                                                    myFooter += "<p style='padding:3px;margin-bottom:3px;background-color:#f0f0f0;color:black'>";
                                                                    // Comment titles are shown only before version 15.
                                                                    if (owner.SPVersion < 15) { myFooter += SPHttpUtility.HtmlEncode(Convert.ToString(cmItem["Title"])) + "<br/>"; }
                                                                    myFooter += "<span class=AEBlogComment style='color:gray'>" + cmItem["Body"] + "</span>";
                                                                    // The comment author uses the same "id;#name" format
                                                                    // as the post author and is HTML-encoded the same
                                                                    // way.
                                                                    string postAuth = cmItem[Settings.author].ToString();
                                                                    string[] sCmAuth = postAuth.Split(';');
                                                                    myFooter += "<br>" + SPHttpUtility.HtmlEncode(sCmAuth[1].Substring(1));

                                                                    if (hasFooter) { myFooter += " | "; }
                                                                    DateTime cmDate = DateTime.Parse(cmItem["Created"].ToString());
                                                                    if (State.showTimeDelta)
                                                                    {
                                                                        string cmAge = SPUtility.TimeDeltaAsString(cmDate, utcNow3);
                                                                        if (cmAge == "No Date") { cmAge = "Today"; }
                                                                        myFooter += cmAge;
                                                                    }
                                                                    else
                                                                    {
                                                                        myFooter += String.Format("{0:" + Settings.dateFormat + "}", cmDate);
                                                                    }
                                                                    myFooter += "</p>";
                                                                }
                                                            }
                                                        }
                                                        catch
                                                        {
                                                            // Any failure while listing comments, such as a
                                                            // missing "Comments" list, is logged with the post
                                                            // ID, and the comments found before it stay in the
                                                            // footer.
                                                            owner.debugLog += "<br>List ID search error for ID " + nID;
                                                        }
                                                    }
                                                }

                                                if (Settings.showLikes)
                                                {
                                                    String nbrLikes = "";
                                                    try
                                                    {
                                                        // Reading a column the view does not have throws.
                                                        // The error is logged and the likes are left out.
                                                        nbrLikes = dr["LikesCount"].ToString();
                                                    }
                                                    catch (Exception ex)
                                                    {
                                                        owner.debugLog += "<li>LikesCount column Error: " + ex.Message;
                                                    }
                                                    if (!String.IsNullOrEmpty(nbrLikes))
                                                    {
                                                        if (hasFooter) { myFooter += " | "; }
                                                        myLikes = "<img src='" + owner.imagePath + "Like.gif' title='Likes'>&nbsp;" + nbrLikes;


                                                        myFooter += myLikes;
                                                    }
                                                }

                                                if (Settings.showRatings)
                                                {
                                                    try
                                                    {
                                                        string nbrRating = dr["AverageRating"].ToString();
                                                        string nbrRatings = dr["RatingCount"].ToString();
                                                        if (owner.trace) { owner.debugLog += "<br>Rating=" + nbrRating + "|" + nbrRatings; }
                                                        if (!String.IsNullOrEmpty(nbrRating))
                                                        {
                                                            double niceRating = 0;
                                                            if (Double.TryParse(nbrRating, NumberStyles.Any, CultureInfo.InvariantCulture, out niceRating))
                                                            {
                                                                if (hasFooter) { myFooter += " | "; }
                                                                // The average is parsed with the invariant culture
                                                                // and truncated. For example, 3.7 shows 3 stars.
                                                                int intRating = (int)niceRating;
                                                                // The "stars" template draws intRating active stars
                                                                // and fills up to five with empty ones. For example,
                                                                // 3 gives 3 active, 2 empty and "(count)". A rating
                                                                // of 5 or more shows only active stars.
                                                                if (Settings.ratingTemplate == "stars")
                                                                {
                                                                    int stars;
                                                                    for (stars = 0; stars < intRating; stars++)
                                                                    {
                                                                        myFooter += "<img style='margin-bottom:-3px' src='" + State.ratingStarActive + "' />";
                                                                    }
                                                                    for (int stars2 = stars; stars2 < 5; stars2++)
                                                                    {
                                                                        myFooter += "<img style='margin-bottom:-3px' src='" + State.ratingStarVoid + "' />";
                                                                    }
                                                                    myFooter += " (" + nbrRatings + ")";
                                                                }
                                                                else
                                                                {
                                                                    // Any other template text is written as a prefix
                                                                    // before the whole rating number.
                                                                    myFooter += Settings.ratingTemplate + intRating;
                                                                }
                                                            }
                                                            else if (owner.trace) { owner.debugLog += "<li>Rating column parse error"; }
                                                        }
                                                    }
                                                    catch (Exception ex)
                                                    {
                                                        owner.debugLog += "<li>Rating column error: " + ex.Message;
                                                    }
                                                }

                                                if (!String.IsNullOrEmpty(Settings.extraColumn))
                                                {
                                                    string xtraCol = dr[Settings.extraColumn].ToString();
                                                    if (!String.IsNullOrEmpty(xtraCol))
                                                    {
                                                        // A lookup prefix is stripped. For example,
                                                        // "3;#Value" becomes "Value".
                                                        int xtrPos = xtraCol.IndexOf(";#");
                                                        if (xtrPos > 0) { xtraCol = xtraCol.Substring(xtrPos + 2); }
                                                        if (xtraCol.StartsWith("http"))
                                                        {
                                                            string hAttribute = "";
                                                            if (Settings.extraColumnFormat == "newtab") { hAttribute = " target=_blank"; }
                                                            // "url,description" becomes an anchor with the
                                                            // description as its text. A bare URL is used as its
                                                            // own text. The "newtab" format adds target=_blank.
                                                            xtrPos = xtraCol.IndexOf(",");
                                                            if (xtrPos > 0)
                                                            {
                                                                xtraCol = "<a href='" + xtraCol.Substring(0, xtrPos) + "'" + hAttribute + ">" + xtraCol.Substring(xtrPos + 1) + "</a>";
                                                            }
                                                            else
                                                            {
                                                                xtraCol = "<a href='" + xtraCol + "'" + hAttribute + ">" + xtraCol + "</a>";
                                                            }
                                                        }
                                                        if (hasFooter) { myFooter += " | "; }
                                                        hasFooter = true;
                                                        if (!String.IsNullOrEmpty(Settings.extraColumnFormat))
                                                        {
                                                            // "integer" cuts the value at the first "." without
                                                            // rounding, so "12.50" becomes "12".
                                                            if (Settings.extraColumnFormat == "integer")
                                                            {
                                                                xtrPos = xtraCol.IndexOf(".");
                                                                if (xtrPos > 0) { xtraCol = xtraCol.Substring(0, xtrPos); }
                                                            }
                                                            else
                                                            {
                                                                double xtraNbr;
                                                                DateTime xtraDate;
                                                                // Other formats are tried first as an
                                                                // invariant-culture number, then as a date. Text
                                                                // that is neither is kept as it is.
                                                                if (Double.TryParse(xtraCol, NumberStyles.Float, CultureInfo.InvariantCulture, out xtraNbr)) { xtraCol = String.Format("{0:" + Settings.extraColumnFormat + "}", xtraNbr); }
                                                                else if (DateTime.TryParse(xtraCol, out xtraDate)) { xtraCol = String.Format("{0:" + Settings.extraColumnFormat + "}", xtraDate); }
                                                            }
                                                            // The postfix is appended whenever a format is set,
                                                            // even when the value did not parse.
                                                            xtraCol += " " + Settings.extraColumnPostfix;
                                                        }
                                                        myFooter += xtraCol;
                                                    }
                                                }
                                            }

                                            switch (Settings.blogLayout)
                                            {
                                                // Layout "1" puts the footer into the header cell's
                                                // [footer] placeholder.
                                                case "1":
                                                    if (hasFooter) { myFooter += "<br/><br/>"; }
                                                    dst = dst.Replace("[footer]", myFooter);
                                                    break;
                                                // Other layouts end the body cell with a footer div.
                                                default:
                                                    dst += "<div class=AEBLfooter>" + myFooter + "</div>";
                                                    if (hasFooter) { dst += "<br/>"; }
                                                    break;
                                            }
                                            dst += "</td></tr>";
                                            State.rss += "</item>" + System.Environment.NewLine;

                                            // A layout template discards the row built above and
                                            // builds the entry from the saved pieces instead.
                                            if (!String.IsNullOrEmpty(Settings.layoutTemplate))
                                            {
                                                // Card mode overwrites Settings.layoutTemplate with
                                                // fixed card markup. Because Settings is shared,
                                                // later rows use the card markup too.
                                                if (owner.cards)
                                                {
                                                    //tile/card mode - complete re-write of entry from above
                                                    Settings.layoutTemplate = "<div class=AEBLcard><div class=AEBLpicture style='background-image:url({picture});background-position:center'></div><div style='padding:8px'><span class=AEBLtitle>{title}</span><span class=AEBLauthor>{author}{date}</span><p class=AEBLbody>{body}</p></div><p class=AEBLfooter>{comments}&nbsp;&nbsp;{likes}</p></div>";
                                                }


                                                DateTime bDate = DateTime.Parse(dr[Settings.dateField].ToString());
                                                dst = Settings.layoutTemplate;
                                                // Template rows are wrapped in <tr>…</tr> when they
                                                // are not already, so they fit into the table. Cards
                                                // are left as they are.
                                                if (!owner.cards)
                                                {
                                                    if (!dst.ToLower().StartsWith("<tr")) dst = "<tr>" + dst;
                                                    if (!dst.ToLower().EndsWith("</tr>")) dst += "</tr>";
                                                }
                                                // The pieces are substituted by name. Author,
                                                // comments and likes render empty when their display
                                                // switches are off.
                                                dst = dst.Replace("{title}", myTitle);
                                                dst = dst.Replace("{date}", xDate);
                                                dst = dst.Replace("{dateicon}", String.Format("{0:MMMM}", bDate) + "<br/>" + bDate.Day);
                                                if (Settings.showAuthor) dst = dst.Replace("{author}", authorName + "&nbsp;&nbsp;");
                                                else dst = dst.Replace("{author}", "");
                                                dst = dst.Replace("{blog}", blogLink);
                                                dst = dst.Replace("{picture}", thumb);
                                                dst = dst.Replace("{body}", bodyText);
                                                if (Settings.showComments) dst = dst.Replace("{comments}", commentLink);
                                                else dst = dst.Replace("{comments}", "");
                                                if (Settings.showLikes) dst = dst.Replace("{likes}", myLikes);
                                                else dst = dst.Replace("{likes}", "");

                                                // for freeform dates [date] is standard (SharePoint dates) but we need a more flexible option
                                                int nextDate = dst.IndexOf("{date:");
                                                // Each {date:FMT} placeholder is replaced with the
                                                // publish date in that .NET format. The search then
                                                // starts again from the beginning. For example,
                                                // "{date:yyyy}" gives the four-digit year. A
                                                // placeholder with no closing "}" ends the loop.
                                                if (nextDate >= 0)
                                                {
                                                    while (nextDate >= 0)
                                                    {
                                                        int dtend = dst.IndexOf("}", nextDate + 1);
                                                        if (dtend > 0)
                                                        {
                                                            string cdp = dst.Substring(nextDate + 6, dtend - nextDate - 6);
                                                            dst = dst.Substring(0, nextDate) + String.Format("{0:" + cdp + "}", bDate) + dst.Substring(dtend + 1);
                                                            nextDate = dst.IndexOf("{date:");
                                                        }
                                                        else nextDate = -1;
                                                    }
                                                }

                                                if (!string.IsNullOrEmpty(Settings.extraFields))
                                                {
                                                    // extraFields reads "Field/format;Field2". Each
                                                    // field's value replaces {Field}, with a lookup
                                                    // prefix stripped first.
                                                    string[] eFields = Settings.extraFields.Split(';');
                                                    for (int z = 0; z < eFields.Length; z++)
                                                    {
                                                        string extFormat = "";
                                                        int ePos = eFields[z].IndexOf("/");
                                                        if (ePos > 0)
                                                        {
                                                            extFormat = eFields[z].Substring(ePos + 1);
                                                            eFields[z] = eFields[z].Substring(0, ePos);
                                                        }
                                                        string nextField = dr[eFields[z]].ToString();
                                                        if (!String.IsNullOrEmpty(nextField))
                                                        {
                                                            ePos = nextField.IndexOf(";#");
                                                            if (ePos > 0) { nextField = nextField.Substring(ePos + 2); }
                                                        }
                                                        if (!String.IsNullOrEmpty(extFormat) && !String.IsNullOrEmpty(nextField))
                                                        {
                                                            if (owner.trace) { owner.debugLog += "<br>Extra Format for " + eFields[z] + "=" + extFormat + "|" + nextField; }
                                                            // "nbr:" formats a number parsed with the thread
                                                            // culture. For example, "Price/nbr:0.00" with "12.5"
                                                            // gives "12.50". "date:" works the same way for
                                                            // dates. A value that does not parse throws into the
                                                            // row's catch.
                                                            if (extFormat.StartsWith("nbr:"))
                                                            {
                                                                double nr = Double.Parse(nextField);
                                                                nextField = String.Format("{0:" + extFormat.Substring(4) + "}", nr);
                                                            }
                                                            else if (extFormat.StartsWith("date:"))
                                                            {
                                                                DateTime nd = DateTime.Parse(nextField);
                                                                nextField = String.Format("{0:" + extFormat.Substring(5) + "}", nd);
                                                            }
                                                        }
                                                        dst = dst.Replace("{" + eFields[z] + "}", nextField);
                                                    }
                                                }

                                            }

                                            // The category filter takes effect only here, after
                                            // rendering. A rejected post still counts toward
                                            // State.count, the nbrBlogItems limit and the paging
                                            // window.
                                            if (categoryOK || !owner.filteredByCats)
                                            {
                                                //create output stream
                                                if (State.multipleSiteCollections)
                                                {
                                                    if (owner.trace) { owner.debugLog += "<br>..adding " + State.count; }
                                                    // For several collections, the rows are collected
                                                    // and each index is paired with a sortable
                                                    // "yy-MM-dd-HH-mm|index" key, so the rows can be
                                                    // ordered by date. A key is stored only while the
                                                    // count is below 999.
                                                    State.rows.Add(dst);
                                                    DateTime rowdate = DateTime.Parse(dr[Settings.dateField].ToString());
                                                    if (State.count < 999)
                                                    {
                                                        State.rowDates[State.count] = rowdate.ToString("yy-MM-dd-HH-mm") + "|" + State.count;
                                                    }
                                                }
                                                else
                                                {
                                                    // In tab mode a new blog title starts a new tab, and
                                                    // rows from the same blog are appended to the last
                                                    // tab. A blog that comes back after another blog
                                                    // gets a second tab with the same title.
                                                    if (owner._Tabs)
                                                    {
                                                        if (dvList.ParentWeb.Title != lasttitle)
                                                        {
                                                            webCount++;
                                                            lasttitle = dvList.ParentWeb.Title;
                                                            State.blogTitles.Add(lasttitle);
                                                            State.blogDivs.Add(dst);
                                                            if (owner.trace) { owner.debugLog += "<br>next blog:" + webCount + "=" + lasttitle; }
                                                        }
                                                        else
                                                        {
                                                            State.blogDivs[webCount - 1] += dst;
                                                        }
                                                    }
                                                    else
                                                    {
                                                        owner.html += dst;
                                                    }
                                                }
                                            }
                                            // The count advances for every accepted post. After
                                            // the first entry, the other layouts get a silver top
                                            // border as a separator.
                                            State.count++;
                                            if (!State.multipleSiteCollections)
                                            {
                                                if (Settings.blogLayout != "1" && Settings.blogLayout != "2") { State.topline = "border-top:1px solid silver"; }
                                            }
                                            // The loop stops once State.count reaches
                                            // nbrBlogItems. Paged and category-rejected rows are
                                            // included in that count.
                                            if (State.count >= Settings.nbrBlogItems) { break; }
                                            // entryCount is updated after the limit check and
                                            // counts only rendered entries, for the pageSize
                                            // check.
                                            entryCount++;
                                        }
                                    }
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            // A failing row is always logged. Messages starting with "The system
                            // cannot find the file" are only logged. Any other error sets
                            // State.error and replaces owner.html with the error text, which
                            // discards the entries rendered so far, and the loop then goes on with
                            // the next row.
                            owner.debugLog += "<li>Web Error: " + ex.Message + "<br>" + ex.StackTrace;
                            if (!ex.Message.StartsWith("The system cannot find the file"))
                            {
                                State.error = true;
                                owner.html = "<br>Web Error: " + ex.Message;
                            }
                        }
                    }
                }
            }
        }
    }
}
