/*
 * Renders the web part for the default city under many settings and checks the markup:
 * temperatures, forecast days, layouts, detail rows, header text, renamed and remapped locations,
 * options, the reload script, trace output and error messages. Web part properties go in as
 * prop.Name=value, and short query keys such as units, showdetails and nbrdays take precedence
 * over them. Forecast day names are checked with Site.ShortDay at each city's UTC offset, 1 for
 * Zurich and 9 for Tokyo.
 */
using Xunit;
using static Site;

// The configured city's weather and the rules that shape its table.
public class WeatherTests
{
    [Fact]
    public void DefaultCityShowsItsWeatherAndForecast()
    {
        string zurich = Part();
        Assert.Contains("Zurich,  Switzerland</a>", zurich);
        Assert.Contains("34&deg;F", zurich);
        // Today and tomorrow both appear by default, named by Zurich's offset.
        Assert.Contains(">" + ShortDay(1) + "</span>", zurich);
        Assert.Contains(">" + ShortDay(1, 1) + "</span>", zurich);
        string tokyo = Part("prop.DefaultCity=Tokyo");
        Assert.Contains("Tokyo,  Japan</a>", tokyo);
        Assert.Contains("54&deg;F", tokyo);
        Assert.Contains(">" + ShortDay(9) + "</span>", tokyo);
        // a failed weather service call is not cached: the next view asks the service again
        string down = "prop.DefaultCity=Tokyo&units=C&cache=5&prop.Options=" + System.Uri.EscapeDataString("webservice=" + Root + "/weather/none.aspx?src=vista");
        // Both calls use cache=5 with the same city and units, so a cached failure would have
        // shown up in the second response.
        Assert.Contains("Error accessing the MSN weather service:", Part(down));
        Assert.Contains("Tokyo,  Japan</a>", Part("prop.DefaultCity=Tokyo&units=C&cache=5"));
    }

    [Fact]
    public void UnitsComeFromThePropertyOrTheQuery()
    {
        // 34°F and 1°C are the same reading; the units query key wins over the Units property in
        // both directions.
        Assert.Contains("1&deg;C", Part("prop.Units=true"));
        Assert.Contains("1&deg;C", Part("units=C"));
        Assert.Contains("34&deg;F", Part("prop.Units=true&units=F"));
    }

    [Fact]
    public void LayoutsArrangeTheTable()
    {
        string horizontal = Part("prop.Layout=horizontal");
        // horizontal uses cellspacing=0 and the s14 icons, while verticalNarrow below uses
        // cellspacing=1, the 14 icons and a new row per day.
        Assert.Contains("cellspacing=0", horizontal);
        Assert.Contains("TelleVioADWebpart/s14.png' border=0", horizontal);
        string wide = Part("prop.Layout=verticalWide");
        Assert.Contains("<td width=85>", wide);
        // verticalWide spells out today's full day name, taken from the UTC clock plus one hour
        // for Zurich.
        Assert.Contains("<strong>" + System.DateTime.UtcNow.AddHours(1).DayOfWeek + "</strong>", wide);
        string narrow = Part("prop.Layout=verticalNarrow");
        Assert.Contains("cellspacing=1", narrow);
        Assert.Contains("TelleVioADWebpart/14.png' border=0", narrow);
        Assert.Contains("</tr><tr><td", narrow);
        Assert.DoesNotContain("<td width=85>", narrow);
    }

    [Fact]
    public void DetailsAndConditionsShowOrHide()
    {
        string details = Part("prop.ShowDetails=true");
        Assert.Contains("Humidity: 90%", details);
        Assert.Contains("Wind: 5 mph", details);
        // Details are off by default; showdetails and showconditions in the query turn them on
        // over the properties, and Celsius reports the wind in km/h, 8 instead of 5 mph.
        Assert.DoesNotContain("Humidity", Part());
        Assert.DoesNotContain("Light Snow", Part("prop.ShowConditions=false"));
        Assert.Contains("Light Snow", Part("prop.ShowConditions=false&showconditions=1"));
        Assert.Contains("Wind: 8 km/h", Part("showdetails=1&units=C"));
    }

