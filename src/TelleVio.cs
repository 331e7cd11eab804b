/*
 * Resolves a location for the person viewing a SharePoint page and renders its current weather and
 * a short forecast as an HTML table. The location is taken from the first available of these: a
 * connected provider field, the AEWWcity query value, a fixed "city" option, the city textbox or
 * default city, or the user's Active Directory entry (city or postal code) read over LDAP. GetData
 * turns that location into a provider location code through a lookup service, fetches XML from an
 * MSN-style or Yahoo-style weather service, caches both the AD answer and the XML in the ASP.NET
 * cache, and appends HTML to the shared lit field. CreateChildControls must run first, because it
 * parses the Options string and sets the fields GetData reads. RenderContents then checks the
 * license and writes the city box, the GetData output (directly or inside an UpdatePanel) and the
 * trace list collected in dmp.
 */
using System;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls.WebParts;
using System.Configuration;
using System.Xml.Serialization;
using System.Xml;
using System.DirectoryServices;
using System.IO;
using System.Globalization;
using System.Collections;
using System.Web.UI.WebControls;
using System.Net;
using System.Xml.XPath;

namespace PelbeVik
{
    /// <summary>
    /// Web part whose personalizable properties hold the settings. The private fields hold
    /// per-request state shared by CreateChildControls, the event handlers, GetData and
    /// RenderContents. GetData writes its HTML into lit and its trace entries into dmp, and
    /// RenderContents writes them to the page. If a method reaches the page before the HTML is
    /// complete, the output is partial.
    /// </summary>
    public class TelleVio : System.Web.UI.WebControls.WebParts.WebPart
    {
        public enum NbrDays
        {
            One = 1,
            Two = 2,
            Three = 3,
            Four = 4,
            Five = 5
        }
        public enum layouts
        {
            horizontal = 0,
            verticalWide = 1,
            verticalNarrow = 2
        }
        /// <summary>
        /// True selects Celsius; GetData turns it into degreeType "c", otherwise "f", unless the
        /// "units" query value overrides it.
        /// </summary>
        protected bool _Units;
        protected bool _ShowConditions = true;
        /// <summary>
        /// Split on ',' or ';' into "country=unit" pairs, compared in lowercase against the AD "c"
        /// attribute. For example, country "UK" finds "uk=c", so degreeType becomes "c".
        /// </summary>
        protected string _UnitMappings = "USA=F;UK=C;Switzerland=C";
        protected string _ADserver = "";
        protected string _ADroot = "";
        protected string _ADusername = "";
        protected string _ADpassword = "";
        /// <summary>
        /// Holds the real LDAP password. It is set only through ADhiddenPassword, so the browsable
        /// ADpassword property never returns it.
        /// </summary>
        protected string _ADhiddenPassword = "";
        /// <summary>
        /// May be "City|Alias", split in GetData so the alias replaces the displayed name. The
        /// value "geolocation" switches to browser coordinates.
        /// </summary>
        protected string _DefaultCity = "";
        /// <summary>
        /// Semicolon-separated "from=to" or "from=to|alias" entries. "from" is compared with the
        /// resolved location code or the searched city text.
        /// </summary>
        protected string _AlternateLocations = "";
        protected bool _hasCityTextbox;
        protected bool _UseZip;
        protected bool _ShowDetails;
        protected bool _ShowHeader = true;
        protected bool _ShowTime;
        protected bool _ShowLocalTime;
        protected bool _CenterWebpart;
        /// <summary>
        /// Counts the current-conditions cell as one of the days, so Three shows the current cell
        /// plus two forecast entries.
        /// </summary>
        protected NbrDays _ShowNbrDays = NbrDays.Three;
        protected bool _SkipTodaysForecast;
        protected layouts _Layout;
        /// <summary>
        /// Supported placeholders are {city}, {justcity} (Yahoo branch only), {observationtime} and
        /// {timezone}.
        /// </summary>
        protected string _HeaderText = "{city}";
        /// <summary>
        /// The part from ";color:" on is reused as the style of the header link. The text
        /// "width:100%" also makes the whole table full width.
        /// </summary>
        protected string _HeaderStyle = "background-color:silver;text-align:center;padding:4px;font-weight:normal;color:white";
        /// <summary>
        /// A leading "current;" adds a "Current" label, and a trailing "/gif" switches all icons
        /// from png to gif. Both markers are stripped before the style is used.
        /// </summary>
        protected string _CurrentStyle = "font-size:12px;padding:4px;background-color:black;color:white;min-width:75px";
        protected string _ForecastStyle = "font-size:12px;vertical-align:top;background-color:#f0f0f0;color:#303030;padding:5px;border-left:1px solid silver;min-width:75px";
        protected string _Culture = "";
        protected string _Localization = "";
        /// <summary>
        /// In seconds; multiplied by 1000 for HttpWebRequest.Timeout.
        /// </summary>
        protected int _HttpTimeout = 30;
        /// <summary>
        /// In minutes. Zero (also through the "cache" query value) bypasses the cache and evicts
        /// the entries instead. AD postal-code answers are kept ten times longer.
        /// </summary>
        protected int _CacheDuration = 60;
        /// <summary>
        /// In minutes; 0 means no refresh. In AJAX mode it drives Timer1, otherwise an injected
        /// script reloads the page.
        /// </summary>
        protected int _PageReload = 0;
        /// <summary>
        /// Pipe-separated "name=value" entries parsed in CreateChildControls, for example
        /// "provider=Yahoo|ajax=1".
        /// </summary>
        protected string _Options = "";
        protected string _LicenseKey = "";
        /// <summary>
        /// Set on the first PreRender when no configured license exists. It starts the 30-day
        /// evaluation counted in RenderContents.
        /// </summary>
        protected DateTime _InstallDate;
        /// <summary>
        /// Static, so the evaluation message written in RenderContents is shared by every instance
        /// and every request in the application domain.
        /// </summary>
        public static String licenseInfo = "";
        /// <summary>
        /// Per-user cookie name: the fixed prefix plus the identity name, or just the prefix for
        /// anonymous users.
        /// </summary>
        public String cookieName = "";
        /// <summary>
        /// Value pushed by a connected provider web part. When non-empty it overrides every other
        /// location source in GetData.
        /// </summary>
        private String myField = "";
        private IWebPartField myProvider;
        /// <summary>
        /// HTML output under construction. Error messages are appended here too, so they appear
        /// inline in the rendered table area.
        /// </summary>
        private String lit = "";
        /// <summary>
        /// Trace entries as "&lt;li&gt;" items, written to the page only when trace is on.
        /// </summary>
        private String dmp = "";
        private String cssStyle = "";
        private TextBox CityTextbox;
        private Button CityButton;
        /// <summary>
        /// Set by CityButton_Click so that the tick and render paths take the textbox city even
        /// when a connection or URL city was in effect.
        /// </summary>
        private bool justClicked = false;
        private bool dumpXml = false;
        private String selectedCity = "";
        /// <summary>
        /// True when no AD server is set but an AD root is. The root is then reused as the name of
        /// a SharePoint watch list.
        /// </summary>
        private bool personalized = false;
        private String watchList = "";
        private String showMoreLocations = "";
        private String dataProvider = "MSN";
        /// <summary>
        /// Base URL of the MSN-style service. It must already contain a query string, because
        /// GetData appends "&amp;wealocations=" directly. The "webservice" option replaces it.
        /// </summary>
        private String serviceUrl = "http://weather.service.msn.com/data.aspx?src=vista";
        private String customLink = "";
        private Button AddCityButton;
        private LiteralControl MyCitiesButton;
        private LiteralControl DeleteCityButton;
        /// <summary>
        /// Used only in AJAX mode, where it wraps panelContent, Timer1 and, with a textbox, the
        /// city controls.
        /// </summary>
        protected UpdatePanel updatePanel = new UpdatePanel();
        /// <summary>
        /// Interval is in milliseconds. Geolocation uses the short "ajaxdelay" value for the first
        /// tick, and the page refresh interval is converted from minutes.
        /// </summary>
        private Timer Timer1 = new Timer();
        /// <summary>
        /// Carries the finished HTML inside the UpdatePanel. A non-empty Text at render time means
        /// a tick already ran GetData.
        /// </summary>
        private LiteralControl panelContent = new LiteralControl();
        /// <summary>
        /// Working copy of the default city. A tile query value, alias stripping in GetData, or the
        /// geolocation hidden field can replace it.
        /// </summary>
        private String defaultCity = "";
        private String clickUrl = "";
        private String clickTip = "";
        private String clickTarget = "";
        /// <summary>
        /// Localized labels by position: 0 city label, 1 wind, 2 humidity, 3 get-city, 4 add-city,
        /// 5 my-cities, 6 delete-city, 7 dialog title, 8 OK, 9 cancel. Every read is guarded by a
        /// length check, except index 0, which is read only when Localization is non-empty.
        /// </summary>
        private String[] localButtons;
        /// <summary>
        /// Farm major version. 15 and above selects the "/_layouts/15/" paths and the taller button
        /// style.
        /// </summary>
        private int SPVersion;
        /// <summary>
        /// When true, CreateChildControls, OnPreRender, GetData and RenderContents all return at
        /// once, so the part renders nothing.
        /// </summary>
        private Boolean isDisabled = false;
        private String iconSize = "";
        private Boolean trace = false;
        private String yahooProviderUrl = "http://xml.weather.yahoo.com/forecastrss";
        private String fixedCity = "";
        private String header = "";
        private String footer = "";
        private Boolean cityBoxBottom = false;
        /// <summary>
        /// Set in GetData when a provider field supplied the city. Until GetData has run in this
        /// request it is false, which the tick and render checks rely on.
        /// </summary>
        private Boolean isConnected = false;
        /// <summary>
        /// Set in GetData when the city came from the AEWWcity query value or the "city" option.
        /// Like isConnected, it is false before GetData runs.
        /// </summary>
        private Boolean cityViaUrl = false;
        private int aetrace = 9999;
        private ScriptManager scriptManager;
        /// <summary>
        /// Turned on by the "ajax=1" option or by geolocation. It moves the city controls and
        /// output into the UpdatePanel.
        /// </summary>
        private bool ajax = false;
        private String adServer = "";
        private String adRoot = "";
        /// <summary>
        /// Static, so it keeps counting across instances and requests. GetData reduces it modulo 10
        /// to name the page reload function.
        /// </summary>
        private static int WeatherInstanceCounter = 0;
        private Boolean useGeoLocation = false;
        /// <summary>
        /// Holds "lat,lon" written by the client script, or "undefined" until the browser reports a
        /// position.
        /// </summary>
        private HiddenField GeoLocation;
        /// <summary>
        /// Set by "showadcity=1"; in the MSN branch the displayed name becomes the AD city
        /// attribute.
        /// </summary>
        private Boolean showADcity = false;
        private int SPBuild;
        /// <summary>
        /// Tile mode, selected by a "wp" query value. The default city, AD server, root and
        /// credentials, layout and license key then come from the query string, and today's
        /// forecast is always skipped.
        /// </summary>
        private bool isTile = false;
        /// <summary>
        /// Set by an "ifr" query value; the non-AJAX render then adds a script that sizes the
        /// parent page's iframe.
        /// </summary>
        private bool isSPFx = false;
        #region <Properties>
        /// <summary>
        /// Backing field true means Celsius. Read in GetData unless the "units" query value is
        /// present, where only "C" selects Celsius.
        /// </summary>
        [WebDescription("choose Celsius or Fahrenheit units")]
        [Personalizable()]
        [WebBrowsable(true)]
        [WebDisplayName("Use Celsius")]
        public bool Units
        {
            get { return _Units; }
            set { _Units = value; }
        }
        [Personalizable()]
        [WebBrowsable(true)]
        [WebDisplayName("Show Conditions")]
        [WebDescription("display or suppress the weather conditions")]
        public bool ShowConditions
        {
            get { return _ShowConditions; }
            set { _ShowConditions = value; }
        }
        [Personalizable()]
        [WebBrowsable(true)]
        [WebDisplayName("Country Metrics")]
        [WebDescription("Enter the Temperature Units for each country")]
        public String UnitMappings
        {
            get { return _UnitMappings; }
            set { _UnitMappings = value; }
        }
        [Personalizable()]
        [WebBrowsable(true)]
        [WebDisplayName("AD Server Address")]
        [WebDescription("AD Server address to access AD via LDAP")]
        public String ADserver
        {
            get { return _ADserver; }
            set { _ADserver = value; }
        }
        [Personalizable()]
        [WebBrowsable(true)]
        [WebDisplayName("AD Search Root")]
        [WebDescription("AD Search root to access AD via LDAP")]
        public String ADroot
        {
            get { return _ADroot; }
            set { _ADroot = value; }
        }
        [Personalizable()]
        [WebBrowsable(true)]
        [WebDisplayName("AD User name")]
        [WebDescription("AD account login name to access AD via LDAP")]
        public String ADusername
        {
            get { return _ADusername; }
            set { _ADusername = value; }
        }
        [Personalizable()]
        [WebBrowsable(true)]
        [WebDisplayName("AD Password")]
        [WebDescription("AD account password to access AD via LDAP")]
        public String ADpassword
        {
            // Returns a fixed mask whenever a password is stored, so the tool pane never shows the
            // real value.
            get {
                if (_ADhiddenPassword != "") return "*****";
                return "";
            }
            // Forwards to ADhiddenPassword, which ignores the mask. Saving the editor without
            // touching the field therefore keeps the stored password.
            set {
                ADhiddenPassword = value; 
            }
        }
        /// <summary>
        /// Not browsable but still personalizable, so the real password persists without appearing
        /// in the property pane.
        /// </summary>
        [Personalizable()]
        [WebBrowsable(false)]
        public String ADhiddenPassword
        {
            get { return _ADhiddenPassword; }
            set
            {
                // For example, the pane shows "*****", the user saves unchanged, the setter
                // receives "*****", and the stored value stays.
                if (value != "*****") _ADhiddenPassword = value;
            }
        }
        /// <summary>
        /// Accepts "City", "City|Alias", or "geolocation" to use the browser position instead.
        /// </summary>
        [Personalizable()]
        [WebBrowsable(true)]
        [WebDisplayName("Default City")]
        [WebDescription("Enter the name of the city to use if the AD city entry is empty")]
        public String DefaultCity
        {
            get { return _DefaultCity; }
            set { _DefaultCity = value; }
        }
        /// <summary>
        /// Example "ABC123=XYZ9|Head Office": a lookup resolving to ABC123 fetches XYZ9 and shows
        /// "Head Office" as the name.
        /// </summary>
        [Personalizable()]
        [WebBrowsable(true)]
        [WebDisplayName("Alternate Locations")]
        [WebDescription("Enter the location ID's to re-map unavailable locations")]
        public String AlternateLocations
        {
            get { return _AlternateLocations; }
            set { _AlternateLocations = value; }
        }
        [Personalizable()]
        [WebBrowsable(true)]
        [WebDisplayName("Display City Textbox")]
        [WebDescription("Enable the users to enter a City")]
        public bool hasCityTextbox
        {
            get { return _hasCityTextbox; }
            set { _hasCityTextbox = value; }
        }
        [Personalizable()]
        [WebBrowsable(true)]
        [WebDisplayName("Use AD Zip Code")]
        [WebDescription("Use the AD Zip Code (postalCode) field for the weather lookup")]
        public bool UseZip
        {
            get { return _UseZip; }
            set { _UseZip = value; }
        }
        [Personalizable()]
        [WebBrowsable(true)]
        [WebDisplayName("Show Humidity/Wind")]
        [WebDescription("Show/hide Humidity and Wind information")]
        public bool ShowDetails
        {
            get { return _ShowDetails; }
            set { _ShowDetails = value; }
        }
        [Personalizable()]
        [WebBrowsable(true)]
        [WebDisplayName("Show Header")]
        [WebDescription("display the weather location")]
        public bool ShowHeader
        {
            get { return _ShowHeader; }
            set { _ShowHeader = value; }
        }
        [Personalizable()]
        [WebBrowsable(true)]
        [WebDisplayName("Show Observation Time")]
        [WebDescription("display the time of observation")]
        public bool ShowTime
        {
            get { return _ShowTime; }
            set { _ShowTime = value; }
        }
        [Personalizable()]
        [WebBrowsable(true)]
        [WebDisplayName("Show Local Time")]
        [WebDescription("display the local time")]
        public bool ShowLocalTime
        {
            get { return _ShowLocalTime; }
            set { _ShowLocalTime = value; }
        }
        [Personalizable()]
        [WebBrowsable(true)]
        [WebDisplayName("Center Web Part")]
        [WebDescription("Horizontally center the web part in the available space")]
        public bool CenterWebpart
        {
            get { return _CenterWebpart; }
            set { _CenterWebpart = value; }
        }
        /// <summary>
        /// With Three and SkipTodaysForecast off, the current cell plus two forecast nodes are
        /// shown. With skipping on, the current cell plus one node, because the first forecast node
        /// is dropped.
        /// </summary>
        [Personalizable()]
        [WebBrowsable(true)]
        [WebDisplayName("Nbr. of Days Forecast")]
        [WebDescription("Select the number of days")]
        public NbrDays ShowNbrDays
        {
            get { return _ShowNbrDays; }
            set { _ShowNbrDays = value; }
        }
        [Personalizable()]
        [WebBrowsable(true)]
        [WebDisplayName("Skip Todays's Forecast")]
        [WebDescription("do not display the weather forecast for today")]
        public bool SkipTodaysForecast
        {
            get { return _SkipTodaysForecast; }
            set { _SkipTodaysForecast = value; }
        }
        [Personalizable()]
        [WebBrowsable(true)]
        [WebDisplayName("Layout")]
        [WebDescription("Select the web part layout")]
        public layouts Layout
        {
            get { return _Layout; }
            set { _Layout = value; }
        }
        /// <summary>
        /// {city} adds a space after each comma and links to the detail page when one is known;
        /// {justcity} keeps only the text before the first comma.
        /// </summary>
        [Personalizable()]
        [WebBrowsable(true)]
        [WebDisplayName("Header Text")]
        [WebDescription("Enter the text for the header")]
        public String HeaderText
        {
            get { return _HeaderText; }
            set { _HeaderText = value; }
        }
        [Personalizable()]
        [WebBrowsable(true)]
        [WebDisplayName("Header CSS Style")]
        [WebDescription("Enter the CSS style for the header")]
        public String HeaderStyle
        {
            get { return _HeaderStyle; }
            set { _HeaderStyle = value; }
        }
        [Personalizable()]
        [WebBrowsable(true)]
        [WebDisplayName("Current Conditions CSS Style")]
        [WebDescription("Enter the CSS style for the current conditions")]
        public String CurrentStyle
        {
            get { return _CurrentStyle; }
            set { _CurrentStyle = value; }
        }
        [Personalizable()]
        [WebBrowsable(true)]
        [WebDisplayName("Forecast CSS Style")]
        [WebDescription("Enter the CSS style for the forecasts")]
        public String ForecastStyle
        {
            get { return _ForecastStyle; }
            set { _ForecastStyle = value; }
        }
        [Personalizable()]
        [WebBrowsable(true)]
        [WebDisplayName("Culture")]
        [WebDescription("Enter the desired system locale")]
        public String Culture
        {
            get { return _Culture; }
            set { _Culture = value; }
        }
        [Personalizable()]
        [WebBrowsable(true)]
        [WebDisplayName("Localization")]
        [WebDescription("Enter the localized UI strings")]
        public String Localization
        {
            get { return _Localization; }
            set { _Localization = value; }
        }
        [Personalizable()]
        [WebBrowsable(true)]
        [WebDisplayName("Web Service Timeout (sec)")]
        [WebDescription("Enter the max. web service timeout in seconds")]
        public int HttpTimeout
        {
            get { return _HttpTimeout; }
            set { _HttpTimeout = value; }
        }
        [Personalizable()]
        [WebBrowsable(true)]
        [WebDisplayName("Cache Retention Time")]
        [WebDescription("Enter the cache retention time in minutes")]
        public int CacheDuration
        {
            get { return _CacheDuration; }
            set { _CacheDuration = value; }
        }
        [Personalizable()]
        [WebBrowsable(true)]
        [WebDisplayName("Page Refresh Interval")]
        [WebDescription("Enter the page refresh interval in minutes (0 = no page refresh)")]
        public int PageReload
        {
            get { return _PageReload; }
            set { _PageReload = value; }
        }
        /// <summary>
        /// Keys read in CreateChildControls: cityboxbottom, showmore, provider, webservice, link,
        /// click, clicktip, clicktarget, ajax, iconsize, yahooproviderurl, wpclass, city, header,
        /// footer, enter, ajaxdelay, ajaxmode, showadcity, css, trace.
        /// </summary>
        [Personalizable()]
        [WebBrowsable(true)]
        [WebDisplayName("Options")]
        [WebDescription("Enter additional web part options as needed")]
        public String Options
        {
            get { return _Options; }
            set { _Options = value; }
        }
        /// <summary>
        /// Checked first in RenderContents, ahead of the two AppSettings keys, the License.txt file
        /// and the tile "lk" query value.
        /// </summary>
        [Personalizable()]
        [WebBrowsable(true)]
        [WebDisplayName("License Key")]
        [WebDescription("Enter your Product License Key")]
        public String LicenseKey
        {
            get { return _LicenseKey; }
            set { _LicenseKey = value; }
        }
        /// <summary>
        /// Not browsable; written once by OnPreRender and persisted through personalization.
        /// </summary>
        [Personalizable()]
        [WebBrowsable(false)]
        [WebDisplayName("Install Date")]
        public DateTime InstallDate
        {
            get { return _InstallDate; }
            set { _InstallDate = value; }
        }
        #endregion
        /// <summary>
        /// Supplies a single MyEditor part. Its ID is derived from this part's ID, so several
        /// instances on one page get distinct editor IDs.
        /// </summary>
        public override EditorPartCollection CreateEditorParts()
        {
            ArrayList editorParts = new ArrayList();
            MyEditor p = new MyEditor();
            p.ID = this.ID + "_editorPart";
            editorParts.Add(p);
            return new EditorPartCollection(editorParts);
        }

