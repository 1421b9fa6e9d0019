// Stand-in for SharePoint's server object model (Microsoft.SharePoint): the cross-list query
// that SPWeb.GetSiteData runs, evaluating its CAML over the farm data. See README.
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Xml.Linq;

namespace Microsoft.SharePoint
{
    public sealed class SPSiteDataQuery
    {
        public string Lists { get; set; }
        public string Webs { get; set; }
        public string Query { get; set; }
        public string ViewFields { get; set; }
        public uint RowLimit { get; set; }

        // One row per matching item: ListId, WebId and each view field, as text the way SharePoint
        // writes it ("id;#text" for users and lookups, "yyyy-MM-dd HH:mm:ss" for dates).
        internal DataTable Run(SPWeb web)
        {
            XElement lists = XElement.Parse(string.IsNullOrEmpty(Lists) ? "<Lists/>" : Lists);
            XElement webs = XElement.Parse(string.IsNullOrEmpty(Webs) ? "<Webs/>" : Webs);
            XElement query = XElement.Parse("<Query>" + Query + "</Query>");
            List<string> fields = XElement.Parse("<ViewFields>" + ViewFields + "</ViewFields>").Elements("FieldRef")
                .Select(f => (string)f.Attribute("Name")).Distinct().ToList();
            string template = (string)lists.Attribute("ServerTemplate");
            XElement where = query.Element("Where") == null ? null : query.Element("Where").Elements().First();
            HashSet<Guid> listIds = new HashSet<Guid>(lists.Elements("List").Select(l => new Guid((string)l.Attribute("ID"))));

            var items = new List<SPListItem>();
            foreach (SPWeb w in web.WebsInScope((string)webs.Attribute("Scope")))
                foreach (SPList list in w.Lists)
                    if (listIds.Count > 0 ? listIds.Contains(list.ID) : template == null || list.BaseTemplate.ToString() == template)
                        items.AddRange(list.Items.Where(i => where == null || Matches(where, i)));

            IEnumerable<SPListItem> ordered = items;
            XElement orderBy = query.Element("OrderBy");
            if (orderBy != null)
            {
                IOrderedEnumerable<SPListItem> sorted = null;
                foreach (XElement key in orderBy.Elements("FieldRef"))
                {
                    string name = (string)key.Attribute("Name");
                    bool descending = string.Equals((string)key.Attribute("Ascending"), "False", StringComparison.OrdinalIgnoreCase);
                    Func<SPListItem, IComparable> by = i => SortKey(i, name);
                    sorted = sorted == null
                        ? (descending ? items.OrderByDescending(by) : items.OrderBy(by))
                        : (descending ? sorted.ThenByDescending(by) : sorted.ThenBy(by));
                }
                if (sorted != null) ordered = sorted;
            }
            if (RowLimit > 0) ordered = ordered.Take((int)RowLimit);

            DataTable table = new DataTable();
            table.Columns.Add("ListId");
            table.Columns.Add("WebId");
            foreach (string field in fields) if (!table.Columns.Contains(field)) table.Columns.Add(field);
            foreach (SPListItem item in ordered)
            {
                DataRow row = table.NewRow();
                row["ListId"] = item.ParentList.ID.ToString("B").ToUpperInvariant();
                row["WebId"] = item.ParentList.ParentWeb.ID.ToString("B").ToUpperInvariant();
                foreach (string field in fields) row[field] = Text(item, field);
                table.Rows.Add(row);
            }
            return table;
        }

        private static string Text(SPListItem item, string field)
        {
            if (field == "ID") return item.ID.ToString();
            if (field == "FileDirRef") return item.ID + ";#" + item.ParentList.RootFolderPath.TrimStart('/');
            object value = item[field];
            if (value is DateTime) return ((DateTime)value).ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
            return value == null ? "" : value.ToString();
        }

