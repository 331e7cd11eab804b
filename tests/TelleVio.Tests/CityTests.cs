/*
 * Checks the city text box, the AJAX panel with its timer, geolocation and the Yahoo-style feed
 * provider by fetching pages, posting back, and asserting on the returned markup. Settings come
 * from tool-pane prop.<Name> query values. Async sends partial postbacks and returns the
 * update-panel response.
 */
using System.Text.RegularExpressions;
using Xunit;
using static Site;

// A city the user types, the AJAX mode with its timer and geolocation, and the Yahoo-style provider.
public class CityTests
{
    /// <summary>
    /// Turns on the city text box through the tool pane's property setter.
    /// </summary>
    const string Box = "prop.hasCityTextbox=true";

    [Fact]
    public void TypedCityShowsAndIsRemembered()
    {
        string page = Page(Box);
        Assert.Contains("value=\" Go \"", page);
        string london = PostBack(page, Url(Box), @"CONTOSO\alice", (CityBox(page), "London"), ("WeatherWebPart$CityButton", " Go "));
        Assert.Contains("London,  United Kingdom</a>", Of(london));
        // The cookie name joins a fixed prefix with the account name, and its value holds the
        // city, so each user remembers their own city.
        string cookie = LastCookie;
        Assert.Contains(@"TelleVioCityCONTOSO\alice=City=London", cookie);
        string next = Part(Box, cookie: cookie);
        Assert.Contains("value=\"London\"", next);
        Assert.Contains("London,  United Kingdom</a>", next);
        // A city given as AEWWcity in the query is shown instead of the default city.
        Assert.Contains("Tokyo,  Japan</a>", Part(Box + "&AEWWcity=Tokyo"));
        // With no default city and no typed or remembered city, only the box is rendered: no
        // weather table and no line break.
        string empty = Part(Box + "&prop.DefaultCity=");
        Assert.Contains("AEWWCitybox", empty);
        Assert.DoesNotContain("AEWWeather", empty);
        Assert.DoesNotContain("<br>", empty);
    }

    [Fact]
    public void AjaxGoAndTimerRefreshThePanel()
    {
        // PageReload is in minutes: 2 becomes the timer's interval of 2 × 60000 = 120000 ms.
        string query = Box + "&prop.PageReload=2&prop.Options=" + System.Uri.EscapeDataString(Service + "|ajax=1");
        string page = Page(query);
        Assert.Matches("<div id=\"WeatherWebPart_ctl\\d+\">\\s*<table class=AEWWeather", page);
        Assert.Contains("{\"enabled\":true,\"interval\":120000,\"uniqueID\":\"WeatherWebPart$AEWW_Timer\"}", page);
        string go = Async(page, query, "WeatherWebPart$CityButton", (CityBox(page), "London"), ("WeatherWebPart$CityButton", " Go "));
        // A partial-postback answer starts with length|updatePanel|panel id|, then the panel's new
        // markup.
        Assert.Matches("^\\d+\\|updatePanel\\|WeatherWebPart_ctl\\d+\\|<table", go);
        Assert.Single(Regex.Matches(go, "London,  United Kingdom</a>"));
        // A tick with nothing typed shows the default city; the next tick shows a typed city
        // instead.
        string tick = Async(page, query, "WeatherWebPart$AEWW_Timer", ("__EVENTTARGET", "WeatherWebPart$AEWW_Timer"));
        Assert.Single(Regex.Matches(tick, "Zurich,  Switzerland</a>"));
        string typed = Async(page, query, "WeatherWebPart$AEWW_Timer", ("__EVENTTARGET", "WeatherWebPart$AEWW_Timer"), (CityBox(page), "London"));
        Assert.Single(Regex.Matches(typed, "London,  United Kingdom</a>"));
        // Without PageReload, the timer is rendered disabled.
        Assert.Contains("{\"enabled\":false", Page("prop.Options=" + System.Uri.EscapeDataString(Service + "|ajax=1")));
    }

    [Fact]
    public void GeolocationTickShowsTheNearestLocation()
    {
        string query = "prop.DefaultCity=geolocation&prop.PageReload=1";
        string page = Page(query);
        // The hidden location field starts as "undefined" until the browser's script writes
        // "lat,lon" into it.
        Assert.Contains("id=\"WeatherWebPart_AEWWlocation\" name=\"WeatherWebPart$AEWWlocation\" value=\"undefined\"", page);
        Assert.Contains("document.getElementById('WeatherWebPart_AEWWlocation').value = lat + ',' + lon;", page);
        // While no location is known, the timer ticks every 500 ms; once a tick carries a
        // location, the interval returns to PageReload 1 = 60000 ms.
        Assert.Contains("\"interval\":500", page);
        Assert.DoesNotContain("AEWWeather", Of(page));
        // The feed service picks the location nearest to 35.6,139.7 by squared latitude and
        // longitude distance.
        string tick = Async(page, query, "WeatherWebPart$AEWW_Timer", ("__EVENTTARGET", "WeatherWebPart$AEWW_Timer"), ("WeatherWebPart$AEWWlocation", "35.6,139.7"));
        Assert.Single(Regex.Matches(tick, "Tokyo,  Japan</a>"));
        Assert.Contains("\"interval\":60000", tick);
    }

    [Fact]
    public void YahooProviderRendersTheFeed()
    {
        string yahoo = Service + "|provider=Yahoo|yahooproviderurl=" + Root + "/weather/forecastrss.aspx";
        string part = Part("prop.HeaderText={justcity} at {observationtime}&prop.ShowDetails=true&prop.Layout=verticalNarrow&prop.Options="
            + System.Uri.EscapeDataString(yahoo + "|click=http://example.org/more|clicktip=More|clicktarget=_blank|iconsize=1"));
        // {justcity} gives the city name alone, and {observationtime} gives the location's time in
        // h:mm AM/PM form.
        Assert.Matches("'view details..'>Zurich</a> at \\d+:\\d\\d [AP]M</td>", part);
        Assert.Contains("<td onClick='window.open(\"http://example.org/more\")' title='More' class=TelleVioMainCell", part);
        Assert.Contains("TelleVioADWebpart/s14.png' border=0><br><nobr><span class=TelleVioMainTemperature style='font-size:200%'>34&deg;F</span></nobr><br/>Light Snow", part);
        Assert.Contains("<br />Humidity: 90%<br />Wind: 5mph", part);
        Assert.Contains("<strong>" + ShortDay(1, 1) + "</strong>", part);
        // units=C converts the wind: 5 mph × 1.609 = 8.045, which rounds to 8 km/h.
        Assert.Contains("Wind: 8km/h", Part("units=C&showdetails=1&prop.Options=" + System.Uri.EscapeDataString(yahoo)));
        // a zip code from the directory goes to the feed as it is; a code given with @ goes as w=
        Assert.Contains("Redmond,  WA</a>", Part(Directory + "&prop.UseZip=true&prop.DefaultCity=&prop.HeaderText={city}&prop.Options=" + System.Uri.EscapeDataString(yahoo)));
        Assert.Contains("46&deg;F", Part("prop.AlternateLocations=SZXX0033=@UKXX0085&prop.Options=" + System.Uri.EscapeDataString(yahoo)));
    }
}