        /// <summary>
        /// Callback handed to the provider. A null value leaves myField unchanged, and a value that
        /// is not a string fails the cast and clears myField.
        /// </summary>
        private void ReceiveField(object objField)
        {
            if (objField != null)
            {
                try
                {
                    // Any non-string object makes this cast throw, which the catch turns into an
                    // empty field, as if nothing was connected.
                    myField = (String)objField;
                }
                catch
                {
                    myField = "";
                }
            }
        }
        /// <summary>
        /// Consumer end of a field connection. The provider calls ReceiveField, and GetData later
        /// reads myField as the highest-priority city source.
        /// </summary>
        [ConnectionConsumer("Field")]
        public void SetConnectionInterface(IWebPartField provider)
        {
            myProvider = provider;

            provider.GetFieldValue(new FieldCallback(ReceiveField));
        }
        /// <summary>
        /// Async postback handler for Timer1. It chooses the city like RenderContents does,
        /// resolves geolocation, runs GetData and places the HTML in panelContent for the
        /// UpdatePanel.
        /// </summary>
        protected void Timer1_Tick(object sender, EventArgs e)
        {
            if (trace) dmp += "<li><b>TimerTick</b><li>" + DateTime.Now.ToLongTimeString();
            // && binds tighter than ||, so this reads (not connected and not URL city) or just
            // clicked.
            if (!isConnected && !cityViaUrl || justClicked)
            {
                // Without a textbox and without an AD server, the configured default city is used.
                // With a textbox, its current text wins even when empty.
                if (!_hasCityTextbox && (String.IsNullOrEmpty(adServer)) && (!String.IsNullOrEmpty(defaultCity)))
                {
                    selectedCity = defaultCity;
                }
                else if (_hasCityTextbox) {
                    selectedCity = CityTextbox.Text;
                }
                // Without an AD server and without a city there is nothing to look up. With no
                // default either, the tick leaves the panel content as it was.
                if ((String.IsNullOrEmpty(adServer)) && (String.IsNullOrEmpty(selectedCity)))
                {
                    if (String.IsNullOrEmpty(defaultCity)) return;
                    selectedCity = defaultCity;
                }
            }
            // The hidden field now holds "lat,lon" from the browser, which becomes the city
            // searched by the lookup service.
            if (useGeoLocation)
            {
               if (trace) dmp+="<li>GeoLocation="+HttpUtility.HtmlEncode(GeoLocation.Value);
                defaultCity = GeoLocation.Value;
                selectedCity = defaultCity;
                // After the first geolocation tick the short start-up delay is replaced. With
                // PageReload 15 the timer fires every 15*1000*60 = 900000 ms; with 0 it stops.
                if (_PageReload == 0) { Timer1.Enabled = false; } else { Timer1.Interval = _PageReload * 1000 * 60; } 
            }
            // GetData appends to lit. The trace list goes inside the panel here because
            // RenderContents will not call GetData again once panelContent has text.
            GetData();
            if (trace)
            {
                lit += "<ul style='font:8pt Consolas;color:black;background-color:#ffffcc;padding-left:1.5em'>" + dmp + "</ul>";
            }
            panelContent.Text = lit;
        }
        /// <summary>
        /// Stores the textbox city and flags the click. In AJAX mode the result is rendered into
        /// the panel here, otherwise RenderContents calls GetData later in the request.
        /// </summary>
        private void CityButton_Click(object sender, EventArgs e)
        {
            dmp += "<li><b>CityButtonClicked</b>";
            selectedCity = CityTextbox.Text;
            // Makes the tick and render paths take the textbox value even if a connection or URL
            // city was active.
            justClicked = true;
            if (ajax)
            {
                GetData();
                if (trace) lit += "<br>" + DateTime.Now.ToLongTimeString();
                panelContent.Text = lit;
            }
            // Remembers the city for 300 days under the per-user cookie. CreateChildControls reads
            // it back into the textbox when the part is not personalized.
            try {
                 HttpCookie aCookie = new HttpCookie(cookieName);
                 aCookie.Values["City"] = selectedCity;
                 aCookie.Values["Created"] = DateTime.Now.AddSeconds(5).ToString();
                 aCookie.Expires = DateTime.Now.AddDays(300);
                 HttpContext.Current.Response.Cookies.Add(aCookie);
            } catch (Exception ex) {
                 lit += "<br>Cookie Set Error:" + ex.Message;
            }
        }
        /// <summary>
        /// Adds the textbox city to the watch list named by the AD root, using the current web's
        /// context. Failures are reported inline in lit.
        /// </summary>
        private void AddCityButton_Click(object sender, EventArgs e)
        {
            selectedCity = CityTextbox.Text;
            if (!String.IsNullOrEmpty(selectedCity))
            {
                try
                {
                    Microsoft.SharePoint.SPWeb topSite = Microsoft.SharePoint.SPContext.Current.Web;
                    Microsoft.SharePoint.SPListItemCollection listitems = topSite.Lists[watchList].Items;
                    Microsoft.SharePoint.SPListItem newItem = listitems.Add();
                    newItem["Title"] = selectedCity;
                    // New entries are stored inactive. CreateChildControls takes only the first
                    // Active item of the "Watchlist" view as the remembered city, so adding does
                    // not change the displayed city.
                    newItem["Active"] = false;
                    newItem.Update();
                }
                catch (Exception ex)
                {
                    lit += "<br>Add City Error:" + ex.Message;
                }
            }
        }
        /// <summary>
        /// Builds the controls and fixes per-request settings that GetData and RenderContents read.
        /// It parses options, picks AD sources and the CSS class, restores the last city, and
        /// creates the textbox, buttons, UpdatePanel, timer and geolocation field as configured.
        /// </summary>
        protected override void CreateChildControls()
        {
            // Disabling by query value or by a title ending in "/disabled" stops every later
            // stage, because each one checks isDisabled.
            isDisabled = (this.Page.Request.QueryString["AEdisabled"] == "1") || (this.Title.EndsWith("/disabled"));
            if (isDisabled) return;
            // The trace query value is honored only for local requests; a non-numeric value makes
            // Int32.Parse throw.
            if ((System.Web.HttpContext.Current.Request.QueryString["aetrace"] != null) && (System.Web.HttpContext.Current.Request.IsLocal))
            {
                aetrace = Int32.Parse(System.Web.HttpContext.Current.Request.QueryString["aetrace"]);
                trace = true;
            }
            dmp += "<li><b>CreateChildControls</b>";
            // Major and build numbers drive layout paths, button styles and the license version
            // checks in RenderContents.
            SPVersion = Microsoft.SharePoint.Administration.SPFarm.Local.BuildVersion.Major;
            SPBuild = Microsoft.SharePoint.Administration.SPFarm.Local.BuildVersion.Build;
            dmp += "<li>SP Version=" + SPVersion + "|Build=" + SPBuild;
            // In tile mode the default city comes from the query string instead of the stored
            // property.
            isTile = (System.Web.HttpContext.Current.Request.QueryString["wp"] != null);
            defaultCity = _DefaultCity;
            if (isTile)
            {
                defaultCity = HttpContext.Current.Request.QueryString["defaultcity"];
            }
            // The comparison is case-insensitive, so "GeoLocation" also enables it. AJAX is forced
            // because the coordinates only reach the server on a later timer postback.
            useGeoLocation = (defaultCity.ToLower() == "geolocation");
            if (useGeoLocation) ajax = true;
            isSPFx = (!String.IsNullOrEmpty(this.Page.Request.QueryString["ifr"]));
            String wpclass = "";
            bool enterSubmit = false;
            bool ajaxModeEnabled = false;
            int delay = 500;
            // Example: "provider=Yahoo|ajax=1|trace=2" sets dataProvider to "Yahoo", turns on
            // AJAX, and sets both trace and dumpXml. Keys are matched case-insensitively and
            // values kept as written. Unknown keys are ignored but still traced.
            foreach (string optStr in _Options.Split('|'))
            {
                String opt = optStr;
                String val = "";
                int p = opt.IndexOf("=");
                // Only an '=' after the first character splits the entry. "cityboxbottom" alone
                // gets an empty value, and "=x" stays a key named "=x".
                if (p > 0)
                {
                    val = opt.Substring(p + 1);
                    opt = opt.Substring(0, p);
                }
                switch (opt.ToLower())
                {
                    case "cityboxbottom":
                        cityBoxBottom = (val == "1");
                        break;
                    case "showmore":
                        showMoreLocations = val;
                        break;
                    case "provider":
                        dataProvider = val;
                        break;
                    case "webservice":
                        serviceUrl = val;
                        break;
                    case "link":
                        customLink = val;
                        break;
                    case "click":
                        clickUrl = val;
                        break;
                    case "clicktip":
                        clickTip = val;
                        break;
                    case "clicktarget":
                        clickTarget = val;
                        break;
                    case "ajax":
                        ajax = (val == "1");
                        break;
                    case "iconsize":
                        iconSize = val;
                        break;
                    case "yahooproviderurl":
                        yahooProviderUrl = val;
                        break;
                    case "wpclass":
                        wpclass = val;
                        break;
                    case "city":
                        fixedCity = val;
                        break;
                    case "header":
                        header = val;
                        break;
                    case "footer":
                        footer = val;
                        break;
                    case "enter":
                        enterSubmit = (val == "1");
                        break;
                    case "ajaxdelay":
                        delay = Int32.Parse(val);
                        break;
                    case "ajaxmode":
                        ajaxModeEnabled = (val == "1");
                        break;
                    case "showadcity":
                        showADcity = (val == "1");
                        break;
                    case "css":
                        cssStyle = val;
                        break;
                    // "1" enables the trace list and "2" also dumps raw service XML. Any other
                    // value turns both off, even if the aetrace query turned trace on earlier.
                    case "trace":
                        trace = (val == "1");
                        dumpXml = (val == "2");
                        if (dumpXml) trace = true;
                        break;
                }
                dmp += "<li>Option " + opt + "=" + val;
            }
            // Tile mode replaces the stored AD server and root with query values, which may be
            // null when absent.
            adServer = _ADserver;
            adRoot = _ADroot;
            if (isTile)
            {
                adServer = HttpContext.Current.Request.QueryString["adserver"];
                adRoot = HttpContext.Current.Request.QueryString["adroot"];
            }
            // No AD server but a root present switches to watch-list mode, where the root names a
            // SharePoint list instead of an LDAP container.
            if ((String.IsNullOrEmpty(adServer)) && (!String.IsNullOrEmpty(adRoot)))
            {
                watchList = adRoot; // use the AD Root as Personal Watch List
                personalized = true;
            }
            localButtons = _Localization.Split(';');
            // The wpclass option wins; otherwise tiles get "AEWE" and normal pages "AEWW".
            if (!String.IsNullOrEmpty(wpclass))
            {
                this.CssClass = wpclass;
            }
            else if (isTile)
            {
                this.CssClass = "AEWE";
            }
            else
            {
                this.CssClass = "AEWW";
            }
            // Appending the identity name keeps each user's remembered city separate on a shared
            // browser.
            cookieName = "TelleVioCity" + System.Web.HttpContext.Current.User.Identity.Name.ToString();
            String mruCity = "";
            if (_hasCityTextbox)
            {
                // Watch-list mode: the first item in the "Watchlist" view whose Active field reads
                // "True" becomes the remembered city. A missing list or view is reported in lit.
                if (personalized) 
                {
                    try
                    {
                        Microsoft.SharePoint.SPWeb topSite = Microsoft.SharePoint.SPContext.Current.Web;
                        Microsoft.SharePoint.SPList weatherList = topSite.Lists[watchList];
                        Microsoft.SharePoint.SPView weatherView = weatherList.Views["Watchlist"];
                        Microsoft.SharePoint.SPListItemCollection viewItems = weatherList.GetItems(weatherView);
                        foreach (Microsoft.SharePoint.SPListItem item in viewItems)
                        {
                            if ((item["Active"] != null) && (item["Active"].ToString() == "True"))
                            {
                                mruCity = item["Title"].ToString();
                                break;
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        lit += "<br>Weather Watchlist Read Error:" + ex.Message;
                    }
                }
                else
                {
                    // Cookie mode: the "City" value written by CityButton_Click becomes the
                    // remembered city.
                    try
                    {
                        HttpCookie aCookie = HttpContext.Current.Request.Cookies[cookieName];

                        if (aCookie != null)
                        {
                            mruCity = aCookie.Values["City"];
                        }
                        dmp += "<br>Cookie City=" + HttpUtility.HtmlEncode(mruCity);
                    }
                    catch (Exception ex)
                    {
                        lit += "<br>Cookie Read Error:" + ex.Message;
                    }
                }
                CityTextbox = new TextBox();
                CityTextbox.Width = 130;
                CityTextbox.CssClass = "ms-input AEWWCitybox";
                CityTextbox.Attributes.Add("style", "border:1px solid gray;margin-top:3px");
                // An AEWWcity query value takes precedence over the remembered city for the
                // initial textbox text.
                if (System.Web.HttpContext.Current.Request.QueryString["AEWWcity"] != null)
                {
                    CityTextbox.Text = System.Web.HttpContext.Current.Request.QueryString["AEWWcity"];
                }
                else if (!String.IsNullOrEmpty(mruCity))
                {
                    CityTextbox.Text = mruCity;
                }
                // Without AJAX the textbox is a direct child. In AJAX mode it is added inside the
                // UpdatePanel further down, so it is in the control tree either way and its posted
                // value is loaded.
                if (ajax == false) this.Controls.Add(CityTextbox);

                CityButton = new Button();
                CityButton.ID = "CityButton";
                // Watch-list mode uses localized index 3 or "Get City"; cookie mode always uses "
                // Go ".
                if (personalized)
                {
                    if (localButtons.Length > 3)
                    {
                        CityButton.Text = localButtons[3];
                    }
                    else
                    {
                        CityButton.Text = "Get City";
                    }
                }
                else
                {
                    CityButton.Text = " Go ";
                }
                CityButton.Font.Size = FontUnit.Point(8);
                CityButton.CssClass = "UserButton AEWWButton GetCityButton";
                if (SPVersion >= 15)
                {
                    CityButton.Attributes.Add("style", "border:1px solid silver;background-color:#e0e0e0;height:23px;padding-top:5px;margin-top:3px;padding-left:3px;margin-left:0px");
                }
                else
                {
                    CityButton.Attributes.Add("style", "border:1px solid silver;background-color:#e0e0e0;height:17px");
                }
                CityButton.Click += new EventHandler(CityButton_Click);
                // Outside AJAX mode, Chrome or the "enter=1" option makes Enter submit this button
                // by making it the form's default button.
                if (ajax == false)
                {
                    this.Controls.Add(CityButton);
                    // A "useragent" query value replaces the real header for this check.
                    String userAgent = System.Web.HttpContext.Current.Request.UserAgent.ToLower();
                    String userAgentOverride = System.Web.HttpContext.Current.Request.QueryString["useragent"];
                    if (!String.IsNullOrEmpty(userAgentOverride)) userAgent = userAgentOverride;
                    bool isChrome = userAgent.Contains("chrome/");
                    if (trace) dmp += "<li>UserAgent=" + HttpUtility.HtmlEncode(userAgent) + "|Chrome=" + isChrome;
                    if ((isChrome)||(enterSubmit))
                    {
                        this.Page.Form.DefaultButton = CityButton.UniqueID;
                    }
                }
            }
            // Watch-list mode adds three buttons: Add City posts back to AddCityButton_Click,
            // while My Cities and Delete City open SharePoint modal dialogs.
            if (personalized)
            {
                AddCityButton = new Button();
                AddCityButton.ID = "AddCityButton";
                if (localButtons.Length > 4)
                {
                    AddCityButton.Text = localButtons[4];
                }
                else
                {
                    AddCityButton.Text = "Add City";
                }
                AddCityButton.Font.Size = FontUnit.Point(8);
                AddCityButton.CssClass = "UserButton AEWWButton AddCityButton";
                if (SPVersion >= 15)
                {
                    AddCityButton.Attributes.Add("style", "border:1px solid silver;background-color:#e0e0e0;height:23px;padding-top:5px;margin-top:3px;padding-left:3px;margin-left:0px");
                }
                else
                {
                    AddCityButton.Attributes.Add("style", "border:1px solid silver;background-color:#e0e0e0;height:17px");
                }
                // View state is off because the button carries only its click event.
                AddCityButton.EnableViewState = false;
                AddCityButton.Click += new EventHandler(AddCityButton_Click);
                this.Controls.Add(AddCityButton);

                String url = Microsoft.SharePoint.SPContext.Current.Web.Url;
                String sltitle = "Select City";
                if (localButtons.Length > 7)
                {
                    sltitle = localButtons[7];
                }
                String okbtext = "Select";
                if (localButtons.Length > 8)
                {
                    okbtext = localButtons[8];
                }
                String cnbtext = "Cancel";
                if (localButtons.Length > 9)
                {
                    cnbtext = localButtons[9];
                }
                // Dialog page under the version-specific layouts folder, with the list name
                // URL-encoded and the localized OK and Cancel texts passed as popOkay and
                // popCancel.
                String dlg = url;
                if (SPVersion >= 15) { dlg += "/_layouts/15/"; } else { dlg += "/_layouts/"; }
                dlg += "TelleVioADWebpart/AEWWSelectCity.aspx?IsDlg=1&List=" + HttpUtility.UrlEncode(watchList) + "&popOkay=" + okbtext + "&popCancel=" + cnbtext;
                // Defines and calls a local function that opens the dialog in "add" mode.
                // RefreshCallback, emitted in RenderContents, reloads the page when the dialog
                // returns a value.
                String dclick = "javascript:function tdql1(){SP.UI.ModalDialog.showModalDialog({url:'" + dlg + "&ops=add', title:'" + sltitle + "', dialogReturnValueCallback:RefreshCallback})}tdql1();";
                String mycitiestitle = "My Cities";
                if (localButtons.Length > 5)
                {
                    mycitiestitle = localButtons[5];
                }
                MyCitiesButton = new LiteralControl();
                if (SPVersion >= 15)
                {
                    MyCitiesButton.Text = "&nbsp;<input ID='MyCitiesButton' class='UserButton AEWWButton' style='font-size:8pt;border:1px solid silver;background-color:#e0e0e0;height:23px;padding-top:5px;margin-top:3px;padding-left:3px;margin-left:0px' type=button value='" + mycitiestitle + "' onclick=\"" + dclick + "\">";
                }
                else
                {
                    MyCitiesButton.Text = "&nbsp;<input ID='MyCitiesButton' class='UserButton AEWWButton' style='font-size:8pt;border:1px solid silver;background-color:#e0e0e0;height:17px' type=button value='" + mycitiestitle + "' onclick=\"" + dclick + "\">";
                }
                // The Features folder is taken as a sibling of the mapped _layouts folder. For
                // example, "D:\tpl\LAYOUTS" becomes
                // "D:\tpl\Features\TelleVioADWebpart\MyCities.txt".
                String serverFolder = HttpContext.Current.Server.MapPath("~\\_layouts");
                int i = serverFolder.LastIndexOf("\\");
                // If this file exists, its whole content replaces the generated My Cities button
                // markup; read errors are reported in lit.
                String mycitiesfile = serverFolder.Substring(0, i) + "\\Features\\TelleVioADWebpart\\MyCities.txt";
                if (System.IO.File.Exists(mycitiesfile))
                {
                    try
                    {
                        System.IO.StreamReader re = System.IO.File.OpenText(mycitiesfile);
                        MyCitiesButton.Text = re.ReadToEnd();
                        re.Close();
                    }
                    catch (Exception ex)
                    {
                        lit += "<br>MyCities.txt File Error:" + ex.Message;
                    }
                }
                this.Controls.Add(MyCitiesButton);
                mycitiestitle = "Delete City";
                if (localButtons.Length > 6)
                {
                    mycitiestitle = localButtons[6];
                }
                // Same dialog in "del" mode, with a fixed English title. The button label comes
                // from localized index 6.
                dclick = "javascript:function tdql1(){SP.UI.ModalDialog.showModalDialog({url:'" + dlg + "&ops=del', title:'Delete City', dialogReturnValueCallback:RefreshCallback})}tdql1();";
                DeleteCityButton = new LiteralControl();
                if (SPVersion >= 15)
                {
                    DeleteCityButton.Text = "&nbsp;<input ID='DeleteCityButton' class='UserButton AEWWButton' style='font-size:8pt;border:1px solid silver;background-color:#e0e0e0;height:23px;padding-top:5px;margin-top:3px;padding-left:3px;margin-left:0px' type=button value='" + mycitiestitle + "' onclick=\"" + dclick + "\">";
                }
                else
                {
                    DeleteCityButton.Text = "&nbsp;<input ID='DeleteCityButton' class='UserButton AEWWButton' style='font-size:8pt;border:1px solid silver;background-color:#e0e0e0;height:17px' type=button value='" + mycitiestitle + "' onclick=\"" + dclick + "\">";
                }
                this.Controls.Add(DeleteCityButton);
            }
            // AJAX mode: the UpdatePanel needs a ScriptManager, so one is inserted as the first
            // form control when the page has none.
            if (ajax)
            {
                dmp += "<li>Create UpdatePanel:" + _PageReload;
                scriptManager = System.Web.UI.ScriptManager.GetCurrent(this.Page);
                if (scriptManager == null)
                {
                    dmp += "<br>adding ScriptMananger..";
                    scriptManager = new ScriptManager();
                    this.Page.Form.Controls.AddAt(0, scriptManager);
                }
                // The timer runs only for periodic refresh or for geolocation, which needs one
                // early tick to send the coordinates back.
                if (_PageReload > 0 || useGeoLocation)
                {
                    Timer1.ID = "AEWW_Timer";
                    // The geolocation delay defaults to 500 ms; the "ajaxdelay" option changes it.
                    if (useGeoLocation) { Timer1.Interval = delay; } else { Timer1.Interval = _PageReload*1000*60; }
                    Timer1.Tick += new EventHandler<EventArgs>(Timer1_Tick);
                } else {
                    Timer1.Enabled = false;
                }
                // Order of children inside the panel: output literal, timer, then optionally
                // label, textbox, spacer and button.
                Control contentPlaceHolder = updatePanel.ContentTemplateContainer;
                contentPlaceHolder.Controls.Add(panelContent);
                contentPlaceHolder.Controls.Add(Timer1);
                // "ajaxmode=1" refreshes the panel on every async postback; otherwise only on its
                // own triggers and children.
                if (ajaxModeEnabled) { updatePanel.UpdateMode = UpdatePanelUpdateMode.Always; } else { updatePanel.UpdateMode = UpdatePanelUpdateMode.Conditional; }
                // An explicit trigger is added only for page refresh. In the geolocation-only case
                // the timer is already a child of the panel and refreshes it as one.
                if (_PageReload > 0)
                {
                    AsyncPostBackTrigger asyncTrigger = new AsyncPostBackTrigger();
                    asyncTrigger.ControlID = Timer1.ID;
                    asyncTrigger.EventName = "Tick";   
                    updatePanel.Triggers.Add(asyncTrigger);
                }
                this.Controls.Add(updatePanel);
                // The city controls move into the panel so a click refreshes the weather without a
                // full postback. The label uses localized index 0 when Localization is set.
                if (hasCityTextbox)
                {
                    LiteralControl cityLabel = new LiteralControl();
                    if (!String.IsNullOrEmpty(_Localization))
                    {
                        cityLabel.Text = localButtons[0] + ": ";
                    }
                    else
                    {
                        cityLabel.Text += "City: ";
                    }
                    contentPlaceHolder.Controls.Add(cityLabel);
                    contentPlaceHolder.Controls.Add(CityTextbox);
                    LiteralControl nbsp = new LiteralControl();
                    nbsp.Text = "&nbsp;";
                    contentPlaceHolder.Controls.Add(nbsp);
                    contentPlaceHolder.Controls.Add(CityButton);
                }
            }
            // The hidden field carries coordinates from the browser to Timer1_Tick; it is rendered
            // explicitly in RenderContents.
            if (useGeoLocation)
            {
                GeoLocation = new HiddenField();
                GeoLocation.EnableViewState = true;
                GeoLocation.ID = "AEWWlocation";
                // "undefined" is the value the lookup receives if the browser never reports a
                // position.
                GeoLocation.Value = "undefined";
                this.Controls.Add(GeoLocation);
                // The script is registered only on the first GET. It writes "lat,lon" into the
                // hidden field, located by its generated client ID substituted for the
                // placeholder.
                if (!this.Page.IsPostBack)
                {
                    String gscript = @"<script type='text/javascript'>
                    if (navigator.geolocation) {
                        navigator.geolocation.getCurrentPosition(function (position) {
                            var lat = position.coords.latitude;
                            var lon = position.coords.longitude;
                            document.getElementById('geobox').value = lat + ',' + lon;
                        });
                    }
                    </script>";
                    gscript = gscript.Replace("geobox", GeoLocation.ClientID);
                    this.Page.ClientScript.RegisterStartupScript(typeof(string), "AEGeoLocation", gscript);
                }
            }
        }
        /// <summary>
        /// On web part pages without an AEWP or AEWB app setting, records the first render time as
        /// the install date and marks personalization dirty so it is saved.
        /// </summary>
        protected override void OnPreRender(EventArgs e)
        {
            if (isDisabled) return;
            if (trace) dmp += "<li><b>PreRender</b>";
            // The stored LicenseKey property is not consulted here, so the install date is still
            // recorded when only that property holds a key.
            String licenseKey = ConfigurationSettings.AppSettings["AEWP"];
            if (String.IsNullOrEmpty(licenseKey))
            {
                licenseKey = ConfigurationSettings.AppSettings["AEWB"];
            }
            // Runs once: after InstallDate is saved it is no longer MinValue. Tiles never record
            // it.
            if ((!isTile) && (InstallDate == DateTime.MinValue) && (String.IsNullOrEmpty(licenseKey)))
            {
                try
                {
                    bool isDirty = false;
                    // Without a WebPartManager the date is set only in memory and not persisted.
                    isDirty = HasWebPartManager(); // only for web part pages
                    InstallDate = DateTime.Now;
                    if (isDirty)
                        SetPersonalizationDirty();
                }
                catch (Exception ex)
                {
                    lit += "Web Part Manager:" + ex.Message;
                }
            }
        }
        private bool HasWebPartManager()
        {
            return System.Web.UI.WebControls.WebParts.WebPartManager.GetCurrentWebPartManager(Page) != null;
        }
        /// <summary>
        /// Finds the location, fetches or reuses weather XML, and appends a complete table to lit.
        /// Errors append messages and usually return early. It reads fields set by
        /// CreateChildControls and is called from RenderContents, Timer1_Tick or CityButton_Click.
        /// </summary>
        private void GetData()
        {
            if (isDisabled) return;
            if (trace) dmp += "<li><b>GetData</b>";
            // Example: on the 23rd call in the application the instance suffix is 23 % 10 = 3.
            WeatherInstanceCounter++; // unique id for each instance
            int idinst = WeatherInstanceCounter % 10;
            int cacheDuration = _CacheDuration;
            // A "cache" query value overrides the retention minutes. "cache=0" bypasses the cache
            // and removes entries, and a non-numeric value throws.
            if (System.Web.HttpContext.Current.Request.QueryString["cache"] != null)
            {
                cacheDuration = Int32.Parse(System.Web.HttpContext.Current.Request.QueryString["cache"]);
            }
            Boolean noCache = (cacheDuration == 0);
            if (trace) dmp += "<li>SP Version=" + SPVersion;
            if ((dumpXml) || (trace))
                dmp += "<li>Time=" + DateTime.Now;
            // A "usezip" query value overrides UseZip; only "1" enables it.
            bool myUseZip = _UseZip;
            if (System.Web.HttpContext.Current.Request.QueryString["usezip"] != null)
            {
                myUseZip = (System.Web.HttpContext.Current.Request.QueryString["usezip"] == "1");
            }
            // Example "Bern|Head Office": defaultCity becomes "Bern" and alias "Head Office". The
            // field itself is shortened, so a later call in the same request finds no alias.
            String alias = "";
            int i = defaultCity.IndexOf("|");
            if (i > 0)
            {
                alias = defaultCity.Substring(i + 1);
                defaultCity = defaultCity.Substring(0, i);
            }
            String degreeType = "f";
            Boolean useC = _Units;
            if (System.Web.HttpContext.Current.Request.QueryString["units"] != null)
            {
                useC = (System.Web.HttpContext.Current.Request.QueryString["units"] == "C");
            }
            if (useC)
            {
                degreeType = "c";
            }
            String locationCode = "";
            String cityState = "";
            String location = "";
            String connectedUser = "";
            Boolean usesDefaultCity = false;
            String adCity = "";
            // Priority: connected field, then the AEWWcity query value, then the fixed "city"
            // option. The last two mark the city as URL-supplied.
            if (!String.IsNullOrEmpty(myField))
            {
                selectedCity = myField;
                if (trace) dmp += "<li>Connected: " + HttpUtility.HtmlEncode(selectedCity);
                isConnected = true;
            } else if (System.Web.HttpContext.Current.Request.QueryString["AEWWcity"] != null) {
                selectedCity = System.Web.HttpContext.Current.Request.QueryString["AEWWcity"];
                cityViaUrl = true;
            } else if (!String.IsNullOrEmpty(fixedCity)) {
                selectedCity = fixedCity;
                cityViaUrl = true;
            }
            // The city text is used directly when it came from the textbox, a connection, the URL
            // or the option, or when there is no AD server but a default city. Otherwise the AD
            // branch runs.
            if (((selectedCity != "") && hasCityTextbox) || (isConnected) || (cityViaUrl) || ((String.IsNullOrEmpty(adServer)) && (!String.IsNullOrEmpty(defaultCity))))
            {
                cityState = selectedCity;
                // An empty selected city falls back to the default, for example the no-AD
                // default-city case.
                if (String.IsNullOrEmpty(cityState)) cityState = defaultCity;
                if (trace) dmp += "<li>Uses City:" + HttpUtility.HtmlEncode(cityState);
            } else {
                if (trace) dmp += "<li>Start AD reading";
                String connectedUserId = System.Web.HttpContext.Current.User.Identity.Name.ToString();
                if (trace) dmp += "<li>User=" + connectedUserId;
                if ((connectedUserId == "") || (connectedUserId.Contains("\\") == false))
                {
                    if (trace) dmp += "<li>No user, using default City";
                    cityState = defaultCity;
                    usesDefaultCity = true;
                    locationCode = cityState;
                } else {
                    // The sAMAccountName is the part after the backslash.
                    connectedUser = connectedUserId.Split('\\')[1];
                    // Tile mode takes the credentials from the query string instead of the stored
                    // properties.
                    String userName = _ADusername;
                    if (isTile)
                    {
                        userName = HttpContext.Current.Request.QueryString["aduser"];
                    }
                    String password = _ADhiddenPassword;
                    if (isTile)
                    {
                        password = HttpContext.Current.Request.QueryString["adpassword"];
                    }
                    // Reached only without an AD server and without a default city; the message is
                    // written and no table is built.
                    if (String.IsNullOrEmpty(adServer))
                    {
                        lit+="<br>Please specify LDAP server!";
                        return;
                    }
                    // Example: user "u1" with postal codes gives "AEADuseru1ADZip", so postal-code
                    // and city answers are cached separately.
                    String cityCacheKey = "AEADuser" + connectedUser + (myUseZip ? "ADZip" : "");
                    String adCityAndState = null;
                    // With caching off, the entry is removed so the next cached request reads the
                    // directory again.
                    if (noCache)
                    {
                        HttpContext.Current.Cache.Remove(cityCacheKey);
                    }
                    else
                    {
                        // Cached form is "location|adCity"; the part after the bar restores the AD
                        // city used by showadcity.
                        adCityAndState = (String)HttpContext.Current.Cache[cityCacheKey];
                        if (trace)
                            dmp += "<li>cached city=" + adCityAndState;
                        if (!String.IsNullOrEmpty(adCityAndState))
                        {
                            int p = adCityAndState.IndexOf("|");
                            if (p > 0)
                            {
                                adCity = adCityAndState.Substring(p + 1);
                                adCityAndState = adCityAndState.Substring(0, p);
                            }
                        }
                    }
                    // A miss, or caching off, queries the directory.
                    if ((adCityAndState == null)||(noCache)) // service call
                    {
                        try
                        {
                            if (trace) dmp += "<li>get AD city, country and state information for:" + connectedUser + "<br>" + adServer + "|" + adRoot + "|" + userName + "|" + (String.IsNullOrEmpty(password) ? "" : "*****");
                            // The search root is the server string followed by a slash and the
                            // root, bound with the configured account and no special
                            // authentication flags.
                            DirectoryEntry entry = new DirectoryEntry(adServer + "/" + adRoot, userName, password, AuthenticationTypes.None);
                            if (trace) dmp += "..A";
                            DirectorySearcher searcher = new DirectorySearcher(entry);
                            if (trace) dmp += "..B";
                            // Escapes LDAP filter metacharacters, backslash first so later escapes
                            // are not escaped again. "a*b" becomes "a\2ab".
                            String ldapUser = connectedUser.Replace("\\", "\\5c").Replace("*", "\\2a").Replace("(", "\\28").Replace(")", "\\29").Replace("\0", "\\00");
                            searcher.Filter = string.Format("(sAMAccountName={0})", ldapUser);
                            if (trace) dmp += "..C";
                            SearchResult result = searcher.FindOne();
                            if (trace) dmp += "..D";
                            // A found account is reopened as its own entry so its attributes can
                            // be read.
                            if (result != null)
                            {
                                entry = result.GetDirectoryEntry();
                                if (trace) dmp += "<li>Found AD Entry";
                                // Postal-code mode: the "postalCode" attribute becomes the
                                // location, and "l" is kept only as a display name.
                                if (myUseZip)
                                {
                                    if (trace) dmp += "<li>accessing postal code";
                                    if (entry.Properties.Contains("postalCode"))
                                    {
                                        locationCode = entry.Properties["postalCode"].Value.ToString();
                                        if (trace) dmp += "<li>postalCode=" + locationCode;
                                        if (entry.Properties.Contains("l"))
                                        {
                                            adCity = entry.Properties["l"].Value.ToString();
                                        }
                                        cityState = locationCode;
                                        if (!noCache)
                                        {
                                            if (trace) dmp += "<li>adding to ZIP cache: " + cityCacheKey;
                                            // Only this postal-code branch writes the AD cache,
                                            // for ten times the weather retention. With 60 minutes
                                            // the entry lives 600 minutes.
                                            System.Web.HttpContext.Current.Cache.Add(cityCacheKey, cityState + "|" + adCity, null, DateTime.Now.AddMinutes(cacheDuration * 10), System.Web.Caching.Cache.NoSlidingExpiration, System.Web.Caching.CacheItemPriority.Normal, null);
                                        }
                                    }
                                    else
                                    {
                                        // No postal code: fall back to the default city, or stop
                                        // with a message when there is none.
                                        if (String.IsNullOrEmpty(defaultCity))
                                        {
                                            lit += "<br>Zip Code is not defined for this user: " + connectedUser;
                                            return;
                                        }
                                        else
                                        {
                                            if (trace) dmp += "<li>Not found postal code: using defaultCity";
                                            cityState = defaultCity;
                                            usesDefaultCity = true;
                                            locationCode = cityState;
                                        }
                                    }
                                }
                                else
                                {
                                    // City mode: the "l" attribute is the city; without it the
                                    // default city is used, or a message is written and the method
                                    // stops.
                                    if (trace) dmp += "<li>Looking for city";
                                    if (entry.Properties.Contains("l"))
                                    {
                                        cityState = entry.Properties["l"].Value.ToString(); // use the l (city) field from AD account
                                        if (trace) dmp += "<li>Found city= " + cityState;
                                        adCity = cityState;
                                    }
                                    else
                                    {
                                        if (String.IsNullOrEmpty(defaultCity))
                                        {
                                            lit += "<br>City is not defined for this user: " + connectedUser;
                                            return;
                                        }
                                        else
                                        {
                                            cityState = defaultCity;
                                            usesDefaultCity = true;
                                        }
                                    }
                                }
                                // check to see if the countries UnitMapping matches any of the AD Account settings
                                if (trace) dmp += "<li>AD Country?";
                                // Country handling applies only to a city read from AD. Postal
                                // codes and default cities are used as they are.
                                if ((!usesDefaultCity) && (!myUseZip))
                                {
                                    if (trace) dmp += "<li>Looking for AD Country";
                                    if (entry.Properties.Contains("c"))
                                    {
                                        String ADcountry = entry.Properties["c"].Value.ToString();
                                        if (trace) dmp += "<li>Found country=" + ADcountry;
                                        // now look up the unit mapping
                                        char[] separators = new char[2] { ',', ';' };
                                        string[] mappings = _UnitMappings.Split(separators);
                                        for (int j = 0; j <= mappings.Length - 1; j++)
                                        {
                                            string mapping = mappings[j].Trim().ToLower();
                                            if (trace) dmp += "<li>" + j + "=" + mapping;
                                            // Matches when the entry contains "<country>=". "uk=c"
                                            // matches country "UK" and sets degreeType to the text
                                            // after '=', here "c".
                                            i = mapping.IndexOf(ADcountry.ToLower() + "=");
                                            if (i >= 0)
                                            {
                                                int p = mapping.IndexOf("=");
                                                degreeType = mapping.Substring(p + 1);
                                                if (trace) dmp += "<li>FOUND!" + p + "/" + degreeType + "<br>";
                                                break;
                                            }
                                        }
                                        if (trace) dmp += "<li>USA?";
                                        // For these country values the state attribute is
                                        // appended, for example "Seattle" plus "st" WA gives
                                        // "Seattle,WA"; without a state, the country code is
                                        // appended.
                                        if ((ADcountry == "USA") || (ADcountry == "US") || (ADcountry == "United States") || (ADcountry == "CA"))
                                        {
                                            if (entry.Properties.Contains("st"))
                                            {
                                                cityState = cityState + "," + entry.Properties["st"].Value.ToString();
                                            }
                                            else
                                            {
                                                cityState = cityState + "," + ADcountry;
                                            }
                                        }
                                        else
                                        {
                                            // Two-letter codes are expanded, then an
                                            // "AEWW_<country>" app setting may rename the country.
                                            // "CH" gives "Bern,Switzerland" unless
                                            // AEWW_Switzerland is set.
                                            if (ADcountry == "UK") ADcountry = "United Kingdom";
                                            if (ADcountry == "ZA") ADcountry = "South Africa";
                                            if (ADcountry == "CH") ADcountry = "Switzerland";
                                            if (ADcountry == "GB") ADcountry = "United Kingdom";
                                            String countryName = ConfigurationSettings.AppSettings["AEWW_" + ADcountry];
                                            if (!String.IsNullOrEmpty(countryName)) ADcountry = countryName;
                                            cityState = cityState + "," + ADcountry;
                                        }
                                    } else if (String.IsNullOrEmpty(defaultCity)) {
                                        if (trace) dmp += "<li>AD Country field not found for user " + connectedUser;
                                    } else {
                                        if (trace) dmp += "<li>city = defaultCity, usesDefaultCity = true";
                                        cityState = defaultCity;
                                        usesDefaultCity = true;

                                    }
                                }
                                // The composed "city,region" string is both the location code and
                                // the text sent to the lookup service.
                                locationCode = cityState;
                                if (trace) dmp += "<li>City assigned: " + cityState;
                            }
                            else
                            {
                                // No directory entry: fall back to the default city, or stop with
                                // a message.
                                if (String.IsNullOrEmpty(defaultCity))
                                {
                                    lit += "<br>No AD entry found for user: " + connectedUser;
                                    return;
                                }
                                else
                                {
                                    if (trace) dmp += "<li>No AD entry found, using default City";
                                    cityState = defaultCity;
                                    usesDefaultCity = true;
                                    locationCode = cityState;
                                }
                            }
                        }
                        catch (Exception e)
                        {
                            // Any directory failure, such as a bad server, credentials or root,
                            // stops GetData after writing the message, so no table is produced.
                            lit += "<br>AD Access Error for User " + connectedUser + " :" + e.Message;
                            return;
                        }
                    }
                    else
                    { // cache
                        // Cache hit: the stored location doubles as the lookup text.
                        if (trace)
                            dmp += "<li>fetching from AD cache: " + adCityAndState;
                        locationCode = adCityAndState;
                        cityState = locationCode;
                    }
                }
            }
            if (trace) dmp += "<li>AD final LocationCode=" + HttpUtility.HtmlEncode(locationCode) + "<li>AD City=" + HttpUtility.HtmlEncode(adCity);
            // An unresolved geolocation placeholder produces nothing until the timer postback
            // supplies coordinates.
            if (cityState.ToLower() == "geolocation") { return; }

            // Keyed by location text and unit. For example, "Bern,Switzerland" in Celsius gives
            // "AEMSNWeatherBern,Switzerlandc".
            String cacheKey = "AEMSNWeather" + cityState + degreeType;
            if (trace) dmp += "<li>CacheKey=" + HttpUtility.HtmlEncode(cacheKey);
            String xmlData = null;
            Double timezoneOffset = 0;
            bool aliasOverride = false;
            String locationName = "";
            String searchLocation = "";
            try
            {
                // Miss or bypass: resolve the location and call the provider. Otherwise the XML is
                // read from the cache below.
                if (System.Web.HttpContext.Current.Cache[cacheKey] == null || noCache)
                {
                    bool isMsn = (dataProvider.ToLower() == "msn");
                    // The lookup is skipped only for an AD postal code with a non-MSN provider and
                    // no selected city. That postal code then goes to the provider unchanged.
                    if ((!myUseZip) || (isMsn) || (usesDefaultCity) || (!String.IsNullOrEmpty(selectedCity)))
                    {
                        // An "AEWW_LocationLookupUrl" app setting replaces the built-in search
                        // URL; the city text is appended to it unencoded.
                        String lookupUrl = ConfigurationSettings.AppSettings["AEWW_LocationLookupUrl"];
                        if (String.IsNullOrEmpty(lookupUrl))
                        {
                            lookupUrl = "http://weather.service.msn.com/find.aspx?src=vista&outputview=search&weasearchstr=";
                        }
                        String lookupService = "";
                        // The text before '?' is used only in trace and error messages.
                        int q = lookupUrl.IndexOf("?");
                        if (q > 0) lookupService = lookupUrl.Substring(0, q);
                        try
                        {
                            if (trace) dmp += "<li>accessing Location Web Service " + lookupService + ": " + HttpUtility.HtmlEncode(cityState);
                            // Both web calls use the same timeout in milliseconds; any failure
                            // here writes a message and ends GetData.
                            System.Net.HttpWebRequest conn = (System.Net.HttpWebRequest)System.Net.WebRequest.Create(lookupUrl + cityState);
                            conn.Timeout = _HttpTimeout * 1000;
                            System.Net.WebResponse response = conn.GetResponse();
                            StreamReader stIn = new StreamReader(response.GetResponseStream());
                            xmlData = stIn.ReadToEnd();
                            if (dumpXml)
                            {
                                lit += "<br>Weather Serivce returned XML=<br><textarea rows=4 cols=99 style='font:8pt Consolas'>" + xmlData.Replace("<", "&lt;").Replace(">", "&gt;") + "</textarea><br>";
                            }
                            stIn.Close();
                            response.Close();
                            Boolean locationFound = false;
                            // The search XML is scanned as text. "<weather weatherlocationcode" is
                            // 28 characters, so +30 also skips the '="'. The code then runs up to
                            // the next '" '. For example, weatherlocationcode="ABC123" gives
                            // "ABC123".
                            int n = xmlData.IndexOf("<weather weatherlocationcode");
                            if (n >= 0)
                            {
                                locationFound = true;
                                xmlData = xmlData.Substring(n + 30);
                                n = xmlData.IndexOf("\" ");
                                locationCode = xmlData.Substring(0, n);
                                if (trace) dmp += "<li>MSN Location Code=" + locationCode;
                                // "weatherlocationname=" is 20 characters, so +21 skips the
                                // opening quote; the display name ends at the next '" '.
                                n = xmlData.IndexOf("weatherlocationname=");
                                xmlData = xmlData.Substring(n + 21);
                                n = xmlData.IndexOf("\" ");
                                locationName = xmlData.Substring(0, n);
                                if (trace) dmp += "|Location=" + locationName;
                                n = xmlData.IndexOf("searchlocation=");
                                xmlData = xmlData.Substring(n + 16);
                                n = xmlData.IndexOf("\" ");
                                searchLocation = xmlData.Substring(0, n);
                                if (trace) dmp += "|Search Location=" + searchLocation;
                            }
                            // No match: a non-watch-list part falls back to its default city.
                            // Otherwise an error is shown and xmlData is cleared, so the table
                            // stays empty.
                            if (!locationFound)
                            {
                                if ((!String.IsNullOrEmpty(defaultCity)) && (!personalized))
                                {
                                    locationCode = defaultCity;
                                    usesDefaultCity = true;
                                    if (trace) dmp += "<li>Using default city, location could not be looked up via Weather.com:" + HttpUtility.HtmlEncode(cityState);
                                } else {
                                    lit += "<br>Location could not be looked up via location service:" + HttpUtility.HtmlEncode(cityState);
                                    locationCode = "";
                                    xmlData = null;
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            lit += "<br>Error accessing the location web service at " + lookupService + "=" + ex.Message;
                            return;
                        }
                    }
                    if (trace) dmp += "<li>" + (usesDefaultCity ? "Using default city=" : "Location Service returned location code=")+locationCode;
                    // An empty code reaches the "Please specify a location" branch below.
                    if (!String.IsNullOrEmpty(locationCode))
                    {
                        location = locationCode;
                        bool hasPrefix = false;
                        if (!String.IsNullOrEmpty(_AlternateLocations)) // check for location alternates
                        {
                            // The first entry whose "from" equals the resolved code or the
                            // searched text wins. It replaces the location, sets the alias and
                            // forces the alias as the display name.
                            foreach (String alt in _AlternateLocations.Split(';'))
                            {
                                if (trace) dmp += "<li>checking alternate location:" + alt;
                                int qq = alt.IndexOf("=");
                                if (qq > 0)
                                {
                                    String fromLocation = alt.Substring(0, qq);
                                    String toLocation = alt.Substring(qq + 1);
                                    String toAlias = "";
                                    qq = toLocation.IndexOf("|");
                                    if (qq > 0)
                                    {
                                        toAlias = toLocation.Substring(qq + 1);
                                        toLocation = toLocation.Substring(0, qq);
                                    }
                                    if (fromLocation == location)
                                    {
                                        location = toLocation;
                                        alias = toAlias;
                                        if (trace) dmp += "<li>using alternate Alias:" + alias;
                                        aliasOverride = true;
                                        break;
                                    }
                                    else if (fromLocation == cityState)
                                    {
                                        location = toLocation;
                                        alias = toAlias;
                                        if (trace) dmp += "<li>using alternate Alias:" + alias;
                                        aliasOverride = true;
                                        break;
                                    }
                                }
                            }
                        }
                        // Cleared so that a failed provider call leaves null and is not cached.
                        xmlData = null;
                        if (trace) dmp += "<li>accessing " + dataProvider + " Weather using loc=" + location;
                        try
                        {
                            String culture = "";
                            // A leading '!' is stripped before the location is placed in the URL.
                            hasPrefix = location.StartsWith("!");
                            if (hasPrefix) location = location.Substring(1);
                            if (!String.IsNullOrEmpty(_Culture))
                            {
                                culture = "&culture=" + _Culture;
                            }
                            String weatherUri = "";
                            // Yahoo: a leading '@' marks a numeric place id sent as "w="; anything
                            // else is sent as free text in "p=". The unit letter goes in "u=".
                            if (dataProvider == "Yahoo")
                            {
                                if (location.StartsWith("@"))
                                {
                                    location = location.Substring(1);
                                    weatherUri = yahooProviderUrl + "?w=" + location + "&u=" + degreeType;
                                }
                                else
                                {
                                    weatherUri = yahooProviderUrl + "?p=" + location + "&u=" + degreeType;
                                }
                            }
                            else
                            {
                                // The MSN-style request appends location, unit letter and optional
                                // culture to serviceUrl.
                                weatherUri = serviceUrl + "&wealocations=" + location + "&weadegreetype=" + degreeType + culture;
                            }
                            if (trace) dmp += "<li>Provider URL=" + weatherUri;
                            System.Net.HttpWebRequest conn = (System.Net.HttpWebRequest)System.Net.WebRequest.Create(weatherUri);
                            conn.Timeout = _HttpTimeout * 1000;
                            System.Net.WebResponse response = conn.GetResponse();
                            StreamReader stIn = new StreamReader(response.GetResponseStream());
                            xmlData = stIn.ReadToEnd();
                            if (dumpXml)
                            {
                                lit += "<br>weather.msn.com returned xmlData=<br><textarea rows=4 cols=99 style='font:8pt Consolas'>" + xmlData.Replace("<", "&lt;").Replace(">", "&gt;") + "</textarea><br>";
                            }
                            stIn.Close();
                            response.Close();
                        } catch (Exception ex) {
                            // The failure is reported but processing continues: xmlData stays
                            // null, the cache entry is removed and an empty table is emitted.
                            lit += "<br>Error accessing the " + dataProvider + " weather service:" + ex.Message;
                        }

                        if ((!noCache) && (xmlData != null))
                        {
                            try
                            {
                                if (trace) dmp += "<li>writing to cache: " + cacheKey + ", Cache Duration=" + cacheDuration;
                                // The resolved location is stored after a '¬' separator so cache
                                // hits can still apply alternate-location aliases. A cache entry
                                // that already exists is not replaced by Add.
                                System.Web.HttpContext.Current.Cache.Add(cacheKey, xmlData + "¬" + location, null, DateTime.Now.AddMinutes(cacheDuration), System.Web.Caching.Cache.NoSlidingExpiration, System.Web.Caching.CacheItemPriority.Normal, null);
                            }
                            catch (Exception ex)
                            {
                                lit += "<br>Cache Add xmlData Error:" + ex.Message;
                            }
                        }
                        else
                        {
                            System.Web.HttpContext.Current.Cache.Remove(cacheKey);
                        }
                    }
                    else
                    {
                        // Plain assignment: this message replaces any text already in lit.
                        lit = "<br>Please specify a location";
                    }
                }
                else
                {
                    if (trace) dmp += "<li>fetching from cache: " + cacheKey;
                    try
                    {
                        // Splits "xml¬location" back into the XML and the location code.
                        xmlData = (String)System.Web.HttpContext.Current.Cache[cacheKey];
                        if (xmlData.Contains("¬"))
                        {
                            int y = xmlData.IndexOf("¬");
                            location = xmlData.Substring(y + 1);
                            if (trace) dmp += "<li>Cached Location Code:" + location;
                            xmlData = xmlData.Substring(0, y);
                        }
                        // On a cache hit only the alias is restored, and only entries matching the
                        // stored location code count, not the searched text.
                        if (!String.IsNullOrEmpty(_AlternateLocations)) // check for location alternates
                        {
                            foreach (String alt in _AlternateLocations.Split(';'))
                            {
                                if (trace) dmp += "<li>checking alternate location:" + alt;
                                int qq = alt.IndexOf("=");
                                if (qq > 0)
                                {
                                    String fromLocation = alt.Substring(0, qq);
                                    String toLocation = alt.Substring(qq + 1);
                                    String toAlias = "";
                                    int qqq = toLocation.IndexOf("|");
                                    if (qqq > 0)
                                    {
                                        toAlias = toLocation.Substring(qqq + 1);
                                        toLocation = toLocation.Substring(0, qqq);
                                    }
                                    if (fromLocation == location)
                                    {
                                        alias = toAlias;
                                        if (trace) dmp += "<li>using alternate Alias:" + alias;
                                        aliasOverride = true;
                                        break;
                                    }
                                }
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        lit += "<br>Cache Fetch Error:" + ex.Message;
                    }
                }

                if (trace) dmp += "<li>Time=" + DateTime.Now + ", Start xml reading";
                int idx = 0;
                int cellSpacing = 0;
                layouts layout = _Layout;
                // Tile mode accepts a "layout" query value parsed as an enum name or number, such
                // as "verticalWide" or "1"; an unknown name throws into the outer catch.
                if ((isTile) && (System.Web.HttpContext.Current.Request.QueryString["layout"] != null))
                {
                    layout = (layouts)Enum.Parse(typeof(layouts), System.Web.HttpContext.Current.Request.QueryString["layout"]);
                }
                // Vertical layouts separate their cells by one pixel of cell spacing.
                if (layout != layouts.horizontal)
                {
                    cellSpacing = 1;
                }
                // The AEWW_HeaderStyle, AEWW_CurrentStyle and AEWW_ForecastStyle app settings
                // override the per-part styles for every instance.
                String headerStyle = ConfigurationSettings.AppSettings["AEWW_HeaderStyle"];
                if (String.IsNullOrEmpty(headerStyle)) { headerStyle = _HeaderStyle; }
                String currentStyle = ConfigurationSettings.AppSettings["AEWW_CurrentStyle"];
                if (String.IsNullOrEmpty(currentStyle)) { currentStyle = _CurrentStyle; } 
                String forecastStyle = ConfigurationSettings.AppSettings["AEWW_ForecastStyle"]; 
                if (String.IsNullOrEmpty(forecastStyle)) { forecastStyle = _ForecastStyle; }
                String widthStr = "";
                // The width attribute depends on the header style text, so "width:100%" there
                // stretches the whole table.
                if (headerStyle.Contains("width:100%")) { widthStr = " width=100%"; } 
                String widthTile = "";
                // Tiles stretch unless the narrow vertical layout is chosen.
                if ((isTile) && (layout != layouts.verticalNarrow)) { widthTile = " style=width:100%"; }
                // The table is opened even without XML and closed after the data section.
                lit += "<table class=AEWWeather " + widthStr + widthTile + " border=0 cellpadding=2 cellspacing=" + cellSpacing + ">";
                String serviceError="";
                if (!String.IsNullOrEmpty(xmlData))
                {
                    try
                    {
                        XmlDocument wxmlDoc = new XmlDocument();
                        wxmlDoc.LoadXml(xmlData);
                        if (dumpXml) dmp += "<li>XML document loaded, xmlData.Length=" + xmlData.Length;
                        // "errormessage=" is 13 characters, so p+14 starts after the opening
                        // quote, and p2 is the closing quote. The text in between becomes the
                        // message shown if parsing fails.
                        if (xmlData.Contains("errormessage="))
                        {
                            int p = xmlData.IndexOf("errormessage=");
                            int p2 = xmlData.IndexOf("\"", p + 14);
                            if (p2 > 0)
                            {
                                serviceError = xmlData.Substring(p+14, p2 - p - 14);
                            }
                        }

                        String cityName = "";
                        String observationTime = "";
                        String serviceUrl = "";
                        String temperatureUnit = "";
                        String skycode = "";
                        String temp = "";
                        String humidity = "";
                        String windSpeed = "";
                        String skytext = "";
                        String distanceMeasure = "mph";
                        String timezone = "";
                        // Tiles always skip today and get two extra days. ShowNbrDays Three
                        // becomes 5: the current cell plus four forecast nodes, the first of them
                        // skipped.
                        bool mySkipTodaysForecast = _SkipTodaysForecast;
                        if (isTile) mySkipTodaysForecast = true;
                        // An "nbrdays" query value overrides the property and is parsed as an
                        // integer.
                        int myShowNbrDays = (int)_ShowNbrDays;
                        if (System.Web.HttpContext.Current.Request.QueryString["nbrdays"] != null)
                        {
                            myShowNbrDays = int.Parse(System.Web.HttpContext.Current.Request.QueryString["nbrdays"]);
                        }
                        if (isTile) myShowNbrDays += 2;
                        bool myShowConditions = _ShowConditions;
                        if (System.Web.HttpContext.Current.Request.QueryString["showconditions"] != null)
                        {
                            myShowConditions = (System.Web.HttpContext.Current.Request.QueryString["showconditions"] == "1");
                        }
                        bool myShowDetails = _ShowDetails;
                        if (System.Web.HttpContext.Current.Request.QueryString["showdetails"] != null)
                        {
                            myShowDetails = (System.Web.HttpContext.Current.Request.QueryString["showdetails"] == "1");
                        }
                        String iconPrefix = "";
                        // Icons are served from the version-specific layouts images folder of the
                        // feature.
                        if (SPVersion >= 15) { iconPrefix = "/_layouts/15/images/TelleVioADWebpart/"; } else { iconPrefix = "/_layouts/images/TelleVioADWebpart/"; }
                        #region <Yahoo Weather Provider>
                        // Yahoo RSS branch: the current conditions are read from yweather
                        // attributes, the forecasts from yweather:forecast elements.
                        if (dataProvider == "Yahoo")
                        {
                            XmlNodeList nodeList = wxmlDoc.SelectNodes("rss/channel/item/title");
                            foreach (System.Xml.XmlNode node in nodeList)
                            {
                                try
                                {
                                    cityName = node.InnerText;
                                    // Example title "Conditions for Bern, CH at 8:50 am CET":
                                    // removing the 14-character prefix and splitting at " at"
                                    // gives name " Bern, CH" and time "8:50 am CET".
                                    if (cityName.StartsWith("Conditions for"))
                                    {
                                        cityName = cityName.Substring(14);
                                    }
                                    int p = cityName.IndexOf(" at");
                                    if (p > 0)
                                    {
                                        observationTime = cityName.Substring(p + 4);
                                        if (trace) dmp += "<li>Observation Time=" + observationTime;
                                        cityName = cityName.Remove(p);
                                    }
                                } catch
                                {
                                    lit += "Weather Location not found for " + location;
                                    return;
                                }
                            }
                            if (trace) dmp += "<li>Returned City=" + cityName;
                            // Display name priority: the search location from the lookup, then the
                            // alias. The alias applies when the default city was used or an
                            // alternate location forced it.
                            if (!String.IsNullOrEmpty(searchLocation))
                            {
                                cityName = searchLocation;
                            }
                            if (((!String.IsNullOrEmpty(alias)) && (usesDefaultCity)) || (aliasOverride))
                            {
                                cityName = alias;
                            }
                            if (trace) dmp += "<li>Show City=" + cityName;

                            nodeList = wxmlDoc.GetElementsByTagName("yweather:units");
                            foreach (System.Xml.XmlElement node in nodeList)
                            {
                                temperatureUnit = node.GetAttribute("temperature");
                            }
                            // Any link element produces a detail URL built from the location code;
                            // the link text itself is not used.
                            nodeList = wxmlDoc.SelectNodes("rss/channel/item/link");
                            foreach (System.Xml.XmlNode node in nodeList)
                            {
                                serviceUrl = "http://www.weather.com/weather/today/l/" + location;
                            }
                            // The "link" option replaces the detail URL, and "none" removes links
                            // from the header and icon.
                            if (!String.IsNullOrEmpty(customLink))
                            {
                                if (customLink == "none")
                                {
                                    serviceUrl = "";
                                }
                                else
                                {
                                    serviceUrl = customLink;
                                }
                            }
                            nodeList = wxmlDoc.GetElementsByTagName("yweather:condition");
                            foreach (System.Xml.XmlElement node in nodeList)
                            {
                                skycode = node.GetAttribute("code");
                                temp = node.GetAttribute("temp");
                                skytext = node.GetAttribute("text");
                            }
                            nodeList = wxmlDoc.GetElementsByTagName("yweather:atmosphere");
                            foreach (System.Xml.XmlElement node in nodeList)
                            {
                                humidity = node.GetAttribute("humidity");
                            }
                            nodeList = wxmlDoc.GetElementsByTagName("yweather:wind");
                            foreach (System.Xml.XmlElement node in nodeList)
                            {
                                windSpeed = node.GetAttribute("speed");
                            }
                            nodeList = wxmlDoc.GetElementsByTagName("yweather:units");
                            foreach (System.Xml.XmlElement node in nodeList)
                            {
                                distanceMeasure = node.GetAttribute("speed");
                            }
                            if (_ShowHeader)
                            {
                                String headerStyleStr = "";
                                // Only the text after ";color:"'s semicolon styles the header
                                // link. With the default header style this is "color:white".
                                int p2 = headerStyle.IndexOf(";color:");
                                if (p2 > 0) { headerStyleStr = "style='" + headerStyle.Substring(p2 + 1) + "'"; }
                                String colspan = "";
                                // The horizontal header spans every cell in the row. ShowNbrDays 3
                                // with today skipped gives colspan=2.
                                if (layout == layouts.horizontal)
                                {
                                    int cs = myShowNbrDays;
                                    if (mySkipTodaysForecast) cs -= 1;
                                    colspan = " colspan=" + cs;
                                }
                                String ht = _HeaderText;
                                // "Bern,Switzerland" is shown as "Bern, Switzerland", wrapped in a
                                // link when a detail URL exists.
                                if (ht.Contains("{city}"))
                                {
                                    if (!String.IsNullOrEmpty(serviceUrl))
                                    {
                                        ht = ht.Replace("{city}", "<a " + headerStyleStr + " href='" + serviceUrl + "' target=_blank title='view details..'>" + cityName.Replace(",", ", ") + "</a>");
                                    }
                                    else
                                    {
                                        ht = ht.Replace("{city}", cityName.Replace(",", ", "));
                                    }
                                } else if (ht.Contains("{justcity}")) {
                                    int q = cityName.IndexOf(",");
                                    if (q>0) {
                                        cityName = cityName.Remove(q);
                                    }
                                    if (!String.IsNullOrEmpty(serviceUrl))
                                    {
                                        ht = ht.Replace("{justcity}", "<a " + headerStyleStr + " href='" + serviceUrl + "' target=_blank title='view details..'>" + cityName + "</a>");
                                    }
                                    else
                                    {
                                        ht = ht.Replace("{justcity}", cityName);
                                    }
                                }
                                if (ht.Contains("{observationtime}"))
                                {
                                    ht = ht.Replace("{observationtime}", observationTime);
                                }
                                // The timezone mapping is the same as in the MSN branch below.
                                if (ht.Contains("{timezone}"))
                                {
                                    String timezoneName = "UTC" + timezone;
                                    switch (timezone)
                                    {
                                        case "-8":
                                            timezoneName = "PST";
                                            break;
                                        case "-6":
                                            timezoneName = "CST";
                                            break;
                                        case "-5":
                                            timezoneName = "EST";
                                            break;
                                        case "-4":
                                            timezoneName = "EDT";
                                            break;
                                        case "0":
                                            timezoneName = "GMT";
                                            break;
                                        case "1":
                                            timezoneName = "CET";
                                            break;
                                        case "2":
                                            timezoneName = "EET";
                                            break;
                                        default:
                                            if (!timezone.StartsWith("-")) timezone = "+" + timezone;
                                            timezoneName = "UTC" + timezone;
                                            break;
                                    }
                                    ht = ht.Replace("{timezone}", timezoneName);
                                }
                                lit += "<tr><td style='" + headerStyle + "'" + colspan + ">" + ht + "</td></tr>";
                            }
                            // A "current;" prefix on the style adds a "Current" label and pushes
                            // the icon down 5 px.
                            Boolean showCurrentLabel = false;
                            if (currentStyle.StartsWith("current;"))
                            {
                                showCurrentLabel = true;
                                currentStyle = currentStyle.Replace("current;", "");
                            }
                            String imageFormat = "png";
                            String smallIconPrefix = "s";
                            // A "/gif" suffix selects gif icons, which have no small "s" variants.
                            if (currentStyle.EndsWith("/gif"))
                            {
                                imageFormat = "gif";
                                smallIconPrefix = "";
                                currentStyle = currentStyle.Replace("/gif", "");
                            }
                            // The "click" option makes the whole current cell clickable.
                            // "clicktarget" opens a new window, otherwise the same window
                            // navigates, and "clicktip" adds a tooltip.
                            if (!String.IsNullOrEmpty(clickUrl))
                            {
                                if (!String.IsNullOrEmpty(clickTarget))
                                {
                                    clickUrl = " onClick='window.open(\"" + clickUrl + "\")'";
                                }
                                else
                                {
                                    clickUrl = " onClick='window.location.href=\"" + clickUrl + "\"'";
                                }
                                if (!String.IsNullOrEmpty(clickTip))
                                {
                                    clickUrl += " title='" + clickTip + "'";
                                }
                                currentStyle += ";cursor:hand;cursor:pointer";
                            }
                            lit += "<tr><td" + clickUrl + " class=TelleVioMainCell valign=top align=center style='" + currentStyle + "'>";
                            if (layout == layouts.verticalWide)
                            {
                                lit += "<table width=100% border=0 cellspacing=0 cellpadding=0><tr><td width=85>";
                            }
                            if ((_ShowHeader == false) && (!String.IsNullOrEmpty(serviceUrl)))
                            {
                                lit += "<a href='" + serviceUrl + "' target=_blank>";
                            }
                            String iconVSpace = "";
                            if (showCurrentLabel)
                            {
                                lit += "<span class=trong>Current</strong><br/>";
                                iconVSpace = " style='margin-top:5px'";
                            }
                            // Horizontal layout or "iconsize=1" selects small png icons. Code "32"
                            // becomes "s32.png".
                            if ((iconSize == "1") || (layout == layouts.horizontal))
                            {
                                if (imageFormat != "gif") skycode = smallIconPrefix + skycode;
                            }
                            // A missing code falls back to icon 3200. An empty code already
                            // prefixed to "s" is caught by the next line and becomes "s3200".
                            if (String.IsNullOrEmpty(skycode)) { skycode = "3200"; }
                            if (skycode == "s") skycode = "s3200";
                            lit += "<img class=TelleVioIcon src='" + iconPrefix + skycode + "." + imageFormat + "' border=0" + iconVSpace + ">";
                            if (_ShowHeader == false) lit += "</a>";
                            if (layout == layouts.verticalWide)
                            {
                                lit += "</td><td style='" + currentStyle + "'>";
                            }
                            if (layout != layouts.verticalWide)
                            {
                                lit += "<br>";
                            }
                            lit += "<nobr><span class=TelleVioMainTemperature style='font-size:200%'>" + temp + "&deg;" + temperatureUnit + "</span></nobr>";
                            if (myShowConditions)
                            {
                                lit += "<br/>" + skytext;
                            }
                            if (_ShowTime)
                            {
                                lit += "<br/>" + observationTime;
                            }
                            if (_ShowLocalTime)
                            {
                                lit += "<br/><span id=AEWWorldclock></span>";
                            }
                            // Labels come from localized indexes 1 and 2, and the wind unit from
                            // the yweather:units speed attribute.
                            if (myShowDetails)
                            {
                                String wind = "Wind";
                                String humid = "Humidity";
                                if (localButtons.Length > 1) wind = localButtons[1];
                                if (localButtons.Length > 2) humid = localButtons[2];
                                lit += "<br />" + humid + ": " + humidity + "%";
                                lit += "<br />" + wind + ": " + windSpeed + distanceMeasure;
                            }
                            if (layout == layouts.verticalWide)
                            {
                                lit += "</td></tr></table>";
                            }
                            lit += "</td>";
                            String cellStyle = " style='" + forecastStyle + "'";
                            // Renaming "border-" to an unknown property makes inner cells ignore
                            // the forecast borders, so only the outer cell draws them.
                            String innerCellStyle = cellStyle.Replace("border-", "morder-"); // multiple borders draw heavier lines
                            // idx starts at 2 and the loop stops once it exceeds the day count.
                            // With 3 days, two nodes are examined. With skipping, the first of
                            // them is dropped.
                            if (myShowNbrDays != 1)
                            {
                                idx = 2;
                                nodeList = wxmlDoc.GetElementsByTagName("yweather:forecast");
                                // The optional "AEWW_LowHigh" template replaces {low} and {hi}.
                                // "{low} / {hi}" with 5 and 12 renders "5&deg; / 12&deg;" without
                                // the unit letter.
                                String loHi = ConfigurationSettings.AppSettings["AEWW_LowHigh"];
                                foreach (System.Xml.XmlElement node in nodeList)
                                {
                                    // Only the first node (idx 2) is affected by skipping today;
                                    // later nodes always render.
                                    if ((idx > 2) || (mySkipTodaysForecast == false))
                                    {
                                        String iconName = iconPrefix + smallIconPrefix + node.GetAttribute("code") + "." + imageFormat;
                                        // Vertical layouts start a new row per forecast;
                                        // horizontal keeps all days in the current row.
                                        if (layout != layouts.horizontal)
                                        {
                                            lit += "</tr><tr>";
                                        }
                                        // The wide layout puts icon, day and conditions, and
                                        // low..high in a nested three-cell table; the other
                                        // layouts stack them in one centered cell.
                                        if (layout == layouts.verticalWide)
                                        {
                                            lit += "<td" + cellStyle + "><table width=100% border=0><tr>";
                                            lit += "<td width=42 valign=top><img src='" + iconName + "'></td>";
                                            lit += "<td valign=top" + innerCellStyle + "><strong>" + node.GetAttribute("day") + "</strong>";
                                            if (myShowConditions)
                                            {
                                                lit += "<br/>" + node.GetAttribute("text");
                                            }
                                            lit += "</td>";
                                            lit += "<td align=right valign=top" + innerCellStyle + "><nobr>";
                                            if (!String.IsNullOrEmpty(loHi))
                                            {
                                                String lh = loHi.Replace("{low}", node.GetAttribute("low") + "&deg;");
                                                lh = lh.Replace("{hi}", node.GetAttribute("high") + "&deg;");
                                                lit += lh;
                                            }
                                            else
                                            {
                                                lit += "<strong>&nbsp;" + node.GetAttribute("low") + "&deg;" + temperatureUnit + ".." + node.GetAttribute("high") + "&deg;" + temperatureUnit + "</strong>";
                                            }
                                            lit += "</nobr></td>";
                                            lit += "</tr></table></td>";
                                        }
                                        else
                                        {
                                            lit += "<td" + cellStyle + " valign=center align=center>";
                                            lit += "<strong>" + node.GetAttribute("day") + "</strong><br/>";
                                            lit += "<img src='" + iconName + "' vspace=5><br/>";
                                            lit += "<nobr>";
                                            if (!String.IsNullOrEmpty(loHi))
                                            {
                                                String lh = loHi.Replace("{low}", node.GetAttribute("low") + "&deg;");
                                                lh = lh.Replace("{hi}", node.GetAttribute("high") + "&deg;");
                                                lit += lh;
                                            }
                                            else
                                            {
                                                lit += "<strong>" + node.GetAttribute("low") + "&deg;" + temperatureUnit + ".." + node.GetAttribute("high") + "&deg;" + temperatureUnit + "</strong>";
                                            }
                                            lit += "</nobr>";
                                              
                                            if (myShowConditions)
                                            {
                                                lit += "<br/>" + node.GetAttribute("text");
                                            }
                                            lit += "</td>";
                                        }
                                    }
                                    // Incremented for every node, including a skipped first one,
                                    // so skipping today reduces the visible forecasts by one.
                                    idx++;
                                    if (idx > myShowNbrDays)
                                    {
                                        break;
                                    }
                                }
                            }
                        }
                            #endregion
                        #region <MSN Weather Provider>
                        else
                        {
                            // MSN branch: the location attributes come from weatherdata/weather. A
                            // missing attribute throws and is reported by the parse catch below.
                            XmlNodeList nodeList = wxmlDoc.SelectNodes("weatherdata/weather");
                            foreach (System.Xml.XmlNode node in nodeList)
                            {
                                // The last weather node wins if the service returns several.
                                cityName = node.Attributes["weatherlocationname"].InnerText;
                                if (trace) dmp += "<li>Returned City=" + cityName;
                                if (!String.IsNullOrEmpty(searchLocation))
                                {
                                    cityName = searchLocation;
                                }
                           if (((!String.IsNullOrEmpty(alias)) && (usesDefaultCity)) || (aliasOverride))
                                {
                                    cityName = alias;
                                }
                                // "showadcity=1" overrides all other names with the AD "l" value,
                                // which is empty when the city did not come from AD.
                                if (showADcity)
                                {
                                    cityName = adCity; // the city data from AD
                                }
                                if (trace) dmp += "<li>Show City=" + cityName;
                                temperatureUnit = node.Attributes["degreetype"].InnerText;
                                serviceUrl = node.Attributes["url"].InnerText;
                                // Without a service URL, a detail link is built from the returned
                                // location name and entity id.
                                if (String.IsNullOrEmpty(serviceUrl))
                                {
                                    serviceUrl = "http://local.msn.com/worldweather.aspx";
                                    serviceUrl += "?q=" + node.Attributes["weatherlocationname"].InnerText;
                                    serviceUrl += "&eid=" + node.Attributes["entityid"].InnerText;
                                }
                                // The timezone is kept as text for the header placeholder and the
                                // local clock.
                                timezone = node.Attributes["timezone"].InnerText;
                                if (trace) dmp += "<li>Timezone=" + timezone;
                            }
                            if (!String.IsNullOrEmpty(customLink))
                            {
                                if (customLink == "none")
                                {
                                    serviceUrl = "";
                                }
                                else
                                {
                                    serviceUrl = customLink;
                                }
                            }
                            // The attributes of the "current" element fill the current-conditions
                            // cell; the last such element wins.
                            nodeList = wxmlDoc.GetElementsByTagName("current");
                            foreach (System.Xml.XmlElement node in nodeList)
                            {
                                observationTime = node.GetAttribute("observationtime");
                                humidity = node.GetAttribute("humidity");
                                windSpeed = node.GetAttribute("windspeed");
                                skycode = node.GetAttribute("skycode");
                                temp = node.GetAttribute("temperature");
                                skytext = node.GetAttribute("skytext");
                            }
                            if (_ShowHeader)
                            {
                                String headerStyleStr = "";
                                int p2 = headerStyle.IndexOf(";color:");
                                if (p2 > 0) { headerStyleStr = "style='" + headerStyle.Substring(p2 + 1) + "'"; } else { headerStyleStr = ""; }
                                String colspan = "";
                                if (layout == layouts.horizontal)
                                {
                                    int cs = myShowNbrDays;
                                    if (mySkipTodaysForecast) cs -= 1;
                                    colspan = " colspan=" + cs;
                                }
                                String ht = _HeaderText;
                                if (ht.Contains("{city}"))
                                {
                                    if (!String.IsNullOrEmpty(serviceUrl))
                                    {
                                        ht = ht.Replace("{city}", "<a " + headerStyleStr + " href='" + serviceUrl + "' target=_blank title='view details..'>" + cityName.Replace(",", ", ") + "</a>");
                                    }
                                    else
                                    {
                                        ht = ht.Replace("{city}", cityName.Replace(",", ", "));
                                    }
                                }
                                // Parsed with the server's culture and shown as a short time; an
                                // unparsable value throws into the parse catch.
                                if (ht.Contains("{observationtime}"))
                                {
                                    DateTime odate = DateTime.Parse(observationTime);
                                    ht = ht.Replace("{observationtime}", odate.ToShortTimeString());
                                }
                                // Known offsets get names: "-5" shows "EST", "1" shows "CET".
                                // Others get a sign, so "3" shows "UTC+3" and "-3" shows "UTC-3".
                                if (ht.Contains("{timezone}"))
                                {
                                    String timezoneName = "UTC" + timezone;
                                    switch (timezone)
                                    {
                                        case "-8":
                                            timezoneName = "PST";
                                            break;
                                        case "-6":
                                            timezoneName = "CST";
                                            break;
                                        case "-5":
                                            timezoneName = "EST";
                                            break;
                                        case "-4":
                                            timezoneName = "EDT";
                                            break;
                                        case "0":
                                            timezoneName = "GMT";
                                            break;
                                        case "1":
                                            timezoneName = "CET";
                                            break;
                                        case "2":
                                            timezoneName = "EET";
                                            break;
                                        default:
                                            if (!timezone.StartsWith("-")) timezone="+"+timezone;
                                            timezoneName = "UTC" + timezone;
                                            break;
                                    }
                                    ht = ht.Replace("{timezone}", timezoneName);
                                }
                                lit += "<tr><td style='" + headerStyle + "'" + colspan + ">" + ht + "</td></tr>";
                            }
                            Boolean showCurrentLabel = false;
                            if (currentStyle.StartsWith("current;"))
                            {
                                showCurrentLabel = true;
                                currentStyle = currentStyle.Replace("current;", "");
                            }
                            String imageFormat = "png";
                            String smallIconPrefix = "s";
                            if (currentStyle.EndsWith("/gif"))
                            {
                                imageFormat = "gif";
                                smallIconPrefix = "";
                                currentStyle = currentStyle.Replace("/gif", "");
                            }
                            lit += "<tr><td valign=top align=center style='" + currentStyle + "'>";
                            if (layout == layouts.verticalWide)
                            {
                                lit += "<table width=100% border=0 cellspacing=0 cellpadding=0><tr><td width=85>";
                            }
                            // Without a header, the icon itself links to the detail page.
                            if (_ShowHeader == false)
                            {
                                lit += "<a href='" + serviceUrl + "' target=_blank>";
                            }
                            String iconVSpace = "";
                            if (showCurrentLabel)
                            {
                                lit += "<span class=TelleVioDay>Current</span><br/>";
                                iconVSpace = " style='margin-top:5px'";
                            }
                            // In this branch only the horizontal layout uses small icons; the
                            // iconsize option is not read here.
                            if ((layout == layouts.horizontal) && (imageFormat != "gif")) skycode = smallIconPrefix + skycode;
                            if (String.IsNullOrEmpty(skycode)) { skycode = "3200"; }
                            if (skycode == "s") skycode = "s3200";
                            lit += "<img src='" + iconPrefix + skycode + "." + imageFormat + "' border=0" + iconVSpace + ">";
                            if (_ShowHeader == false) lit += "</a>";
                            if (layout == layouts.verticalWide)
                            {
                                lit += "</td><td style='" + currentStyle + "'>";
                            }
                            if (layout != layouts.verticalWide)
                            {
                                lit += "<br>";
                            }
                            lit += "<nobr><span style='font-size:200%'>" + temp + "&deg;" + temperatureUnit + "</span></nobr>";
                            if (myShowConditions)
                            {
                                lit += "<br/>" + skytext;
                            }
                            if (_ShowTime)
                            {
                                DateTime odate = DateTime.Parse(observationTime);
                                lit += "<br/>" + odate.ToShortTimeString();
                            }
                            if (_ShowLocalTime)
                            {
                                // Parsed with the invariant culture so "5.5" works on any server
                                // locale. The value is written back invariantly into the clock
                                // script.
                                timezoneOffset = Double.Parse(timezone, CultureInfo.InvariantCulture);
                                lit += "<br/><span id=AEWWorldclock></span>";
                            }
                            if (myShowDetails)
                            {
                                String wind = "Wind";
                                String humid = "Humidity";
                                if (localButtons.Length > 1) wind = localButtons[1];
                                if (localButtons.Length > 2) humid = localButtons[2];
                                lit += "<br />" + humid + ": " + humidity + "%";
                                lit += "<br />" + wind + ": ";
                                lit += windSpeed;
                            }
                            if (layout == layouts.verticalWide)
                            {
                                lit += "</td></tr></table>";
                            }
                            lit += "</td>";
                            String cellStyle = " style='" + forecastStyle + "'";
                            String innerCellStyle = cellStyle.Replace("border-", "morder-"); // multiple borders draw heavier lines
                            // Same counting as the Yahoo loop: idx 2 is today's node, which is
                            // rendered only when today is not skipped.
                            if (myShowNbrDays != 1)
                            {
                                idx = 2;
                                nodeList = wxmlDoc.GetElementsByTagName("forecast");
                                String loHi = ConfigurationSettings.AppSettings["AEWW_LowHigh"];
                                foreach (System.Xml.XmlElement node in nodeList)
                                {
                                    if ((idx > 2) || ((idx == 2) && (mySkipTodaysForecast == false)))
                                    {
                                        if (trace) dmp += "<li>Forecast:" + idx;
                                        String iconName = iconPrefix + smallIconPrefix + node.GetAttribute("skycodeday") + "." + imageFormat;
                                        if (layout != layouts.horizontal)
                                        {
                                            lit += "</tr><tr>";
                                        }
                                        if (layout == layouts.verticalWide)
                                        {
                                            lit += "<td" + cellStyle + "><table width=100% border=0><tr>";
                                            lit += "<td width=42 valign=top><img src='" + iconName + "'></td>";
                                            lit += "<td valign=top" + innerCellStyle + "><strong>" + node.GetAttribute("day") + "</strong>";
                                            if (myShowConditions)
                                            {
                                                lit += "<br/>" + node.GetAttribute("skytextday");
                                            }
                                            lit += "</td>";
                                            lit += "<td align=right valign=top" + innerCellStyle + "><nobr>";
                                            if (!String.IsNullOrEmpty(loHi))
                                            {
                                                String lh = loHi.Replace("{low}", node.GetAttribute("low") + "&deg;");
                                                lh = lh.Replace("{hi}", node.GetAttribute("high") + "&deg;");
                                                lit += lh;
                                            }
                                            else
                                            {
                                                lit += "<strong>&nbsp;" + node.GetAttribute("low") + "&deg;" + temperatureUnit + ".." + node.GetAttribute("high") + "&deg;" + temperatureUnit + "</strong>";
                                            }
                                            lit += "</nobr></td>";
                                            lit += "</tr></table></td>";
                                        } else {
                                            lit += "<td" + cellStyle + " valign=center align=center>";
                                            // The short day name is forced to uppercase by CSS.
                                            lit += "<span style='text-transform:uppercase' class=TelleVioDay>" + node.GetAttribute("shortday") + "</span><br/>";
                                            lit += "<img src='" + iconName + "' vspace=5><br/>";
                                            lit += "<nobr>";
                                            if (!String.IsNullOrEmpty(loHi))
                                            {
                                                String lh = loHi.Replace("{low}", node.GetAttribute("low") + "&deg;");
                                                lh = lh.Replace("{hi}", node.GetAttribute("high") + "&deg;");
                                                lit += lh;
                                            }
                                            else
                                            {
                                                lit += "<strong>" + node.GetAttribute("low") + "&deg;" + temperatureUnit + ".." + node.GetAttribute("high") + "&deg;" + temperatureUnit + "</strong>";
                                            }
                                            lit += "</nobr>";
                                            if (myShowConditions)
                                            {
                                                lit += "<br/>" + node.GetAttribute("skytextday");
                                            }
                                            lit += "</td>";
                                        }
                                    }
                                    idx++;
                                    if (idx > myShowNbrDays)
                                    {
                                        break;
                                    }
                                }
                            }
                        }
                        #endregion
                        // Closes the row opened by the current-conditions cell, together with any
                        // forecast cells added to it.
                        lit += "</tr>";
                    }
                    catch (Exception e)
                    {
                        // Parse failures show the location name and either the exception text or
                        // the service's own error message.
                        String shortMessage = "Error parsing the " + dataProvider + " Weather XML document:" + e.Message;
                        if (trace) dmp += "<li>" + e.StackTrace;
                        if (!String.IsNullOrEmpty(serviceError)) shortMessage = serviceError;
                        lit += "<br><b>" + locationName + "</b>: " + shortMessage;
                        // Without a service message the method stops here, before the closing
                        // table tag and scripts. With one, rendering continues.
                        if (String.IsNullOrEmpty(serviceError)) return;
                    }
                }
                idx++;
                // Ends the table opened before the XML was parsed.
                lit += "</table>";
                // Local clock: the injected script fills the AEWWorldclock span and repeats every
                // 10 seconds.
                if (_ShowLocalTime)
                {
                    lit += "<script language=\"javascript\">\n";
                    lit += "function timeString(timezone) {\n";
                    lit += " var now=new Date();\n";
                    // Offset -5 in a browser at UTC+1 (getTimezoneOffset -60) moves 12:00 local by
                    // -300-60 minutes, to 06:00. Offset 0 shows browser local time unchanged.
                    lit += " if (timezone != 0) {\n";
                    lit += "   var gmt=now.getTimezoneOffset();\n";
                    lit += "   now.setMinutes(now.getMinutes()+timezone*60+gmt);\n";
                    lit += " }\n";
                    lit += " var hrs=now.getHours();\n";
                    lit += " if (hrs>23) { hrs=hrs-24 };\n";
                    lit += " if (hrs<0) { hrs=hrs+24 };\n";
                    lit += " var min=now.getMinutes();\n";
                    lit += " var sec=now.getSeconds();\n";
                    lit += " var ap = \"\";\n";
                    lit += " if (hrs<10) { hrs=\"0\"+hrs };\n";
                    lit += " if (min<10) { min=\"0\"+min };\n";
                    lit += " if (sec<10) { sec=\"0\"+sec };\n";
                    lit += " ap=\" AM\";\n";
                    // 12-hour formatting: 13 becomes 1 PM, 0 becomes 12 AM, 12 stays 12 PM.
                    lit += " if (hrs> 11) { ap=\" PM\"}\n";
                    lit += " if (hrs> 12) { hrs=hrs - 12}\n";
                    lit += " if (hrs== 0) { hrs=12}\n";
                    lit += "  return(hrs+\":\"+min+ap)\n";
                    lit += "}\n";
                    // The span id is fixed, so with several instances on a page the script always
                    // updates the first such span.
                    lit += "function AEWWcurTime() {\n";
                    lit += "  document.getElementById('AEWWorldclock').innerHTML = timeString(" + timezoneOffset.ToString(CultureInfo.InvariantCulture) + ");";
                    lit += "  t=setTimeout(\"AEWWcurTime()\",10000)\n";
                    lit += "}\n";
                    lit += "AEWWcurTime();\n";
                    lit += "</script>\n";
                }
                // Without AJAX, the periodic refresh reloads the whole page. The function name
                // carries the instance suffix, so up to ten instances on a page get distinct
                // names. PageReload 15 waits 900000 ms.
                if ((!ajax) && (_PageReload > 0)) // AJAX Hack
                {
                    lit += "<script type=\"text/javascript\">\n";
                    lit += "function AEWWpageReload" + idinst + "() {\n";
                    lit += "  u = location.href;";
                    lit += "  location.href = u;";
                    lit += "}\n";
                    lit += "setTimeout(\"AEWWpageReload" + idinst + "();\"," + _PageReload * 60000 + ");\n";
                    lit += "</script>\n";
                }
            }
            catch
            {
                // Any exception not handled above, such as a bad layout value, replaces the output
                // with this notice.
                lit += "<br>Weather Web Service currently not available!<br/>";
                return;
            }
        }

        /// <summary>
        /// Resolves the license, then writes the optional centering wrapper, header, city box,
        /// weather HTML, footer, license message, trace list and CSS. It renders child controls
        /// explicitly because it does not call the base rendering.
        /// </summary>
        protected override void RenderContents(HtmlTextWriter writer)
        {
            if (isDisabled) return;
            if (trace) dmp += "<li><b>Render</b>";

            String mline = "";
            int launchFlag = 0;
            // License source order: property, AEWP setting, AEWB setting, License.txt in the
            // feature folder, and for tiles the "lk" query value.
            String licenseKey = _LicenseKey;
            if (String.IsNullOrEmpty(licenseKey)) { licenseKey = ConfigurationSettings.AppSettings["AEWP"]; }
            if (String.IsNullOrEmpty(licenseKey)) { licenseKey = ConfigurationSettings.AppSettings["AEWB"]; }
            if (String.IsNullOrEmpty(licenseKey))
            {
                try
                {
                    // The "\14" segment of the mapped path is swapped for "\15" or "\16" to match
                    // the farm version before the Features sibling folder is located.
                    String serverFolder = HttpContext.Current.Server.MapPath("~\\_layouts");
                    if (SPVersion == 15)
                    {
                        serverFolder = serverFolder.Replace("\\14", "\\15");
                    }
                    else if (SPVersion == 16)
                    {
                        serverFolder = serverFolder.Replace("\\14", "\\16");
                    }
                    if (trace) dmp += "<li>Feature Folder=" + serverFolder;
                    int i = serverFolder.LastIndexOf("\\");
                    // Built like the MyCities.txt path: the last path segment is dropped and the
                    // feature folder appended. Read errors are ignored.
                    String licfile = serverFolder.Substring(0, i) + "\\Features\\TelleVioADWebpart\\License.txt";
                    if (trace) dmp += "<br>LicFile=" + licfile;
                    if (System.IO.File.Exists(licfile))
                    {
                        StreamReader re = System.IO.File.OpenText(licfile);
                        licenseKey = re.ReadToEnd();
                        if (trace) dmp += "<br>LicKey=[" + licenseKey + "]";
                        re.Close();
                    }
                }
                catch
                {
                }
            }
            if ((String.IsNullOrEmpty(licenseKey)) && (isTile))
            {
                licenseKey = HttpContext.Current.Request.QueryString["lk"];
            }
            // No key anywhere: non-tile pages run on the 30-day evaluation counted from
            // InstallDate. An unset install date counts as expired.
            if (String.IsNullOrEmpty(licenseKey))
            {
                if (!isTile)
                {
                    TimeSpan dd = DateTime.Now - _InstallDate;
                    if (dd.Days > 30)
                    {
                        mline = "30 day Evaluation period has expired!";
                    }
                    else
                    {
                        launchFlag = 4;
                        // Example: installed 12 days ago gives launchFlag 4 and "18 days left" in
                        // the static licenseInfo.
                        licenseInfo = "30 day Evaluation period: " + (30 - (int)dd.Days) + " days left";
                    }
                }
            }
            else
            {
                try
                {
                    licenseInfo = "";
                    mline = "Invalid License Key";
                    // The key is split on '-'. Too few tokens or non-numeric parts throw and are
                    // reported as "License Key Error".
                    String[] tok = licenseKey.Split('-');
                    // Only the AEWP prefix with second token "2", or the AEWB prefix, is examined
                    // further; other keys keep "Invalid License Key".
                    if (((tok[0] == "AEWP") && (tok[1] == "2")) || ((tok[0] == "AEWB")))
                    {
                        int t1 = int.Parse(tok[2]);
                        int val1 = int.Parse(tok[3]);
                        int prod = int.Parse(tok[4]);
                        // On major version 16, keys whose fourth token is below the thresholds in
                        // the code are refused unless the product token is 11.
                        if ((SPVersion == 16) && (SPBuild>10000) && (val1<28130) && (prod!=11))
                        {
                            mline = "No valid SP 2019 License Key";
                        }
                        else if ((SPVersion == 16) && (val1 < 27254) && (prod != 11))
                        {
                            mline = "No valid SP 2016 License Key";
                        }
                        else
                        {
                            // The sixth token must equal the sum of the third and fourth tokens
                            // modulo 99.
                            int cs = (t1 + val1) % 99;
                            if (cs == int.Parse(tok[5]))
                            {
                                // The fourth token is compared with the days elapsed since a fixed
                                // reference date in the code; the key is valid while that count
                                // has not passed it.
                                DateTime d2 = new DateTime(1951, 10, 17);
                                TimeSpan d3 = DateTime.Now - d2;
                                int t2 = d3.Days;
                                if (t2 <= val1)
                                {
                                    mline = "";
                                    launchFlag = 4;
                                    // Product 11 renders normally but shows the remaining days
                                    // under the output.
                                    if (prod == 11)
                                    {
                                        mline = "Evaluation copy:" + (val1 - t2) + " days left";
                                    }
                                }
                                else
                                {
                                    mline = "Trial License has expired!";
                                }
                            }
                        }
                    }
                }
                catch
                {
                    mline = "License Key Error";
                }
            }

            // Without a valid license or an active evaluation, only the notice is written on
            // normal pages and nothing else renders.
            if ((launchFlag == 0)&&(!isTile))
            {
                writer.Write(mline + "<br><b><a href='http://www.northwind-software.example/apps/page.asp?Q=5741'><font color=#cc0000>Evaluation Version</font></a></b> (&copy; 2021 <a href='http://www.northwind-software.example'>NORTHWIND SOFTWARE LTD</a>)");
                return;
            }
                if (_CenterWebpart)
                {
                    writer.Write("<div style='width:100%; text-align:center'><center>");
                }
                writer.Write(header);
                #region <City-Select>
                String cityBox = "";
                // The city box is built as a string, rendering the textbox and buttons through
                // separate writers, so it can be placed above or below the weather.
                if (_hasCityTextbox)
                {
                    // Makes sure CreateChildControls has created CityTextbox and the buttons
                    // before they are rendered.
                    this.EnsureChildControls();
                    cityBox = "<table class=AEWWcitybox border=0 cellpadding=3><tr><td class=AEWWcityboxcell valign=top NOWRAP>";
                    if (!String.IsNullOrEmpty(_Localization))
                    {
                        cityBox += localButtons[0] + ": ";
                    }
                    else
                    {
                        cityBox += "City: ";
                    }
                    StringWriter sw = new StringWriter();
                    HtmlTextWriter hw = new HtmlTextWriter(sw);
                    CityTextbox.RenderControl(hw);
                    cityBox += hw.InnerWriter.ToString();
                    // Watch-list mode puts the buttons on a second row; cookie mode keeps the Go
                    // button beside the textbox.
                    if (personalized)
                    {
                        cityBox += "</td></tr><tr><td class=AEWWbuttonCell>";
                    }
                    else
                    {
                        cityBox += "&nbsp;";
                    }
                    try
                    {
                        StringWriter sb = new StringWriter();
                        HtmlTextWriter hb = new HtmlTextWriter(sb);
                        CityButton.RenderControl(hb);
                        cityBox += hb.InnerWriter.ToString();
                    }
                    catch (Exception e)
                    {
                        if (trace) dmp += "<li>HTMLWriter Error:" + e.Message + "<br>" + e.StackTrace;
                    }
                    if (personalized)
                    {
                        cityBox += "&nbsp;";
                        StringWriter sb = new StringWriter();
                        HtmlTextWriter hb = new HtmlTextWriter(sb);
                        AddCityButton.RenderControl(hb);
                        MyCitiesButton.RenderControl(hb);
                        DeleteCityButton.RenderControl(hb);
                        cityBox += hb.InnerWriter.ToString();
                    }
                    cityBox += "</td></tr></table>";
                    // Defines the callback the My Cities and Delete City dialogs call. A returned
                    // value reloads the current URL, encoded for the script string.
                    if (personalized)
                    {
                        String prurl = HttpContext.Current.Request.Url.PathAndQuery;
                        String rscript = "<script type=\"text/javascript\">\n";
                        rscript += "function RefreshCallback(dialogResult, returnValue) {\n";
                        rscript += "  if (returnValue != null) location.href = '" + HttpUtility.JavaScriptStringEncode(prurl) + "';\n";
                        rscript += "};\n";
                        rscript += "</script>\n";
                        cityBox += rscript;
                    }
                    // In AJAX mode the textbox and button are already inside the UpdatePanel, so
                    // the string box is not written.
                    if (!cityBoxBottom && !ajax)
                    {
                        writer.Write(cityBox);
                    }
                    // Same city choice as Timer1_Tick. Without an AD server, city or default, only
                    // the trace is written and nothing else renders.
                    if ((isConnected == false) && (cityViaUrl == false) || (justClicked))
                    {
                        selectedCity = CityTextbox.Text;
                        if ((String.IsNullOrEmpty(adServer)) && (String.IsNullOrEmpty(selectedCity)))
                        {
                            if (String.IsNullOrEmpty(defaultCity))
                            {
                                if (trace) writer.Write("<ul style='font:8pt Consolas;color:black;background-color:#ffffcc;padding-left:1.5em'>" + dmp + "</ul>");
                                return;
                            }
                            selectedCity = defaultCity;
                        }
                    }
                }
                #endregion
                #region <GetData-AJAX/No-AJAX>
                // The hidden geolocation field must be rendered explicitly so the client script
                // can find it by its ID.
                if (useGeoLocation)
                {
                    this.EnsureChildControls();
                    GeoLocation.RenderControl(writer);
                }
                // In AJAX mode a tick may already have filled panelContent; GetData then is not
                // repeated and lit is empty.
                if (!ajax || String.IsNullOrEmpty(panelContent.Text)) GetData(); // an AJAX event has fetched it already
                // The panel receives lit, which is empty after a tick, so the content already
                // placed in the panel by the tick is replaced.
                if (ajax)
                {
                    panelContent.Text = lit;
                    updatePanel.RenderControl(writer);
                }
                else
                {
                    // Inside an "ifr" frame, the script sets the parent element "AEIF_<ifr>" to
                    // this part's scroll height on load.
                    if (isSPFx)
                    {
                        String ifr = System.Web.HttpContext.Current.Request.QueryString["ifr"];
                        lit += "<script type=\"text/javascript\">\n";
                        lit += "window.onload=function() {window.parent.document.getElementById('AEIF_" + HttpUtility.JavaScriptStringEncode(ifr) + "').height=document.getElementById('" + this.ClientID + "').scrollHeight};\n";
                        lit += "</script>\n";
                    }
                    writer.Write(lit);
                }
                #endregion
                // "cityboxbottom=1" moves the string box below the weather, except in AJAX mode
                // where the panel holds the controls.
                if ((_hasCityTextbox) && (cityBoxBottom) && (!ajax))
                {
                    writer.Write(cityBox);
                }
                // Footer and header both come from the options as raw HTML; the license message,
                // such as days left, follows the footer.
                writer.Write(footer);
                if (mline != "")
                {
                    writer.Write("<br>" + mline);
                }
                if (_CenterWebpart)
                {
                    writer.Write("</center></div>");
                }

                if (trace) writer.Write("<ul style='font:8pt Consolas;color:black;background-color:#ffffcc;padding-left:1.5em'>" + dmp + "</ul>");

                // On versions below 15 a fixed bold style for day names replaces any "css" option.
                if (SPVersion < 15)
                {
                    cssStyle = ".TelleVioDay {font-weight:bold}";
                }
                if (!String.IsNullOrEmpty(cssStyle))
                {
                    writer.Write("<style>" + cssStyle + "</style>");
                }
                // Tiles get the evaluation notice below the weather instead of in place of it.
                if ((isTile) && (launchFlag == 0))
                {
                    writer.Write("<div style='clear:both;font-size:12px;line-height:17px;box-sizing:border-box;width:100%;margin-top:6px;background:#eee;padding:8px'><a href='http://www.northwind-software.example/apps/page.asp?Q=5741' target=_blank><font color=#c00>Evaluation Version</font></a><br>&copy; 2021 <a href='http://www.northwind-software.example' target=_blank>NORTHWIND SOFTWARE LTD</a></div>");
                }
        }   // RenderContent
    }       // Class

}           // namespace
