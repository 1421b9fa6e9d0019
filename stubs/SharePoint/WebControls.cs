// Stand-in for SharePoint's page controls (Microsoft.SharePoint.WebControls and .WebPartPages):
// the form context, stylesheet registration and the web part zone that hosts parts on a page.
// See README.
using System;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Web;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;

namespace Microsoft.SharePoint.WebControls
{
    public enum SPControlMode { Invalid, Display, Edit, New }

    public sealed class SPFormContext
    {
        public SPControlMode FormMode { get; set; }
    }

    public sealed class CssRegistration
    {
        // Adds the stylesheet to the page's head once, however often it is registered.
        public static void Register(string name)
        {
            HttpContext context = HttpContext.Current;
            Page page = context == null ? null : context.Handler as Page;
            if (page == null || page.Header == null || context.Items["CssRegistration:" + name] != null) return;
            context.Items["CssRegistration:" + name] = name;
            HtmlLink link = new HtmlLink { Href = name };
            link.Attributes["rel"] = "stylesheet";
            link.Attributes["type"] = "text/css";
            page.Header.Controls.Add(link);
        }
    }
}

namespace Microsoft.SharePoint.WebPartPages
{
    // Hosts the web parts declared inside it as its child controls. Mono's WebPart can't render
    // itself (PLATFORM.md), so the zone writes each part's cell, title and wrapper and calls the
    // part's RenderContents.
    [ParseChildren(false)]
    public class WebPartZone : Control
    {
        private static readonly MethodInfo renderContents =
            typeof(WebControl).GetMethod("RenderContents", BindingFlags.Instance | BindingFlags.NonPublic);

        // The few functions of SharePoint's page scripts that parts call in the browser: load
        // handlers, on-demand scripts (already there), the modal dialog (a framed overlay), the new
        // item form and presence (none here).
        private const string PageScript = @"
var _spBodyOnLoadFunctionNames = [];
window.addEventListener('load', function () { _spBodyOnLoadFunctionNames.forEach(function (name) { window[name](); }); });
var SP = { SOD: { executeFunc: function (file, type, callback) { if (callback) callback(); } },
  UI: { ModalDialog: {
    showModalDialog: function (options) {
      var dialog = document.createElement('div');
      dialog.style.cssText = 'position:fixed;top:5%;left:10%;width:80%;height:85%;background:#fff;border:1px solid #888;z-index:1000';
      dialog.innerHTML = '<a href=""#"" style=""float:right"" onclick=""this.parentNode.remove();return false"">&times;</a><b></b><iframe style=""width:100%;height:92%;border:0""></iframe>';
      dialog.querySelector('b').textContent = options.title || '';
      dialog.querySelector('iframe').src = options.url;
      document.body.appendChild(dialog);
    },
    RefreshPage: function () { location.reload(); } } } };
function NewItem(url) { location.href = url; }
function IMNRC() { }
function IMNImageOnClick() { }
";

        protected override void OnPreRender(EventArgs e)
        {
            base.OnPreRender(e);
            Page.ClientScript.RegisterClientScriptBlock(typeof(WebPartZone), "SharePointPageScript", PageScript, true);
        }

        protected override void Render(HtmlTextWriter writer)
        {
            foreach (Control control in Controls)
            {
                WebPart part = control as WebPart;
                if (part == null || !part.Visible)
                {
                    control.RenderControl(writer);
                    continue;
                }
                writer.Write("<div id=\"MSOZoneCell_WebPart" + part.ClientID + "\">");
                if (!string.IsNullOrEmpty(part.Title))
                {
                    string title = HttpUtility.HtmlEncode(part.Title);
                    if (!string.IsNullOrEmpty(part.TitleUrl)) title = "<a href=\"" + HttpUtility.HtmlAttributeEncode(part.TitleUrl) + "\">" + title + "</a>";
                    writer.Write("<h2 class=\"ms-webpart-titleText\">" + title + "</h2>");
                }
                writer.Write("<div id=\"" + part.ClientID + "\" class=\"" + HttpUtility.HtmlAttributeEncode(part.CssClass) + "\">");
                using (StringWriter contents = new StringWriter())
                {
                    renderContents.Invoke(part, new object[] { new HtmlTextWriter(contents) });
                    // A part that ended the response (Response.End) has written all it means to:
                    // Mono lets the aborted render go on, so the zone ends the response again.
                    if ((Thread.CurrentThread.ThreadState & ThreadState.AbortRequested) != 0)
                    {
                        Thread.ResetAbort();
                        HttpContext.Current.Response.End();
                    }
                    writer.Write(contents.ToString());
                }
                writer.Write("</div></div>");
            }
            // In edit mode the tool pane shows each part's editor parts; a part without any
            // (Mono's WebPart has no CreateEditorParts) shows none.
            if (SPContext.Current.FormContext.FormMode != WebControls.SPControlMode.Edit) return;
            foreach (WebPart part in Controls.OfType<WebPart>())
            {
                writer.Write("<div class=\"ms-ToolPaneOuter\" id=\"ToolPane_" + part.ClientID + "\">");
                MethodInfo create = part.GetType().GetMethod("CreateEditorParts");
                EditorPartCollection editors = create == null ? null : (EditorPartCollection)create.Invoke(part, null);
                if (editors != null) foreach (EditorPart editor in editors)
                {
                    writer.Write("<div class=\"ms-TPBody\">");
                    renderContents.Invoke(editor, new object[] { writer });
                    writer.Write("</div>");
                }
                writer.Write("</div>");
            }
        }

        // Connects each field provider among the zone's parts to each part's consumer connection
        // point, as WebPartManager would.
        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            foreach (IWebPartField provider in Controls.OfType<IWebPartField>())
                foreach (WebPart consumer in Controls.OfType<WebPart>())
                    foreach (MethodInfo method in consumer.GetType().GetMethods())
                        if (method.GetCustomAttributes(false).Any(a => a.GetType().Name == "ConnectionConsumerAttribute")
                            && method.GetParameters().Select(p => p.ParameterType).SequenceEqual(new[] { typeof(IWebPartField) }))
                            method.Invoke(consumer, new object[] { provider });
        }
    }

    // Stand-in for SharePoint's query string filter web part: it provides the value of one
    // query string parameter as a field.
    public class QueryStringFilterWebPart : WebPart, IWebPartField
    {
        public string QueryStringParameterName { get; set; }

        public PropertyDescriptor Schema
        {
            get { return TypeDescriptor.GetProperties(this)["QueryStringParameterName"]; }
        }

        public void GetFieldValue(FieldCallback callback)
        {
            callback(Context.Request.QueryString[QueryStringParameterName]);
        }
    }
}

namespace Microsoft.SharePoint.Navigation
{
    // SharePoint's navigation namespace, which the part imports; nothing in it is called.
    internal static class NamespaceMarker { }
}
