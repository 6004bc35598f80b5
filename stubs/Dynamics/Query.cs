// Stand-in for the Dynamics 365 server (see Organization.cs): its queries. QueryByAttribute and
// FetchXML are read into a QueryExpression, which is run on the rows in memory.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Query;

namespace Dynamics
{
    internal static class Query
    {
        /// <summary>
        /// Only these five FetchXML operators are known here, and any other makes ReadFilter throw
        /// KeyNotFoundException. The real server accepts many more, such as in and between.
        /// </summary>
        private static readonly Dictionary<string, ConditionOperator> Operators = new Dictionary<string, ConditionOperator>
        {
            ["eq"] = ConditionOperator.Equal,
            ["ne"] = ConditionOperator.NotEqual,
            ["like"] = ConditionOperator.Like,
            ["null"] = ConditionOperator.Null,
            ["not-null"] = ConditionOperator.NotNull
        };

        internal static QueryExpression Parse(QueryBase query)
        {
            switch (query)
            {
                case QueryExpression expression:
                    return expression;
                case QueryByAttribute byAttribute:
                    var parsed = new QueryExpression(byAttribute.EntityName) { ColumnSet = byAttribute.ColumnSet ?? new ColumnSet() };
                    for (var i = 0; i < byAttribute.Attributes.Count; i++)
                    {
                        parsed.Criteria.AddCondition(byAttribute.Attributes[i], ConditionOperator.Equal, byAttribute.Values[i]);
                    }
                    return parsed;
                case FetchExpression fetch:
                    var fetchElement = XElement.Parse(fetch.Query);
                    var entity = fetchElement.Element("entity");
                    var read = new QueryExpression((string)entity.Attribute("name")) { Distinct = (bool?)fetchElement.Attribute("distinct") ?? false };
                    ReadFetchXml(entity, read.EntityName, read.ColumnSet, read.Criteria, read.LinkEntities);
                    return read;
                default:
                    throw new NotSupportedException(query.GetType().Name);
            }
        }

        private static void ReadFetchXml(XElement element, string logicalName, ColumnSet columns, FilterExpression criteria, DataCollection<LinkEntity> links)
        {
            columns.AllColumns = element.Element("all-attributes") != null;
            columns.AddColumns(element.Elements("attribute").Select(a => (string)a.Attribute("name")).ToArray());
            foreach (var filter in element.Elements("filter"))
            {
                criteria.AddFilter(ReadFilter(filter));
            }
            foreach (var linkElement in element.Elements("link-entity"))
            {
                // FetchXML's "from" is the linked entity's attribute, "to" the parent's.
                var link = new LinkEntity(logicalName, (string)linkElement.Attribute("name"), (string)linkElement.Attribute("to"), (string)linkElement.Attribute("from"),
                    (string)linkElement.Attribute("link-type") == "outer" ? JoinOperator.LeftOuter : JoinOperator.Inner);
                link.EntityAlias = (string)linkElement.Attribute("alias");
                ReadFetchXml(linkElement, link.LinkToEntityName, link.Columns, link.LinkCriteria, link.LinkEntities);
                links.Add(link);
            }
        }

        private static FilterExpression ReadFilter(XElement element)
        {
            var filter = new FilterExpression((string)element.Attribute("type") == "or" ? LogicalOperator.Or : LogicalOperator.And);
            filter.IsQuickFindFilter = (bool?)element.Attribute("isquickfindfields") ?? false;
            foreach (var condition in element.Elements("condition"))
            {
                var value = (string)condition.Attribute("value");
                filter.AddCondition((string)condition.Attribute("attribute"), Operators[(string)condition.Attribute("operator")], value == null ? new object[0] : new object[] { value });
            }
            foreach (var child in element.Elements("filter"))
            {
                filter.AddFilter(ReadFilter(child));
            }
            return filter;
        }

        internal static string ToFetchXml(QueryExpression query)
        {
            var entity = WriteFetchXml(new XElement("entity", new XAttribute("name", query.EntityName)), query.ColumnSet, query.Criteria, query.LinkEntities);
            return new XElement("fetch", new XAttribute("distinct", query.Distinct), entity).ToString(SaveOptions.DisableFormatting);
        }

        private static XElement WriteFetchXml(XElement element, ColumnSet columns, FilterExpression criteria, DataCollection<LinkEntity> links)
        {
            element.Add(columns.AllColumns ? new XElement("all-attributes") : (object)columns.Columns.Select(c => new XElement("attribute", new XAttribute("name", c))));
            element.Add(WriteFilter(criteria));
            foreach (var link in links)
            {
                var linkElement = new XElement("link-entity", new XAttribute("name", link.LinkToEntityName), new XAttribute("from", link.LinkToAttributeName),
                    new XAttribute("to", link.LinkFromAttributeName), link.EntityAlias == null ? null : new XAttribute("alias", link.EntityAlias),
                    new XAttribute("link-type", link.JoinOperator == JoinOperator.LeftOuter ? "outer" : "inner"));
                element.Add(WriteFetchXml(linkElement, link.Columns, link.LinkCriteria, link.LinkEntities));
            }
            return element;
        }

