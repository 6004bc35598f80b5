/*
 * Plugin that writes a tcs_trace record describing a request. For an entity target it records the
 * attributes as key=value pairs, for a reference target it records the reference, and for a fetch
 * query it separately records the FetchXML text. AttributeToString turns one attribute into text,
 * and Execute joins the results with semicolons into tcs_details. Traces are created through a
 * service running as the calling user.
 */
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Query;
using System;
using System.Collections.Generic;
using System.Text;

namespace CydaRix.Dynamics.MimeTro.Plugins
{
    public class AttributeSummaryPlugin : IPlugin
    {
        /// <summary>
        /// Formats one attribute as key=value. Money, option set and entity reference values are
        /// reduced to their amount, integer value or Id, so a reference loses its logical name, and
        /// null becomes the word null.
        /// </summary>
        public string AttributeToString(KeyValuePair<String, Object> a)
        {
            var ret = a.Key + "=";
            if (a.Value == null)
            {
                ret += "null";
            }
            else if (a.Value is string)
            {
                ret += (string)a.Value;
            }
            else if (a.Value is Money)
            {
                ret += ((Money)a.Value).Value;
            }
            else if (a.Value is bool)
            {
                ret += ((bool)a.Value).ToString();
            }
            else if (a.Value is double)
            {
                ret += ((double)a.Value).ToString();
            }
            else if (a.Value is float)
            {
                ret += ((float)a.Value).ToString();
            }
            else if (a.Value is decimal)
            {
                ret += ((decimal)a.Value).ToString();
            }
            else if (a.Value is OptionSetValue)
            {
                ret += ((OptionSetValue)a.Value).Value;
            }
            else if (a.Value is int)
            {
                ret += ((int)a.Value);
            }
            else if (a.Value is EntityReference)
            {
                ret += ((EntityReference)a.Value).Id;
            }
            else if (a.Value is Guid)
            {
                ret += ((Guid)a.Value);
            }
            else
                ret += a.Value.ToString();
            return ret;
        }



        public void Execute(IServiceProvider serviceProvider)
        {
            ITracingService tracer = (ITracingService)serviceProvider.GetService(typeof(ITracingService));
            IPluginExecutionContext context = (IPluginExecutionContext)serviceProvider.GetService(typeof(IPluginExecutionContext));
            IOrganizationServiceFactory factory = (IOrganizationServiceFactory)serviceProvider.GetService(typeof(IOrganizationServiceFactory));
            IOrganizationService orgService = factory.CreateOrganizationService(context.UserId);

            if (context.InputParameters.Contains("Target"))
            {
                if (context.InputParameters["Target"] is Entity)
                {
                    Entity target = (Entity)context.InputParameters["Target"];
                    // Targets that are themselves tcs_trace records are skipped, so creating a
                    // trace does not produce another trace if the step also fires for that entity.
                    if (target.LogicalName != "tcs_trace")
                    {
                        var sbuilder = new StringBuilder();
                        // Each attribute is followed by a semicolon. For example, name "A" and
                        // statuscode option 1 give "name=A;statuscode=1;".
                        foreach (var a in target.Attributes)
                        {
                            sbuilder.Append(AttributeToString(a)).Append(";");
                        }

                        var trace = new Entity("tcs_trace");
                        trace["tcs_details"] = sbuilder.ToString();
                        orgService.Create(trace);
                    }
                }
                else if (context.InputParameters["Target"] is EntityReference)
                {
                    EntityReference target = (EntityReference)context.InputParameters["Target"];
                    if (target.LogicalName != "tcs_trace")
                    {
                        var trace = new Entity("tcs_trace");
                        // Only the logical name and Id are known for a reference, so they are
                        // passed through the same formatter as one pair, giving the logical name,
                        // "=", the GUID and a semicolon.
                        trace["tcs_details"] = AttributeToString(new KeyValuePair<String, Object>(target.LogicalName, target.Id)) + ";";
                        orgService.Create(trace);
                    }
                }
            }

            // This is checked independently of Target, so a request carrying both creates two
            // traces. A QueryExpression query is not logged.
            if (context.InputParameters.Contains("Query"))
            {
                if (context.InputParameters["Query"] is FetchExpression)
                {
                    var trace = new Entity("tcs_trace");
                    trace["tcs_details"] = ((FetchExpression)context.InputParameters["Query"]).Query;
                    orgService.Create(trace);
                }
            }
        }
    }
}
