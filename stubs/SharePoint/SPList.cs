// Stand-in for SharePoint's server object model (Microsoft.SharePoint): lists, items and fields
// over the farm data file. See README.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Microsoft.SharePoint.Administration;

namespace Microsoft.SharePoint
{
    public enum PAGETYPE { PAGE_DISPLAYFORM = 4, PAGE_NEWFORM = 8 }

    public enum SPFieldType { Text = 2, Note = 3, DateTime = 4, Number = 9, Lookup = 7, User = 20 }

    public sealed class SPList
    {
        internal readonly XElement Element;
        private readonly IEnumerable<XElement> itemElements;

        internal SPList(SPWeb web, XElement element, IEnumerable<XElement> itemElements)
        {
            ParentWeb = web;
            Element = element;
            this.itemElements = itemElements;
        }

        public SPWeb ParentWeb { get; private set; }
        public string ParentWebUrl { get { return ParentWeb.ServerRelativeUrl; } }
        public Guid ID { get { return FarmData.IdOf(Element, ParentWeb.ServerRelativeUrl + "/" + Title); } }
        public string Title { get { return (string)Element.Attribute("Title"); } }
        internal int BaseTemplate { get { return (int?)Element.Attribute("Template") ?? 100; } }
        internal string RootFolderUrl { get { return (string)Element.Attribute("Url") ?? "Lists/" + Title; } }
        internal string RootFolderPath { get { return ParentWebUrl.TrimEnd('/') + "/" + RootFolderUrl; } }

        public SPListItemCollection Items { get { return new SPListItemCollection(itemElements.Select(i => new SPListItem(this, i))); } }
        public SPFieldCollection Fields { get { return new SPFieldCollection(this); } }

        // Form URLs are relative to the web; the farm data may name them, else the list's defaults.
        public SPFormCollection Forms
        {
            get
            {
                return new SPFormCollection((string)Element.Attribute("DisplayForm") ?? RootFolderUrl + "/DispForm.aspx",
                    (string)Element.Attribute("NewForm") ?? RootFolderUrl + "/NewForm.aspx");
            }
        }

        public bool DoesUserHavePermissions(SPBasePermissions permissionMask)
        {
            return DoesUserHavePermissions(ParentWeb.CurrentUser, permissionMask);
        }

        // The user holds the permissions given to its login in the list's own site collection; a
        // list with unique permissions ("Members", logins separated by ';') grants them only to
        // its members.
        public bool DoesUserHavePermissions(SPUser user, SPBasePermissions permissionMask)
        {
            string members = (string)Element.Attribute("Members");
            if (members != null && user != SPUser.SystemAccount && !members.Split(';').Contains(user.LoginName)) return false;
            if (user != SPUser.SystemAccount) user = ParentWeb.SiteUsers.FirstOrDefault(u => u.LoginName == user.LoginName);
            return user != null && (user.Permissions & permissionMask) == permissionMask;
        }
    }

    public sealed class SPListCollection : List<SPList>
    {
        internal SPListCollection(IEnumerable<SPList> lists) : base(lists) { }

        public SPList this[Guid uniqueID]
        {
            get { return GetList(uniqueID, true); }
        }

        public SPList this[string strListName]
        {
            get
            {
                SPList list = Find(l => string.Equals(l.Title, strListName, StringComparison.OrdinalIgnoreCase));
                if (list == null) throw new ArgumentException("List '" + strListName + "' does not exist.");
                return list;
            }
        }

        /// <summary>
        /// fetchMetadata is ignored in this stub, which finds the list among the web's lists either
        /// way. SharePoint uses the flag to decide whether the list's metadata is loaded along with
        /// it.
        /// </summary>
        public SPList GetList(Guid uniqueID, bool fetchMetadata)
        {
            SPList list = Find(l => l.ID == uniqueID);
            if (list == null) throw new SPException("List does not exist.");
            return list;
        }
    }

    public sealed class SPForm
    {
        internal SPForm(string url) { Url = url; }

        public string Url { get; private set; }
    }

    public sealed class SPFormCollection
    {
        private readonly string displayForm, newForm;

        internal SPFormCollection(string displayForm, string newForm)
        {
            this.displayForm = displayForm;
            this.newForm = newForm;
        }

        public SPForm this[PAGETYPE type] { get { return new SPForm(type == PAGETYPE.PAGE_NEWFORM ? newForm : displayForm); } }
    }

    public sealed class SPListItemCollection : List<SPListItem>
    {
        internal SPListItemCollection(IEnumerable<SPListItem> items) : base(items) { }

        public SPListItem GetItemById(int id)
        {
            SPListItem item = Find(i => i.ID == id);
            if (item == null) throw new ArgumentException("Item does not exist. It may have been deleted by another user.");
            return item;
        }
    }

    public sealed class SPListItem
    {
        internal readonly XElement Element;

        internal SPListItem(SPList list, XElement element)
        {
            ParentList = list;
            Element = element;
        }

        internal SPList ParentList { get; private set; }
        public int ID { get { return (int)Element.Attribute("ID"); } }
        public string Title { get { return Raw("Title"); } }
        public SPFieldCollection Fields { get { return ParentList.Fields; } }

