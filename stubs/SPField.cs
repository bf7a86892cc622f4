// Stand-in for SharePoint (Microsoft.SharePoint.dll): list fields, typed values, user and URL field values.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Microsoft.SharePoint
{
    /// <summary>
    /// The numeric values of these members differ from SharePoint's SPFieldType, where Text is 2
    /// and Counter is 5, so a cast between int and this enum gives other members than in
    /// SharePoint.
    /// </summary>
    public enum SPFieldType { Counter, Text, Note, Integer, Boolean, DateTime, URL, User }

    public class SPField
    {
        internal SPField(SPList list, string name, SPFieldType type, Guid id)
        {
            ParentList = list;
            Id = id;
            Title = InternalName = StaticName = name;
            Type = type;
            Description = "";
        }

        public Guid Id { get; private set; }
        public string Title { get; private set; }
        public string InternalName { get; private set; }
        public string StaticName { get; private set; }
        public string Description { get; private set; }
        public SPFieldType Type { get; private set; }
        public SPList ParentList { get; private set; }

        public virtual object GetFieldValue(string value) { return value; }

        /// <summary>Stores a value by the field's type: Integer and Counter as int, Boolean as bool, DateTime as DateTime, others as text.</summary>
        internal object Convert(object value)
        {
            if (value == null || (value is string && (string)value == "" && Type != SPFieldType.Text && Type != SPFieldType.Note)) return null;
            switch (Type)
            {
                case SPFieldType.Counter:
                case SPFieldType.Integer: return System.Convert.ToInt32(value, CultureInfo.InvariantCulture);
                case SPFieldType.Boolean:
                    string text = value as string;
                    return text != null ? (text == "1" || text.Equals("true", StringComparison.OrdinalIgnoreCase)) : System.Convert.ToBoolean(value, CultureInfo.InvariantCulture);
                case SPFieldType.DateTime: return System.Convert.ToDateTime(value, CultureInfo.InvariantCulture);
                default: return System.Convert.ToString(value, CultureInfo.InvariantCulture);
            }
        }

        /// <summary>CAML Eq: booleans as 1 or 0, numbers and text by their invariant text, without regard to case.</summary>
        internal bool ValueEquals(object stored, string camlValue)
        {
            if (stored is bool) stored = (bool)stored ? 1 : 0;
            string wanted = camlValue.Equals("true", StringComparison.OrdinalIgnoreCase) ? "1" : camlValue.Equals("false", StringComparison.OrdinalIgnoreCase) ? "0" : camlValue;
            return string.Equals(System.Convert.ToString(stored, CultureInfo.InvariantCulture), wanted, StringComparison.OrdinalIgnoreCase);
        }
    }

    public class SPFieldUser : SPField
    {
        internal SPFieldUser(SPList list, string name, Guid id) : base(list, name, SPFieldType.User, id) { }

        public override object GetFieldValue(string value)
        {
            return new SPFieldUserValue(ParentList.ParentWeb, value);
        }
    }

    public class SPFieldUrl : SPField
    {
        internal SPFieldUrl(SPList list, string name, Guid id) : base(list, name, SPFieldType.URL, id) { }

        public override object GetFieldValue(string value)
        {
            return new SPFieldUrlValue(value);
        }
    }

    /// <summary>A lookup value stored as "id;#name".</summary>
    public class SPFieldUserValue
    {
        private readonly SPWeb web;

        public SPFieldUserValue(SPWeb web, string fieldValue)
        {
            this.web = web;
            int separator = fieldValue.IndexOf(";#", StringComparison.Ordinal);
            LookupId = int.Parse(separator < 0 ? fieldValue : fieldValue.Substring(0, separator), CultureInfo.InvariantCulture);
            LookupValue = separator < 0 ? null : fieldValue.Substring(separator + 2);
        }

        public int LookupId { get; private set; }
        public string LookupValue { get; private set; }
        public SPUser User { get { return web.SiteUsers.GetByID(LookupId); } }
    }

    /// <summary>A URL value stored as "url, description".</summary>
    public class SPFieldUrlValue
    {
        public SPFieldUrlValue(string fieldValue)
        {
            int separator = fieldValue.IndexOf(", ", StringComparison.Ordinal);
            Url = separator < 0 ? fieldValue : fieldValue.Substring(0, separator);
            Description = separator < 0 ? "" : fieldValue.Substring(separator + 2);
        }

        public string Url { get; set; }
        public string Description { get; set; }
    }

    public class SPFieldCollection : IEnumerable
    {
        private readonly SPList list;
        private readonly List<SPField> fields = new List<SPField>();

        internal SPFieldCollection(SPList list) { this.list = list; }

        public string Add(string strDisplayName, SPFieldType type, bool bRequired)
        {
            // bRequired is ignored, and the display name is kept verbatim as internal name, title
            // and static name, whereas SharePoint marks the field required and encodes characters
            // such as spaces in the internal name.
            return AddBuiltIn(strDisplayName, type, Guid.NewGuid());
        }

        internal string AddBuiltIn(string name, SPFieldType type, Guid id)
        {
            if (Find(name) != null) throw new SPException("A duplicate field name \"" + name + "\" was found.");
            fields.Add(type == SPFieldType.User ? new SPFieldUser(list, name, id)
                     : type == SPFieldType.URL ? new SPFieldUrl(list, name, id)
                     : new SPField(list, name, type, id));
            return name;
        }

        public bool ContainsField(string fieldName) { return Find(fieldName) != null; }

        public SPField GetFieldByInternalName(string strName)
        {
            SPField field = fields.FirstOrDefault(f => f.InternalName == strName);
            if (field == null) throw new ArgumentException("Value does not fall within the expected range.");
            return field;
        }

        public SPField this[Guid id]
        {
            get
            {
                SPField field = fields.FirstOrDefault(f => f.Id == id);
                if (field == null) throw new ArgumentException("Value does not fall within the expected range.");
                return field;
            }
        }

        internal SPField Find(string name)
        {
            return fields.FirstOrDefault(f => string.Equals(f.InternalName, name, StringComparison.OrdinalIgnoreCase) || string.Equals(f.Title, name, StringComparison.OrdinalIgnoreCase));
        }

        public IEnumerator GetEnumerator() { return fields.GetEnumerator(); }
    }
}
