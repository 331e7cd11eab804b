<%@ Page Language="C#" Inherits="HostPage" %>
<%@ Register TagPrefix="host" Namespace="Host" %>
<!DOCTYPE html>
<html>
<head><title>Weather</title>
<script type="text/javascript">
    // SharePoint's dialog framework, as far as the web part uses it: the url opens in an iframe whose
    // element closes it and hands the result to the callback
    var SP = { UI: { ModalDialog: { showModalDialog: function (options) {
        var frame = document.createElement('iframe');
        frame.id = 'ModalDialog';
        frame.title = options.title;
        frame.src = options.url;
        frame.style.cssText = 'position:fixed;top:80px;left:80px;width:320px;height:260px;background:white;border:1px solid gray';
        frame.commonModalDialogClose = function (result, value) {
            document.body.removeChild(frame);
            if (options.dialogReturnValueCallback) options.dialogReturnValueCallback(result, value);
        };
        document.body.appendChild(frame);
    } } } };
</script>
</head>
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
