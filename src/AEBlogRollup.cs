/*
 * Sets up a SharePoint web part that rolls up blog posts, holding its display settings as
 * personalized properties and preparing controls, scripts and stylesheets before rendering.
 * CreateChildControls reads switches from the query string and from the pipe-separated Options
 * string. It then ends early when the part is disabled, when its html is served from the cache, or
 * when auto-refresh is on; otherwise it adds pager and reset-cache controls and registers CSS and
 * scripts. In async mode the personalized settings are replaced by values stored in the ASP.NET
 * cache under a key taken from the query string. The pager buttons carry the current page in a
 * hidden field across postbacks, OnPreRender stamps the install date on first render, and LogEvent
 * appends to a text file under _layouts when logging is on.
 */
using System;
using System.Collections;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using System.Xml.Serialization;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Utilities;
using Microsoft.SharePoint.WebPartPages;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint.WebControls;
using System.IO;

namespace AEBlogRollupWebpart
{
    public partial class AEBlogRollup : System.Web.UI.WebControls.WebParts.WebPart
    {
        #region Properties
        // Sets the number of items to be displayed in the Web Part
        [Personalizable()]
        [WebBrowsable(true),
        WebDisplayName("Nbr. of Blog Post Items"),
        WebDescription("Enter the number of blog post items to be displayed")]
        public int NbrItems
        {
            // Plain get and set over the backing field with no range check, so zero or negative
            // counts are stored exactly as entered.
            get { return _NbrItems; }
            set { _NbrItems = value; }
        }

        // Sets the number of items returned from each list
        [Personalizable()]
        [WebBrowsable(true),
        WebDisplayName("Nbr. of Posts per Blog"),
        WebDescription("Enter the number of posts per Blog to be displayed")]
        public int NbrItemsPerList
        {
            get { return _NbrItemsPerList; }
            set { _NbrItemsPerList = value; }
        }

        /// <summary>
        /// Stored as entered with no validation; in async mode CreateChildControls overwrites it
        /// with position 2 of the cached argument string.
        /// </summary>
        [Personalizable()]
        [WebBrowsable(true),
        WebDisplayName("Web Part CSS Style"),
        WebDescription("Enter the optional web part CSS styles")]
        public string BGColor
        {
            get { return _BGColor; }
            set { _BGColor = value; }
        }

        [Personalizable()]
        [WebDescription("Limit the number of words displayed")]
        [WebBrowsable(true),
        WebDisplayName("Max. nbr. of words displayed")]
        public int More
        {
            get { return _More; }
            set { _More = value; }
        }

        [Personalizable()]
        [WebBrowsable(true),
        WebDisplayName("Detail Link Text"),
        WebDescription("Enter the text to be displayed for the Details link")]
        public string MoreText
        {
            get { return _MoreText; }
            set { _MoreText = value; }
        }

        [Personalizable()]
        [WebBrowsable(true),
        WebDisplayName("Suppress HTML"),
        WebDescription("Suppress the HTML tags in the Blog Post body")]
        public bool SuppressHtml
        {
            get { return _SuppressHtml; }
            set { _SuppressHtml = value; }
        }

        [Personalizable()]
        [WebBrowsable(true),
        WebDisplayName("Show Author Pictures"),
        WebDescription("Show the pictures of the authors")]
        public bool ShowUserPictures
        {
            get { return _ShowUserPictures; }
            set { _ShowUserPictures = value; }
        }
        protected bool _ShowUserPictures;

        [Personalizable()]
        [WebBrowsable(true),
        WebDisplayName("Show Blog Icon"),
        WebDescription("Show the Blog site icon instead of the user picture")]
        public bool ShowBlogIcon
        {
            get { return _ShowBlogIcon; }
            set { _ShowBlogIcon = value; }
        }
        protected bool _ShowBlogIcon;

        [Personalizable()]
        [WebBrowsable(true),
        WebDisplayName("Show Blog Name"),
        WebDescription("Show or hide the Blog name")]
        public bool ShowBlogName
        {
            get { return _ShowBlogName; }
            set { _ShowBlogName = value; }
        }
        protected bool _ShowBlogName;

        [Personalizable()]
        [WebBrowsable(true),
        WebDisplayName("Show Author Name"),
        WebDescription("Show or hide the Blog author's name")]
        public bool ShowAuthor
        {
            get { return _ShowAuthor; }
            set { _ShowAuthor = value; }
        }
        protected bool _ShowAuthor;