        private static XElement WriteFilter(FilterExpression filter)
        {
            if (filter.Conditions.Count == 0 && filter.Filters.Count == 0)
            {
                return null;
            }
            // Only the first value of a condition is written here. The real conversion writes each
            // value of a multi-value condition as its own value element.
            return new XElement("filter", new XAttribute("type", filter.FilterOperator == LogicalOperator.Or ? "or" : "and"),
                filter.IsQuickFindFilter ? new XAttribute("isquickfindfields", true) : null,
                filter.Conditions.Select(c => new XElement("condition", new XAttribute("attribute", c.AttributeName),
                    new XAttribute("operator", Operators.First(o => o.Value == c.Operator).Key),
                    c.Values.Count > 0 ? new XAttribute("value", Text(c.Values[0])) : null)),
                filter.Filters.Select(WriteFilter));
        }

        internal static EntityCollection Run(Organization organization, QueryBase queryBase)
        {
            // Sorting, paging, top count and aggregates are never read, in FetchXML or in a
            // QueryExpression, so results keep the order the rows were stored in; the real server
            // applies them. A query on an entity with no rows, known or not, gives an empty
            // collection, while the real server rejects an unknown entity.
            var query = Parse(queryBase);
            var result = new EntityCollection { EntityName = query.EntityName };
            foreach (var row in organization.Rows.Values.Where(r => r.LogicalName == query.EntityName && Matches(query.Criteria, r)).ToList())
            {
                foreach (var joined in Join(organization, row, query.LinkEntities, Organization.Copy(row, query.ColumnSet)))
                {
                    if (!query.Distinct || !result.Entities.Any(e => Same(e, joined)))
                    {
                        result.Entities.Add(joined);
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Each combination of the row with the rows its link-entities join, their columns as
        /// AliasedValue under "alias.attribute".
        /// </summary>
        private static List<Entity> Join(Organization organization, Entity row, IEnumerable<LinkEntity> links, Entity partial)
        {
            var results = new List<Entity> { partial };
            foreach (var link in links)
            {
                var matches = organization.Rows.Values.Where(r => r.LogicalName == link.LinkToEntityName
                    && Text(r.GetAttributeValue<object>(link.LinkToAttributeName)) is string key
                    && string.Equals(key, Text(row.GetAttributeValue<object>(link.LinkFromAttributeName)), StringComparison.OrdinalIgnoreCase)
                    && Matches(link.LinkCriteria, r)).ToList();
                if (matches.Count == 0 && link.JoinOperator == JoinOperator.LeftOuter)
                {
                    continue;
                }
                results = results.SelectMany(result => matches.SelectMany(match =>
                {
                    var joined = Organization.Copy(result, null);
                    foreach (var column in Organization.Copy(match, link.Columns).Attributes)
                    {
                        joined[(link.EntityAlias ?? link.LinkToEntityName) + "." + column.Key] = new AliasedValue(link.LinkToEntityName, column.Key, column.Value);
                    }
                    return Join(organization, match, link.LinkEntities, joined);
                })).ToList();
            }
            return results;
        }

        private static bool Same(Entity first, Entity second)
        {
            return first.Id == second.Id && first.Attributes.Count == second.Attributes.Count
                && first.Attributes.All(a => second.Contains(a.Key) && Text(a.Value) == Text(second[a.Key]));
        }

        private static bool Matches(FilterExpression filter, Entity row)
        {
            var results = filter.Conditions.Select(c => Matches(c, row)).Concat(filter.Filters.Select(f => Matches(f, row))).ToList();
            return filter.FilterOperator == LogicalOperator.Or && results.Count > 0 ? results.Contains(true) : !results.Contains(false);
        }

        private static bool Matches(ConditionExpression condition, Entity row)
        {
            var value = Text(row.GetAttributeValue<object>(condition.AttributeName));
            var wanted = condition.Values.Count > 0 ? Text(condition.Values[0]) : null;
            switch (condition.Operator)
            {
                case ConditionOperator.Null:
                    return value == null;
                case ConditionOperator.NotNull:
                    return value != null;
                case ConditionOperator.Equal:
                    return value != null && string.Equals(value, wanted, StringComparison.OrdinalIgnoreCase);
                case ConditionOperator.NotEqual:
                    return value != null && !string.Equals(value, wanted, StringComparison.OrdinalIgnoreCase);
                case ConditionOperator.Like:
                    // Only % is a wildcard here, and _ and brackets match themselves, whereas in
                    // the real LIKE _ stands for any one character. For example, con% becomes
                    // ^con.*$, which matches Contoso and CON-7 regardless of case.
                    return value != null && Regex.IsMatch(value, "^" + Regex.Escape(wanted).Replace("%", ".*") + "$", RegexOptions.IgnoreCase | RegexOptions.Singleline);
                default:
                    throw new NotSupportedException(condition.Operator.ToString());
            }
        }

        /// <summary>
        /// A value as the server compares it: an option set, a reference or money by its value,
        /// Guids and numbers by their text.
        /// </summary>
        private static string Text(object value)
        {
            switch (value)
            {
                case null:
                    return null;
                case AliasedValue aliased:
                    return Text(aliased.Value);
                case OptionSetValue option:
                    return Text(option.Value);
                case EntityReference reference:
                    return Text(reference.Id);
                case Money money:
                    return Text(money.Value);
                default:
                    var text = Convert.ToString(value, CultureInfo.InvariantCulture);
                    return Guid.TryParse(text, out var id) ? id.ToString() : text;
            }
        }
    }
}
