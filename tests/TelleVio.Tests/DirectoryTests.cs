/*
 * Checks that the city and the units follow the signed-in user's directory entry, including the
 * zip-code lookup and its cache, the bind account, the error messages, and the tile mode's
 * settings from the query. Each Part call renders the web part for a user; alice is the user when
 * none is given.
 */
using Xunit;
using static Site;

// The signed-in user's city from the directory, and the tile mode.
public class DirectoryTests
{
    [Fact]
    public void SignedInUsersCityComesFromTheDirectory()
    {
        Assert.Contains("Redmond,  WA</a>", Part(Directory + "&prop.DefaultCity="));
        // clara's directory city wins even though a default city is set.
        Assert.Contains("London,  United Kingdom</a>", Part(Directory, @"CONTOSO\clara"));
        Assert.Contains("Zurich,  Switzerland</a>", Part(Directory + "&prop.DefaultCity=", @"CONTOSO\bruno"));
        // a country code that the code does not map is named by the appSetting AEWW_<code>
        Assert.Contains("Tokyo,  Japan</a>", Part(Directory + "&prop.DefaultCity=", @"CONTOSO\fumiko"));
        // no country: the city alone
        Assert.Contains("Tokyo,  Japan</a>", Part(Directory + "&prop.DefaultCity=", @"CONTOSO\erin"));
        // the AJAX panel's timer, with no city box, asks the directory as the render does
        string ajax = Directory + "&prop.DefaultCity=&prop.PageReload=2&prop.Options=" + System.Uri.EscapeDataString(Service + "|ajax=1");
        // A timer tick returns the directory city, just as the full render does.
        Assert.Contains("Redmond,  WA</a>", Async(Page(ajax), ajax, "WeatherWebPart$AEWW_Timer", ("__EVENTTARGET", "WeatherWebPart$AEWW_Timer")));
    }

    [Fact]
    public void UnitMappingsPickUnitsByCountry()
    {
        string mappings = Directory + "&prop.UnitMappings=" + System.Uri.EscapeDataString("US=F;CH=C");
        // bruno's country is mapped to C, alice's to F, and clara's country is not in the
        // mappings, so she gets the default, °F.
        Assert.Contains("1&deg;C", Part(mappings, @"CONTOSO\bruno"));
        Assert.Contains("48&deg;F", Part(mappings));
        Assert.Contains("46&deg;F", Part(mappings, @"CONTOSO\clara"));
    }

    [Fact]
    public void ZipCodeAndDirectoryCityName()
    {
        // aetrace=1 adds trace lines to the output; here erin's postal code 98052 is looked up and
        // resolves to Redmond.
        string zip = Part(Directory + "&prop.DefaultCity=&usezip=1&aetrace=1", @"CONTOSO\erin");
        Assert.Contains("<li>postalCode=98052", zip);
        Assert.Contains("Redmond,  WA</a>", zip);
        // With UseZip, the directory's zip code wins over the default city Tokyo.
        Assert.Contains("Redmond,  WA</a>", Part(Directory + "&prop.UseZip=true&prop.DefaultCity=Tokyo"));
        // showadcity=1 puts the directory's city name in the link text instead of the location
        // name.
        Assert.Contains("'view details..'>Redmond</a>", Part(Directory + "&prop.Options=" + System.Uri.EscapeDataString(Service + "|showadcity=1")));
    }

    [Fact]
    public void LookedUpZipCodeIsCached()
    {
        // The first call fills the cache, with cache=60; the second call reads the zip code from
        // it, and a call without cache goes back to the directory.
        Part(Directory + "&usezip=1&cache=60");
        string cached = Part(Directory + "&usezip=1&cache=60&aetrace=1");
        Assert.Contains("<li>fetching from AD cache: 98052", cached);
        Assert.Contains("Redmond,  WA</a>", cached);
        Assert.Contains("<li>get AD city", Part(Directory + "&usezip=1&aetrace=1"));
    }

    [Fact]
    public void SimpleBindUsesTheAccount()
    {
        string account = Directory + "&prop.ADusername=" + System.Uri.EscapeDataString("cn=reader,dc=contoso,dc=com");
        // With the right password, the simple bind finds alice; with a wrong one, the error names
        // the user without the domain.
        Assert.Contains("Redmond,  WA</a>", Part(account + "&prop.ADpassword=weather"));
        Assert.Contains("AD Access Error for User alice :", Part(account + "&prop.ADpassword=wrong"));
    }

    [Fact]
    public void DirectoryErrorPathsAreWorded()
    {
        Assert.Contains("No AD entry found for user: nobody", Part(Directory + "&prop.DefaultCity=", @"CONTOSO\nobody"));
        Assert.Contains("City is not defined for this user: dave", Part(Directory + "&prop.DefaultCity=", @"CONTOSO\dave"));
        // dave has no city in the directory, so the default city is used when one is set; with
        // none set, the error at 733 appears instead.
        Assert.Contains("Zurich,  Switzerland</a>", Part(Directory, @"CONTOSO\dave"));
        Assert.Contains("AD Access Error for User alice :", Part("prop.ADserver=LDAP://127.0.0.1:8390&prop.ADroot=dc=contoso,dc=com"));
        // An account name without a domain also falls back to the default city.
        Assert.Contains("Zurich,  Switzerland</a>", Part(Directory, "frank"));
        // A root without a server gives the message asking for the LDAP server.
        Assert.Contains("Please specify LDAP server!", Part("prop.DefaultCity=&prop.ADroot=Cities"));
    }

    [Fact]
    public void TileTakesItsSettingsFromTheQuery()
    {
        // Tile mode (wp=1) reads lowercase query keys: nbrdays=2 leaves out a third day's name,
        // and ifr=7 names the iframe AEIF_7.
        string tile = Part("wp=1&defaultcity=Tokyo&layout=verticalNarrow&nbrdays=2&ifr=7");
        Assert.Contains("class=\"AEWE\"", tile);
        Assert.Contains("Tokyo,  Japan</a>", tile);
        Assert.Contains("cellspacing=1", tile);
        Assert.DoesNotContain(">" + ShortDay(9) + "</span>", tile);
        Assert.Contains(">" + ShortDay(9, 2) + "</span>", tile);
        Assert.DoesNotContain(">" + ShortDay(9, 3) + "</span>", tile);
        Assert.Matches("</table>.*AEIF_7.*Evaluation Version", tile.Replace("\n", " "));
        // query values with a quote stay inside the scripts' strings
        string quoted = Part("wp=1&defaultcity=Tokyo&ifr=tile's&adroot=Bob's%20Cities&prop.hasCityTextbox=true");
        Assert.Contains("getElementById('AEIF_tile\\u0027s')", quoted);
        Assert.Contains("AEWWSelectCity.aspx?IsDlg=1&List=Bob%27s+Cities&", quoted);
        Assert.Matches("location.href = '/Default.aspx[^']*ifr=tile\\\\u0027s", quoted);
        // The directory settings also come from the query in tile mode, under the keys adserver,
        // adroot, aduser and adpassword.
        string directory = Part("wp=1&defaultcity=&adserver=LDAP://127.0.0.1:8389&adroot=dc=contoso,dc=com&aduser=cn=reader,dc=contoso,dc=com&adpassword=weather");
        Assert.Contains("Redmond,  WA</a>", directory);
    }
}
