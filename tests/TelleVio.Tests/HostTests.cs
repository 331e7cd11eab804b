/*
 * Checks what the web part takes from its host page: the city chosen in a connected list, the tool
 * pane's version and evaluation countdown, and the install-date and license-key checks. Each test
 * drives the running example site through Site's helpers. The evaluation test rewrites the
 * install-date file on disk and puts the saved stamp back afterwards.
 */
using System;
using System.IO;
using Xunit;
using static Site;

// What SharePoint hands the web part: a connected city, the tool pane, and the evaluation's install date.
public class HostTests
{
    /// <summary>
    /// Climbs five folders up from the test output folder to the example site's install-date file,
    /// which the evaluation tests read and rewrite.
    /// </summary>
    static readonly string InstallDate = Path.Combine(AppContext.BaseDirectory, "../../../../../example/App_Data/InstallDate.txt");

    [Fact]
    public void ConnectedProviderHandsTheCity()
    {
        string page = Page();
        Assert.Contains("Zurich,  Switzerland</a>", Of(page));
        // Replaying the page's own postback with London selected swaps the rendered city, and an
        // empty selection afterwards falls back to Zurich.
        string london = Of(PostBack(page, Url(""), @"CONTOSO\alice", ("__EVENTTARGET", "CityList"), ("CityList", "London")));
        Assert.Contains("London,  United Kingdom</a>", london);
        Assert.Contains("Zurich,  Switzerland</a>", Of(PostBack(page, Url(""), @"CONTOSO\alice", ("__EVENTTARGET", "CityList"), ("CityList", ""))));
    }

    [Fact]
    public void ToolPaneShowsVersionAndDaysLeft()
    {
        string page = Page("ToolPaneView=2");
        Assert.Contains("Version 2.5.12", page);
        // Computes the expected count the same way the page shows it: a stamp 3.7 days old
        // truncates to 3, leaving 27 days.
        int days = 30 - (int)(DateTime.Now - DateTime.Parse(File.ReadAllText(InstallDate))).TotalDays;
        Assert.Contains("30 day Evaluation period: " + days + " days left", page);
        Assert.DoesNotContain("Version 2.5.12", Page());
    }

    [Fact]
    public void EvaluationEndsAfterThirtyDays()
    {
        // Requests the page once before the stamp is read, so the site has served a view before
        // the file is touched.
        Page();
        string stamped = File.ReadAllText(InstallDate);
        try
        {
            // A round-trip stamp 31 days back puts the evaluation past its 30 days.
            File.WriteAllText(InstallDate, DateTime.Now.AddDays(-31).ToString("o"));
            string expired = Part();
            Assert.Contains("30 day Evaluation period has expired!<br><b>", expired);
            Assert.Contains("Evaluation Version", expired);
            Assert.DoesNotContain("<table", expired);
        }
        finally
        {
            // Puts the saved stamp back even when an assertion fails, so later tests see the
            // original countdown; the check after this confirms the table renders again.
            File.WriteAllText(InstallDate, stamped);
        }
        Assert.Contains("<table", Part());
    }

    [Fact]
    public void MalformedLicenseKeyIsRefused()
    {
        // Two malformed keys reach two different messages: ABCD-1-2-3 is reported as an invalid
        // key, AEWP-2-x as a key error.
        string invalid = Part("prop.LicenseKey=ABCD-1-2-3");
        Assert.Contains("Invalid License Key<br><b>", invalid);
        Assert.DoesNotContain("<table", invalid);
        Assert.Contains("License Key Error<br><b>", Part("prop.LicenseKey=AEWP-2-x"));
    }
}