        // A field's value, typed as SharePoint gives it: "id;#text" for users and single lookups,
        // a lookup value collection for multi lookups, DateTime for dates, else the stored text.
        public object this[string fieldName]
        {
            get
            {
                SPField field = Fields.GetFieldByInternalName(fieldName);
                string raw = Raw(fieldName);
                if (string.IsNullOrEmpty(raw)) return null;
                switch (field.Type)
                {
                    case SPFieldType.User:
                        SPUser user = ParentList.ParentWeb.SiteUsers.Find(u => u.ID == int.Parse(raw));
                        return raw + ";#" + (user == null ? "" : user.Name);
                    case SPFieldType.Lookup:
                        SPFieldLookupValueCollection values = LookupValues((SPFieldLookup)field, raw);
                        return ((SPFieldLookup)field).AllowMultipleValues ? (object)values : values.ToString();
                    case SPFieldType.DateTime:
                        return DateTime.Parse(raw, CultureInfo.InvariantCulture);
                    // Number fields fall through to here and come back as their stored text,
                    // unlike SharePoint, which gives a Number field's value as a double.
                    default:
                        return raw;
                }
            }
        }

        // Stored text of a field: an attribute or a child element of the item. A post's comment
        // count, when the data does not give one, is counted from the web's comments list.
        internal string Raw(string fieldName)
        {
            string value = (string)Element.Attribute(fieldName) ?? (string)Element.Element(fieldName);
            if (value != null) return value;
            switch (fieldName)
            {
                case "_ModerationStatus": return "0";
                case "Created": return Raw("PublishedDate");
                case "Modified": return Raw("Created");
                case "NumComments":
                    if (ParentList.BaseTemplate != 301) return null;
                    return ParentList.ParentWeb.Lists.Where(l => l.BaseTemplate == 302).SelectMany(l => l.Items)
                        .Count(c => c.Raw("PostID") == ID.ToString()).ToString();
            }
            return null;
        }

        private SPFieldLookupValueCollection LookupValues(SPFieldLookup field, string raw)
        {
            SPList target = ParentList.ParentWeb.Lists.GetList(new Guid(field.LookupList), true);
            var values = new SPFieldLookupValueCollection();
            foreach (string id in raw.Split(';'))
            {
                SPListItem item = target.Items.Find(i => i.ID.ToString() == id);
                values.Add(new SPFieldLookupValue(int.Parse(id), item == null ? "" : item.Title));
            }
            return values;
        }
    }

    public class SPField
    {
        internal SPField(SPFieldType type)
        {
            Type = type;
        }

        public SPFieldType Type { get; private set; }
    }

    public sealed class SPFieldLookup : SPField
    {
        internal SPFieldLookup(string lookupList, bool multiple) : base(SPFieldType.Lookup)
        {
            LookupList = lookupList;
            AllowMultipleValues = multiple;
        }

        // The ID of the list the values come from, as "{guid}".
        public string LookupList { get; private set; }
        internal bool AllowMultipleValues { get; private set; }
    }

    public sealed class SPFieldCollection
    {
        private readonly SPList list;

        internal SPFieldCollection(SPList list) { this.list = list; }

        // A list's <Field Name Type [List]> elements define its fields; the fields of SharePoint's
        // blog lists need no definition.
        public SPField GetFieldByInternalName(string strName)
        {
            XElement def = list.Element.Elements("Field").FirstOrDefault(f => (string)f.Attribute("Name") == strName);
            string type = def != null ? (string)def.Attribute("Type") : null;
            string lookupList = def != null ? (string)def.Attribute("List") : null;
            if (def == null)
            {
                switch (strName)
                {
                    case "Author": case "Editor": type = "User"; break;
                    case "PostCategory": type = "LookupMulti"; lookupList = "Categories"; break;
                    case "PostID": type = "Lookup"; lookupList = "Posts"; break;
                    case "Created": case "Modified": case "PublishedDate": case "Expires": type = "DateTime"; break;
                    case "ID": case "NumComments": case "_ModerationStatus": case "LikesCount": case "AverageRating": case "RatingCount":
                        type = "Number"; break;
                    // A name with no definition and no case above becomes a Text field in this
                    // stub, so the item indexer answers null or the stored text for it.
                    // SharePoint's GetFieldByInternalName and item indexer throw ArgumentException
                    // for a field the list does not have.
                    default: type = "Text"; break;
                }
            }
            if (type.StartsWith("Lookup"))
                return new SPFieldLookup(list.ParentWeb.Lists[lookupList].ID.ToString("B"), type == "LookupMulti");
            return new SPField((SPFieldType)Enum.Parse(typeof(SPFieldType), type));
        }
    }

    public sealed class SPFieldLookupValue
    {
        public SPFieldLookupValue(int lookupId, string lookupValue)
        {
            LookupId = lookupId;
            LookupValue = lookupValue;
        }

        public int LookupId { get; private set; }
        public string LookupValue { get; private set; }

        public override string ToString() { return LookupId + ";#" + LookupValue; }
    }

    public sealed class SPFieldLookupValueCollection : List<SPFieldLookupValue>
    {
        public override string ToString() { return string.Join(";#", this.Select(v => v.ToString())); }
    }
}
