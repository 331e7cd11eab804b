<%@ Page Language="C#" Inherits="HostPage" %>
<%@ Register TagPrefix="host" Namespace="Host" %>
<!DOCTYPE html>
<html>
<head><title>Weather</title></head>
<body>
<form id="form1" runat="server">
    <asp:ScriptManager ID="ScriptManager1" runat="server" />
    <div class="ms-webpart-zone">
        <host:ZonePart ID="WeatherWebPart" runat="server" Title="Weather" DefaultCity="Zurich"
            Options="webservice=http://127.0.0.1:8480/weather/data.aspx?src=vista" />
    </div>
    <div class="connected-list">
        Connected list:
        <host:CityListProvider ID="CityList" runat="server" AutoPostBack="true">
            <asp:ListItem Value="" Text="(none)" />
            <asp:ListItem Value="London" Text="London" />
            <asp:ListItem Value="Tokyo" Text="Tokyo" />
        </host:CityListProvider>
    </div>
    <%= ToolPane() %>
</form>
</body>
</html>