        [Personalizable()]
        [WebBrowsable(true),
        WebDisplayName("Show Presence Icon"),
        WebDescription("Show or hide the Author's presence icon")]
        public bool ShowPresence
        {
            get { return _ShowPresence; }
            set { _ShowPresence = value; }
        }

        [Personalizable()]
        [WebBrowsable(true),
        WebDisplayName("Default Author Picture"),
        WebDescription("Use the default picture if no user picture is available")]
        public string DefaultThumbnail
        {
            get { return _DefaultThumbnail; }
            set { _DefaultThumbnail = value; }
        }

        /// <summary>
        /// In async mode this is restored with Enum.Parse, which accepts either a member name or
        /// its numeric text, so the cached value must be one of those for PictureFormats.
        /// </summary>
        [Personalizable()]
        [WebBrowsable(true),
        WebDisplayName("Picture Format"),
        WebDescription("select the format of the author pictures")]
        public PictureFormats PictureFormat
        {
            get { return _PictureFormat; }
            set { _PictureFormat = value; }
        }
        protected PictureFormats _PictureFormat;

        [Personalizable()]
        [WebBrowsable(true),
        WebDisplayName("Show number of comments"),
        WebDescription("show or hide the number of comments related to the blog entry")]
        public bool ShowComments
        {
            get { return _ShowComments; }
            set { _ShowComments = value; }
        }

        [Personalizable()]
        [WebBrowsable(true),
        WebDisplayName("Show number of Likes"),
        WebDescription("show or hide the number of likes related to the blog entry")]
        public bool ShowLikes
        {
            get { return _ShowLikes; }
            set { _ShowLikes = value; }
        }
        protected bool _ShowLikes;

        [Personalizable()]
        [WebBrowsable(true),
        WebDisplayName("Show Blog Category"),
        WebDescription("Show the Blog's category name(s)")]
        public bool ShowCategory
        {
            get { return _ShowCategory; }
            set { _ShowCategory = value; }
        }
        protected bool _ShowCategory;

        [Personalizable()]
        [WebBrowsable(true),
        WebDisplayName("Show Blog Post Date"),
        WebDescription("either display or hide the blog post published Date")]
        public bool ShowDate
        {
            get { return _ShowDate; }
            set { _ShowDate = value; }
        }

        [Personalizable()]
        [WebBrowsable(true),
        WebDisplayName("Display published Date as string"),
        WebDescription("either display the published Date as a date or a string")]
        public bool ShowTimeDelta
        {
            get { return _ShowTimeDelta; }
            set { _ShowTimeDelta = value; }
        }

        [Personalizable()]
        [WebBrowsable(true),
        WebDisplayName("Show 'New' icon for new posts"),
        WebDescription("display the 'New' icon flag for new blog post entries in the blog post title")]
        public bool NewFlag
        {
            get { return _NewFlag; }
            set { _NewFlag = value; }
        }

        [Personalizable()]
        [WebBrowsable(true),
        WebDisplayName("Show Blog Tabs"),
        WebDescription("display a tab strip if displaying multiple blog sites")]
        public bool Tabs
        {
            get { return _Tabs; }
            set { _Tabs = value; }
        }
        protected bool _Tabs;

        /// <summary>
        /// Only the starting layout: CreateChildControls copies it into a local variable that the
        /// 'style' query string parameter can replace for one request, leaving the saved setting
        /// unchanged.
        /// </summary>
        [Personalizable()]
        [WebBrowsable(true),
        WebDisplayName("Layout"),
        WebDescription("select the Item layout")]
        public LayoutFormats Layout
        {
            get { return _Layout; }
            set { _Layout = value; }
        }
        protected LayoutFormats _Layout;

        [Personalizable()]
        [WebBrowsable(true),
        WebDisplayName("Blogs to be included"),
        WebDescription("Enter the blogs to be included (leave empty to include all blogs)")]
        public string IncludeBlogs
        {
            get { return _IncludeBlogs; }
            set { _IncludeBlogs = value; }
        }

        [Personalizable()]
        [WebBrowsable(true),
        WebDisplayName("Blog Category"),
        WebDescription("display only blog posts matching the given blog categories")]
        public string Category
        {
            get { return _Category; }
            set { _Category = value; }
        }
        private string[] cats;
        private bool filteredByCats = false;

