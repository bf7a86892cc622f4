<%@ Page Language="C#" %>
<%@ Register TagPrefix="example" TagName="Board" Src="~/Board.ascx" %>
<!DOCTYPE html>
<html>
<head runat="server">
    <title>MicroBlog example</title>
    <script type="text/javascript" src="/js/jquery.min.js"></script>
    <script type="text/javascript" src="/js/sp.js"></script>
</head>
<body>
    <form id="form1" runat="server">
        <asp:ScriptManager ID="ScriptManager" runat="server" />
        <example:Board ID="Board" runat="server" Identifier1Template="" ViewName="" />
    </form>
</body>
</html>
