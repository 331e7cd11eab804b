<%@ Page Language="C#" %>
<%@ Assembly Name="Microsoft.SharePoint" %>
<script runat="server">
    // The personal watch list dialog: lists the cities of the list; OK makes the chosen city the Active one
    // (ops=add) or deletes it (ops=del) and closes the dialog with the city; Cancel closes it unchanged.
    private String watchList = "";
    private String ops = "";

    protected void Page_Load(object sender, EventArgs e)
    {
        watchList = Request.QueryString["List"];
        ops = Request.QueryString["ops"];
        OkButton.Text = Request.QueryString["popOkay"];
        CancelButton.Text = Request.QueryString["popCancel"];
        if (!IsPostBack)
        {
            foreach (Microsoft.SharePoint.SPListItem item in Microsoft.SharePoint.SPContext.Current.Web.Lists[watchList].Items)
            {
                CityList.Items.Add(item["Title"].ToString());
            }
        }
    }

    protected void OkButton_Click(object sender, EventArgs e)
    {
        String city = CityList.SelectedValue;
        if (String.IsNullOrEmpty(city)) return;
        foreach (Microsoft.SharePoint.SPListItem item in Microsoft.SharePoint.SPContext.Current.Web.Lists[watchList].Items)
        {
            if (ops == "del")
            {
                if (item["Title"].ToString() == city)
                {
                    item.Delete();
                    break;
                }
            }
            else
            {
                item["Active"] = (item["Title"].ToString() == city);
                item.Update();
            }
        }
        this.ClientScript.RegisterStartupScript(typeof(string), "AEWWclose", "window.frameElement.commonModalDialogClose(1, " + HttpUtility.JavaScriptStringEncode(city, true) + ");", true);
    }
</script>
<!DOCTYPE html>
<html>
<head><title>Select City</title></head>
<body>
<form id="SelectCityForm" runat="server">
    <asp:ListBox ID="CityList" runat="server" Rows="8" Width="250" CssClass="ms-input" />
    <br />
    <asp:Button ID="OkButton" runat="server" OnClick="OkButton_Click" CssClass="ms-ButtonHeightWidth" />
    <asp:Button ID="CancelButton" runat="server" CssClass="ms-ButtonHeightWidth" UseSubmitBehavior="false"
        OnClientClick="window.frameElement.commonModalDialogClose(0, null); return false;" />
</form>
</body>
</html>