        [Personalizable()]
        [WebBrowsable(true),
        WebDisplayName("Property Filter"),
        WebDescription("Enter the optional Property Filter expression for filtering")]
        public string PropertyFilter
        {
            get { return _PropertyFilter; }
            set { _PropertyFilter = value; }
        }

        [Personalizable()]
        [WebBrowsable(true),
        WebDisplayName("Suppress posts older than (days)"),
        WebDescription("suppress posts older than the specified number of days (enter zero to display all posts)")]
        public int Expires
        {
            get { return _Expires; }
            set { _Expires = value; }
        }
        protected int _Expires;

        /// <summary>
        /// Major part of the farm build version, set in CreateChildControls; 15 or higher switches
        /// the image and script folder to /_layouts/15.
        /// </summary>
        private int SPVersion;
        /// <summary>
        /// True only when the effective page size, personalized or taken from the 'pagesize' query
        /// string, is above zero; the pager controls are created only in that case.
        /// </summary>
        private bool paging = false;
        /// <summary>
        /// Current page number, reloaded from tboxPageNbr by the pager click handlers; the
        /// previous-page handler never takes it below 0.
        /// </summary>
        private int pageNbr = 0;
        /// <summary>
        /// Created only when paging is on; it carries the page number from one postback to the
        /// next, so both pager handlers rely on it having been created.
        /// </summary>
        private HiddenField tboxPageNbr;
        /// <summary>
        /// A 'pagesize' query string value replaces this for one request; any value of 0 or less
        /// leaves paging off, because paging needs a size above zero.
        /// </summary>
        [Personalizable()]
        [WebBrowsable(true),
        WebDisplayName("Items per page"),
        WebDescription("Enter the number of items per page to enable paging.\nEnter '0' to disable paging")]
        public int PageSize
        {
            get { return _PageSize; }
            set { _PageSize = value; }
        }

        [Personalizable()]
        [WebBrowsable(true),
        WebDisplayName("Header"),
        WebDescription("optionally display a custom web part header")]
        public string Header
        {
            get { return _Header; }
            set { _Header = value; }
        }

        [Personalizable()]
        [WebBrowsable(true),
        WebDisplayName("Footer"),
        WebDescription("optionally display a custom footer for each blog post")]
        public string Footer
        {
            get { return _Footer; }
            set { _Footer = value; }
        }

        [Personalizable()]
        [WebBrowsable(true),
        WebDisplayName("Site Collection Name"),
        WebDescription("optionally enter the name of the site collection if the blogs are to be rolled-up in another site collection")]
        public string SiteName
        {
            get { return _SiteName; }
            set { _SiteName = value; }
        }

        [Personalizable()]
        [WebBrowsable(true),
        WebDisplayName("Search only Subsites"),
        WebDescription("Roll up only blogs defined in a subsite of the current site")]
        public bool SubsitesOnly
        {
            get { return _SubsitesOnly; }
            set { _SubsitesOnly = value; }
        }
        protected bool _SubsitesOnly;

        [Personalizable()]
        [WebBrowsable(true),
        WebDisplayName("Open Links in Popup Window"),
        WebDescription("open the blog posts in a Sharepoint 2010 popup dialog window")]
        public bool DetailViewPopup
        {
            get { return _DetailViewPopup; }
            set { _DetailViewPopup = value; }
        }
        protected bool _DetailViewPopup;

        private int blogRollupInstanceCounter;
        /// <summary>
        /// Set at the start of CreateChildControls; when true, both CreateChildControls and
        /// OnPreRender return without doing any work.
        /// </summary>
        private bool isDisabled;

        /// <summary>
        /// Any value above zero makes CreateChildControls register jQuery and then return, so the
        /// carousel scripts, stylesheets, tile check and title URL steps are not reached.
        /// </summary>
        [Personalizable()]
        [WebBrowsable(true),
        WebDisplayName("Data Refresh Rate"),
        WebDescription("enter the refresh interval time in seconds (enter '0' to disable the automated refresh)")]
        public int RefreshInterval
        {
            get { return _RefreshInterval; }
            set { _RefreshInterval = value; }
        }
        protected int _RefreshInterval;

        [Personalizable()]
        [WebBrowsable(true),
        WebDisplayName("Cache Retention Time"),
        WebDescription("Enter the cache retention time in minutes")]
        public int CacheDuration
        {
            get { return _CacheDuration; }
            set { _CacheDuration = value; }
        }
        protected int _CacheDuration;

