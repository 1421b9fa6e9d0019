/*
 * Renders the blog rollup web part's HTML. It first serves a cached copy or, when a refresh
 * interval is set, writes an asynchronous loader script instead of content. Otherwise it resolves
 * settings from web part properties, web.config AppSettings, the '|'-separated options string and,
 * for tile requests, query-string values, and then checks the license. Next it builds one
 * SPSiteDataQuery, sets a CAML Query for each site collection entry, and runs
 * ElevatedRollup.LoadRollup under elevated privileges. Results come back through the shared
 * RollupContext and its collections. The method then merges multi-site rows by date, adds RSS,
 * footer, tabs, carousel, pager and CSS, caches the HTML and writes it.
 */
using System;
using System.Collections;
using System.Data;
using System.IO;
using System.Text;
using Microsoft.SharePoint;
using System.Web;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint.WebControls;
using System.ComponentModel;
using System.Web.UI;
using System.Web.UI.WebControls.WebParts;
using Microsoft.SharePoint.Utilities;

namespace AEBlogRollupWebpart
{
    public partial class AEBlogRollup : WebPart
    {
        /// <summary>
        /// The method has several early exits: disabled, cached HTML, async loader, and unlicensed.
        /// Everything after licensing runs inside one try block that builds the html member by
        /// appending, and that html is written once at the end.
        /// </summary>
        protected override void RenderContents(HtmlTextWriter writer)
        {
            // A disabled instance writes nothing at all, not even the trace list.
            if (isDisabled) return;
            LogEvent("Render");
            // When the cached copy is active, the stored markup is written as is, the same key
            // that the cache insert at the end of this method uses. With tracing on, a marker item
            // is appended so the cache hit shows in the output.
            if (htmlCacheActive)
            {
                html = (string)HttpContext.Current.Cache[htmlCacheKey];
                if (trace) html += "<li>HTML fetched from cache:"+htmlCacheKey;
                writer.Write(html);
                return;
            }

            // With a refresh interval and outside async mode, no posts are rendered here. The
            // method writes a placeholder and a script that repeatedly pulls the rendered list
            // from the layouts page, then returns.
            if (_RefreshInterval>0 && !asyncMode)
            {
                // Every rendering property is joined with '¦' into one signature string, so any
                // changed setting produces a different value and the cached copy below is
                // replaced.
                string pi = "";
                pi += _NbrItems;
                pi += "¦" + _NbrItemsPerList;
                pi += "¦" + _BGColor;
                pi += "¦" + _More;
                pi += "¦" + _MoreText;
                pi += "¦" + _SuppressHtml;
                pi += "¦" + _ShowUserPictures;
                pi += "¦" + _ShowBlogIcon;
                pi += "¦" + _ShowBlogName;
                pi += "¦" + _ShowAuthor;
                pi += "¦" + _ShowPresence;
                pi += "¦" + _DefaultThumbnail;
                pi += "¦" + _PictureFormat;
                pi += "¦" + _ShowComments;
                pi += "¦" + _ShowLikes;
                pi += "¦" + _ShowCategory;
                pi += "¦" + _ShowDate;
                pi += "¦" + _ShowTimeDelta;
                pi += "¦" + _NewFlag;
                pi += "¦" + _Layout;
                pi += "¦" + _Tabs;
                pi += "¦" + _IncludeBlogs;
                pi += "¦" + _Category;
                pi += "¦" + _PropertyFilter;
                pi += "¦" + _Expires;
                pi += "¦" + _PageSize;
                pi += "¦" + _Header;
                pi += "¦" + _Footer;
                pi += "¦" + _SiteName;
                pi += "¦" + _SubsitesOnly;
                pi += "¦" + _DetailViewPopup;
                pi += "¦" + _CacheDuration;
                pi += "¦" + _Options;
                pi += "¦" + _LicenseKey;
                pi += "¦" + _InstallDate;
                pi += "¦" + _RefreshInterval;
                if (trace) debugLog += "<li>Parms=" + pi;
                // The key is built from the control ID, the same ID the loader script sends as
                // aebrkey.
                string pikey = "AEBRArgs_"+this.ID;
                if (trace) debugLog += "<li>Parms Cache Key=" + pikey;
                // Entries use a 60 minute absolute expiry with no sliding window. An unchanged
                // signature is not reinserted, so later renders do not extend its expiry.
                if (HttpContext.Current.Cache[pikey] == null)
                {
                    HttpContext.Current.Cache.Insert(pikey, pi, null, DateTime.Now.AddMinutes(60), TimeSpan.Zero);
                    if (trace) debugLog += "<li>Parameters added to cache:"+pikey;
                }
                else
                {
                    string pi1 = (string)HttpContext.Current.Cache[pikey];
                    if (trace) debugLog += "<li>Parms Cache=" + pi1;
                    if (pi1 != pi)
                    {
                        HttpContext.Current.Cache.Remove(pikey);
                        HttpContext.Current.Cache.Insert(pikey, pi, null, DateTime.Now.AddMinutes(60), TimeSpan.Zero);
                        if (trace) debugLog += "<li>Parameters updated in cache:"+pikey;
                    }
                }
                // Version 15 and later serve layouts pages from the '/15' path; the loading image
                // keeps the unversioned path.
                string layouts = "/_layouts";
                if (SPVersion >= 15) layouts = "/_layouts/15";
                html = "<div id='AEBRajax'><img src='/_layouts/images/loadingcirclests16.gif'></div>";
                html += "<script type=\"text/javascript\">\n";
                // The loader is queued for body load and also put on a timer. The tik timestamp
                // makes each request URL unique, and jQuery's load with the ' #AEBRajax' selector
                // inserts only that element of the fetched page. For example, a RefreshInterval of
                // 30 gives setInterval with 30000 ms.
                html += "_spBodyOnLoadFunctionNames.push('AEBRAsync');";
                html += "  function AEBRAsync() {\n";
                html += "    console.log('loaded..');\n";
                html += "    var tik = new Date().getTime();\n";
                html += "    $('#AEBRajax').load('" +
                    SPContext.Current.Web.Url + layouts
                    + "/AEBlogRollupWebpart/AEBlogRollup.aspx?IsDlg=1&aebrkey=" 
                    + this.ID+"&tik=' + tik + ' #AEBRajax')\n";
                html += "  }\n";
                html += "  console.log('loading..');\n";
                html += "  var slideInterval = setInterval(AEBRAsync,"+(_RefreshInterval*1000)+");\n";
                html += "</script>\n";
                writer.Write(html);
                // The trace list is written after the script, and the method returns without
                // touching the HTML cache.
                if(trace) writer.Write("<ul style='font:8pt Consolas;color:black;background-color:#ffffcc;padding-left:1.5em;clear:both'>" + debugLog + "</ul>");
                return;
            }

            // Tile requests may override the counts from the query string. Int32.Parse throws on a
            // non-numeric value, and because this runs before the try block, the exception leaves
            // RenderContents instead of becoming an 'Error:' message.
            int nbrBlogItems = _NbrItems;
            int nbrItemsPerList = _NbrItemsPerList;
            if (isTile)
            {
                if (HttpContext.Current.Request.QueryString["count"] != null)
                    nbrBlogItems = Int32.Parse(HttpContext.Current.Request.QueryString["count"]);
                if (HttpContext.Current.Request.QueryString["postsperblog"] != null)
                    nbrItemsPerList = Int32.Parse(HttpContext.Current.Request.QueryString["postsperblog"]);
            }
            string customDetailUrl = "";
            string thumbnailSize = "";
            string css = "";
            string extraColumn = "";
            string extraColumnFormat = "";
            string extraColumnPostfix = "";
            // Settings start from web.config AppSettings or fixed defaults, and the options string
            // parsed below can override them. Before version 15, an empty title style falls back
            // to bold.
            string titleStyle = System.Configuration.ConfigurationSettings.AppSettings["AEBL_TitleStyle"];
            if (string.IsNullOrEmpty(titleStyle) && SPVersion<15) titleStyle = "font-weight:bold";
            string mySiteLink = System.Configuration.ConfigurationSettings.AppSettings["AEBL_MySite"];
            bool displayComments = false;
            string postListname = "";
            string postBlogPage = "";
            string blogListname = "";
            string titleTag = "span";
            string blogLayout = "";
            bool linkCategory = false;
            bool showLikes = false;
            string imageBorder = "";
            // The picture format property picks the initial image CSS; the 'imageborder' option
            // and the tile 'showphoto=1' parameter can replace it later.
            if (_PictureFormat == PictureFormats.border)
                imageBorder = "border:1px solid silver;";
            else if (_PictureFormat == PictureFormats.round)
                imageBorder = "border-radius:50%;";
            bool showAuthorPic = _ShowUserPictures;
            // For tiles, showphoto '0' hides author pictures, '1' shows them and forces a round
            // border, and any other value shows them with the current border.
            if(isTile && HttpContext.Current.Request.QueryString["showphoto"]!=null)
            {
                showAuthorPic = HttpContext.Current.Request.QueryString["showphoto"] != "0";
                if(HttpContext.Current.Request.QueryString["showphoto"]=="1") imageBorder = "border-radius:50%;";
            }
            // These tile parameters work in one direction only. showblogname, showauthor and
            // showcategory can only switch a setting on with '1', while showcomments and
            // showpresence can only switch it off with '0'.
            bool showBlogName = _ShowBlogName;
            if (isTile && HttpContext.Current.Request.QueryString["showblogname"] == "1")
                showBlogName = true;
            bool showAuthor = _ShowAuthor;
            if (isTile && HttpContext.Current.Request.QueryString["showauthor"] == "1")
                showAuthor = true;
            bool showComments = _ShowComments;
            if (isTile && HttpContext.Current.Request.QueryString["showcomments"] == "0")
                showComments = false;
            bool showPresence = _ShowPresence;
            if (isTile && HttpContext.Current.Request.QueryString["showpresence"] == "0")
                showPresence = false;
            bool showCategory = _ShowCategory;
            if (isTile && HttpContext.Current.Request.QueryString["showcategory"] == "1")
                showCategory = true;

            string photoPath = "";
            string picturePath = "";
            bool linkPicture = false;
            string mySubsite = "";
            // The author column name defaults to 'Author' and is later inserted verbatim as a
            // FieldRef name in the view fields.
            string author = System.Configuration.ConfigurationSettings.AppSettings["AEBL_Author"];
            if (string.IsNullOrEmpty(author)) author = "Author";
            string popupTitle = "Details";
            uint rowLimit = 0;
            bool checkBlogAccess = false;
            string layoutTemplate = "";
            string extraFields = "";
            bool adminMode = false;
            string admingroup = "";
            bool showRatings = false;
            string ratingTemplate = "";
            bool userPhoto = false;
            // Version 15 and later start with user photos on; the 'userphoto' option can turn them
            // off.
            if (SPVersion>=15)
                userPhoto = true;
            bool suppressDefaultPosts = false;
            string noPostsText = System.Configuration.ConfigurationSettings.AppSettings["AEBL_NoResults"];
            // startDate defaults to PublishedDate, so for non-microblog queries the Where clause
            // includes the publish window check unless the 'startdate' option sets it empty.
            string startDate = "PublishedDate";
            string endDate = "";
            // newFlagDays is 3 unless AE_NewFlag or the 'newflag' option supplies a number; a
            // non-numeric value makes Int32.Parse throw.
            int newFlagDays = 3;
            string newFlagDaysS = System.Configuration.ConfigurationSettings.AppSettings["AE_NewFlag"];
            if (!string.IsNullOrEmpty(newFlagDaysS)) newFlagDays = Int32.Parse(newFlagDaysS);
            bool showTitle = true;
            string showTitleS = System.Configuration.ConfigurationSettings.AppSettings["AEBL_SuppressTitle"];
            if (showTitleS == "1") showTitle = false;
            // dateFormat is a .NET format string, 'g' by default, and may carry a prefix before
            // '~' that is split off further down.
            string dateFormat = System.Configuration.ConfigurationSettings.AppSettings["AEBL_DateFormat"];
            if (string.IsNullOrEmpty(dateFormat)) dateFormat = "g";
            string bodyField = "Body";
            string pagerFormat = "";
            string categoryLabel = "Category";
            string categoryField = "";
            bool useAccountEmail = true;
            bool alternateImages = false;
            string culture = "";
            string dateField = "PublishedDate";
            string sortField = "";
            string options = _Options;
            showLikes = _ShowLikes;
            // Carousel defaults: speed 0 means no autoplay, scroll 1 moves one item per slide, and
            // columns caps the items shown at widths of 768 pixels and above.
            int speed = 0;
            int scroll = 1;
            bool autoWidth = false;
            bool navigation = true;
            bool dots = true;
            bool responsive = true;
            int columns = 3;
            string cardMaxWidth = "";
            string backgroundSize = "cover";
            int iconHeight = 125;
            int itemHeight = 350;
            string cardBackground = "#eee";

            // The css query parameter is read for every request, not just tiles; a 'css' entry in
            // the options string replaces it.
            if (HttpContext.Current.Request.QueryString["css"] != null)
                css = HttpContext.Current.Request.QueryString["css"];
            // Tile requests may replace the whole options string. Entries are separated by '|',
            // each being either 'name' or 'name=value'. Names compare case-insensitively while
            // values keep their case, so 'Speed=5|likes=1' sets speed to 5 and showLikes to true.
            if (isTile && HttpContext.Current.Request.QueryString["options"] != null)
                options = HttpContext.Current.Request.QueryString["options"];
            foreach (string o in options.Split('|'))
            {
                string opt = o;
                string ov = "";
                // Only an '=' after the first character splits the entry, so 'likes' or '=x' keep
                // ov empty. Unknown names fall through to default and are ignored.
                int sp = opt.IndexOf("=");
                if (sp > 0)
                {
                    ov = opt.Substring(sp + 1);
                    opt = opt.Substring(0, sp);
                }
                switch (opt.ToLower())
                {
                    case "speed":
                        // Numeric options go through Int32.Parse, which throws on empty or
                        // non-numeric values. This loop runs before the try block, so such an
                        // error is not caught in this method.
                        speed = Int32.Parse(ov);
                        break;
                    case "scroll":
                        scroll = Int32.Parse(ov);
                        break;
                    case "columns":
                        columns = Int32.Parse(ov);
                        break;
                    case "imageheight":
                        iconHeight = Int32.Parse(ov);
                        break;
                    case "cardheight":
                        itemHeight = Int32.Parse(ov);
                        break;
                    case "background":
                        cardBackground = ov;
                        break;
                    case "displaycomments":
                        // Boolean options are true only for the exact value '1'; any other value,
                        // including an empty one, sets them false.
                        displayComments = (ov == "1" ? true : false);
                        break;
                    case "likes":
                        showLikes = (ov == "1" ? true : false);
                        break;
                    case "detailurl":
                        customDetailUrl = ov;
                        break;
                    case "thumbnailsize":
                        thumbnailSize = ov;
                        break;
                    case "mysite":
                        // The value is a My Site base URL; the person page path with the
                        // {accountname} placeholder is appended to it.
                        mySiteLink = ov + "/Person.aspx?accountname={accountname}";
                        break;
                    case "titletag":
                        // Choosing a title tag clears the title style. Entries are applied in
                        // order, so 'titlestyle' has to come after 'titletag' to take effect.
                        titleTag = ov;
                        titleStyle = "";
                        break;
                    case "titlestyle":
                        titleStyle = ov;
                        break;
                    case "listname":
                        postListname = ov;
                        break;
                    case "blogpage":
                        postBlogPage = ov;
                        break;
                    case "extracolumn":
                        // The value has the form 'column:format/postfix'. For example, 'Price:N2/
                        // EUR' gives extraColumn 'Price', extraColumnFormat 'N2' and
                        // extraColumnPostfix ' EUR'. Without ':' the format stays empty, and the
                        // postfix is split only from the format part.
                        extraColumn = ov;
                        sp = extraColumn.IndexOf(":");
                        if (sp > 0)
                        {
                            extraColumnFormat = extraColumn.Substring(sp + 1);
                            extraColumn = extraColumn.Substring(0, sp);
                        }
                        sp = extraColumnFormat.IndexOf("/");
                        if (sp > 0)
                        {
                            extraColumnPostfix = extraColumnFormat.Substring(sp + 1);
                            extraColumnFormat = extraColumnFormat.Substring(0, sp);
                        }
                        break;
                    case "linkcategory":
                        linkCategory = (ov == "1" ? true : false);
                        break;
                    case "imageborder":
                        // '0' removes the border, 'round' gives a circular image, and any other
                        // value is used as raw CSS.
                        imageBorder = ov;
                        if (imageBorder == "0") imageBorder = "";
                        else if (imageBorder == "round") imageBorder = "border-radius:50%;";
                        break;
                    case "layout":
                        blogLayout = ov;
                        break;
                    case "photopath":
                        photoPath = ov;
                        break;
                    case "picturepath":
                        picturePath = ov;
                        break;
                    case "linkpicture":
                        linkPicture = (ov == "1" ? true : false);
                        break;
                    case "author":
                        author = ov;
                        break;
                    case "mysubsite":
                        mySubsite = ov;
                        break;
                    case "popuptitle":
                        popupTitle = ov;
                        break;
                    case "rowlimit":
                        rowLimit = UInt32.Parse(ov);
                        break;
                    case "checkblogaccess":
                        checkBlogAccess = (ov == "1" ? true : false);
                        break;
                    case "template":
                        layoutTemplate = ov;
                        break;
                    case "extrafields":
                        extraFields = ov;
                        break;
                    // A 'resetcache' entry sets the reset button text and turns on admin mode,
                    // which later forces the pager controls block to render even without paging.
                    case "resetcache":
                        resetCache = ov;
                        adminMode = true;
                        break;
                    case "admingroup":
                        admingroup = ov;
                        break;
                    case "rating":
                        ratingTemplate = ov;
                        showRatings = true;
                        break;
                    case "userphoto":
                        userPhoto = (ov == "1" ? true : false);
                        break;
                    case "suppresswelcomeposts":
                        suppressDefaultPosts = (ov == "1" ? true : false);
                        break;
                    case "noposts":
                        noPostsText = ov;
                        break;
                    case "startdate":
                        startDate = ov;
                        break;
                    case "enddate":
                        endDate = ov;
                        break;
                    case "newflag":
                        newFlagDays = Int32.Parse(ov);
                        break;
                    case "showtitle":
                        showTitle = (ov == "1" ? true : false);
                        break;
                    case "dateformat":
                        dateFormat = ov;
                        break;
                    case "body":
                        bodyField = ov;
                        break;
                    case "pager":
                        pagerFormat = ov;
                        break;
                    case "categorylabel":
                        categoryLabel = ov;
                        break;
                    case "categoryfield":
                        categoryField = ov;
                        break;
                    case "delve":
                        // 'delve' assigns userPhotoPath, a member set here for use outside this
                        // method.
                        userPhotoPath = ov;
                        break;
                    case "useaccountemail":
                        useAccountEmail = (ov == "1" ? true : false);
                        break;
                    case "alternateimages":
                        alternateImages = (ov == "1" ? true : false);
                        break;
                    case "culture":
                        culture = ov;
                        break;
                    case "datecolumn":
                        dateField = ov;
                        break;
                    case "css":
                        css = ov;
                        break;
                    case "sortfield":
                        sortField = ov;
                        break;
                    case "bloglist":
                        blogListname = ov;
                        break;
                    case "trace":
                        // Setting trace here affects only later trace-guarded writes. The option
                        // log line below is appended for every entry regardless, so options listed
                        // before 'trace=1' still appear in the trace output.
                        trace = (ov == "1" ? true : false);
                        break;
                    default:
                        break;
                }
                // Names and values are written with '<' and '>' escaped, since debugLog is later
                // written into the page as HTML.
                debugLog += "<li>Option " + opt.Replace("<", "&lt;").Replace(">", "&gt;") + "=" + ov.Replace("<", "&lt;").Replace(">", "&gt;");
            }

            // licensing
            int status = 0;
            // fpath, the feature folder, is computed inside the licensing block but is also used
            // later to find cks.txt, so it is declared outside the block.
            string fpath = "";
            {
                // The key comes from the first non-empty source, in this order: the LicenseKey
                // property, the AEBL and AEWB AppSettings, the License.txt file in the feature
                // folder, and finally, for tiles, the 'lk' query parameter.
                string lk = _LicenseKey;
                string licMessage = "";
                if (string.IsNullOrEmpty(lk))
                    lk = System.Configuration.ConfigurationSettings.AppSettings["AEBL"];
                if (string.IsNullOrEmpty(lk))
                    lk = System.Configuration.ConfigurationSettings.AppSettings["AEWB"];
                // The layouts folder is mapped, its '\14' segment is swapped for the running
                // version, and its last segment is replaced. For example, 'X\14\TEMPLATE\LAYOUTS'
                // on version 15 becomes 'X\15\TEMPLATE\Features\AEBlogRollupWebpart\'.
                fpath = HttpContext.Current.Server.MapPath("~\\_layouts");
                if (SPVersion == 15)
                    fpath = fpath.Replace("\\14", "\\15");
                else if (SPVersion == 16)
                    fpath = fpath.Replace("\\14", "\\16");
                int tpos = fpath.LastIndexOf("\\");
                fpath = fpath.Substring(0, tpos) + "\\Features\\AEBlogRollupWebpart\\";
                if (trace) debugLog += "<li>Feature Folder=" + fpath;
                
                if (string.IsNullOrEmpty(lk))
                {
                    // site license
                    try
                    {
                        // A missing or unreadable file is not fatal: the error is logged only when
                        // tracing, and the next key source is tried.
                        System.IO.StreamReader sl = new System.IO.StreamReader(fpath + "License.txt");
                        lk = sl.ReadToEnd();
                        if (trace) debugLog += "<br>LicKey=[" + (string.IsNullOrEmpty(lk) ? "" : "***") + "]";
                        sl.Close();
                    }
                    catch (Exception ex)
                    {
                        if (trace) debugLog += "<br>License File Read Error:" + ex.Message;
                    }
                }

                if (string.IsNullOrEmpty(lk) && isTile)
                {
                    //Tile License
                    lk = HttpContext.Current.Request.QueryString["lk"];
                }
                // Without any key, a normal web part runs as an evaluation counted from the
                // install date. For up to 30 days it gets status 4 and licenseInfo shows the days
                // left; after that the expiry message is set. A tile without a key keeps status 0
                // but still renders, with a banner written after the content.
                if (string.IsNullOrEmpty(lk))
                {
                    if (!isTile)
                    {
                        // EVAL
                        TimeSpan ts = DateTime.Now - _InstallDate;
                        if (ts.Days > 30) licMessage = "30 day Evaluation period has expired!";
                        else
                        {
                            status = 4;
                            licenseInfo = "30 day Evaluation period: " + (30 - ts.Days) + " days left";
                        }
                    }
                }
                else
                {
                    // A key is split on '-' into a prefix and numeric fields, and only the listed
                    // prefixes are checked. Version 16 applies version-specific minimum values,
                    // and a checksum over the fields must match the sixth field before the day
                    // limit is compared. A missing field or non-numeric part throws and is
                    // reported as 'License Key Error'.
                    try
                    {
                        licenseInfo = "";
                        // The message starts as invalid and is cleared only when every check
                        // passes. A key that fails without throwing therefore reports 'Invalid
                        // License Key' unless a more specific message was set.
                        licMessage = "Invalid License Key";
                        string[] ld = lk.Split('-');
                        if ((ld[0] == "AEBL" && (ld[1] == "2" || ld[1] == "3")) ||	// v2 + v3
                            ld[0] == "AEWB")
                        {	// v2 +v3
                            int d1 = Int32.Parse(ld[2]);
                            int d2 = Int32.Parse(ld[3]);
                            int t = Int32.Parse(ld[4]);
                            if (SPVersion == 16 && SPBuild > 10000 && d2 < 28130 && t != 11)
                                licMessage = "No valid SP 2019 License Key";
                            else
                            if (SPVersion == 16 && d2 < 27254 && t != 11)
                                licMessage = "No valid SP 2016 License Key";
                            else
                            {
                                int pr = (ld[0][2] - 64) * 1000 + (ld[0][3] - 64);
                                int an = (d1 + d2 + t + pr) % 999;
                                if (ld[0] == "AEWB") an = (d1 + d2) % 99;
                                if (an == Int32.Parse(ld[5]))
                                {
                                    DateTime sdate = new DateTime(1951, 10, 17);
                                    TimeSpan days = DateTime.Now - sdate;
                                    int x = days.Days;
                                    if (x <= d2)
                                    {
                                        licMessage = "";
                                        status = 4;
                                        // Status is 4 in this case too; only the message text
                                        // differs for this type value.
                                        if (t == 11)
                                            licMessage = "Evaluation copy: " + (d2 - x) + " days left";
                                    }
                                    else
                                        licMessage = "Trial License has expired!";
                                }
                            }
                        }
                    }
                    catch { licMessage = "License Key Error"; }
                }
                // An unlicensed normal web part writes only the message and a link to the
                // evaluation page, then stops. Tiles skip this and get a banner at the end
                // instead.
                if (status == 0 && !isTile)
                {
                    writer.Write(licMessage + "<br><b><a href='https://www.vendor.example/apps/page.asp?Q=5791'><font color=#cc0000>Evaluation Version</font></a></b> (&copy; 2024 <a href='https://www.vendor.example'>SAMPLE VENDOR LTD</a>)");
                    if(trace) writer.Write("<ul style='font:8pt Consolas;color:black;background-color:#ffffcc;padding-left:1.5em;clear:both'>" + debugLog + "</ul>");
                    return;
                }
            }

            
            // SP call in elevated mode

            try
            {
                // A random instance number names this render, with the generator seeded from a new
                // GUID rather than the clock. 'AEBL' plus the number scopes the tab element IDs
                // and tab CSS below, so several rollups on one page do not share selectors.
                Random aerand = new Random(System.Guid.NewGuid().GetHashCode());
                blogRollupInstanceCounter = aerand.Next(999999);
                string aebl = "AEBL" + blogRollupInstanceCounter;
                if (trace) debugLog += "<li>Instance=" + blogRollupInstanceCounter;
                string aeblap = System.Configuration.ConfigurationSettings.AppSettings["AEBL_Approved"];
                if (string.IsNullOrEmpty(aeblap)) aeblap = "Approved";
                string moreText = _MoreText;
                if (isTile && HttpContext.Current.Request.QueryString["readmore"] != null)
                    moreText = HttpContext.Current.Request.QueryString["readmore"];
                string includes = _IncludeBlogs;
                if (isTile && HttpContext.Current.Request.QueryString["blogs"] != null)
                    includes = HttpContext.Current.Request.QueryString["blogs"];
                // The include value 'Microblog' switches to microblog mode. The list filter is
                // cleared, the body and date columns become MB_Message and Created, a different
                // list template is queried, and no Where clause is built.
                bool microblog = (includes == "Microblog");
                if (microblog) includes = "";
                bool hasIncludes = !string.IsNullOrEmpty(includes);
                if (microblog)
                {
                    bodyField = "MB_Message";
                    dateField = "Created";
                }
                // Image extraction comes from AEBL_ExtractImage and may be turned on later by the
                // ';embedded' thumbnail suffix or by cards under SPFx.
                bool extractImage = (System.Configuration.ConfigurationSettings.AppSettings["AEBL_ExtractImage"] == "1" ? true : false);
                // If the cards member is already set, the template becomes 'Cards'. A tile
                // 'template' parameter may then replace the template, and cards is recomputed from
                // the final template, so a tile can switch cards off.
                if (cards) layoutTemplate = "Cards";
                bool detailViewPopup = _DetailViewPopup;
                int more = _More;
                // Tiles always use the detail popup and SPFx hosting always disables it; SPFx is
                // checked after the tile overrides, so it wins.
                if(isTile)
                {
                    detailViewPopup = true;
                    if (HttpContext.Current.Request.QueryString["more"] != null)
                        more = Int32.Parse(HttpContext.Current.Request.QueryString["more"]);
                    if (HttpContext.Current.Request.QueryString["template"] != null)
                        layoutTemplate = HttpContext.Current.Request.QueryString["template"];
                }
                cards = (layoutTemplate == "Cards");
                if (isSPFx)
                {
                    detailViewPopup = false;
                    if (cards) extractImage = true;
                }
                string siteName = _SiteName;
                if (isTile && HttpContext.Current.Request.QueryString["site"] != null)
                {
                    siteName = HttpContext.Current.Request.QueryString["site"];
                    checkBlogAccess = true; // the request names the site: show only what the user may read there
                }
                SPWeb mySite = null;
                // AEBL_Site in web.config takes precedence over the site name property and the
                // tile parameter.
                string blogSite = System.Configuration.ConfigurationSettings.AppSettings["AEBL_Site"];
                if (string.IsNullOrEmpty(blogSite)) blogSite = siteName;
                if (trace) debugLog += "<li>Site Name=" + blogSite;
                ArrayList siteCollections = new ArrayList();
                bool multipleSiteCollections = false;
                if (!string.IsNullOrEmpty(blogSite))
                {
                    // A trailing '*' means the site list is discovered: FindSiteCollections runs
                    // elevated with the same siteCollections list. Otherwise the value is split on
                    // ';', and each entry may carry '=categories' that the loop below peels off.
                    // For example, 'siteA=News;siteB' queries siteA for News and siteB with the
                    // default categories.
                    if (blogSite.EndsWith("*"))
                    {
                        blogSite = blogSite.Replace("*", "");
                        SPSecurity.RunWithElevatedPrivileges(delegate ()
                        {
                            new RollupContext { Settings = new RenderState { Owner = this }, blogSite = blogSite, siteCollections = siteCollections }.FindSiteCollections();
                        });
                    }
                    else
                    {
                        string[] coln = blogSite.Split(';');
                        if (trace) debugLog += "<br>Nbr. of Sitecollections:" + coln.Length;
                        for (int i = 0; i < coln.Length; i++)
                        {
                            if (trace) debugLog += "<br>adding Sitecoll:" + coln[i];
                            siteCollections.Add(coln[i]);
                        }
                    }
                    // More than one site collection switches to merged output: rows are ordered by
                    // date after the loop, and a [topline] marker in a row is replaced at that
                    // point. With no site configured, the single entry 'current' is queried.
                    if (siteCollections.Count > 1) multipleSiteCollections = true;
                }
                else
                    siteCollections.Add("current");
                // One query object serves every site. View fields are collected here, while Lists
                // and Webs are set before the loop and the CAML Query inside it.
                SPSiteDataQuery query = new SPSiteDataQuery();
                query.ViewFields = "<FieldRef Name=\"ID\"/>";
                query.ViewFields += "<FieldRef Name=\"Title\"/>";
                // The author and date columns come from settings. Created is skipped in microblog
                // mode because the date column is Created there.
                query.ViewFields += "<FieldRef Name='" + author + "' Type='User' Nullable='TRUE' />";
                query.ViewFields += "<FieldRef Name='" + dateField + "' Type='Date' />";
                if (!microblog)
                    query.ViewFields += "<FieldRef Name='Created' Type='Date' />";
                query.ViewFields += "<FieldRef Name='Modified' Type='Date' />";
                // Likes, rating and comment-count columns are requested only when used; microblog
                // mode never requests the comment count.
                if (showLikes)
                    query.ViewFields += "<FieldRef Name='LikesCount' />";
                if (showRatings)
                    query.ViewFields += "<FieldRef Name='AverageRating' /><FieldRef Name='RatingCount' />";
                query.ViewFields += "<FieldRef Name='" + bodyField + "' />";
                if (!microblog)
                    query.ViewFields += "<FieldRef Name='NumComments' />";
                if (!string.IsNullOrEmpty(extraColumn))
                {
                    // A leading '#' marks the extra column as a date: '#Due' requests Due with
                    // Type='Date', and extraColumn becomes 'Due'.
                    if (extraColumn.StartsWith("#"))
                    {
                        extraColumn = extraColumn.Substring(1);
                        query.ViewFields += "<FieldRef Name='" + extraColumn + "' Type='Date' />";
                    }
                    else
                        query.ViewFields += "<FieldRef Name='" + extraColumn + "' />";
                }
                // Tab mode needs each post's folder path, which is also the first sort key below,
                // so posts arrive grouped by folder.
                if (_Tabs)
                    query.ViewFields += "<FieldRef Name='FileDirRef' />";
                if (!String.IsNullOrEmpty(extraFields))
                {
                    // Extra fields are ';'-separated and may carry a '/suffix' that is dropped for
                    // the query, so 'Region/x;Team' requests Region and Team.
                    string[] fields = extraFields.Split(';');
                    for (int f = 0; f < fields.Length; f++)
                    {
                        if (trace) debugLog += "<br>adding extra field:" + fields[f];
                        int ec = fields[f].IndexOf("/");
                        if (ec > 0) fields[f] = fields[f].Substring(0, ec);
                        query.ViewFields += "<FieldRef Name='" + fields[f] + "' />";
                    }
                }

                // property filter
                string propertyFilter = _PropertyFilter;
                // The 'filter' query parameter overrides the property filter for any request, not
                // just tiles.
                if (HttpContext.Current.Request.QueryString["filter"] != null)
                    propertyFilter = HttpContext.Current.Request.QueryString["filter"];
                ArrayList dateColumns = new ArrayList();
                // Bracketed names in the filter become view fields, and the brackets are removed
                // from the filter text. '[Dept]=Sales' requests Dept and leaves 'Dept=Sales',
                // while '[@Due]' requests Due as a date, records it in dateColumns and leaves
                // 'Due'. Each pass pairs the first '[' with the first ']' and replaces every
                // occurrence of that bracketed name.
                if (!string.IsNullOrEmpty(propertyFilter) && propertyFilter.Contains("["))
                {
                    int p;
                    do
                    {
                        p = propertyFilter.IndexOf("[");
                        if (p >= 0)
                        {
                            int pe = propertyFilter.IndexOf("]");
                            if (pe > 0)
                            {
                                string p1 = propertyFilter.Substring(p + 1, pe - p - 1);
                                if (trace) debugLog += "<li>Extra column=" + p1;
                                string dp = "";
                                // Expires is requested as a date even without the '@' marker.
                                if (p1 == "Expires") dp = " Type='Date'";
                                string p2 = p1;
                                if (p2.StartsWith("@"))
                                {
                                    p2 = p2.Substring(1);
                                    dp = " Type='Date'";
                                    dateColumns.Add(p2);
                                }
                                propertyFilter = propertyFilter.Replace("[" + p1 + "]", p2);
                                query.ViewFields += "<FieldRef Name='" + p2 + "'" + dp + " />";
                            }
                        }
                    } while (p >= 0);
                }

                // Suffixes on the default thumbnail are handled in order. ';size=' takes
                // everything after it, so it has to be last, and ';embedded' must then end the
                // remaining text. For example, '/img/x.png;column=Pic;size=64' gives thumbSize
                // '64', then picColumn 'Pic' and defaultThumb '/img/x.png'.
                string defaultThumb = _DefaultThumbnail;
                if (isTile && HttpContext.Current.Request.QueryString["picture"] != null)
                    defaultThumb = HttpContext.Current.Request.QueryString["picture"];
                // Thumbnail size is '48' unless AEBL_ThumbnailSize or the ';size=' suffix supplies
                // another string.
                string thumbSize = "48";
                string thumbSizeS = System.Configuration.ConfigurationSettings.AppSettings["AEBL_ThumbnailSize"];
                if (!string.IsNullOrEmpty(thumbSizeS)) thumbSize = thumbSizeS;
                string picColumn = "";
                bool catPicture = false;
                if (defaultThumb.Contains(";size="))
                {
                    int pz = defaultThumb.IndexOf(";size=");
                    thumbSize = defaultThumb.Substring(pz + 6);
                    defaultThumb = defaultThumb.Substring(0, pz);
                }
                if (defaultThumb.EndsWith(";embedded"))
                {
                    int pz = defaultThumb.IndexOf(";embedded");
                    defaultThumb = defaultThumb.Substring(0, pz);
                    extractImage = true;
                }
                if (defaultThumb.Contains(";column="))
                {
                    // picture column
                    int pz = defaultThumb.IndexOf(";column=");
                    picColumn = defaultThumb.Substring(pz + 8);
                    defaultThumb = defaultThumb.Substring(0, pz);
                    if (trace) debugLog += "<br>Picture column=" + picColumn + "|" + defaultThumb;
                    if (!String.IsNullOrEmpty(picColumn))
                        query.ViewFields += "<FieldRef Name='" + picColumn + "' />";
                }
                else if (defaultThumb.Contains("{Category}"))
                {
                    // A '{Category}' thumbnail takes the text after its first ';' as the picture
                    // column and marks category pictures. This branch is skipped when ';column='
                    // is present.
                    int pz = defaultThumb.IndexOf(";");
                    picColumn = defaultThumb.Substring(pz + 1);
                    defaultThumb = defaultThumb.Substring(0, pz);
                    catPicture = true;
                }
                string blogdateGif = "";
                // A thumbnail value starting with 'blogdate' uses the blogdate image under
                // imagePath.
                if (defaultThumb.StartsWith("blogdate"))
                    blogdateGif = imagePath + "blogdate.gif";

                // include filter
                if (hasIncludes)
                {
                    bool sif = false; // check for single list id
                    // An include value starting with 'http' is treated as one list URL. The list
                    // is opened and its ID replaces the value, so the ID branch below handles it.
                    if (includes.StartsWith("http"))
                    {
                        using (SPSite s = new SPSite(includes))
                        {
                            using (SPWeb w = s.OpenWeb())
                            {
                                SPList l = w.GetList(includes);
                                includes = l.ID.ToString();
                                sif = true;
                                if (trace) debugLog += "<li>Single List=" + includes;
                            }
                        }
                    }

                    // URL-encoded list IDs are decoded by hand, so '%7Babc%2D12%7D' becomes
                    // 'abc-12'. Once the query names its lists directly, hasIncludes is cleared;
                    // otherwise the query targets all lists of the template, and the lowercased
                    // names in Includes go to the rollup.
                    if (includes.StartsWith("%7B") || sif)
                    {
                        string il = "";
                        foreach (string f1 in includes.Split(';'))
                        {
                            string f2 = f1;
                            f2 = f2.Replace("%7B", "");
                            f2 = f2.Replace("%7D", "");
                            f2 = f2.Replace("%2D", "-");
                            if (trace) debugLog += "<br>List ID=" + f2;
                            il += "<List ID=\"" + f2 + "\" />";
                        }
                        query.Lists = "<Lists>" + il + "</Lists>";
                        hasIncludes = false;
                    }
                    else
                        query.Lists = "<Lists ServerTemplate=\"301\"/>";
                }
                else
                {
                    if (microblog)
                        query.Lists = "<Lists ServerTemplate=\"120\"/>";
                    else
                        query.Lists = "<Lists ServerTemplate=\"301\"/>";
                }

                // The subsitesonly parameter only needs to be present; its value is not checked.
                bool allSubsites = _SubsitesOnly;
                if (HttpContext.Current.Request.QueryString["subsitesonly"] != null)
                    allSubsites = true;
                // Recursive scope covers the current web and all webs below it, while
                // SiteCollection scope covers every web in the collection.
                if (allSubsites)
                    query.Webs = "<Webs Scope=\"Recursive\"/>";
                else
                    query.Webs = "<Webs Scope=\"SiteCollection\"/>";

                string myConnDateText = "";
                string myConnYearText = "";
                string dateRangeFilter = "";
                bool usesConnectedDateFilter = false;
                // A connected filter value that parses as a date limits posts to a window on the
                // date column, from the parsed value up to the same day of the next month,
                // exclusive. A value read as the 15th of a month spans to the 15th of the next,
                // and its month name and year fill {month} and {year} in the header. A value that
                // does not parse adds no window.
                if (!microblog && !string.IsNullOrEmpty(myConnField))  // Filter by Connection Year/Month
                {
                    if (trace) debugLog += "<li>Connection Date=";
                    if (DateTime.TryParse(myConnField, out DateTime connDate))
                    {
                        string spDateFrom = SPUtility.CreateISO8601DateTimeFromSystemDateTime(
                                Convert.ToDateTime(myConnField));
                        DateTime nextMonth = connDate.AddMonths(1);
                        string spDateTo = SPUtility.CreateISO8601DateTimeFromSystemDateTime(
                                Convert.ToDateTime(nextMonth.ToShortDateString()));
                        if (trace) debugLog += spDateFrom+ " to " + spDateTo;
                        dateRangeFilter = "<And><Geq><FieldRef Name='"+dateField+ "' /><Value Type='DateTime'>" + spDateFrom + "</Value></Geq>";
                        dateRangeFilter += "<Lt><FieldRef Name='" + dateField + "' /><Value Type='DateTime'>" + spDateTo + "</Value></Lt></And>";
                        myConnDateText = String.Format("{0:MMMM}", connDate);
                        myConnYearText = String.Format("{0:yyyy}", connDate);
                        usesConnectedDateFilter = true;
                    }
                }

                // compose CAML
                
                string pageUrl = HttpContext.Current.Request.Url.PathAndQuery;
                // These collections are handed to the rollup context below and read again after
                // the loop; rowDates has room for 999 entries.
                ArrayList rows = new ArrayList();
                string topline = "";
                if (multipleSiteCollections) topline = "[topline]";
                string[] rowDates = new string[999];
                ArrayList blogDivs = new ArrayList();
                ArrayList blogTitles = new ArrayList();
                DataView dataView = null;
                // Include names are lowercased and split on ';' for the rollup; the single-list
                // cases above may already have cleared hasIncludes.
                string[] Includes = includes.ToLower().Split(';');
                ArrayList Blogs = new ArrayList();
                int count = 0;
                string detailPage = System.Configuration.ConfigurationSettings.AppSettings["AEBL_DetailPage"];
                string AEBLImagePath = System.Configuration.ConfigurationSettings.AppSettings["AEBL_ImagePath"];
                string AEBLDetailLink = System.Configuration.ConfigurationSettings.AppSettings["AEBL_DetailLink"];
                int currentLCID = System.Globalization.CultureInfo.CurrentUICulture.LCID;
                if (trace) debugLog += "<li>Current Locale=" + currentLCID;
                // When the UI language differs from the web's default language, the Account label
                // is looked up in the default language; otherwise the UI language is used.
                int defLang = (int)SPContext.Current.Web.Language;
                if (trace) debugLog += "<br>Default Locale=" + defLang;
                bool diffLang = (currentLCID != defLang);
                string accountColumn = "";
                if (diffLang)
                    accountColumn = SPUtility.GetLocalizedString("$Resources:Account", "core", (uint)defLang);
                else
                    accountColumn = SPUtility.GetLocalizedString("$Resources:Account", "core", (uint)System.Globalization.CultureInfo.CurrentUICulture.LCID);
                if (trace) debugLog += "<li>Account Column Name=" + accountColumn;
                // A footer starting with '@' is written once after all posts. A '/nobreak' ending
                // sets the category no-break flag, and the marker is removed.
                string footer = _Footer;
                bool globalFooter = footer.StartsWith("@");
                bool categoryNoLineBreak = footer.EndsWith("/nobreak");
                if (categoryNoLineBreak) footer = footer.Replace("/nobreak", "");
                bool isListAuthor = false;
                string newItemURL = "";
                string rss = "";
                bool error = false;
                bool showDate = _ShowDate;
                bool showTimeDelta = _ShowTimeDelta;
                // Tile showdate: '0' hides the date, '2' shows a time delta, and any other value
                // shows the date.
                if (isTile && HttpContext.Current.Request.QueryString["showdate"] != null)
                {
                    showDate = (HttpContext.Current.Request.QueryString["showdate"]!="0");
                    showTimeDelta = (HttpContext.Current.Request.QueryString["showdate"] == "2");
                }
                string datePrefix = "";
                // Text before '~' becomes a date prefix, so 'Posted ~d' gives prefix 'Posted ' and
                // format 'd'. A '~' at position 0 is not split.
                int dateFormatCond = dateFormat.IndexOf("~");
                if (dateFormatCond > 0)
                {
                    datePrefix = dateFormat.Substring(0, dateFormatCond);
                    dateFormat = dateFormat.Substring(dateFormatCond + 1);
                }
                // Rating star images follow the version's layouts image path.
                string ratingStarActive = "/_layouts/images/RatingsNew.png";
                string ratingStarVoid = "/_layouts/images/RatingsEmpty.png";
                if (SPVersion >= 15)
                {
                    ratingStarActive = "/_layouts/15/images/RatingsSmallStarFilled.png";
                    ratingStarVoid = "/_layouts/15/images/RatingsSmallStarEmpty.png";
                }

                // check for cks mapped external page publishing sites
                bool hasCksMappings = false;
                string[] cksMappings = null;
                // cks.txt in the feature folder holds mapping lines. Splitting on both newline
                // characters means a CRLF file yields an empty entry between lines. A read error
                // is logged even without tracing, and mappings stay off.
                string cksFile = fpath + "cks.txt";
                if (File.Exists(cksFile))
                {
                    try
                    {
                        System.IO.StreamReader sl = new System.IO.StreamReader(cksFile);
                        string cksMap = sl.ReadToEnd();
                        if (trace) debugLog += "<li>CKS Mappings:<br>" + cksMap.Replace(System.Environment.NewLine, "<br>");
                        sl.Close();
                        cksMappings = cksMap.Split(System.Environment.NewLine.ToCharArray());
                        hasCksMappings = true;
                    }
                    catch(Exception ex)
                    {
                        debugLog += "<li>" + cksFile + " Error:" + ex.Message;
                    }
                }

                // Non-card output is wrapped in one container table. The header row replaces
                // {month} and {year} with the connected date texts, which are empty without a date
                // filter.
                if (!cards) html += "<table class=AEBlogContainer border=0 cellpadding=2 cellspacing=0 style='" + _BGColor + "'>";
                if (!string.IsNullOrEmpty(_Header))
                {
                    string hdr = _Header;
                    hdr = hdr.Replace("{month}", myConnDateText);
                    hdr = hdr.Replace("{year}", myConnYearText);
                    html += "<tr><td colspan=2>" + hdr + "</td></tr>";
                }

                // RenderState carries the resolved display settings, and RollupContext carries the
                // query, shared collections and counters. The rollup context holds this same
                // settings object, so the categoryField update inside the loop reaches both.
                RenderState settings = new RenderState
                {
                    nbrBlogItems = nbrBlogItems, nbrItemsPerList = nbrItemsPerList, customDetailUrl = customDetailUrl,
                    thumbnailSize = thumbnailSize, extraColumn = extraColumn, extraColumnFormat = extraColumnFormat,
                    extraColumnPostfix = extraColumnPostfix, titleStyle = titleStyle, mySiteLink = mySiteLink,
                    displayComments = displayComments, postListname = postListname, postBlogPage = postBlogPage,
                    blogListname = blogListname, titleTag = titleTag, blogLayout = blogLayout, linkCategory = linkCategory,
                    showLikes = showLikes, imageBorder = imageBorder, showAuthorPic = showAuthorPic, showBlogName = showBlogName,
                    showAuthor = showAuthor, showComments = showComments, showPresence = showPresence, showCategory = showCategory,
                    photoPath = photoPath, picturePath = picturePath, linkPicture = linkPicture, mySubsite = mySubsite,
                    author = author, popupTitle = popupTitle, checkBlogAccess = checkBlogAccess, layoutTemplate = layoutTemplate,
                    extraFields = extraFields, showRatings = showRatings, ratingTemplate = ratingTemplate, userPhoto = userPhoto,
                    suppressDefaultPosts = suppressDefaultPosts, newFlagDays = newFlagDays, showTitle = showTitle,
                    dateFormat = dateFormat, bodyField = bodyField, categoryLabel = categoryLabel, categoryField = categoryField,
                    useAccountEmail = useAccountEmail, alternateImages = alternateImages, culture = culture, dateField = dateField,
                    Owner = this, writer = writer
                };
                RollupContext rollup = new RollupContext
                {
                    Settings = settings, moreText = moreText, microBlog = microblog, hasIncludes = hasIncludes,
                    extractImage = extractImage, detailViewPopup = detailViewPopup, more = more, blogSite = blogSite,
                    siteCollections = siteCollections, multipleSiteCollections = multipleSiteCollections, query = query,
                    propertyFilter = propertyFilter, dateColumns = dateColumns, defaultThumb = defaultThumb, thumbSize = thumbSize,
                    picColumn = picColumn, catPicture = catPicture, blogdateGif = blogdateGif,
                    usesConnectedDateFilter = usesConnectedDateFilter, pageUrl = pageUrl, Blogs = Blogs, topline = topline,
                    includes = Includes, count = count, detailPage = detailPage, AEBLImagePath = AEBLImagePath,
                    AEBLDetailLink = AEBLDetailLink, currentLCID = currentLCID, accountColumn = accountColumn, footer = footer,
                    globalFooter = globalFooter, categoryNoLineBreak = categoryNoLineBreak, isListAuthor = isListAuthor,
                    newItemURL = newItemURL, rss = rss, error = error, showDate = showDate, showTimeDelta = showTimeDelta,
                    datePrefix = datePrefix, ratingStarActive = ratingStarActive, ratingStarVoid = ratingStarVoid,
                    hasCksMappings = hasCksMappings, cksMappings = cksMappings, rows = rows, rowDates = rowDates,
                    blogDivs = blogDivs, blogTitles = blogTitles, dataView = dataView
                };
                // Each site collection entry runs its own query with its own categories, reusing
                // the shared query object and accumulating into the same rollup context.
                foreach(string siteEntry in siteCollections)
                {

                    {
                        string siteCollection = siteEntry;

                        if (trace) debugLog += "<hr><li>processing Sitecoll:" + siteCollection;
                        LogEvent("processing Sitecoll:" + siteCollection);
                        // Sort order is folder path first in tab mode, then the optional sort
                        // field, then the date column newest first.
                        string camlQuery = "<OrderBy>";
                        if (_Tabs)
                            camlQuery += "<FieldRef Name='FileDirRef' Ascending='True' />";
                        // A '/desc' suffix is removed from the field name, and the field is also
                        // added to the view fields.
                        if (!string.IsNullOrEmpty(sortField))
                        {
                            string sortAsc = "False";
                            if(sortField.EndsWith("/desc"))
                            {
                                sortField = sortField.Replace("/desc", "");
                            }
                            camlQuery += "<FieldRef Name='" + sortField + "' Ascending='"+sortAsc+"' />";
                            query.ViewFields += "<FieldRef Name='" + sortField + "' />";
                        }
                        camlQuery += "<FieldRef Name='" + dateField + "' Ascending='False' /></OrderBy>";
                        string categories = _Category;
                        if (isTile && HttpContext.Current.Request.QueryString["category"] != null)
                            categories = HttpContext.Current.Request.QueryString["category"];
                        // A '=categories' suffix on the site entry replaces the configured
                        // categories for that site only.
                        if (siteCollection.Contains("="))
                        {
                            int sf = siteCollection.IndexOf("=");
                            categories = siteCollection.Substring(sf + 1);
                            siteCollection = siteCollection.Substring(0, sf);
                        }
                        string catLookupField = "PostCategory";
                        bool extraCatCheck = false;
                        
                        // The Where clause is built from nested binary <And> elements, opened up
                        // front according to which parts are present and closed after each part.
                        // With defaults (start date set, no end date, no categories, no date
                        // window) it becomes <And>, the moderation check, the start-date <Or>,
                        // then </And>.
                        if (!microblog)
                        {
                            camlQuery += "<Where>";
                            bool hasStartDate = !string.IsNullOrEmpty(startDate);
                            bool hasEndDate = !string.IsNullOrEmpty(endDate);
                            if (hasStartDate || hasEndDate)
                                camlQuery += "<And>";
                            if (!String.IsNullOrEmpty(categories) || !string.IsNullOrEmpty(dateRangeFilter))
                                camlQuery += "<And>";
                            if (!String.IsNullOrEmpty(categories) && !string.IsNullOrEmpty(dateRangeFilter))
                                camlQuery += "<And>";
                            // Only items whose moderation status is 0 are queried.
                            camlQuery += "<Eq><FieldRef Name='_ModerationStatus' /><Value Type='Number'>0</Value></Eq>";
                            if (!string.IsNullOrEmpty(dateRangeFilter))
                                camlQuery += dateRangeFilter + "</And>";
                            if (!String.IsNullOrEmpty(categories))
                            {
                                string cs = "";
                                // A trailing '!' is removed and sets extraCatCheck, which is
                                // passed on to ElevatedRollup.
                                if (categories.EndsWith("!"))
                                {
                                    extraCatCheck = true;
                                    categories = categories.Substring(0, categories.Length - 1);
                                }
                                // 'Field=values' queries a lookup field other than PostCategory,
                                // and a '{filter}' placeholder in the values is replaced by the
                                // connected filter value.
                                if (categories.Contains("="))
                                {
                                    int ec = categories.IndexOf("=");
                                    catLookupField = categories.Substring(0, ec);
                                    categories = categories.Substring(ec + 1);
                                    if (categories.Contains("{filter}"))
                                    {
                                        if (string.IsNullOrEmpty(myConnField))
                                            categories = "!" + categories;  // supress posts if myConnField empty
                                        categories = categories.Replace("{filter}", myConnField);
                                        if (trace) debugLog += "<br>Category Filter=" + categories;
                                    }
                                }

                                // The split values are stored in the cats member, and
                                // filteredByCats is set for use outside this block. A value
                                // starting with '!' excludes that category.
                                cats = categories.Split(';');
                                filteredByCats = true;
                                bool mixed = false;
                                for (int c = 0; c < cats.Length; c++)
                                    if (cats[c].StartsWith("!"))
                                        mixed = true;
                                // More than two values, version above 12 and no exclusions produce
                                // one <In> element. For example, 'NotExpired;A;B' becomes an <And>
                                // of the Expires check and an <In> over A and B, with NotExpired
                                // itself skipped from the values.
                                if (cats.Length>2 && SPVersion > 12 && !mixed)
                                {
                                    if(cats[0] == "NotExpired")
                                    {
                                        cs += "<And><Or>";
                                        cs += "<IsNull><FieldRef Name='Expires' /></IsNull>";
                                        cs += "<Gt><FieldRef Name='Expires' /><Value Type='DateTime'><Today /></Value></Gt>";
                                        cs += "</Or>";
                                    }
                                    cs += "<In><FieldRef Name='" + System.Security.SecurityElement.Escape(catLookupField) + "' /><Values>";
                                    int st = 0;
                                    if (cats[0] == "NotExpired") st = 1;
                                    for (int c = st; c < cats.Length; c++)
                                    {
                                        string cat = System.Security.SecurityElement.Escape(cats[c]);
                                        cs += "<Value Type='Lookup'>" + cat + "</Value>";
                                    }
                                    cs += "</Values></In>";
                                    if (cats[0] == "NotExpired") cs += "</And>";
                                }
                                else
                                {
                                    // Otherwise values are joined with Or, or with And when the
                                    // first value is an exclusion or an expiry keyword. CAML And
                                    // and Or take two children, so from the third value on the
                                    // existing text is wrapped: 'A;B;C' gives <Or><Or>A B</Or>
                                    // C</Or>. A single value gets no wrapper.
                                    string eq = "Or";
                                    if (cats[0].StartsWith("!") || cats[0] == "NotExpired" || cats[0] == "SuppressExpired") eq = "And";
                                    if (cats.Length > 1) cs += "<" + eq + ">";
                                    for (int c = 0; c < cats.Length; c++)
                                    {
                                        if (c > 1) cs = "<" + eq + ">" + cs;
                                        if (c > 1) cs += "</" + eq + ">";
                                        string cat = System.Security.SecurityElement.Escape(cats[c]);
                                        // NotExpired keeps posts with no Expires value or one
                                        // after today; SuppressExpired keeps posts whose date
                                        // column lies within the last Expires days.
                                        if (cats[c] == "NotExpired")
                                        {
                                            cs += "<Or>";
                                            cs += "<IsNull><FieldRef Name='Expires' /></IsNull>";
                                            cs += "<Gt><FieldRef Name='Expires' /><Value Type='DateTime'><Today /></Value></Gt>";
                                            cs += "</Or>";
                                        }
                                        else if (cats[c] == "SuppressExpired")
                                            cs += "<Gt><FieldRef Name='" + dateField + "' /><Value Type='DateTime'><Today OffsetDays='-" + _Expires + "' /></Value></Gt>";
                                        else if (cats[c].StartsWith("!"))
                                            cs += "<Neq><FieldRef Name='" + System.Security.SecurityElement.Escape(catLookupField) + "' /><Value Type='Lookup'>" + cat.Substring(1) + "</Value></Neq>";
                                        else
                                            cs += "<Eq><FieldRef Name='" + System.Security.SecurityElement.Escape(catLookupField) + "' /><Value Type='Lookup'>" + cat + "</Value></Eq>";
                                    }
                                    if (cats.Length > 1) cs += "</" + eq + ">";
                                }
                                // This closes the <And> opened above that joins the moderation
                                // check, or the moderation-and-window pair, with the categories.
                                cs += "</And>";
                                camlQuery += cs;
                            }
                            // The windows admit posts whose start date is today or earlier and
                            // whose end date is today or later, each also when the column is
                            // empty. Both are joined with an inner <And>, and the final </And>
                            // closes the one opened first.
                            if (hasStartDate || hasEndDate)
                            {
                                if (hasStartDate)
                                {
                                    if (hasEndDate)
                                        camlQuery += "<And>";
                                }
                                if (hasStartDate)
                                    camlQuery += "<Or><Leq><FieldRef Name='" + startDate + "' /><Value Type='DateTime'><Today /></Value></Leq><IsNull><FieldRef Name='" + startDate + "' /></IsNull></Or>";
                                if (hasEndDate)
                                    camlQuery += "<Or><Geq><FieldRef Name='" + endDate + "' /><Value Type='DateTime'><Today /></Value></Geq><IsNull><FieldRef Name='" + endDate + "' /></IsNull></Or>";
                                if (hasStartDate)
                                {
                                    if (hasEndDate)
                                        camlQuery += "</And>";
                                }
                                camlQuery += "</And>";
                            }
                            camlQuery += "</Where>";
                        }



                        // Execute Query

                        if (trace) debugLog += "<li>CAML=" + camlQuery.Replace("<", "[").Replace(">", "]");
                        query.Query = camlQuery;
                        if (trace) debugLog += "<li>ViewFields=" + query.ViewFields.Replace("<FieldRef Name=", "").Replace("/>", ",");
                        // rowLimit 0 leaves the query's row limit unchanged.
                        if (rowLimit > 0) query.RowLimit = rowLimit;
                        // categoryField defaults to the lookup field of the first site processed;
                        // once set, it keeps that value for later sites.
                        if(string.IsNullOrEmpty(categoryField)) 
                            categoryField = catLookupField;
                        settings.categoryField = categoryField;
                        // The query runs in ElevatedRollup.LoadRollup under
                        // RunWithElevatedPrivileges with this site's name and extraCatCheck, and
                        // its results are read back from rollup after the loop.
                        SPSecurity.RunWithElevatedPrivileges(delegate()
                        {
                            new ElevatedRollup { State = rollup, Settings = settings, siteCollection = siteCollection, extraCatCheck = extraCatCheck }.LoadRollup();
                        });
                        // When a site is configured, the rollup's mySite web is disposed after
                        // each site.
                        if (!string.IsNullOrEmpty(blogSite)) rollup.mySite.Dispose();


                    }

                }
                // These value fields were copied into the rollup context at construction, so the
                // results have to be copied back from it.
                count = rollup.count;
                rss = rollup.rss;
                error = rollup.error;
                isListAuthor = rollup.isListAuthor;
                newItemURL = rollup.newItemURL;

                
                // In merged output, rowDates entries have the form 'sortkey|rowindex'. Array.Sort
                // places null entries first, so after Reverse the filled entries lead in
                // descending order and the unused slots trail. For example, 'A|0' and 'B|1' end up
                // as 'B|1' then 'A|0', so rows[1] is written before rows[0].
                if (multipleSiteCollections)
                {
                    if(trace) debugLog += "<hr>Sort by date:";
                    System.Array.Sort(rowDates);
                    System.Array.Reverse(rowDates);
                    if (count > nbrBlogItems) count = nbrBlogItems;
                    int f = 0;
                    int t = count;
                    // With paging, only the current page is written. pageNbr 1 with pageSize 5 and
                    // 12 posts writes entries 5 to 9, and page 2 writes 10 and 11.
                    if (paging)
                    {
                        f = pageNbr * pageSize;
                        t = f + pageSize;
                        if (t > count) t = count;
                    }
                    for (int r = f; r < t; r++)
                    {
                        if (trace) debugLog += "<br>" + r + ":" + rowDates[r];
                        int pi = rowDates[r].IndexOf("|");
                        int ig = int.Parse(rowDates[r].Substring(pi + 1));
                        // The first row written gets no separator; every later row gets a top
                        // border in place of [topline].
                        if (r == 0)
                            html += rows[ig].ToString().Replace("[topline]", "");
                        else
                            html += rows[ig].ToString().Replace("[topline]", "border-top:1px solid silver");
                    }
                }
                // end of recordset

                if (!error && !cards) html += "</table>";

                // generate rss feed
                if (_Header.StartsWith("rss"))
                {
                    // An 'rss' header turns the output into an RSS 2.0 feed. '/file=' is cut off
                    // first and takes the rest of the text, so '/encoding=' has to come before it.
                    // For example, 'rss=<x/>/encoding=ISO-8859-1/file=layouts' gives file
                    // 'layouts', encoding 'ISO-8859-1' and channel text '<x/>'.
                    string rs = _Header;
                    string rssFileS = System.Configuration.ConfigurationSettings.AppSettings["AEBLR_RSSFile"];
                    if (rs.Contains("/file="))
                    {
                        int rf = rs.IndexOf("/file=");
                        rssFileS = rs.Substring(rf + 6);
                        rs = rs.Remove(rf);
                    }
                    string rssEncoding = "UTF-8";
                    if (rs.Contains("/encoding="))
                    {
                        int cp = rs.IndexOf("/encoding=");
                        rssEncoding = rs.Substring(cp + 10);
                        rs = rs.Remove(cp);
                    }
                    string shdr = "<?xml version=\"1.0\" encoding=\"" + rssEncoding + "\" ?>" + System.Environment.NewLine;
                    shdr += "<rss version=\"2.0\">" + System.Environment.NewLine;
                    shdr += "<channel>" + System.Environment.NewLine;
                    shdr += "<title>" + this.Title + "</title>" + System.Environment.NewLine;
                    // Text after 'rss=' adds channel elements, with each ';' turned into a line
                    // break.
                    if (rs.StartsWith("rss="))
                        shdr += rs.Substring(4).Replace(";", System.Environment.NewLine) + System.Environment.NewLine;
                    shdr += "<pubDate>" + DateTime.UtcNow.ToString("R") + "</pubDate>" + System.Environment.NewLine;
                    shdr += "<lastBuildDate>" + DateTime.UtcNow.ToString("R") + "</lastBuildDate>" + System.Environment.NewLine;
                    rss = shdr + rss;
                    rss += "</channel>" + System.Environment.NewLine;
                    rss += "</rss>" + System.Environment.NewLine;
                    // With a file location, the feed is also saved as the web part title plus
                    // '.xml', or 'unnamed.xml', where 'layouts' means the mapped layouts folder.
                    // The write runs elevated and overwrites any existing file.
                    if (!String.IsNullOrEmpty(rssFileS))
                    {
                        string lab = this.Title;
                        if (string.IsNullOrEmpty(lab)) lab = "unnamed";
                        if (rssFileS == "layouts")
                            rssFileS = HttpContext.Current.Server.MapPath("~\\_layouts");
                        string rssFilename = rssFileS + "\\" + lab + ".xml";
                        if (trace) debugLog += "<br>RSS File=" + rssFilename;
                        SPSecurity.RunWithElevatedPrivileges(delegate ()
                        {
                            StreamWriter f = new StreamWriter(rssFilename, false, Encoding.UTF8);
                            f.WriteLine(rss);
                            f.Close();
                        });

                    }
                    // Unless edit=1 is in the query string, the page response is cleared, replaced
                    // by the feed, and ended.
                    string edit = HttpContext.Current.Request.QueryString["edit"];
                    if (edit != "1")
                    {
                        this.Context.Response.ClearContent();
                        this.Context.Response.ClearHeaders();
                        this.Context.Response.ContentEncoding = Encoding.UTF8;
                        this.Context.Response.ContentType = "text/xml";
                        this.Context.Response.Write(rss);
                        this.Context.Response.End();
                    }
                }


                // Global footer tokens: '[time]' becomes the server's long time, and
                // '[addnewitem]' or '[addnewitem:Label]' becomes a new-item link for list authors.
                // For example, '@[addnewitem:Write a post]' gives the link text 'Write a post'.
                // For non-authors the token is replaced with nothing.
                if (globalFooter)
                {
                    footer = footer.Substring(1);
                    if (footer.Contains("[time]"))
                        footer = footer.Replace("[time]", DateTime.Now.ToLongTimeString());
                    if (footer.Contains("[addnewitem"))
                    {
                        string an = "";
                        string acn = "";
                        string po = "javascript:NewItem('" + newItemURL + "', true);javascript:return false;\" target='_self'";
                        string ha = newItemURL;
                        // From version 14 on, the link opens the new form in a modal dialog whose
                        // result is passed to RefreshPage, and the href becomes '#'.
                        if (SPVersion >= 14)
                        {
                            po = "javascript:function tdql1(){SP.UI.ModalDialog.showModalDialog({url:'"+newItemURL+ "', title:'New Post', dialogReturnValueCallback: function(dialogResult){SP.UI.ModalDialog.RefreshPage(dialogResult)}})}tdql1();\"";
                            ha = "#";
                        }
                        string adNewItemOption = "add new item..";
                        if (footer.Contains("[addnewitem:"))
                        {
                            // custom name for add new item..
                            int p1 = footer.IndexOf("[addnewitem:");
                            int p2 = footer.IndexOf("]", p1 + 1);
                            adNewItemOption = footer.Substring(p1 + 12, p2 - p1 - 12);
                            acn = ":" + adNewItemOption;
                        }
                        if (isListAuthor)
                            an = "<a class='ms-addnew' ID='idHomePageNewLink' href='" + ha + "' onclick=\"" + po + ">" + adNewItemOption + "</a>";
                        footer = footer.Replace("[addnewitem" + acn + "]", an);
                    }
                    html += footer;
                }

                // No Posts?
                if (count == 0)
                {
                    // 'hide' hides the web part's zone cell through a startup script when no posts
                    // are found. In edit mode the value itself is written instead, and the script
                    // key limits registration to once per page.
                    if (string.IsNullOrEmpty(noPostsText))
                        noPostsText = "No posts found.";
                    if (noPostsText == "hide")
                    {
                        bool designMode = (SPContext.Current.FormContext.FormMode == SPControlMode.Edit);
                        if (!designMode)
                        {
                            noPostsText = "";
                            // hide webpart
                            html += "<script type=\"text/javascript\">\n";
                            html += "function AEHideBlogWebpart() {\n";
                            html += "  document.getElementById('MSOZoneCell_WebPart" + this.ClientID + "').style.display='none';\n";
                            html += "}\n";
                            html += "</script>\n";
                            if (!this.Page.ClientScript.IsStartupScriptRegistered("AEBLHide"))
                                this.Page.ClientScript.RegisterStartupScript(typeof(string), "AEBLHide", "AEHideBlogWebpart();", true);
                        }
                    }
                    html += noPostsText;
                }
                else
                {
                    // Tab mode discards the html built so far and rebuilds it from blogTitles and
                    // blogDivs, with one radio button and label and one panel per blog. The CSS
                    // pairs inputs at odd child positions with panels, which covers six tabs, and
                    // the class gets the instance suffix.
                    if (_Tabs)
                    {
                        html = "<div class='tabset" + aebl + "'>";
                        for (int i = 0; i < blogTitles.Count; i++)
                        {
                            string chk = "";
                            if (i == 0) chk = " checked";
                            html+="<input type='radio' name='tabset"+aebl+"' id='aetab"+(i+1)+aebl+
                                "' aria-controls='aebl"+(i+1)+ aebl+"'"+chk+
                                "><label for='aetab"+(i+1)+aebl+"'>"+ blogTitles[i]+"</label>";
                        }
                        html += "<div class='tab-panels'>";
                        for (int i = 0; i < blogTitles.Count; i++)
                        {
                            string blc= "<table class=AEBlogContainer border=0 cellpadding=2 cellspacing=0 style='" + _BGColor 
                                + "'>" + blogDivs[i] + "</table>";
                            html += "<section id='aebl" + (i + 1) + aebl + "' class='tab-panel'>" + blc + "</section>";
                        }
                        html += "</div></div>";
                        css += " \r\n                        .tabset > input[type='radio'] {position: absolute; left: -200vw}\r\n" +
                            "                        .tabset .tab-panel {display: none;}\r\n" +
                            "                        .tabset > input:first-child:checked ~ .tab-panels > .tab-panel:first-child,\r\n" +
                            "                        .tabset > input:nth-child(3):checked ~ .tab-panels > .tab-panel:nth-child(2),\r\n" +
                            "                        .tabset > input:nth-child(5):checked ~ .tab-panels > .tab-panel:nth-child(3),\r\n" +
                            "                        .tabset > input:nth-child(7):checked ~ .tab-panels > .tab-panel:nth-child(4),\r\n" +
                            "                        .tabset > input:nth-child(9):checked ~ .tab-panels > .tab-panel:nth-child(5),\r\n" +
                            "                        .tabset > input:nth-child(11):checked ~ .tab-panels > .tab-panel:nth-child(6) {display: block}\r\n" +
                            "                        .tabset > label {position: relative;display: inline-block;padding: 5px 5px 5px;border: 1px solid transparent;border-bottom: 0;cursor: pointer}\r\n" +
                            "                        .tabset > label:hover,\r\n" +
                            "                        .tabset > input:focus + label {color: #06c;}\r\n" +
                            "                        .tabset > input:checked + label {border-color: #ccc;border-bottom: 1px solid #fff;margin-bottom: -1px}\r\n" +
                            "                        .tab-panel {padding: 10px 0; border-top:1px solid #ccc}";
                        css = css.Replace(".tabset", ".tabset"+aebl);
                    }
                    // The carousel wraps the html in an Owl Carousel container and appends its
                    // init script, optionally preceded by the jQuery module script.
                    if (owlCarousel)
                    {
                        string cc = "";
                        if (jQueryDeferredLoad)
                            cc = "<script language='javascript' src='" + jQModuleUrl + "'></script>";
                        cc += "<div class='owl-carousel owl-theme'>" + html + "</div>";
                        string cc2 = "<script type=\"text/javascript\">\n";
                        cc2 += "var owl = $('.owl-carousel');\n";
                        cc2 += "owl.owlCarousel({";
                        // Speed is in seconds: 5 gives an autoplayTimeout of 5000 with looping and
                        // pause on hover.
                        if (speed > 0)
                        {
                            cc2 += "   autoplay: true,\n";
                            cc2 += "   autoplayTimeout:" + (speed * 1000) + ",\n";
                            cc2 += "   loop: true,\n";
                            cc2 += "   autoplayHoverPause: true,\n";
                        }
                        if (scroll > 1)
                            cc2 += "   slideBy: " + scroll + ",\n";
                        if (autoWidth)
                            cc2 += "   autoWidth: true,\n";
                        if (navigation)
                            cc2 += "   nav: true,\n";
                        if (dots)
                            cc2 += "   dots: true,\n";
                        else
                            cc2 += "   dots: false,\n";
                        cc2 += "   margin: 10,";
                        // From 768 pixels wide, the carousel shows [NbrColumns] items, later
                        // replaced by the smaller of columns and post count; columns 3 with 2
                        // posts shows 2.
                        if (responsive)
                            cc2 += "\r\n                                  navText: ['',''],\r\n" +
                                "                                  responsive:{\r\n" +
                                "                                    0:{items: 1},\r\n" +
                                "                                    768:{items:[NbrColumns]}\r\n" +
                                "                                  }\r\n" +
                                "                                })";
                        else
                            cc2 += "\r\n" +
                                "                                  navText: ['','']\r\n" +
                                "                                })";
                        if (speed > 0)
                            cc2 += "\r\n" +
                                "                                    owl.on('mouseleave',function(){\r\n" +
                                "                                        owl.trigger('stop.owl.autoplay');\r\n" +
                                "                                        owl.trigger('play.owl.autoplay', [1000]);\r\n" +
                                "                                    })";
                        // When jQuery is reached through another token, every '$' in the script is
                        // replaced by it.
                        if (jQueryToken != "$")
                            cc2 = cc2.Replace("$", jQueryToken);
                        int nc = columns;
                        if (count < columns) nc = count;
                        cc2 = cc2.Replace("[NbrColumns]", nc.ToString());
                        string newJQId = "AEBlogRollup" + (blogRollupInstanceCounter % 99);
                        if (trace) debugLog += "<li>Instance=" + newJQId;
                        cc2 = cc2.Replace("#AENewsCarousel", "#" + newJQId);
                        cc2 += "</script>\n";
                        html = cc + cc2;
                    }

                    // Loads the SharePoint dialog script so popup links can open modal dialogs.
                    if (SPVersion >= 15)  // enable modal dialog
                    {
                        html += "<script type=\"text/javascript\">\n";
                        html += "SP.SOD.executeFunc('sp.ui.dialog.js', 'SP.UI.ModalDialog.showModalDialog', null);\n";
                        html += "</script>\n";
                    }
                    

                    // && binds tighter than ||, so the block runs either for a real multi-page
                    // result or whenever admin mode is on.
                    if ((paging) && count > pageSize && pageSize > 0 || adminMode)
                    {
                        // pager
                        if (paging && count > pageSize && pageSize > 0)
                        {
                            // Page numbers are zero-based, and count is first capped at
                            // nbrBlogItems. With 12 posts and pageSize 5 there are (12-1)/5+1 = 3
                            // pages, and next is disabled from pageNbr 2.
                            if (pageNbr == 0)
                                prev.Enabled = false;
                            if (count > nbrBlogItems) count = nbrBlogItems;
                            if (pageNbr >= (count - 1) / pageSize)
                                next.Enabled = false;
                            if (trace) debugLog += "<br>Pager Count=" + count;
                            int p1 = pageNbr + 1;
                            int ec = (count - 1) / pageSize + 1;
                            if (!string.IsNullOrEmpty(pagerFormat))
                                pager.Text = "&nbsp;" + pagerFormat.Replace("{page}", p1.ToString()).Replace("{pages}", ec.ToString()) + "&nbsp;";
                            else
                                pager.Text = " Page " + p1 + " of " + ec + "&nbsp;";
                        }
                        else
                        {
                            prev.Visible = false;
                            next.Visible = false;
                            pager.Visible = false;
                        }
                        // Reset Cache 
                        if (adminMode)
                        {
                            // The reset button is hidden when the user is not in the named group
                            // or when the group lookup throws.
                            if (!string.IsNullOrEmpty(admingroup))
                            {
                                try
                                {
                                    if (SPContext.Current.Web.CurrentUser.Groups[admingroup] == null)
                                        resetCacheButton.Visible = false;
                                }
                                catch(Exception e) 
                                {
                                    resetCacheButton.Visible = false;
                                    debugLog += "<li>AdminGroup Error:" + e.Message;
                                }
                            }
                            resetCacheButton.Text = resetCache;
                        }
                        // Child controls are rendered into a string so they can be appended to
                        // html and cached with it.
                        this.EnsureChildControls();
                        using (StringWriter sw = new StringWriter())
                        {
                            HtmlTextWriter hw = new HtmlTextWriter(sw);
                            this.RenderChildren(hw);
                            string foot = hw.InnerWriter.ToString();
                            html += foot;
                        }

                    }
                }

                // render card styles
                if (!string.IsNullOrEmpty(layoutTemplate))
                {
                    // Any template adds base card classes, placed before the css collected so far
                    // so that later rules win. Carousel cards position the footer 35 pixels above
                    // the card height, so cardheight 350 gives top:315px.
                    css += "\r\n" +
                        "                        .AEBLpicture {background-size:cover;width:100%;height:125px}\r\n" +
                        "                        .AEBLtitle {display:block;margin-bottom:2px;font-size:15px;line-height:20px}\r\n" +
                        "                        .AEBLlink {color:inherit}\r\n" +
                        "                        .AEBLauthor {font-size:12px}\r\n" +
                        "                        .AEBLbody {margin:6px 0 0 0 !important}" +
                        css;
                    if (owlCarousel)
                        css += " .AEBLcard {width:100%;xborder:1px solid silver;float:left;position:relative;margin:0 0px 10px 0} " +
                               ".AEBLfooter {position:absolute;top:" + (itemHeight - 35) + "px;right:8px} .AEBLpicture {height:[iconheight]px}";
                    else // tiles horizontal carousel
                        css += " .AEBLcard {width:280px;height:300px;border:1px solid silver;float:left;position:relative;margin:0 10px 10px 0} " +
                               ".AEBLfooter {position:absolute;right:8px;bottom:0}";
                }

                // Carousel styles depend on the version's web part table. Placeholders are then
                // filled: [wpclass] with the web part class, [iconheight] and [itemheight] from
                // the options, and [background] from the card background, which becomes empty when
                // that value is blank.
                if (owlCarousel)
                {
                    // owl carousel style formatting
                    if (SPVersion == 14)
                        css += " .s4-wpTopTable {table-layout:fixed} ";
                    else if (SPVersion > 14)
                        css += " #MSOZoneCell_WebPart"+this.ClientID+" {table-layout:fixed} ";
                    if (!string.IsNullOrEmpty(cardMaxWidth))
                        css += " .owl-carousel {max-width:"+cardMaxWidth+"px} ";
                    css += "\r\n" +
                        "                        [wpclass] .owl-item {float:left;text-align:left;height:[itemheight]px;[background]}\r\n" +
                        "                        [wpclass] .owl-nav {padding-top:3px}\r\n" +
                        "                        [wpclass] .owl-prev {position:absolute;left:0;bottom:0;padding-left:0px !important;padding-right:10px !important}\r\n" +
                        "                        [wpclass] .owl-prev:after {content:'\\3008';font-size:10pt;color:black;line-height:10pt;padding-left:4px !important;padding-right:3px !important}\r\n" +
                        "                        [wpclass] .owl-next {position:absolute;right:0;bottom:0;padding-left:4px !important;padding-right:3px !important}\r\n" +
                        "                        [wpclass] .owl-next:after {content:'\\3009';font-size:10pt;color:black;line-height:10pt;padding-left:7px !important}";
                    css = css.Replace("[wpclass]", "." + wpClass);
                    css = css.Replace("[bkgrndsize]", backgroundSize);
                    css = css.Replace("[iconheight]", iconHeight.ToString());
                    css = css.Replace("[itemheight]", itemHeight.ToString());
                    if (!string.IsNullOrEmpty(cardBackground))
                        css = css.Replace("[background]", "background:" + cardBackground);
                    else
                        css = css.Replace("[background]", "");
                }

                // Every '<' in css becomes the CSS escape '\3C ', so text from the query string or
                // options cannot close the style element.
                if (!String.IsNullOrEmpty(css))
                    html += "<style>" + css.Replace("<", "\\3C ") + "</style>";
            }
            catch (Exception ex1)
            {
                // Any exception after licensing replaces all html built so far with its message,
                // and the stack trace goes to the trace log. This html still goes through the
                // iframe and cache steps below.
                html = "Error: " + ex1.Message;
                debugLog += "<li>" + ex1.StackTrace;
            }

            // Refresh the parent iframe
            if (HttpContext.Current.Request.QueryString["ifr"] != null)
            {
                // When 'ifr' names a parent iframe suffix, a script sets that iframe's height to
                // this control's scrollHeight on load. The value is JavaScript-encoded before it
                // goes into the string.
                string ifr = HttpUtility.JavaScriptStringEncode(HttpContext.Current.Request.QueryString["ifr"]);
                html += "<script type=\"text/javascript\">\n";
                html += "window.onload=function() {window.parent.document.getElementById('AEIF_" + ifr + 
                    "').height=document.getElementById('"+ClientID+"').scrollHeight};\n";
                html += "</script>\n";
            }

            // The finished html, error text included, is cached under htmlCacheKey with an
            // absolute expiry in minutes, and the cached-copy branch at the top of the method
            // reads it back.
            if (htmlCacheDuration > 0)
            {
                HttpContext.Current.Cache.Insert(htmlCacheKey, html, null, 
                    DateTime.Now.AddMinutes(htmlCacheDuration), TimeSpan.Zero);
                if (trace) debugLog += "<li>HTML added to cache:" + htmlCacheKey;
            }

            writer.Write(html);
            // A tile without a valid license shows an evaluation banner after the content.
            if (isTile && status == 0)
                writer.Write("<div style='clear:both;font-size:12px;line-height:17px;box-sizing:border-box;width:100%;background:#eee;padding:8px'><a href='https://www.vendor.example/apps/page.asp?Q=5791'><font color=#c00>Evaluation Version</font></a><br>&copy; 2024 <a href='https://www.vendor.example'>SAMPLE VENDOR LTD</a></div>");
            // The trace list is written last, so it stays outside the cached html.
            if (trace) writer.Write("<ul style='font:8pt Consolas;color:black;background-color:#ffffcc;padding-left:1.5em;clear:both'>" + debugLog + "</ul>");
        }
    }
}
