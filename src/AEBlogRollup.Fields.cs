/*
 * Holds the web part's default settings and per-instance controls, plus three nested classes that
 * carry state while the rollup is built. RenderState is a plain bag of display settings and holds
 * a back-reference to the owning web part and to the HtmlTextWriter being written. RollupContext
 * points at a RenderState and holds the query and result state for one rollup. Its
 * FindSiteCollections method fills siteCollections from the web application behind blogSite, and
 * adds to the owner's debugLog when tracing is on. ElevatedRollup shares both objects through its
 * State and Settings fields.
 */
using System;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using System.Xml.Serialization;
using System.Xml.Xsl;

using Microsoft.SharePoint;
using Microsoft.SharePoint.Navigation;
using Microsoft.SharePoint.WebControls;
using Microsoft.SharePoint.Administration;

using System.Collections;
using System.Linq;
using System.Data;        

namespace AEBlogRollupWebpart
{
    public partial class AEBlogRollup : System.Web.UI.WebControls.WebParts.WebPart
    {
        /// <summary>
        /// These are field initializers, so every new instance starts with these values: for
        /// example, 5 for _NbrItems, 3 for _NbrItemsPerList and 10 for _PageSize, with the text
        /// settings empty.
        /// </summary>
        protected Int32 _NbrItems = 5;
        protected Int32 _NbrItemsPerList = 3;
        protected String _BGColor = "";
        protected Int32 _More = 30;
        protected String _MoreText = "(read more)";
        protected Boolean _SuppressHtml = true;
        protected Boolean _ShowPresence = true;
        protected String _DefaultThumbnail = "";
        protected Boolean _ShowComments = true;
        protected Boolean _ShowDate = true;
        protected Boolean _ShowTimeDelta = true;
        protected Boolean _NewFlag = true;
        protected String _IncludeBlogs = "";
        protected String _Category = "";
        protected String _PropertyFilter = "";
        protected Int32 _PageSize = 10;
        protected String _Header = "";
        protected String _Footer = "";
        protected String _SiteName = "";
        protected String _Options = "";
        protected String _LicenseKey = "";
  
        private String html = "";
        /// <summary>
        /// debugLog starts empty and is only appended to (FindSiteCollections adds one entry per
        /// site collection while tracing), so entries build up for as long as the instance lives.
        /// </summary>
        private String debugLog = ""; // debug
        
        /// <summary>
        /// The paging controls and the cache-reset button are created as field initializers, so
        /// each web part instance owns separate control objects.
        /// </summary>
        LinkButton prev = new LinkButton(); 
        LinkButton next = new LinkButton(); 
        LiteralControl pager = new LiteralControl();
        private LinkButton resetCacheButton = new LinkButton();

        String resetCache = "";
        String htmlCacheKey = "";
        string layoutsPath = "";
        /// <summary>
        /// The URL ends with an open accountname= parameter, so it points at a specific photo only
        /// after an account name is appended.
        /// </summary>
        string userPhotoPath = "/_layouts/15/userphoto.aspx?size=S&accountname=";
        string imagePath = "/_layouts/images/AEBlogRollupWebpart/";   
        string aeTrace = "";
        string jQModuleUrl = "";
        bool jQueryDeferredLoad = true;
        string jQueryToken = "$";

        string wpClass = "";
        /// <summary>
        /// licenseInfo is static, so unlike the fields above, one value is shared by every instance
        /// in the application domain.
        /// </summary>
        public static string licenseInfo = "";

        Int32 pageSize = 10;
        String myConnField = "";

        public AEBlogRollup()
        {
        }

