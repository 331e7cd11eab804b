using System;
using System.Data.Sql;
using System.Web;
using System.Web.Services;
using System.Web.UI;
using System.Transactions;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using System.Xml.Serialization;
using System.DirectoryServices;
using System.Net.Cache;
using System.Web.Script.Serialization;
using System.Diagnostics.Eventing.Reader;
using System.Security.Cryptography;

using Microsoft.SharePoint;
using Microsoft.SharePoint.Utilities;
using Microsoft.SharePoint.WebPartPages;
using Microsoft.SharePoint.Client;
using System.Security.Principal;

namespace PelbeVik
{
    public class MyEditor : System.Web.UI.WebControls.WebParts.EditorPart
    {
        protected override void RenderContents(HtmlTextWriter writer)
        {
            writer.Write(@"AE Weather AD Web Part<br>&copy; 2021 <a href='http://www.fabrikamlabs.example/sharepoint' title='Fabrikam Labs Sharepoint Homepage'>FABRIKAM LABS</a>");
            writer.Write("<br><span style='color:gray'>Version 2.5.12</span>");
            writer.Write(@"&nbsp;<a href='http://www.fabrikamlabs.example/apps/page.asp?Q=5741' target=_blank>(Details..)</a>");
            // The green license line is written only when licenseInfo differs from the empty
            // string.
            if (TelleVio.licenseInfo != "")
            {
                writer.Write("<br/><font color=green>" + TelleVio.licenseInfo + "</font>");
            }
        }

        public override void SyncChanges()
        {
        }

        public override bool ApplyChanges()
        {
            // Returning true reports success to the web part framework, although no property is
            // changed.
            return true;
        }

    }
}