        /// <summary>
        /// Switched on by a non-empty 'AEtrace' query string, then replaceable by the trace option
        /// and, in async mode, by whether the passed Options contain 'trace=1'; while set, steps
        /// append &lt;li&gt; entries to debugLog.
        /// </summary>
        private bool trace;
        /// <summary>
        /// Set by the reset cache button's click handler when the postback events run.
        /// </summary>
        private bool resetCacheClicked;

        /// <summary>
        /// Parsed in CreateChildControls as pipe-separated name=value pairs, e.g.
        /// 'htmlcache=10|wpclass=myPart|log=1'; names match case-insensitively and unknown names
        /// are ignored.
        /// </summary>
        [Personalizable()]
        [WebBrowsable(true),
        WebDisplayName("Options"),
        WebDescription("Enter any additional optional web part options as needed")]
        public string Options
        {
            get { return _Options; }
            set { _Options = value; }
        }

        /// <summary>
        /// Taken from the 'htmlcache' query string and then from the htmlcache option, which wins
        /// because it is parsed later; cached html is used only while this is above zero.
        /// </summary>
        private int htmlCacheDuration;
        /// <summary>
        /// True when a cached copy of this part's html was found; CreateChildControls then stops
        /// before creating controls and OnPreRender returns at once.
        /// </summary>
        private bool htmlCacheActive;
        /// <summary>
        /// Enabled by AElog=1 in the query string or by the log option, which is read later and can
        /// turn it off again.
        /// </summary>
        private bool logging;

        [Personalizable()]
        [WebBrowsable(true),
        WebDisplayName("License Key"),
        WebDescription("Enter your Product License Key")]
        public string LicenseKey
        {
            get { return _LicenseKey; }
            set { _LicenseKey = value; }
        }

        /// <summary>
        /// Hidden from the property editor; OnPreRender fills it with the current time while it
        /// still holds DateTime.MinValue.
        /// </summary>
        [Personalizable()]
        [WebBrowsable(false),
        WebDisplayName("Install Date")]
        public DateTime InstallDate
        {
            get { return _InstallDate; }
            set { _InstallDate = value; }
        }
        protected DateTime _InstallDate;
        #endregion
        #region tile mode
        /// <summary>
        /// Tile mode is selected by the mere presence of a 'wp' query string parameter; it adds a
        /// tile stylesheet and makes OnPreRender return early.
        /// </summary>
        private bool isTile;
        private int SPBuild;
        #endregion
        #region async
        /// <summary>
        /// True whenever an 'aebrkey' query string parameter is present, even when no cached
        /// arguments exist for that key, in which case the personalized values stay in effect.
        /// </summary>
        private bool asyncMode;
        #endregion
        #region owlCarousel
        /// <summary>
        /// Both flags follow the effective layout: Cards sets cards alone, while Carousel sets
        /// cards and owlCarousel.
        /// </summary>
        private bool owlCarousel;
        private bool cards;
        #endregion
        #region Connection
        /// <summary>
        /// Set when the request carries an 'ifr' query string parameter, whatever its value.
        /// </summary>
        private bool isSPFx;
        /// <summary>
        /// Kept from SetConnectionInterface so the connected provider stays referenced by this
        /// consumer.
        /// </summary>
        private IWebPartField myProvider;
        #endregion

        #region Fx methods
        /// <summary>
        /// Supplies exactly one custom editor part, whose ID is built from this part's ID so that
        /// each instance on a page gets a distinct editor ID.
        /// </summary>
        public override EditorPartCollection CreateEditorParts()
        {
            ArrayList editors = new ArrayList();

            // Create an editor part with a new ID
            MyEditor editor = new MyEditor();
            editor.ID = this.ID + "_editorPart";

            editors.Add(editor);

            return new EditorPartCollection(editors);
        }

        /// <summary>
        /// Callback handed to the provider: a null value leaves myConnField unchanged, and any
        /// other value is cast to string and stored.
        /// </summary>
        void ReceiveField(object objField)
        {
            if (objField != null)
            {
                myConnField = (string)objField;
            }
            return;
        }

