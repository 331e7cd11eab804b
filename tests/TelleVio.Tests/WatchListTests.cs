/*
 * Walks the watch list end to end: cities are added through the web part's text box, chosen and
 * deleted in the city dialog page, and checked in the rendered part. Each run passes a fresh list
 * name through prop.ADroot, so entries from earlier runs never show up. The second test checks
 * that the Localization setting relabels the box, the buttons and the dialog.
 */
using System.Net.Http;
using Xunit;
using static Site;

// The personal watch list kept in a SharePoint list: Add City, My Cities and Delete City.
public class WatchListTests
{
    static string Dialog(string list, string ops)
    {
        // popOkay and popCancel label the dialog's buttons, and ops picks whether closing the
        // dialog adds or deletes, as the tests below check.
        return "/_layouts/15/TelleVioADWebpart/AEWWSelectCity.aspx?IsDlg=1&List=" + list + "&popOkay=Select&popCancel=Cancel&ops=" + ops;
    }

    [Fact]
    public void AddChooseAndDeleteCities()
    {
        // A GUID suffix gives each run an empty list of its own.
        string list = "Cities" + System.Guid.NewGuid().ToString("N");
        string query = "prop.hasCityTextbox=true&prop.ADroot=" + list;
        string page = Page(query);
        Assert.Contains("value=\"Get City\"", page);
        Assert.Contains("url:'http://127.0.0.1:8480" + Dialog(list, "add") + "', title:'Select City'", page);
        // Both adds replay the same first page and its hidden fields; the dialog then lists the
        // cities in the order they were added.
        foreach (string city in new[] { "London", "Tokyo" })
            PostBack(page, Url(query), @"CONTOSO\alice", (CityBox(page), city), ("WeatherWebPart$AddCityButton", "Add City"));
        string dialog = Send(HttpMethod.Get, Dialog(list, "add"), @"CONTOSO\alice");
        Assert.Matches("<option value=\"London\">London</option>\\s*<option value=\"Tokyo\">Tokyo</option>", dialog);
        Assert.Contains("value=\"Select\"", dialog);
        Assert.Contains("value=\"Cancel\" onclick=\"window.frameElement.commonModalDialogClose(0, null); return false;", dialog);

        // Selecting in the add dialog closes it with the city, and the next view of the part
        // already shows Tokyo as the chosen city.
        string chosen = PostBack(dialog, Dialog(list, "add"), @"CONTOSO\alice", ("CityList", "Tokyo"), ("OkButton", "Select"));
        Assert.Contains("window.frameElement.commonModalDialogClose(1, \"Tokyo\");", chosen);
        string active = Part(query);
        Assert.Contains("value=\"Tokyo\"", active);
        Assert.Contains("Tokyo,  Japan</a>", active);

        // The del dialog removes the selected city as it closes, so a fresh del dialog lists only
        // Tokyo.
        Assert.Contains("commonModalDialogClose(1, \"London\")", PostBack(dialog, Dialog(list, "del"), @"CONTOSO\alice", ("CityList", "London"), ("OkButton", "Select")));
        dialog = Send(HttpMethod.Get, Dialog(list, "del"), @"CONTOSO\alice");
        Assert.DoesNotContain("London", dialog);
        Assert.Contains("<option value=\"Tokyo\">Tokyo</option>", dialog);
    }

    [Fact]
    public void LocalizationNamesTheButtonsAndTheDialog()
    {
        // The test checks entries one and four through ten: the city caption, the four buttons,
        // and the dialog's title and its OK and Cancel labels.
        string part = Part("prop.hasCityTextbox=true&prop.ADroot=Cities&prop.Localization=" + System.Uri.EscapeDataString("Stadt;Wind;Feuchte;Hole;Neu;Meine;Entferne;Wahl;Gut;Nein"));
        Assert.Contains("Stadt: <input", part);
        Assert.Contains("value=\"Hole\"", part);
        Assert.Contains("value=\"Neu\"", part);
        Assert.Contains("value='Meine' onclick=\"javascript:function tdql1(){SP.UI.ModalDialog.showModalDialog({url:'http://127.0.0.1:8480/_layouts/15/TelleVioADWebpart/AEWWSelectCity.aspx?IsDlg=1&List=Cities&popOkay=Gut&popCancel=Nein&ops=add', title:'Wahl'", part);
        Assert.Contains("value='Entferne'", part);
    }
}
