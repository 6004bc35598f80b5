/*
 * RetrieveMultiple plugin that rewrites a quick find query using FetchXML stored in the
 * tcs_quickfind record whose tcs_name equals the queried entity. A QueryExpression is first
 * converted to FetchXML by the platform. The search keyword is then cut out of the quick find
 * condition, and the stored XML, with its #keyword# placeholder filled in, replaces the filters
 * and links of the incoming query. RemoveTag performs the string-level stripping on both sides.
 */
using Microsoft.Crm.Sdk.Messages;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Query;
using System;
using System.Linq;

namespace CydaRix.Dynamics.MimeTro.Plugins
{
    public class RetrieveMultipleQuickFindPlugin : IPlugin
    {
        /// <summary>
        /// Removes each element from openingTag through its matching closingTag, counting nested
        /// openings so that a nested element goes together with its parent. The loop repeats while
        /// the opening tag is still found past the first character.
        /// </summary>
        public string RemoveTag(string str, string openingTag, string closingTag)
        {
            for (int start = str.IndexOf(openingTag); start > 0; start = str.IndexOf(openingTag))
            {
                int depth = 1;
                int end = start;
                while (depth > 0)
                {
                    var nextClosingPosition = str.IndexOf(closingTag, end + 1);
                    var nextOpenningPosition = str.IndexOf(openingTag, end + 1);
                    // An opening found before the next closing means nesting, so depth grows and
                    // the scan moves to that opening. Otherwise the scan jumps to the closing and
                    // depth falls.
                    if (nextClosingPosition > nextOpenningPosition && nextOpenningPosition > -1)
                    {
                        depth++;
                        end = nextOpenningPosition;
                    }
                    else
                    {
                        end = nextClosingPosition;
                        depth--;
                    }
                }
                // The cut runs through the next > after the closing tag. For example, with "/>"
                // that is the > of "/>" itself, so <attribute name="a" /> disappears whole.
                int closeIndex = str.IndexOf(">", end + 1);
                str = str.Substring(0, start) + str.Substring(closeIndex + 1);
            }
            return str;
        }

        public void Execute(IServiceProvider serviceProvider)
        {
            ITracingService tracer = (ITracingService)serviceProvider.GetService(typeof(ITracingService));
            IPluginExecutionContext context = (IPluginExecutionContext)serviceProvider.GetService(typeof(IPluginExecutionContext));

            if (context.InputParameters.Contains("Query"))
            {
                IOrganizationServiceFactory factory = (IOrganizationServiceFactory)serviceProvider.GetService(typeof(IOrganizationServiceFactory));
                IOrganizationService orgService = factory.CreateOrganizationService(context.UserId);

                FetchExpression fetchQuery = null;

                if (context.InputParameters["Query"] is QueryExpression)
                {
                    QueryExpression query = (QueryExpression)context.InputParameters["Query"];

                    QueryExpressionToFetchXmlRequest xmlReq = new QueryExpressionToFetchXmlRequest()
                    {
                        Query = query
                    };
                    var xmlRes = (QueryExpressionToFetchXmlResponse)orgService.Execute(xmlReq);
                    
                    fetchQuery = new FetchExpression(xmlRes.FetchXml);
                }

                if (context.InputParameters["Query"] is FetchExpression)
                {
                    fetchQuery = (FetchExpression)context.InputParameters["Query"];
                }

                // Any other query, such as a query by attribute, is no quick find and runs unchanged.
                if (fetchQuery == null)
                    return;

                var start = fetchQuery.Query.IndexOf("isquickfindfields=\"true\"");

                // The keyword is read from the value attribute after the flag. For value="abc%" />
                // with value= at index 0, the /> is at 13, so Substring(6, 13 - 0 - 7) takes
                // "abc%", and dropping the quotes leaves abc%.
                if (start > 0)
                {
                    //first find value attribute
                    start = fetchQuery.Query.IndexOf("value=", start);
                    //now find /> following
                    int end = fetchQuery.Query.IndexOf("/>", start);
                    //extract value
                    string keyword = fetchQuery.Query.Substring(start + 6, end - start - 7).Replace("\"", "");
                    //now check if there is a quickfind output for this entity
                    var quickFindQuery = new QueryExpression("tcs_quickfind");
                    var condition = new ConditionExpression();
                    condition.AttributeName = "tcs_name";
                    condition.Operator = ConditionOperator.Equal;
                    condition.Values.Add(context.PrimaryEntityName);
                    var filter = new FilterExpression();
                    filter.Conditions.Add(condition);

                    quickFindQuery.Criteria.AddFilter(filter);
                    quickFindQuery.ColumnSet = new ColumnSet(true);
                    var quickFindResult = orgService.RetrieveMultiple(quickFindQuery).Entities.FirstOrDefault();

                    if (quickFindResult != null && quickFindResult.Contains("tcs_fetchxml"))
                    {
                        //get xml
                        string quickFind = (string)quickFindResult["tcs_fetchxml"];

                        //order, attributes and all-attributes shows more entities than necessary -> remove
                        quickFind = RemoveTag(quickFind, "<attribute", "/>");
                        quickFind = RemoveTag(quickFind, "<all-attributes", "/>");
                        quickFind = RemoveTag(quickFind, "<order", "/>");

                        // Everything up to the end of the stored entity's opening tag is dropped,
                        // leaving that entity's remaining children and the closing tags after
                        // them.
                        start = quickFind.IndexOf("<entity");
                        start = quickFind.IndexOf(">", start);

                        quickFind = quickFind.Substring(start + 1);
                        //inject it into query
                        //we set distinct & remove filters and link-entities -> this would result into same problem as order, attributes and all-attributes
                        var query = fetchQuery.Query.Replace("distinct=\"false\"", "distinct=\"true\"");
                        query = RemoveTag(query, "<link-entity", "/link-entity>");
                        query = RemoveTag(query, "<filter", "/filter>");

                        // The incoming query is cut just before its </entity. Its fetch and entity
                        // headers plus any leftover attribute and order elements are kept, and the
                        // stored conditions and closing tags are appended after them.
                        start = query.IndexOf("</entity");
                        quickFind = quickFind.Replace("#keyword#", keyword);
                        quickFind = query.Substring(0, start) + quickFind;

                        fetchQuery.Query = quickFind;
                        // Replacing the Query input parameter passes the rewritten query on
                        // through the rest of the request pipeline.
                        context.InputParameters["Query"] = fetchQuery;
                    }

                }
            }
        }
    }
}