        /// <summary>
        /// Called by the web part connection framework with the provider; the provider is kept, and
        /// its field value is requested at once and delivered through ReceiveField.
        /// </summary>
        [ConnectionConsumer("Field")]
        public void SetConnectionInterface(IWebPartField provider)
        {
            myProvider = provider;
            provider.GetFieldValue(new FieldCallback(ReceiveField));
        }
        #endregion

        #region Logging
        /*
            WebPart option 'log=1' or the query string parameter 'AElog=1' writes debug information to the log file _layouts\aelog.txt
        */

        private static readonly object logFileLock = new object();

        /// <summary>
        /// Does nothing unless logging is on. The write runs with elevated privileges so the
        /// process identity does the file access under the layouts folder. Each call opens the file
        /// in append mode, writes 'AEBL ', the long time and the message, then closes it.
        /// </summary>
        private void LogEvent(string message)
        {
            if (logging)
            {
                SPSecurity.RunWithElevatedPrivileges(delegate()
                {
                    // The lock object is static, so concurrent requests in one process append
                    // whole lines one after another instead of interleaving them.
                    lock (logFileLock)
                    {
                        StreamWriter logFile = new StreamWriter(layoutsPath + "\\aelog.txt", true);
                        logFile.WriteLine("AEBL " + DateTime.Now.ToLongTimeString() + ":" + message);
                        logFile.Close();
                    }
                });
            }
        }
        #endregion

        /// <summary>
        /// The posted value of the hidden field is the page state. For example, a stored '2'
        /// becomes 1 and is written back, while at 0 nothing changes; a non-numeric value makes
        /// int.Parse throw.
        /// </summary>
        private void PagerPrev_Click(object sender, EventArgs e)
        {
            // read the pageNbr from the HiddenField
            if (!String.IsNullOrEmpty(tboxPageNbr.Value))
                pageNbr = int.Parse(tboxPageNbr.Value);

            // adjust the pageNbr            
            if (pageNbr > 0)
            {
                pageNbr--;
                // update the HiddenField with the adjusted pageNbr
                tboxPageNbr.Value = pageNbr.ToString();
            }
        }
        /// <summary>
        /// Uses the same restore step and then always adds one with no upper limit applied here;
        /// for example, a stored '3' becomes 4.
        /// </summary>
        private void PagerNext_Click(object sender, EventArgs e)
        {
            // read the pageNbr from the HiddenField
            if (!String.IsNullOrEmpty(tboxPageNbr.Value))
                pageNbr = int.Parse(tboxPageNbr.Value);

            // adjust the pageNbr
            pageNbr++;
            // update the HiddenField with the adjusted pageNbr
            tboxPageNbr.Value = pageNbr.ToString();
        }

        /// <summary>
        /// Only records the click for later steps in this request and notes it in the debug log.
        /// </summary>
        private void ResetCache_Click(object sender, EventArgs e)
        {
            debugLog += "<li>Reset Cache clicked";
            resetCacheClicked = true;
        }