    [Fact]
    public void ForecastDaysAreCountedAndTodayCanBeSkipped()
    {
        // Skipping today drops today's name and narrows the header span to 2 columns; with Five,
        // day names reach three days ahead but not four, and the span is 5.
        string skip = Part("prop.SkipTodaysForecast=true");
        Assert.DoesNotContain(">" + ShortDay(1) + "</span>", skip);
        Assert.Contains(">" + ShortDay(1, 1) + "</span>", skip);
        Assert.Contains("colspan=2", skip);
        string five = Part("prop.ShowNbrDays=Five");
        Assert.Contains(">" + ShortDay(1, 3) + "</span>", five);
        Assert.DoesNotContain(">" + ShortDay(1, 4) + "</span>", five);
        Assert.Contains("colspan=5", five);
        // nbrdays=1 in the query overrides Five and removes the forecast day cells, while the
        // current temperature stays.
        string one = Part("prop.ShowNbrDays=Five&nbrdays=1");
        Assert.DoesNotContain("TelleVioDay", one);
        Assert.Contains("34&deg;F", one);
    }

    [Fact]
    public void HeaderTextNamesCityAndTimezone()
    {
        // {city} becomes the linked city name and {timezone} its zone, an abbreviation for Zurich
        // and Redmond but UTC+9 for Tokyo.
        Assert.Contains("Zurich,  Switzerland</a> CET", Part("prop.HeaderText={city} {timezone}"));
        Assert.Contains("Redmond,  WA</a> PST", Part("prop.HeaderText={city} {timezone}&prop.DefaultCity=Redmond"));
        Assert.Contains(">Now UTC+9</td>", Part("prop.HeaderText=Now {timezone}&prop.DefaultCity=Tokyo"));
    }

    [Fact]
    public void AliasAndAlternateLocationRenameAndRemap()
    {
        // the alias names the default city when the directory gives none
        Assert.Contains("'view details..'>Home</a>", Part(Directory + "&prop.DefaultCity=Zurich|Home", "frank"));
        // The entry swaps the lookup code SZXX0033 for UKXX0085 and shows the text after the pipe
        // as the name, with the temperature read for the swapped code.
        string remapped = Part("prop.AlternateLocations=SZXX0033=UKXX0085|Big Smoke");
        Assert.Contains("'view details..'>Big Smoke</a>", remapped);
        Assert.Contains("46&deg;F", remapped);
        // an alternate that the weather service does not know shows its message for the looked-up location
        Assert.Contains("<b>Zurich, Switzerland</b>: No weather data for location NOWHERE", Part("prop.AlternateLocations=SZXX0033=NOWHERE"));
    }

    [Fact]
    public void OptionsAddHeaderFooterClassAndStyle()
    {
        // Options is one escaped string of pipe-separated key=value pairs; link=none turns the
        // city into plain text in a cell spanning 3 columns.
        string part = Part("prop.Options=" + System.Uri.EscapeDataString(Service + "|header=<p>Top</p>|footer=<p>Bottom</p>|wpclass=MyWeather|css=.AEWWeather{color:red}|link=none"));
        Assert.Contains("class=\"MyWeather\"", part);
        // [^$]* matches any run of characters without a dollar sign, so the match spans the whole
        // table between header and footer.
        Assert.Matches("<p>Top</p><table class=AEWWeather[^$]*</table><p>Bottom</p>", part);
        Assert.Contains("<style>.AEWWeather{color:red}</style>", part);
        Assert.Contains("colspan=3>Zurich,  Switzerland</td>", part);
    }

    [Fact]
    public void PageReloadAddsTheReloadScript()
    {
        // Five minutes becomes a 300000 ms timer, 5 × 60 × 1000; without the property the reload
        // script is absent.
        Assert.Contains(",300000);", Part("prop.PageReload=5"));
        Assert.DoesNotContain("location.href = u", Part());
    }

    [Fact]
    public void TraceAndDisableChangeWhatRenders()
    {
        // aetrace=1 adds a list naming each step and the looked-up code, while AEdisabled=1
        // renders no weather table.
        string trace = Part("aetrace=1");
        Assert.Contains("<li><b>CreateChildControls</b>", trace);
        Assert.Contains("MSN Location Code=SZXX0033", trace);
        string disabled = Part("AEdisabled=1");
        Assert.DoesNotContain("<table", disabled);
    }

    [Fact]
    public void UnknownCityGivesTheWebPartsMessage()
    {
        // With the default city blanked and AEWWcity set to Atlantis, the part renders its request
        // for a location.
        Assert.Contains("Please specify a location", Part("prop.DefaultCity=&AEWWcity=Atlantis"));
    }
}
