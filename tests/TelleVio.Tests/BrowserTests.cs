/*
 * Drives the web part in a real browser, sets values and clicks buttons through Eval, and waits
 * for each outcome with Until. Before an action, the tests set window.loadedOnce; a full page load
 * makes a new window object without it. If the marker survives, the page updated in place; if it
 * is gone, the page reloaded. The dialog test first seeds a watch list with server-side postbacks,
 * then picks from the list and deletes from it in the dialog.
 */
using Xunit;
using static Site;

// The page's scripts, run in a browser: the AJAX panel's Go, and the watch list's dialog buttons.
public class BrowserTests
{
    [Fact]
    public void GoRefreshesThePanelWithoutLoadingThePage()
    {
        using Browser browser = new Browser(@"CONTOSO\alice");
        // The options value is escaped so that its | separators and any & or = stay inside this
        // one query parameter.
        browser.Open(Url("prop.hasCityTextbox=true&prop.Options=" + System.Uri.EscapeDataString(Service + "|ajax=1")));
        // Waits until the AJAX client script and its request manager are loaded and the city box
        // exists before typing and clicking.
        browser.Until("typeof Sys !== 'undefined' && Sys.WebForms.PageRequestManager.getInstance() != null && document.querySelector('.AEWWCitybox') != null");
        browser.Eval("window.loadedOnce = true; document.querySelector('.AEWWCitybox').value = 'London'; document.getElementById('WeatherWebPart_CityButton').click()");
        browser.Until("document.getElementById('WeatherWebPart').innerHTML.indexOf('London,  United Kingdom') > 0");
        Assert.Equal("True", browser.Eval("window.loadedOnce === true"));
    }

    [Fact]
    public void DialogButtonsChooseAndDeleteCities()
    {
        // Lists live in a static dictionary for the life of the application, so each run uses a
        // new list name, which keeps cities left by earlier runs out.
        string list = "Cities" + System.Guid.NewGuid().ToString("N");
        string query = "prop.hasCityTextbox=true&prop.ADroot=" + list;
        string page = Page(query);
        foreach (string city in new[] { "London", "Tokyo" })
            PostBack(page, Url(query), @"CONTOSO\alice", (CityBox(page), city), ("WeatherWebPart$AddCityButton", "Add City"));
        using Browser browser = new Browser(@"CONTOSO\alice");
        browser.Open(Url(query));
        // Picks Tokyo in the My Cities dialog, then deletes London in the Delete dialog; each OK
        // reloads the page, and the Until at the end of the loop waits for that by seeing the
        // marker gone.
        foreach (var (button, city) in new[] { ("MyCitiesButton", "Tokyo"), ("DeleteCityButton", "London") })
        {
            browser.Until("document.readyState == 'complete' && document.getElementById('" + button + "') != null");
            browser.Eval("window.loadedOnce = true; document.getElementById('" + button + "').click()");
            browser.Until("document.getElementById('ModalDialog') != null && document.getElementById('ModalDialog').contentDocument.getElementById('CityList') != null");
            browser.Eval("var d = document.getElementById('ModalDialog').contentDocument; d.getElementById('CityList').value = '" + city + "'; d.getElementById('OkButton').click()");
            browser.Until("window.loadedOnce !== true && document.readyState == 'complete'");
        }
        Assert.Equal("Tokyo", browser.Eval("document.querySelector('.AEWWCitybox').value"));
        Assert.Contains("Tokyo,  Japan</a>", browser.Eval("document.getElementById('WeatherWebPart').innerHTML"));
        browser.Eval("document.getElementById('MyCitiesButton').click()");
        browser.Until("document.getElementById('ModalDialog') != null && document.getElementById('ModalDialog').contentDocument.getElementById('CancelButton') != null");
        // Cancel must only close the dialog, so the marker set here has to survive.
        browser.Eval("window.loadedOnce = true; document.getElementById('ModalDialog').contentDocument.getElementById('CancelButton').click()");
        browser.Until("document.getElementById('ModalDialog') == null");
        Assert.Equal("True", browser.Eval("window.loadedOnce === true"));
        // The select-city page for the list no longer names London, which shows that the deletion
        // reached the stored list and not just the page.
        Assert.DoesNotContain("London", Send(System.Net.Http.HttpMethod.Get, "/_layouts/15/TelleVioADWebpart/AEWWSelectCity.aspx?List=" + list, @"CONTOSO\alice"));
    }
}
