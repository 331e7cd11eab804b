/*
 * Sends requests to the example site as a browser would and cuts the web part's markup out of the
 * returned page. Every helper builds a URL or a form and ends in Send, which also records the
 * response's cookies in LastCookie. PostBack replays a page's hidden fields so the server accepts
 * the post, and Async adds the fields of a partial UpdatePanel postback on top of it. All tests
 * share one client and the site's state, so parallel test runs are turned off.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Text.RegularExpressions;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

// Drives the example site that tests/run started, as a browser does.
static class Site
{
    public const string Root = "http://127.0.0.1:8480";
    public const string Service = "webservice=" + Root + "/weather/data.aspx?src=vista";
    public const string Directory = "prop.ADserver=LDAP://127.0.0.1:8389&prop.ADroot=dc=contoso,dc=com";
    /// <summary>
    /// Cookies and redirects are left to the tests: cookies travel only as the explicit header, and
    /// a redirect is not followed, so it reaches the status check.
    /// </summary>
    static readonly HttpClient client = new HttpClient(new HttpClientHandler { UseCookies = false, AllowAutoRedirect = false });

    public static string Send(HttpMethod method, string url, string user, IEnumerable<KeyValuePair<string, string>> form = null, string cookie = null, bool ajax = false)
    {
        var request = new HttpRequestMessage(method, Root + url);
        request.Headers.Add("User-Agent", "Mozilla/5.0 (X11; Linux x86_64) Chrome/120.0");
        // Basic credentials pair the given user with a fixed password, so each request runs as the
        // user the test names.
        request.Headers.Add("Authorization", "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes(user + ":weather")));
        if (cookie != null) request.Headers.Add("Cookie", cookie);
        if (ajax) request.Headers.Add("X-MicrosoftAjax", "Delta=true");
        if (form != null) request.Content = new FormUrlEncodedContent(form);
        var response = client.Send(request);
        // Keeps only the name=value part of each Set-Cookie, joined into one Cookie header value;
        // a response without cookies resets it to null.
        LastCookie = response.Headers.TryGetValues("Set-Cookie", out var cookies) ? string.Join("; ", cookies.Select(c => c.Split(';')[0])) : null;
        string body = response.Content.ReadAsStringAsync().Result;
        // Any non-success status fails the test with the response body as its message.
        Assert.True(response.IsSuccessStatusCode, body);
        return body;
    }

    public static string LastCookie;

    // the page's url; a query without cache= skips the weather cache, since its key holds city and units only
    public static string Url(string query)
    {
        // For example, Url("units=C") gives /Default.aspx?units=C&cache=0, while Url("cache=5") is
        // left as /Default.aspx?cache=5.
        return "/Default.aspx?" + query + (query.Contains("cache=") ? "" : "&cache=0");
    }

    // the whole page
    public static string Page(string query = "", string user = @"CONTOSO\alice", string cookie = null)
    {
        return Send(HttpMethod.Get, Url(query), user, null, cookie);
    }

    // the web part's own markup
    public static string Part(string query = "", string user = @"CONTOSO\alice", string cookie = null)
    {
        return Of(Page(query, user, cookie));
    }

    public static string Of(string page)
    {
        // Cuts from the web part zone up to the connected list; if either marker is missing,
        // IndexOf returns -1 and Substring throws.
        int start = page.IndexOf("<div class=\"ms-webpart-zone\">");
        return page.Substring(start, page.IndexOf("<div class=\"connected-list\">") - start);
    }

    // posts the page back to its url with its hidden fields and the given fields
    public static string PostBack(string page, string url, string user, params (string name, string value)[] fields)
    {
        // Hidden inputs are matched only with their attributes in name, id, value order, and their
        // values are HTML-decoded; any field the caller also supplies is dropped here, so the
        // caller's value wins.
        var form = Regex.Matches(page, "<input type=\"hidden\" name=\"([^\"]+)\" id=\"[^\"]*\" value=\"([^\"]*)\"")
            .Select(m => new KeyValuePair<string, string>(m.Groups[1].Value, System.Net.WebUtility.HtmlDecode(m.Groups[2].Value)))
            .Where(f => !fields.Any(g => g.name == f.Key)).ToList();
        form.AddRange(fields.Select(f => new KeyValuePair<string, string>(f.name, f.value)));
        // An __ASYNCPOST field marks the request as a partial postback through the delta header.
        bool ajax = fields.Any(f => f.name == "__ASYNCPOST");
        return Send(HttpMethod.Post, url, user, form, null, ajax);
    }

    // an asynchronous postback of the UpdatePanel, as the ScriptManager's partial rendering sends it
    public static string Async(string page, string query, string target, params (string name, string value)[] fields)
    {
        // The panel's div id, for example WeatherWebPart_ctl02, becomes WeatherWebPart$ctl02, the
        // name the ScriptManager field carries before the pipe and the target.
        string panel = Regex.Match(page, "<div id=\"(WeatherWebPart_ctl\\d+)\">").Groups[1].Value.Replace('_', '$');
        return PostBack(page, Url(query), @"CONTOSO\alice", fields.Append(("ScriptManager1", panel + "|" + target)).Append(("__ASYNCPOST", "true")).ToArray());
    }

    public static string CityBox(string page)
    {
        return Regex.Match(page, "<input [^>]*name=\"([^\"]+)\"[^>]*class=\"ms-input AEWWCitybox\"").Groups[1].Value;
    }

    public static string ShortDay(int timezone, int days = 0)
    {
        // Uses the test machine's clock: at 20:00 UTC on a Monday, ShortDay(9, 1) is 05:00 Tuesday
        // plus one day, giving "Wed".
        return DateTime.UtcNow.AddHours(timezone).AddDays(days).DayOfWeek.ToString().Substring(0, 3);
    }
}
