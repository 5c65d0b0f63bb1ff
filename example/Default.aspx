<%@ Page Language="C#" %>
<!DOCTYPE html>
<html>
<head runat="server">
    <title>ControlLoading example</title>
</head>
<body>
    <form id="form1" runat="server">
        <asp:ScriptManager ID="ScriptManager1" runat="server" />
        <cl:IncrementalLoader ID="TimeLoader" runat="server" ResourceToLoad="~/ServerTime.ascx">
            <LoadingTemplate>Loading the server time...</LoadingTemplate>
            <FaultTemplate>The server time could not be loaded.</FaultTemplate>
        </cl:IncrementalLoader>
        <cl:IncrementalLoader ID="MissingLoader" runat="server" ResourceToLoad="~/Missing.ascx">
            <LoadingTemplate>Loading a control that does not exist...</LoadingTemplate>
            <FaultTemplate>The missing control could not be loaded.</FaultTemplate>
        </cl:IncrementalLoader>
    </form>
</body>
</html>
