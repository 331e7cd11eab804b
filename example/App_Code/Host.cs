// The example host: plays SharePoint's part for the web part and no more (zone, tool pane,
// personalization of InstallDate, connections), as DESIGN.md lays it out.
using System;
using System.ComponentModel;
using System.IO;
using System.Reflection;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;

namespace Host
{
    // the zone's part: Mono's WebPart.Direction throws NotImplementedException
    public class ZonePart : PelbeVik.TelleVio
    {
        public override ContentDirection Direction
        {
            get { return ContentDirection.NotSet; }
            set { }
        }
    }

    // stands in for a list view web part that provides a field to a connected web part
    public class CityListProvider : DropDownList, IWebPartField
    {
        public PropertyDescriptor Schema
        {
            get { return null; }
        }

        public void GetFieldValue(FieldCallback callback)
        {
            callback(SelectedValue);
        }
    }
}

public class HostPage : Page
{
    protected Host.ZonePart WeatherWebPart;
    protected Host.CityListProvider CityList;

    protected override void OnInit(EventArgs e)
    {
        base.OnInit(e);
        // the tool pane: prop.<Name> sets a [WebBrowsable(true)] property
        foreach (PropertyInfo property in typeof(PelbeVik.TelleVio).GetProperties())
        {
            string value = Request.QueryString["prop." + property.Name];
            object[] browsable = property.GetCustomAttributes(typeof(WebBrowsableAttribute), true);
            if (value != null && browsable.Length > 0 && ((WebBrowsableAttribute)browsable[0]).Browsable)
                property.SetValue(WeatherWebPart, TypeDescriptor.GetConverter(property.PropertyType).ConvertFromInvariantString(value), null);
        }
        // personalization: InstallDate is stamped at the first view and read back on every later one
        string store = Server.MapPath("~/App_Data/InstallDate.txt");
        if (!File.Exists(store))
        {
            Directory.CreateDirectory(Path.GetDirectoryName(store));
            File.WriteAllText(store, DateTime.Now.ToString("o"));
        }
        WeatherWebPart.InstallDate = DateTime.Parse(File.ReadAllText(store), null, System.Globalization.DateTimeStyles.RoundtripKind);
    }

    // WebPartManager's part: connect the provider to the consumer
    protected override void OnLoadComplete(EventArgs e)
    {
        base.OnLoadComplete(e);
        WeatherWebPart.SetConnectionInterface(CityList);
    }

    // the tool pane with ToolPaneView=2: its editor parts, rendered after the web part
    protected string ToolPane()
    {
        if (Request.QueryString["ToolPaneView"] != "2") return "";
        StringWriter text = new StringWriter();
        HtmlTextWriter writer = new HtmlTextWriter(text);
        writer.Write("<div class='ms-ToolPaneOuter'>");
        foreach (EditorPart part in WeatherWebPart.CreateEditorParts())
            part.RenderControl(writer);
        writer.Write("</div>");
        return text.ToString();
    }
}
