// Stand-in for SharePoint (Microsoft.SharePoint.dll): lists, items, views and CAML queries held in memory.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Xml.Linq;

namespace Microsoft.SharePoint
{
    public enum SPListTemplateType { CustomGrid = 120 }

    public class SPListCollection : IEnumerable
    {
        private readonly SPWeb web;
        private readonly List<SPList> lists = new List<SPList>();

        internal SPListCollection(SPWeb web) { this.web = web; }

        public Guid Add(string title, string description, SPListTemplateType templateType)
        {
            // templateType is ignored, so every list gets the same five built-in fields, and a
            // title already in use is not refused as SharePoint refuses it.
            SPList list = new SPList(web, title, description);
            lists.Add(list);
            return list.ID;
        }

        /// <summary>A title that names no list throws, as in SharePoint.</summary>
        public SPList this[string strListName]
        {
            get
            {
                SPList list = lists.FirstOrDefault(l => string.Equals(l.Title, strListName, StringComparison.OrdinalIgnoreCase));
                if (list == null) throw new ArgumentException("List '" + strListName + "' does not exist at site with URL '" + web.Url + "'.");
                return list;
            }
        }

        public IEnumerator GetEnumerator() { return lists.ToList().GetEnumerator(); }
    }

    public class SPList
    {
        private readonly List<SPListItem> items = new List<SPListItem>();
        private int lastId;

        internal SPList(SPWeb web, string title, string description)
        {
            ParentWeb = web;
            ID = Guid.NewGuid();
            Title = title;
            Description = description;
            Fields = new SPFieldCollection(this);
            Fields.AddBuiltIn("ID", SPFieldType.Counter, new Guid("1d22ea11-1e32-424e-89ab-9fedbadb6ce1"));
            Fields.AddBuiltIn("Title", SPFieldType.Text, new Guid("fa564e0f-0c70-4ab9-b863-0177e6ddd247"));
            Fields.AddBuiltIn("Author", SPFieldType.User, new Guid("1df5e554-ec7e-46a6-901d-d85a3881cb18"));
            Fields.AddBuiltIn("Created", SPFieldType.DateTime, new Guid("8c06beca-0777-48f7-91c7-6da68bc07b69"));
            Fields.AddBuiltIn("Modified", SPFieldType.DateTime, new Guid("28cf69c5-fa48-462a-b5cd-27b6f9d2bd5f"));
            Views = new SPViewCollection();
            EventReceivers = new SPEventReceiverDefinitionCollection();
        }

        public Guid ID { get; private set; }
        public string Title { get; private set; }
        public string Description { get; private set; }
        public SPWeb ParentWeb { get; private set; }
        public SPFieldCollection Fields { get; private set; }
        public SPViewCollection Views { get; private set; }
        public SPEventReceiverDefinitionCollection EventReceivers { get; private set; }

        public SPListItemCollection Items { get { return new SPListItemCollection(this, items.ToList()); } }

        public SPListItemCollection GetItems(SPQuery query)
        {
            return new SPListItemCollection(this, items.Where(query.Matches).ToList());
        }

        public SPListItem AddItem() { return new SPListItem(this); }

        public SPListItem GetItemById(int id)
        {
            SPListItem item = items.FirstOrDefault(i => i.ID == id);
            if (item == null) throw new ArgumentException("Item does not exist. It may have been deleted by another user.");
            return item;
        }

        /// <summary>
        /// Empty body: SharePoint commits changed list properties here, but this list has no
        /// properties that can change.
        /// </summary>
        public void Update() { }

        internal int Save(SPListItem item)
        {
            if (items.Contains(item)) return item.ID;
            items.Add(item);
            return ++lastId;
        }

        internal void Remove(SPListItem item) { items.Remove(item); }
    }

    public class SPListItem
    {
        private readonly Dictionary<string, object> values = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);

        internal SPListItem(SPList list) { ParentList = list; }

        public SPList ParentList { get; private set; }
        public int ID { get; private set; }

        /// <summary>Values are read and written by a field's internal name or title; a name the list lacks throws.</summary>
        public object this[string fieldName]
        {
            get
            {
                SPField field = ParentList.Fields.Find(fieldName);
                if (field == null) throw new ArgumentException("Value does not fall within the expected range.");
                object value;
                return values.TryGetValue(field.InternalName, out value) ? value : null;
            }
            set
            {
                SPField field = ParentList.Fields.Find(fieldName);
                if (field == null) throw new ArgumentException("Value does not fall within the expected range.");
                values[field.InternalName] = field.Convert(value);
            }
        }