        private static IComparable SortKey(SPListItem item, string field)
        {
            if (field == "FileDirRef") return item.ParentList.RootFolderPath.ToLowerInvariant();
            object value = field == "ID" ? item.ID : item[field];
            double number;
            if (value is string && item.Fields.GetFieldByInternalName(field).Type == SPFieldType.Number
                && double.TryParse((string)value, NumberStyles.Any, CultureInfo.InvariantCulture, out number)) return number;
            if (value is IComparable && !(value is string)) return (IComparable)value;
            return value == null ? "" : value.ToString().ToLowerInvariant();
        }

        // Evaluates one CAML condition (And, Or, IsNull, IsNotNull, Eq, Neq, Gt, Geq, Lt, Leq, In).
        private static bool Matches(XElement condition, SPListItem item)
        {
            string op = condition.Name.LocalName;
            if (op == "And") return condition.Elements().All(c => Matches(c, item));
            if (op == "Or") return condition.Elements().Any(c => Matches(c, item));
            string field = (string)condition.Element("FieldRef").Attribute("Name");
            bool byId = string.Equals((string)condition.Element("FieldRef").Attribute("LookupId"), "TRUE", StringComparison.OrdinalIgnoreCase);
            List<string> values = FieldValues(item, field, byId);
            if (op == "IsNull") return values.Count == 0;
            if (op == "IsNotNull") return values.Count > 0;
            if (op == "In") return condition.Element("Values").Elements("Value").Any(v => values.Any(x => Compare(x, v) == 0));
            XElement value = condition.Element("Value");
            switch (op)
            {
                case "Eq": return values.Any(x => Compare(x, value) == 0);
                case "Neq": return !values.Any(x => Compare(x, value) == 0);
                case "Gt": return values.Any(x => Compare(x, value) > 0);
                case "Geq": return values.Any(x => Compare(x, value) >= 0);
                case "Lt": return values.Any(x => Compare(x, value) < 0);
                case "Leq": return values.Any(x => Compare(x, value) <= 0);
            }
            // Operators outside the list above, such as Contains, BeginsWith and
            // DateRangesOverlap, throw here, while SharePoint's CAML evaluates them.
            throw new SPException("Unsupported CAML element <" + op + ">.");
        }

        // The item's values for a condition: each lookup or user by its text (or its ID).
        private static List<string> FieldValues(SPListItem item, string field, bool byId)
        {
            if (field == "ID") return new List<string> { item.ID.ToString() };
            object value = item[field];
            if (value == null) return new List<string>();
            if (value is DateTime) return new List<string> { ((DateTime)value).ToString("s", CultureInfo.InvariantCulture) };
            SPFieldType type = item.Fields.GetFieldByInternalName(field).Type;
            if (type != SPFieldType.Lookup && type != SPFieldType.User) return new List<string> { value.ToString() };
            string[] parts = value.ToString().Split(new[] { ";#" }, StringSplitOptions.None);
            return Enumerable.Range(0, parts.Length / 2).Select(p => parts[2 * p + (byId ? 0 : 1)]).ToList();
        }

        // Compares an item's value with a CAML <Value>, by the value's Type. Dates compare by day
        // unless IncludeTimeValue is TRUE; <Today OffsetDays='n'/> is today's date moved n days.
        private static int Compare(string itemValue, XElement value)
        {
            string type = (string)value.Attribute("Type") ?? "Text";
            if (type == "DateTime")
            {
                XElement today = value.Element("Today");
                DateTime other = today != null
                    ? DateTime.Today.AddDays((int?)today.Attribute("OffsetDays") ?? 0)
                    : DateTime.Parse(value.Value, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal);
                DateTime mine = DateTime.Parse(itemValue, CultureInfo.InvariantCulture);
                if (!string.Equals((string)value.Attribute("IncludeTimeValue"), "TRUE", StringComparison.OrdinalIgnoreCase))
                {
                    mine = mine.Date;
                    other = other.Date;
                }
                return mine.CompareTo(other);
            }
            if (type == "Number" || type == "Integer" || type == "Counter")
                return double.Parse(itemValue, CultureInfo.InvariantCulture).CompareTo(double.Parse(value.Value, CultureInfo.InvariantCulture));
            return string.Compare(itemValue, value.Value, StringComparison.OrdinalIgnoreCase);
        }
    }
}
