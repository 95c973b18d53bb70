<%@ Page Language="C#" %>
<%@ Register TagPrefix="uc" TagName="CalendarControl" Src="~/Controls/CalendarControl.ascx" %>
<!DOCTYPE html>
<html>
<head runat="server">
    <title>Meeting rooms</title>
</head>
<body>
    <form id="form1" runat="server">
        <uc:CalendarControl ID="calendar" runat="server" />
    </form>
</body>
</html>