        public string GetFormattedValue(string fieldName)
        {
            // Gives the stored value as text in the current culture, so a user field comes out as
            // its raw "id;#name" text, without the type-based formatting SharePoint applies.
            return Convert.ToString(this[fieldName], CultureInfo.CurrentCulture);
        }

        /// <summary>The first Update stores a new item with its ID, Author and Created, then calls the list's ItemAdded receivers.</summary>
        public void Update()
        {
            bool isNew = ID == 0;
            DateTime now = DateTime.Now;
            if (isNew)
            {
                ID = ParentList.Save(this);
                values["ID"] = ID;
                values["Created"] = now;
                SPUser user = ParentList.ParentWeb.CurrentUser;
                if (user != null) values["Author"] = user.ID + ";#" + user.Name;
            }
            values["Modified"] = now;
            if (isNew) ParentList.EventReceivers.ItemAdded(this);
        }

        public void Delete()
        {
            ParentList.Remove(this);
        }

        public override string ToString() { return Convert.ToString(this["Title"]); }
    }

    public class SPListItemCollection : IEnumerable
    {
        private readonly SPList list;
        private readonly List<SPListItem> items;

        internal SPListItemCollection(SPList list, List<SPListItem> items)
        {
            this.list = list;
            this.items = items;
        }

        public int Count { get { return items.Count; } }
        public SPListItem this[int index] { get { return items[index]; } }

        /// <summary>A new item of the list; it is stored on its first Update.</summary>
        public SPListItem Add() { return list.AddItem(); }

        public IEnumerator GetEnumerator() { return items.GetEnumerator(); }
    }

    public class SPView
    {
        internal SPView(string title, string query) { Title = title; Query = query; }
        public string Title { get; private set; }
        public string Query { get; set; }
    }

    public class SPViewCollection : IEnumerable
    {
        private readonly List<SPView> views = new List<SPView> { new SPView("All Items", "") };

        /// <summary>Adds a view with the given CAML query.</summary>
        public SPView Add(string strViewName, System.Collections.Specialized.StringCollection strCollViewFields, string strQuery, uint iRowLimit, bool bPaged, bool bMakeViewDefault)
        {
            // Only the name and query are kept; view fields, row limit, paging and the default
            // flag are ignored, unlike SharePoint.
            SPView view = new SPView(strViewName, strQuery);
            views.Add(view);
            return view;
        }

        /// <summary>A name that names no view throws, as in SharePoint.</summary>
        public SPView this[string strDisplayName]
        {
            get
            {
                SPView view = views.FirstOrDefault(v => string.Equals(v.Title, strDisplayName, StringComparison.OrdinalIgnoreCase));
                if (view == null) throw new ArgumentException("Value does not fall within the expected range.");
                return view;
            }
        }

        public IEnumerator GetEnumerator() { return views.GetEnumerator(); }
    }

    /// <summary>A CAML query: Where with Eq, And and Or, also inside View/Query; other elements are ignored.</summary>
    public class SPQuery
    {
        public string Query { get; set; }

        internal bool Matches(SPListItem item)
        {
            if (string.IsNullOrEmpty(Query)) return true;
            XElement where = XElement.Parse("<Q>" + Query + "</Q>").DescendantsAndSelf("Where").FirstOrDefault();
            // Only the first element under Where is evaluated; OrderBy, RowLimit and any other
            // part of the query are ignored, so matches come back in insertion order, neither
            // sorted nor limited as SharePoint would return them.
            return where == null || !where.Elements().Any() || Evaluate(where.Elements().First(), item);
        }

        private static bool Evaluate(XElement node, SPListItem item)
        {
            switch (node.Name.LocalName)
            {
                case "And": return node.Elements().All(e => Evaluate(e, item));
                case "Or": return node.Elements().Any(e => Evaluate(e, item));
                case "Eq":
                    string fieldName = (string)node.Element("FieldRef").Attribute("Name");
                    XElement value = node.Element("Value");
                    SPField field = item.ParentList.Fields.Find(fieldName);
                    return field != null && field.ValueEquals(item[fieldName], value.Value);
                default: throw new SPException("Cannot complete this action. Unknown CAML element " + node.Name.LocalName + ".");
            }
        }
    }
}
