using System.Web.UI;

// Images that the part asks for by name through WebResource.axd.
[assembly: WebResource("AEBlogRollupWebpart.avatar.gif", "image/gif")]
[assembly: WebResource("AEBlogRollupWebpart.null.gif", "image/gif")]
[assembly: WebResource("AEBlogRollupWebpart.CommentsIcon.gif", "image/gif")]