        /// <summary>
        /// RenderState has no logic and its public fields have no initializers, so any field that
        /// is not assigned keeps its default of null, false or 0. Owner lets nested code reach the
        /// web part's instance members.
        /// </summary>
        private sealed class RenderState
        {
            public int nbrBlogItems;
            public int nbrItemsPerList;
            public string customDetailUrl;
            public string thumbnailSize;
            public string extraColumn;
            public string extraColumnFormat;
            public string extraColumnPostfix;
            public string titleStyle;
            public string mySiteLink;
            public bool displayComments;
            public string postListname;
            public string postBlogPage;
            public string blogListname;
            public string titleTag;
            public string blogLayout;
            public bool linkCategory;
            public bool showLikes;
            public string imageBorder;
            public bool showAuthorPic;
            public bool showBlogName;
            public bool showAuthor;
            public bool showComments;
            public bool showPresence;
            public bool showCategory;
            public string photoPath;
            public string picturePath;
            public bool linkPicture;
            public string mySubsite;
            public string author;
            public string popupTitle;
            public bool checkBlogAccess;
            public string layoutTemplate;
            public string extraFields;
            public bool showRatings;
            public string ratingTemplate;
            public bool userPhoto;
            public bool suppressDefaultPosts;
            public int newFlagDays;
            public bool showTitle;
            public string dateFormat;
            public string bodyField;
            public string categoryLabel;
            public string categoryField;
            public bool useAccountEmail;
            public bool alternateImages;
            public string culture;
            public string dateField;
            public AEBlogRollup Owner;
            public HtmlTextWriter writer;
        }

        /// <summary>
        /// RollupContext groups the working state of one rollup. Settings must be set, and
        /// Settings.Owner with it, before FindSiteCollections runs, or that method fails with a
        /// NullReferenceException.
        /// </summary>
        private sealed class RollupContext
        {
            public RenderState Settings;
            public string moreText;
            public bool microBlog;
            public bool hasIncludes;
            public bool extractImage;
            public bool detailViewPopup;
            public int more;
            public SPSite mySite;
            public string blogSite;
            public ArrayList siteCollections;
            public bool multipleSiteCollections;
            public SPSiteDataQuery query;
            public string propertyFilter;
            public ArrayList dateColumns;
            public string defaultThumb;
            public string thumbSize;
            public string picColumn;
            public bool catPicture;
            public string blogdateGif;
            public bool usesConnectedDateFilter;
            public string pageUrl;
            public ArrayList Blogs;
            public string topline;
            public string[] includes;
            public int count;
            public string detailPage;
            public string AEBLImagePath;
            public string AEBLDetailLink;
            public int currentLCID;
            public string accountColumn;
            public string footer;
            public bool globalFooter;
            public bool categoryNoLineBreak;
            public bool isListAuthor;
            public string newItemURL;
            public string rss;
            public bool error;
            public bool showDate;
            public bool showTimeDelta;
            public string datePrefix;
            public string ratingStarActive;
            public string ratingStarVoid;
            public bool hasCksMappings;
            public string[] cksMappings;
            public ArrayList rows;
            public string[] rowDates;
            public ArrayList blogDivs;
            public ArrayList blogTitles;
            public DataView dataView;

            /// <summary>
            /// Preconditions: blogSite must be an absolute URL and siteCollections must already
            /// hold an ArrayList. URLs are appended with no duplicate check, so calling the method
            /// twice lists each site collection twice.
            /// </summary>
            public void FindSiteCollections()
            {
                // new Uri throws UriFormatException if blogSite is relative or malformed. The
                // lookup resolves the web application that serves that URL, and its Sites
                // collection is then enumerated.
                SPWebApplication w = SPWebApplication.Lookup(new Uri(blogSite));
                foreach (SPSite i in w.Sites)
                {
                    // The log entry is written before the match test, so the trace shows every
                    // site collection in the web application, and " ..adding" marks only the ones
                    // that are kept.
                    if (Settings.Owner.trace) Settings.Owner.debugLog += "<li>Sitecoll:" + i.Url;
                    // This is a plain string prefix match, so the site collection at blogSite and
                    // every one whose URL begins with it are collected. Only the URL string is
                    // kept, and the SPSite is disposed.
                    if (i.Url.StartsWith(blogSite))
                    {
                        siteCollections.Add(i.Url);
                        if (Settings.Owner.trace) Settings.Owner.debugLog += " ..adding";
                    }
                    // Url has already been read and copied into the list, so disposing here frees
                    // the SPSite that the enumeration opened without losing anything that is
                    // needed later.
                    i.Dispose();
                }
            }
        }

        private sealed partial class ElevatedRollup
        {
            /// <summary>
            /// State and Settings give this class the same context objects that are described
            /// above. Settings is normally expected to be the same RenderState that State.Settings
            /// points to.
            /// </summary>
            public RollupContext State;
            public RenderState Settings;
            public string siteCollection;
            public bool extraCatCheck;
        }
    }
}
