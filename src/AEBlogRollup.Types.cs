/*
 * Defines the layout and picture option enums, a loader that fills one user's picture URL, e-mail
 * and account from a SharePoint user information list, a writer that saves the collected RSS text
 * to a file, and an editor part that shows static text. UserInfoLoader and RssFileWriter are
 * configured through public fields that must be set before their single method is called. The
 * loader writes its results into the shared User and Picture objects and appends trace and error
 * text to Settings.Owner.debugLog.
 */
using System;
using System.IO;
using Microsoft.SharePoint;
using Microsoft.SharePoint.WebControls;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using System.Collections.Generic;

namespace AEBlogRollupWebpart {
  public partial class AEBlogRollup : WebPart {
    // Layout formats
    public enum LayoutFormats {
      Vertical,
      Cards,
      Carousel
    }

    // Picture formats
    public enum PictureFormats {
      square,
      round,
      border
    }

    private sealed partial class ElevatedRollup {
      /// <summary>
      /// userID must be set before LoadUserInfo runs; email and account are filled in by it.
      /// </summary>
      internal sealed class UserInfo {
        public int userID;
        public string email;
        public string account;
      }

      internal sealed class PictureInfo {
        public string pictureURL;
      }

      internal sealed class UserInfoLoader {
        public PictureInfo Picture;
        public UserInfo User;
        public ElevatedRollup Rollup;
        public RollupContext State;
        public RenderState Settings;
        public string siteUrl;

        /// <summary>
        /// Picks the list by Rollup.siteCollection: "current" opens siteUrl, a value ending in
        /// "/de-de" opens the same URL with that suffix removed, and any other value uses
        /// State.mySite. For example, "/sites/a/de-de" opens "/sites/a".
        /// </summary>
        public void LoadUserInfo() {
          if (Rollup.siteCollection == "current") {
            SPSite site = new SPSite(siteUrl);
            SPWeb web = site.OpenWeb();
            try {
              SPListItem userItem = web.SiteUserInfoList.Items.GetItemById(User.userID);
              Picture.pictureURL = (string)userItem["Picture"];
              User.email = (string)userItem["EMail"];
              // From SharePoint version 15 on, the account comes from the item's Title; older
              // versions read the column named by State.accountColumn.
              if (Settings.Owner.SPVersion >= 15) {
                User.account = userItem.Title;
              } else {
                User.account = (string)userItem[State.accountColumn];
              }
              if (Settings.Owner.trace) {
                Settings.Owner.debugLog += "<br>UserInfo=" + User.email + "|" + User.account;
              }
            } catch (Exception ex) {
              // Errors here are only logged, so the caller continues with whatever fields were set
              // before the failure.
              Settings.Owner.debugLog += "<li><b>User Information List Error</b>:" + ex.Message;
            }
            web.Dispose();
            site.Dispose();
            return;
          }

          // user info list of the variation root or of the MySite host
          bool isVariation = Rollup.siteCollection.EndsWith("/de-de");
          SPSite variationSite = null;
          SPWeb userWeb;
          if (isVariation) {
            if (Settings.Owner.trace) {
              Settings.Owner.debugLog += "<br>Variation found=" + Rollup.siteCollection;
            }
            variationSite = new SPSite(Rollup.siteCollection.Replace("/de-de", ""));
            userWeb = variationSite.OpenWeb();
          } else {
            // Only the web opened from State.mySite is disposed below, not the SPSite itself.
            userWeb = State.mySite.OpenWeb();
          }
          // Unlike the "current" branch, a lookup failure here propagates to the caller, after
          // the disposal below.
          try {
            SPListItem item = userWeb.SiteUserInfoList.Items.GetItemById(User.userID);
            Picture.pictureURL = (string)item["Picture"];
            User.email = (string)item["EMail"];
            if (Settings.Owner.SPVersion >= 15) {
              User.account = item.Title;
            } else if (isVariation) {
              // Before version 15 the variation site reads the account from the fixed "Konto" column
              // instead of State.accountColumn.
              User.account = (string)item["Konto"];
            } else {
              User.account = (string)item[State.accountColumn];
            }
            if (Settings.Owner.trace) {
              Settings.Owner.debugLog += "<br>UserInfo=" + User.email + "|" + User.account;
            }
          } finally {
            userWeb.Dispose();
            // Only the variation site is opened here; the MySite SPSite belongs to State and
            // stays open.
            if (isVariation) {
              variationSite.Dispose();
            }
          }
        }
      }
    }

    private sealed class RssFileWriter {
      public RollupContext State;
      public RenderState Settings;
      public string rssFilename;

      public void WriteRssFile() {
        // Constructing a StreamWriter from a path creates or overwrites the file, so each call
        // replaces earlier contents with State.rss plus a line terminator.
        StreamWriter rssWriter = new StreamWriter(rssFilename);
        rssWriter.WriteLine(State.rss);
        rssWriter.Flush();
        rssWriter.Close();
      }
    }
  }

  public class MyEditor : EditorPart {
    protected override void RenderContents(HtmlTextWriter writer) {
      // Writes fixed HTML with product, version and link text, followed by
      // AEBlogRollup.licenseInfo in green when it holds text. No editable properties are rendered,
      // so the sync and apply methods have nothing to copy.
      writer.Write(
        "ALTEVEL Blog Rollup Web Part" +
        "<br>&copy; 2024 <a href='https://www.vendor.example/sharepoint' title='Vendor Sharepoint Homepage'>EXAMPLE VENDOR AG</a>");
      writer.Write("<br><span style='color:gray'>Version 2.0.66</span>");
      writer.Write("&nbsp;<a href='https://www.vendor.example/apps/page.asp?Q=5791' target=_blank>(Details..)</a>");

      //license info
      if (AEBlogRollup.licenseInfo != "") {
        writer.Write("<br/><font color=green>" + AEBlogRollup.licenseInfo + "</font>");
      }
    }
  
    public override void SyncChanges() {
      //实现必须
    }

    /// <summary>
    /// Returning true reports success to the editor framework even though no values are copied to
    /// the web part.
    /// </summary>
    public override bool ApplyChanges() {
      //实现必须
      return true;
    }
  }
}
