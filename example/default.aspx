<%@ Page Language="C#" %>
<%@ Register TagPrefix="WebPartPages" Namespace="Microsoft.SharePoint.WebPartPages" Assembly="Microsoft.SharePoint" %>
<%@ Register TagPrefix="AE" Namespace="AEBlogRollupWebpart" Assembly="AEBlogRollupWebpart" %>
<!DOCTYPE html>
<html>
<head runat="server"><title>Blog rollup</title></head>
<body>
  <form id="form1" runat="server">
    <WebPartPages:WebPartZone ID="Zone1" runat="server">
      <AE:AEBlogRollup ID="g_1" runat="server" Title="Latest blog posts" ShowAuthor="true" ShowBlogName="true" />
    </WebPartPages:WebPartZone>
  </form>
</body>
</html>
