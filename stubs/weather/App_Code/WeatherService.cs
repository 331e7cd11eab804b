// Stand-in for the MSN-style location (find.aspx) and weather (data.aspx) services and the Yahoo-style
// feed (forecastrss.aspx): answers from App_Data/locations.xml, turning °F into °C and mph into km/h
// when asked, with the location's local time and the day names from today's date.
using System;
using System.Globalization;
using System.Linq;
using System.Web;
using System.Xml.Linq;

/// <summary>
/// The readings are the fixed values stored in locations.xml, and only the dates and observation
/// times move with the clock, unlike a live weather service, whose readings follow the weather.
/// </summary>
public static class WeatherService
{
    static readonly XNamespace yweather = "http://xml.weather.yahoo.com/ns/rss/1.0";
    static XElement[] locations;

    static XElement[] Locations
    {
        get
        {
            if (locations == null)
                locations = XDocument.Load(HttpRuntime.AppDomainAppPath + "App_Data/locations.xml").Root.Elements("location").ToArray();
            return locations;
        }
    }

    // the address this application was asked on: scheme, host, port and the application's path
    static string Root
    {
        get
        {
            HttpRequest request = HttpContext.Current.Request;
            return request.Url.GetLeftPart(UriPartial.Authority) + request.ApplicationPath.TrimEnd('/');
        }
    }

    static double Number(XElement e, string name)
    {
        return double.Parse((string)e.Attribute(name), CultureInfo.InvariantCulture);
    }

    static string Squeeze(string s)
    {
        return s.Replace(" ", "").ToLowerInvariant();
    }

    // a code or zip code, else "lat,lon" for the nearest location, else the name's beginning
    static XElement Lookup(string search)
    {
        search = (search ?? "").Trim();
        XElement found = Locations.FirstOrDefault(l => (string)l.Attribute("code") == search || (string)l.Attribute("zip") == search);
        if (found != null || search == "") return found;
        string[] point = search.Split(',');
        double lat, lon;
        if (point.Length == 2 && double.TryParse(point[0], NumberStyles.Float, CultureInfo.InvariantCulture, out lat)
            && double.TryParse(point[1], NumberStyles.Float, CultureInfo.InvariantCulture, out lon))
        {
            return Locations.OrderBy(l => Math.Pow(Number(l, "lat") - lat, 2) + Math.Pow(Number(l, "lon") - lon, 2)).First();
        }
        return Locations.FirstOrDefault(l => Squeeze((string)l.Attribute("name")).StartsWith(Squeeze(search)));
    }

    static string Temperature(XElement e, string name, bool celsius)
    {
        double f = Number(e, name);
        return Math.Round(celsius ? (f - 32) * 5 / 9 : f).ToString(CultureInfo.InvariantCulture);
    }

    static string Speed(XElement e, bool celsius)
    {
        double mph = Number(e, "windspeed");
        return Math.Round(celsius ? mph * 1.609 : mph).ToString(CultureInfo.InvariantCulture);
    }

    static DateTime LocalTime(XElement location)
    {
        return DateTime.UtcNow.AddHours(Number(location, "timezone"));
    }

    public static string Find(string search)
    {
        XElement location = Lookup(search);
        XElement answer = new XElement("weatherdata");
        if (location != null)
        {
            answer.Add(new XElement("weather",
                new XAttribute("weatherlocationcode", (string)location.Attribute("code")),
                new XAttribute("weatherlocationname", (string)location.Attribute("name")),
                new XAttribute("searchlocation", (string)location.Attribute("name")),
                new XAttribute("timezone", (string)location.Attribute("timezone")),
                new XAttribute("lat", (string)location.Attribute("lat")),
                new XAttribute("long", (string)location.Attribute("lon"))));
        }
        return answer.ToString(SaveOptions.DisableFormatting);
    }

