/*
 * Creates or deletes the processing step that binds a registered plugin type to a message on one
 * entity. It resolves, in order, the plugin type by type name, the message by name, the entity's
 * object type code from metadata, the message filter for that message and code, and finally an
 * existing step matching stage, type, message and filter. Each lookup keeps only the first match.
 * Repeating a call with the same arguments changes nothing the second time, since a step is
 * created only when none exists and deleted only when one does.
 */
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Messages;
using Microsoft.Xrm.Sdk.Query;
using System.Linq;

namespace CydaRix.Dynamics.MimeTro
{
    public class Common
    {
        public static void RegisterStep(IOrganizationService orgService, string message, string logicalName, int stage,
            string pluginName, bool unregister)
        {
            var pluginTypeQuery = new QueryByAttribute();
            pluginTypeQuery.EntityName = "plugintype";
            pluginTypeQuery.AddAttributeValue("typename", pluginName);
            pluginTypeQuery.ColumnSet = new ColumnSet(true);
            var pluginType = orgService.RetrieveMultiple(pluginTypeQuery).Entities.FirstOrDefault();

            var messageTypeQuery = new QueryByAttribute();
            messageTypeQuery.EntityName = "sdkmessage";
            messageTypeQuery.AddAttributeValue("name", message);
            messageTypeQuery.ColumnSet = new ColumnSet(true);
            var sdkMessage = orgService.RetrieveMultiple(messageTypeQuery).Entities.FirstOrDefault();

            var retrieveEntityRequest = new RetrieveEntityRequest();
            retrieveEntityRequest.LogicalName = logicalName;
            retrieveEntityRequest.EntityFilters = Microsoft.Xrm.Sdk.Metadata.EntityFilters.Entity;

            var retrieveEntityResponse = (RetrieveEntityResponse)orgService.Execute(retrieveEntityRequest);

            var filterQuery = new QueryByAttribute();
            filterQuery.EntityName = "sdkmessagefilter";
            filterQuery.AddAttributeValue("sdkmessageid", sdkMessage.Id);
            // Message filters are keyed by the numeric object type code, which is why the entity
            // metadata is fetched before this query.
            filterQuery.AddAttributeValue("primaryobjecttypecode", retrieveEntityResponse.EntityMetadata.ObjectTypeCode);
            filterQuery.ColumnSet = new ColumnSet(true);
            var messageFilter = orgService.RetrieveMultiple(filterQuery).Entities.FirstOrDefault();

            var pluginStepQuery = new QueryByAttribute();
            pluginStepQuery.EntityName = "sdkmessageprocessingstep";
            pluginStepQuery.AddAttributeValue("stage", stage);
            pluginStepQuery.AddAttributeValue("plugintypeid", pluginType.Id);
            pluginStepQuery.AddAttributeValue("sdkmessageid", sdkMessage.Id);
            pluginStepQuery.AddAttributeValue("sdkmessagefilterid", messageFilter.Id);
            pluginStepQuery.ColumnSet = new ColumnSet(true);
            var pluginStep = orgService.RetrieveMultiple(pluginStepQuery).Entities.FirstOrDefault();

            if (pluginStep == null && !unregister)
            {
                pluginStep = new Entity("sdkmessageprocessingstep");
                // The step name combines the inputs. For example, plugin type P, message
                // RetrieveMultiple and entity account give "P: RetrieveMultiple of account".
                pluginStep["name"] = pluginName + ": " + message + " of " + logicalName;
                pluginStep["sdkmessagefilterid"] = messageFilter.ToEntityReference();
                pluginStep["sdkmessageid"] = sdkMessage.ToEntityReference();
                pluginStep["stage"] = new OptionSetValue(stage);
                pluginStep["rank"] = 1;
                pluginStep["mode"] = new OptionSetValue(0);
                pluginStep["plugintypeid"] = pluginType.ToEntityReference();
                orgService.Create(pluginStep);
            }
            else if (pluginStep != null && unregister)
            {
                // Reached only when unregistering and a matching step exists. Unregistering with
                // no step, or registering when one already exists, does nothing.
                orgService.Delete(pluginStep.LogicalName, pluginStep.Id);
            }
        }
    }
}