        /// <summary>
        /// Order matters: query string switches are read first, then the Options string can
        /// override them, and then the html cache check may end the method before any child control
        /// is created.
        /// </summary>
        protected override void CreateChildControls()
        {
            // A title such as 'News/disabled' disables the part just as AEdisabled=1 in the query
            // string does; nothing else in this method runs then.
            isDisabled = this.Page.Request.QueryString["AEdisabled"] == "1" || this.Title.EndsWith("/disabled");
            if (isDisabled) return;

            aeTrace = HttpContext.Current.Request.QueryString["AEtrace"];
            trace = !string.IsNullOrEmpty(aeTrace);
            layoutsPath = HttpContext.Current.Server.MapPath("~\\_layouts");

            logging = this.Page.Request.QueryString["AElog"] == "1";
            // For example, ClientID 'ctl00_m_g_a1' gives 'AEBRctl00mga1', a per-instance class
            // name that becomes the CssClass unless the wpclass option replaces it.
            wpClass = "AEBR" + ClientID.Replace("_", "");

            CssClass = wpClass;

            SPVersion = SPFarm.Local.BuildVersion.Major;
            SPBuild = SPFarm.Local.BuildVersion.Build;
            debugLog += "<li>SP Version=" + SPVersion + "|Build=" + SPBuild;
            // Major version 15 and later keep the part's files under /_layouts/15; for older
            // builds imagePath keeps the value it already has.
            if (SPVersion >= 15)
            {
                imagePath = "/_layouts/15/images/AEBlogRollupWebpart/";
            }

            // One cache entry per web part ID, so several instances on the same page cache their
            // html separately.
            htmlCacheKey = "AEBLhtml" + ID;

            // int.Parse throws here if the 'htmlcache' value is not numeric.
            if (HttpContext.Current.Request.QueryString["htmlcache"] != null)
                htmlCacheDuration = int.Parse(HttpContext.Current.Request.QueryString["htmlcache"]);

            isSPFx = HttpContext.Current.Request.QueryString["ifr"] != null;

            string titleUrl = "";
            if (!string.IsNullOrEmpty(_Options))
            {
                string optionValue, optionText;
                int p;
                // Each entry splits at its first '=', so 'titleurl=/a?b=1' yields the name
                // 'titleurl' and the value '/a?b=1'; an entry with no '=' gets an empty value.
                foreach (string opt in _Options.Split('|'))
                {
                    optionText = opt;
                    optionValue = "";
                    p = optionText.IndexOf("=");
                    // The check is p > 0 rather than p >= 0, so an entry that starts with '='
                    // keeps its whole text as the name and matches no case.
                    if (p > 0)
                    {
                        optionValue = optionText.Substring(p + 1);
                        optionText = optionText.Substring(0, p);
                    }

                    // Lower-casing makes the names case-insensitive; for example, 'HtmlCache=5'
                    // sets htmlCacheDuration to 5, replacing any query string value.
                    switch (optionText.ToLower())
                    {
                        case "htmlcache":
                            htmlCacheDuration = int.Parse(optionValue);
                            break;
                        case "resetcache":
                            resetCache = optionValue;
                            break;
                        case "wpclass":
                            CssClass = optionValue;
                            break;
                        case "fontawesome":
                            if (optionValue == "1")
                                CssRegistration.Register("//maxcdn.bootstrapcdn.com/font-awesome/4.7.0/css/font-awesome.min.css");
                            break;
                        case "titleurl":
                            titleUrl = optionValue;
                            break;
                        // Replaces the result of the AEtrace check, so 'trace=0' turns tracing off
                        // even when AEtrace is present.
                        case "trace":
                            trace = optionValue == "1";
                            break;
                        case "log":
                            logging = optionValue == "1";
                            // layoutsPath has already been set above, so this first entry is
                            // written to the same file as later ones.
                            if (logging) LogEvent("trace started");
                            break;
                    }
                }
            }

            // All three conditions must hold: a cached copy exists, the duration is positive, and
            // the request does not carry aecache=0. Returning here skips the pager, buttons,
            // scripts and stylesheets.
            if (HttpContext.Current.Cache[htmlCacheKey] != null && htmlCacheDuration > 0
               && HttpContext.Current.Request.QueryString["aecache"] != "0")
            {
                htmlCacheActive = true;
                return;
            }

                // The 'pagesize' query string takes precedence over the personalized PageSize for
                // this request only; for example, pagesize=5 turns paging on even when PageSize is
                // 0.
                pageSize = _PageSize;
                if (HttpContext.Current.Request.QueryString["pagesize"] != null)
                    pageSize = int.Parse(HttpContext.Current.Request.QueryString["pagesize"]);
                paging = pageSize > 0;

                // Controls are added in the order previous button, pager placeholder, next button,
                // hidden field; CausesValidation is false so the pager posts back without running
                // page validators.
                if (paging)
            {

                prev.ID = "AEBLprev";
                prev.Text = "<";
                prev.Click += new EventHandler(this.PagerPrev_Click);
                prev.CausesValidation = false;
                prev.CssClass = "AEBLpager";
                prev.Attributes.Add("style", "font:bold 12pt Consolas;text-decoration:none");
                Controls.Add(prev);

                pager.Text = "pager";
                Controls.Add(pager);

                next.ID = "AEBLnext";
                next.Text = ">";
                next.Click += new EventHandler(this.PagerNext_Click);
                next.CausesValidation = false;
                next.CssClass = "AEBLpager";
                next.Attributes.Add("style", "font:bold 12pt Consolas;text-decoration:none");
                Controls.Add(next);

                // The hidden field posts its value back with the form, which is how the page
                // number survives between requests for the click handlers to read.
                tboxPageNbr = new System.Web.UI.WebControls.HiddenField();
                tboxPageNbr.EnableViewState = true;
                Controls.Add(tboxPageNbr);
            }
            #region reset cache 
            // The button is added only when the resetcache option supplied a non-empty value.
            if (!string.IsNullOrEmpty(resetCache))
            {
                resetCacheButton.ID = "CacheButton";
                resetCacheButton.Text = "Refresh..";
                resetCacheButton.CssClass = "AEBLCacheButton";
                resetCacheButton.Click += new EventHandler(this.ResetCache_Click);
                this.Controls.Add(resetCacheButton);
            }
            #endregion

            #region async loading
            string aeKey = HttpContext.Current.Request.QueryString["aebrkey"];
            if (trace) debugLog += "<li>Cache Key=" + ID + "=" + aeKey;

            if (!String.IsNullOrEmpty(aeKey))
            {
                asyncMode = true;

                // For example, aebrkey=123 reads the cache entry 'AEBRArgs_123'.
                aeKey = "AEBRArgs_" + aeKey;
                if (HttpContext.Current.Cache[aeKey] != null)
                {
                    try
                    {
                        string s = (string)HttpContext.Current.Cache[aeKey];
                        if (trace) debugLog += "<li>Passed arguments:" + s;
                        // A bad or missing value stops parsing at that index. Fields read before
                        // it keep their new values, later ones keep the personalized values, and
                        // the message is added to the part's html.
                        string[] arguments = s.Split('¦');
                        // Positions are fixed, 36 values numbered 0 to 35, and must match the
                        // order in which the cached string was built; the separator is the broken
                        // bar character, not '|'.
                        _NbrItems = int.Parse(arguments[0]);
                        _NbrItemsPerList = int.Parse(arguments[1]);
                        _BGColor = arguments[2];
                        _More = int.Parse(arguments[3]);
                        _MoreText = arguments[4];
                        _SuppressHtml = Boolean.Parse(arguments[5]);
                        _ShowUserPictures = Boolean.Parse(arguments[6]);
                        _ShowBlogIcon = Boolean.Parse(arguments[7]);
                        _ShowBlogName = Boolean.Parse(arguments[8]);
                        _ShowAuthor = Boolean.Parse(arguments[9]);
                        _ShowPresence = Boolean.Parse(arguments[10]);
                        _DefaultThumbnail = arguments[11];
                        _PictureFormat = (PictureFormats)Enum.Parse(typeof(PictureFormats), arguments[12]);
                        _ShowComments = Boolean.Parse(arguments[13]);
                        _ShowLikes = Boolean.Parse(arguments[14]);
                        _ShowCategory = Boolean.Parse(arguments[15]);
                        _ShowDate = Boolean.Parse(arguments[16]);
                        _ShowTimeDelta = Boolean.Parse(arguments[17]);
                        _NewFlag = Boolean.Parse(arguments[18]);
                        _Layout = (LayoutFormats)Enum.Parse(typeof(LayoutFormats), arguments[19]);
                        _Tabs = Boolean.Parse(arguments[20]);
                        _IncludeBlogs = arguments[21];
                        _Category = arguments[22];
                        _PropertyFilter = arguments[23];
                        _Expires = int.Parse(arguments[24]);
                        _PageSize = int.Parse(arguments[25]);
                        _Header = arguments[26];
                        _Footer = arguments[27];
                        _SiteName = arguments[28];
                        _SubsitesOnly = Boolean.Parse(arguments[29]);
                        _DetailViewPopup = Boolean.Parse(arguments[30]);
                        _CacheDuration = int.Parse(arguments[31]);
                        _Options = arguments[32];
                        _LicenseKey = arguments[33];
                        _InstallDate = DateTime.Parse(arguments[34]);
                        _RefreshInterval = int.Parse(arguments[35]);
                        // Tracing now follows the passed Options, replacing any setting from the
                        // query string or the earlier option parsing.
                        trace = _Options.Contains("trace=1");
                    }
                    catch (Exception e2)
                    {
                        html += "<br>Passed Parameters Error: " + e2.Message;
                    }
                }
            }
            #endregion

            LayoutFormats style = _Layout;
            if (HttpContext.Current.Request.QueryString["style"] != null)
            {
                string styleQuery = HttpContext.Current.Request.QueryString["style"];
                int i = 0;
                // Numeric text is cast directly, so style=2 selects the LayoutFormats member whose
                // value is 2; other text must be a member name, and Enum.Parse throws on an
                // unknown name with no catch here.
                if (Int32.TryParse(styleQuery, out i))
                {
                    style = (LayoutFormats)i;
                }
                else
                {
                    style = (LayoutFormats)Enum.Parse(typeof(LayoutFormats), styleQuery);
                }
            }

            if (style == LayoutFormats.Cards)
                cards = true;
            else if (style == LayoutFormats.Carousel)
            {
                cards = true;
                owlCarousel = true;
            }

            // Owl Carousel is a jQuery plugin, so the carousel needs jQuery on the page, as does
            // the auto-refresh mode.
            if (_RefreshInterval > 0 || owlCarousel)
            {
                // With both flags true, the https address is used and the script is always
                // included when this block runs.
                bool includeJQuery = true;
                bool isSecure = true;

                #region jQuery references
                string src = "https://ajax.aspnetcdn.com/ajax/jQuery/jquery-1.10.2.js";
                if (!isSecure)
                    src = src.Replace("https", "http");

                // The registration is keyed by the script URL, so several instances on one page
                // register jQuery only once.
                if (includeJQuery && !Page.ClientScript.IsClientScriptBlockRegistered(src))
                {
                    string script = String.Format(@"<script language='javascript' src='{0}'></script>", src);
                    Page.ClientScript.RegisterClientScriptBlock(GetType(), src, script);
                }
                #endregion
                // With auto-refresh on, the method ends here, after jQuery is registered but
                // before the carousel, stylesheet, tile and title URL steps.
                if (_RefreshInterval > 0) return;
            }

            if (owlCarousel)
            {
                jQModuleUrl = imagePath + "owl.carousel.min.js";
                // Skipped when jQueryDeferredLoad is set; keying by the module URL again prevents
                // duplicate script blocks.
                if (!jQueryDeferredLoad && !this.Page.ClientScript.IsClientScriptBlockRegistered(jQModuleUrl))
                {
                    string script2 = String.Format(@"<script language='javascript' src='{0}'></script>", jQModuleUrl);
                    this.Page.ClientScript.RegisterClientScriptBlock(this.GetType(), jQModuleUrl, script2);
                }

                // The carousel stylesheets are registered even when the script block above was
                // skipped for deferred loading.
                CssRegistration.Register(imagePath + "owl.carousel.min.css");
                CssRegistration.Register(imagePath + "owl.theme.default.min.css");

            }

            // The main stylesheet is registered for every request that gets this far, whatever the
            // layout.
            CssRegistration.Register(imagePath + "AEBlogRollup.css");
            isTile = HttpContext.Current.Request.QueryString["wp"] != null;
            if (isTile)
                CssRegistration.Register(imagePath + "AEBlogRollupTile.css");

            // A titleurl option replaces the part's title link only when it is non-empty.
            if (!String.IsNullOrEmpty(titleUrl))
            {
                this.TitleUrl = titleUrl;
            }
        }