    public static string Data(string code, string degreeType, string culture)
    {
        XElement location = Locations.FirstOrDefault(l => (string)l.Attribute("code") == code);
        if (location == null)
        {
            return new XElement("weatherdata", new XElement("weather", new XAttribute("errormessage", "No weather data for location " + code))).ToString(SaveOptions.DisableFormatting);
        }
        bool celsius = degreeType == "c";
        DateTimeFormatInfo names = String.IsNullOrEmpty(culture) ? CultureInfo.InvariantCulture.DateTimeFormat : new CultureInfo(culture).DateTimeFormat;
        DateTime now = LocalTime(location);
        XElement weather = new XElement("weather",
            new XAttribute("weatherlocationcode", code),
            new XAttribute("weatherlocationname", (string)location.Attribute("name")),
            new XAttribute("degreetype", celsius ? "C" : "F"),
            new XAttribute("url", Root + "/data.aspx?wealocations=" + code),
            new XAttribute("entityid", code),
            new XAttribute("timezone", (string)location.Attribute("timezone")),
            new XElement("current",
                new XAttribute("temperature", Temperature(location, "temperature", celsius)),
                new XAttribute("skycode", (string)location.Attribute("skycode")),
                new XAttribute("skytext", (string)location.Attribute("skytext")),
                new XAttribute("observationtime", now.ToString("HH:mm:ss", CultureInfo.InvariantCulture)),
                new XAttribute("humidity", (string)location.Attribute("humidity")),
                new XAttribute("windspeed", Speed(location, celsius) + (celsius ? " km/h" : " mph"))));
        int day = 0;
        foreach (XElement forecast in location.Elements("forecast"))
        {
            DateTime date = now.AddDays(day++);
            weather.Add(new XElement("forecast",
                new XAttribute("low", Temperature(forecast, "low", celsius)),
                new XAttribute("high", Temperature(forecast, "high", celsius)),
                new XAttribute("skycodeday", (string)forecast.Attribute("skycode")),
                new XAttribute("skytextday", (string)forecast.Attribute("skytext")),
                new XAttribute("date", date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)),
                new XAttribute("day", names.GetDayName(date.DayOfWeek)),
                new XAttribute("shortday", names.GetAbbreviatedDayName(date.DayOfWeek))));
        }
        return new XElement("weatherdata", weather).ToString(SaveOptions.DisableFormatting);
    }

    public static string Rss(string code, string units)
    {
        XElement location = Lookup(code);
        XElement channel = new XElement("channel", new XElement("title", "Weather"));
        if (location != null)
        {
            bool celsius = units == "c";
            DateTime now = LocalTime(location);
            XElement item = new XElement("item",
                new XElement("title", "Conditions for " + (string)location.Attribute("name") + " at " + now.ToString("h:mm tt", CultureInfo.InvariantCulture)),
                new XElement("link", Root + "/forecastrss.aspx?p=" + (string)location.Attribute("code")),
                new XElement(yweather + "condition",
                    new XAttribute("text", (string)location.Attribute("skytext")),
                    new XAttribute("code", (string)location.Attribute("skycode")),
                    new XAttribute("temp", Temperature(location, "temperature", celsius))));
            int day = 0;
            foreach (XElement forecast in location.Elements("forecast"))
            {
                item.Add(new XElement(yweather + "forecast",
                    new XAttribute("day", CultureInfo.InvariantCulture.DateTimeFormat.GetAbbreviatedDayName(now.AddDays(day++).DayOfWeek)),
                    new XAttribute("low", Temperature(forecast, "low", celsius)),
                    new XAttribute("high", Temperature(forecast, "high", celsius)),
                    new XAttribute("text", (string)forecast.Attribute("skytext")),
                    new XAttribute("code", (string)forecast.Attribute("skycode"))));
            }
            channel.Add(
                new XElement(yweather + "units", new XAttribute("temperature", celsius ? "C" : "F"), new XAttribute("speed", celsius ? "km/h" : "mph")),
                new XElement(yweather + "wind", new XAttribute("speed", Speed(location, celsius))),
                new XElement(yweather + "atmosphere", new XAttribute("humidity", (string)location.Attribute("humidity"))),
                item);
        }
        return new XElement("rss", new XAttribute("version", "2.0"), new XAttribute(XNamespace.Xmlns + "yweather", yweather), channel).ToString(SaveOptions.DisableFormatting);
    }
}
