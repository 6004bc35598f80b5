/*
 * Plugin on tcs_quickfind records that keeps tcs_name unique and keeps the RetrieveMultiple step
 * of RetrieveMultipleQuickFindPlugin registered on the entity named by tcs_name. It reads images
 * named PreImage and PostImage and rejects a name already used by another record. It then
 * unregisters the step for the old name and registers it for the new one through
 * Common.RegisterStep.
 */
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Query;
using System;
using System.Linq;

namespace CydaRix.Dynamics.MimeTro.Plugins
{
    public class QuickFindUniqueNamePlugin : IPlugin
    {
        public void Execute(IServiceProvider serviceProvider)
        {
            ITracingService tracer = (ITracingService)serviceProvider.GetService(typeof(ITracingService));
            IPluginExecutionContext context = (IPluginExecutionContext)serviceProvider.GetService(typeof(IPluginExecutionContext));
            IOrganizationServiceFactory factory = (IOrganizationServiceFactory)serviceProvider.GetService(typeof(IOrganizationServiceFactory));
            IOrganizationService orgService = factory.CreateOrganizationService(context.UserId);
            Entity postImage = null;
            Entity preImage = null;

            if (context.PostEntityImages.Contains("PostImage"))
            {
                postImage = context.PostEntityImages["PostImage"];
            }
            if (context.PreEntityImages.Contains("PreImage"))
            {
                preImage = context.PreEntityImages["PreImage"];
            }

            // For every message except Delete, the check reads tcs_name and the Id from the post
            // image, so that image has to be registered for those messages.
            if (context.MessageName != "Delete")
            {
                var query = new QueryExpression("tcs_quickfind");
                var condition1 = new ConditionExpression();
                condition1.AttributeName = "tcs_name";
                condition1.Operator = ConditionOperator.Equal;
                condition1.Values.Add((String)postImage["tcs_name"]);

                var condition2 = new ConditionExpression();
                condition2.AttributeName = "tcs_quickfindid";
                condition2.Operator = ConditionOperator.NotEqual;
                // Excluding the record's own Id lets an update that keeps its name pass the check.
                condition2.Values.Add(postImage.Id);

                var filter = new FilterExpression();
                filter.Conditions.Add(condition1);
                filter.Conditions.Add(condition2);

                query.Criteria.AddFilter(filter);

                if (orgService.RetrieveMultiple(query).Entities.FirstOrDefault() != null)
                {
                    throw new InvalidPluginExecutionException("Cannot define multiple quick find queries for the same entity!");
                }
            }

            //unregister
            if (context.MessageName == "Delete" || (preImage != null && (postImage == null || (String)preImage["tcs_name"] != (String)postImage["tcs_name"])))
            {
                // This runs on Delete, on a name change, or when there is no post image. The old
                // name from the pre image selects the entity whose step is removed; for example,
                // renaming account to contact removes the account step here.
                Common.RegisterStep(orgService, "RetrieveMultiple", (String)preImage["tcs_name"], 20, "CydaRix.Dynamics.MimeTro.Plugins.RetrieveMultipleQuickFindPlugin", true);
            }

            //register
            if (context.MessageName != "Delete" && postImage != null && (preImage == null || (String)preImage["tcs_name"] != (String)postImage["tcs_name"]))
            {
                // This runs on create, where there is no pre image, or on rename, and registers
                // the step on the new entity, such as contact in the rename example.
                Common.RegisterStep(orgService, "RetrieveMultiple", (String)postImage["tcs_name"], 20, "CydaRix.Dynamics.MimeTro.Plugins.RetrieveMultipleQuickFindPlugin", false);
            }
        }
    }
}