        /// <summary>
        /// Returns at once for disabled, async, html-cached or tile requests; otherwise it logs the
        /// call and stamps the install date the first time the part renders.
        /// </summary>
        protected override void OnPreRender(EventArgs e)
        {
            if (trace) debugLog += "<li><b>PreRender</b>";

            if (isDisabled || asyncMode || htmlCacheActive || isTile)
                return;

            LogEvent("PreRender");
 
            bool isUserDashboard = false;
            // If the manager lookup fails, isUserDashboard stays false and the message is added
            // to the part's html.
            try
            {
                System.Web.UI.WebControls.WebParts.WebPartManager spWebPartMgr = System.Web.UI.WebControls.WebParts.WebPartManager.GetCurrentWebPartManager(Page);
                // A non-null manager is what counts as a user dashboard here, and only that case
                // allows the change to be marked for saving.
                isUserDashboard = spWebPartMgr != null;
            }
            catch (Exception e2)
            {
                // If the manager lookup throws, isUserDashboard stays false and the error text is
                // appended to the part's html.
                html += "Web Part Manager:" + e2.Message;
            }

            // DateTime.MinValue is the default of an unset DateTime, so this runs until a date has
            // been saved; SetPersonalizationDirty asks the web part framework to persist the new
            // value.
            if (this.InstallDate == DateTime.MinValue)
            {
                this.InstallDate = DateTime.Now;
                if (isUserDashboard) this.SetPersonalizationDirty();
            }


        }


    }
}
