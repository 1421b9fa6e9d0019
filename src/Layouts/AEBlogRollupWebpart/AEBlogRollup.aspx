<%@ Page Language="C#" %>
<%@ Register TagPrefix="WebPartPages" Namespace="Microsoft.SharePoint.WebPartPages" Assembly="Microsoft.SharePoint" %>
<%@ Register TagPrefix="AE" Namespace="AEBlogRollupWebpart" Assembly="AEBlogRollupWebpart" %>
<%-- Loaded by the part's refresh script: renders the rollup with the settings that the part
     cached under ?aebrkey=ID. --%>
<!DOCTYPE html>
<html>
<head runat="server"><title>Blog Rollup</title></head>
<body>
  <form id="AEBRform" runat="server">
    <div id="AEBRajax">
      <WebPartPages:WebPartZone ID="AEBRzone" runat="server">
        <AE:AEBlogRollup ID="AEBR" runat="server" />
      </WebPartPages:WebPartZone>
    </div>
  </form>
</body>
</html>
