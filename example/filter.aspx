<%@ Page Language="C#" %>
<%@ Register TagPrefix="WebPartPages" Namespace="Microsoft.SharePoint.WebPartPages" Assembly="Microsoft.SharePoint" %>
<%@ Register TagPrefix="AE" Namespace="AEBlogRollupWebpart" Assembly="AEBlogRollupWebpart" %>
<!DOCTYPE html>
<html>
<head runat="server"><title>Blog rollup by month</title></head>
<body>
  <form id="form1" runat="server">
    <WebPartPages:WebPartZone ID="Zone1" runat="server">
      <WebPartPages:QueryStringFilterWebPart ID="g_month" runat="server" QueryStringParameterName="month" />
      <AE:AEBlogRollup ID="g_1" runat="server" Title="Posts by month" Header="Posts of {month} {year}" ShowAuthor="true" ShowBlogName="true" />
    </WebPartPages:WebPartZone>
  </form>
</body>
</html>
