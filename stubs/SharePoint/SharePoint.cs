// Stand-in for the SharePoint server object model (Microsoft.SharePoint.dll), not SharePoint itself:
// only the members that the web part and its watch list dialog call. Lists live in memory for the
// application, exist once named, and every view lists all items in the order they were added.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Web;

namespace Microsoft.SharePoint
{
    /// <summary>
    /// Any view name gives a new empty view here, unlike SharePoint, which throws when the list has
    /// no view of that name.
    /// </summary>
    public class SPContext
    {
        public static SPContext Current
        {
            get { return HttpContext.Current == null ? null : new SPContext(); }
        }

        public SPWeb Web
        {
            get { return new SPWeb(); }
        }
    }

    public class SPWeb
    {
        private static readonly Dictionary<String, SPList> lists = new Dictionary<String, SPList>();

        // the current site's address, taken from the request
        public String Url
        {
            get
            {
                HttpRequest request = HttpContext.Current.Request;
                return request.Url.GetLeftPart(UriPartial.Authority) + request.ApplicationPath.TrimEnd('/');
            }
        }

        public SPListCollection Lists
        {
            get { return new SPListCollection(lists); }
        }
    }

    public class SPListCollection
    {
        private readonly Dictionary<String, SPList> lists;

        internal SPListCollection(Dictionary<String, SPList> lists)
        {
            this.lists = lists;
        }

        public SPList this[String name]
        {
            get
            {
                lock (lists)
                {
                    SPList list;
                    if (!lists.TryGetValue(name, out list))
                    {
                        list = new SPList();
                        lists[name] = list;
                    }
                    return list;
                }
            }
        }
    }

    public class SPList
    {
        internal readonly List<SPListItem> items = new List<SPListItem>();

        public SPListItemCollection Items
        {
            get { return new SPListItemCollection(this); }
        }

        public SPViewCollection Views
        {
            get { return new SPViewCollection(); }
        }

        public SPListItemCollection GetItems(SPView view)
        {
            return Items;
        }
    }

    public class SPViewCollection
    {
        public SPView this[String name]
        {
            get { return new SPView(); }
        }
    }

    public class SPView
    {
    }

    public class SPListItemCollection : IEnumerable
    {
        private readonly SPList list;

        internal SPListItemCollection(SPList list)
        {
            this.list = list;
        }

        public SPListItem Add()
        {
            return new SPListItem(list);
        }

        public IEnumerator GetEnumerator()
        {
            lock (list.items)
            {
                return list.items.ToArray().GetEnumerator();
            }
        }
    }

    public class SPListItem
    {
        private readonly SPList list;
        private readonly Dictionary<String, Object> fields = new Dictionary<String, Object>();

        internal SPListItem(SPList list)
        {
            this.list = list;
        }

        /// <summary>
        /// Any field name is accepted, and a field never set reads as null, unlike SharePoint,
        /// which throws an ArgumentException for a field the list does not define.
        /// </summary>
        public Object this[String field]
        {
            get
            {
                Object value;
                return fields.TryGetValue(field, out value) ? value : null;
            }
            set { fields[field] = value; }
        }

        public void Update()
        {
            lock (list.items)
            {
                if (!list.items.Contains(this)) list.items.Add(this);
            }
        }

        public void Delete()
        {
            lock (list.items)
            {
                list.items.Remove(this);
            }
        }
    }
}

namespace Microsoft.SharePoint.Administration
{
    public class SPFarm
    {
        public static SPFarm Local
        {
            get { return new SPFarm(); }
        }

        // a SharePoint 2016 farm
        public Version BuildVersion
        {
            get { return new Version(16, 0, 4351, 1000); }
        }
    }
}

namespace Microsoft.SharePoint.Utilities
{
    public class SPUtility
    {
    }
}

namespace Microsoft.SharePoint.WebPartPages
{
    public class WebPartPage : System.Web.UI.Page
    {
    }
}

namespace Microsoft.SharePoint.Client
{
    public class ClientContext
    {
    }
}
