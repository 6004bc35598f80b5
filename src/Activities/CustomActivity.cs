/*
 * Runs a configurable lookup from a workflow step: it reads a configuration row, fills the row's
 * FetchXML template with values from the workflow's primary record, and runs the query. Depending
 * on the configured update direction, it copies an attribute from the first fetched row onto the
 * primary record, or copies an attribute from the primary record onto every fetched row. It can
 * also start a configured workflow for fetched rows. SetResultAttribute unwraps the source value,
 * and SetAttribute writes it, following dotted paths through lookups.
 */
using System;
using System.Activities;
using System.Collections.Generic;
using Microsoft.Crm.Sdk.Messages;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Query;
using Microsoft.Xrm.Sdk.Workflow;

namespace CydaRix.Dynamics.MimeTro.Activities
{
    public class CustomActivity:CodeActivity
    {
        /// <summary>
        /// Reference to the tcs_lookupconfig row holding the template, attribute names, update
        /// direction and optional workflow.
        /// </summary>
        [RequiredArgument]
        [Input("Lookup Configuration")]
        [ReferenceTarget("tcs_lookupconfig")]
        public InArgument<EntityReference> inputEntity { get; set; }

        /// <summary>
        /// Option set values of tcs_updatedirection; any value other than these two only runs the
        /// workflow per fetched row.
        /// </summary>
        private static int UPDATE_DIRECTION_ENTITY = 799840000;
        private static int UPDATE_DIRECTION_FETCH = 799840001;
        private static int UPDATE_DIRECTION_NONE = 0;

        /// <summary>
        /// Turns one attribute value into text and substitutes it for every "#key#" placeholder in
        /// the template. Types not listed below leave the value empty, so their placeholders become
        /// empty text.
        /// </summary>
        protected string ReplaceAttribute(KeyValuePair<string, Object> attribute, string fetchXml)
        {
            string value = "";
            if (attribute.Value is string)
            {
                value = (string)attribute.Value;
            }
            else if (attribute.Value is int)
            {
                value = ((int)attribute.Value).ToString();
            }
            else if (attribute.Value is decimal)
            {
                value = ((decimal)attribute.Value).ToString();
            }
            else if (attribute.Value is Money)
            {
                value = ((Money)attribute.Value).Value.ToString();
            }
            else if (attribute.Value is DateTime)
            {
                var date = (DateTime)attribute.Value;
                // The date is shifted to UTC before formatting, so a local time near midnight can
                // land on the neighbouring day; the short date format follows the current culture.
                date = date.ToUniversalTime();
                value = date.ToShortDateString();

            }
            else if (attribute.Value is Guid)
            {
                value = ((Guid)attribute.Value).ToString();
            }
            else if (attribute.Value is EntityReference)
            {
                value = ((EntityReference)attribute.Value).Id.ToString();
            }
            else if (attribute.Value is OptionSetValue)
            {
                value = ((OptionSetValue)attribute.Value).Value.ToString();
            }

            // HTML encoding escapes characters such as & and < so substituted text cannot break
            // the FetchXML markup.
            fetchXml = fetchXml.Replace("#" + attribute.Key + "#", System.Web.HttpUtility.HtmlEncode(value));
            return fetchXml;
        }

        /// <summary>
        /// Writes a value to an attribute, where a dotted name such as "parentaccountid.name" walks
        /// through a lookup to the referenced row.
        /// </summary>
        protected void SetAttribute(Entity target, String targetAttributeName, object value, IOrganizationService service)
        {
            var dotPos = targetAttributeName.IndexOf(".");
            // A name with no dot, or one starting with a dot, is written directly.
            if (dotPos > 0)
            {
                var attributeSuffix = targetAttributeName.Substring(dotPos + 1);
                var attributePrefix = targetAttributeName.Substring(0, dotPos);

                // The full row is fetched again because the passed entity may carry only an Id and
                // not the lookup value.
                target = service.Retrieve(target.LogicalName, target.Id, new ColumnSet(true));

                // If the prefix is missing or not a lookup, nothing is written and no error is
                // raised.
                if (target.Contains(attributePrefix) && target[attributePrefix] is EntityReference)
                {
                    var prefixEntityReference = target[attributePrefix] as EntityReference;
                    var subTarget = new Entity(prefixEntityReference.LogicalName, prefixEntityReference.Id);
                    // Recursion handles longer paths one segment at a time.
                    SetAttribute(subTarget, attributeSuffix, value, service);
                }

            }
            else
            {
                // Each write is its own Update call containing this attribute on the given entity.
                target[targetAttributeName] = value;
                service.Update(target);
            }
        }
        /// <summary>
        /// Copies one attribute of a fetched or primary row onto a target, wrapping any failure
        /// with the target attribute name. A missing or null source value writes null, which clears
        /// the target attribute.
        /// </summary>
        protected void SetResultAttribute( Entity target, String targetAttributeName, Entity source, String sourceAttributeName, IOrganizationService service)
        {
            try
            {

                if (source.Contains(sourceAttributeName) && source[sourceAttributeName] != null)
                {
                    var value = source[sourceAttributeName];

                    if (value is AliasedValue)
                    {
                        // Aliased values from linked entities can be nested, so they are unwrapped
                        // until a plain value remains.
                        while (value is AliasedValue)
                        {
                            value = ((AliasedValue)value).Value;
                        }
                        // An aliased Guid is written as a reference to the linked row it came from.
                        SetAttribute(target, targetAttributeName, value is Guid ? new EntityReference(((AliasedValue)source[sourceAttributeName]).EntityLogicalName, (Guid)value) : value, service);
                    }
                    else if (value is EntityReference)
                    {
                        

                        SetAttribute(target, targetAttributeName, value, service);
                    }
                    else if (value is Guid)
                    {
                        // A bare Guid, such as a row's primary key, is written as a reference to
                        // the source row itself.
                        SetAttribute(target, targetAttributeName, source.ToEntityReference(), service);
                    }
                    else
                        SetAttribute(target, targetAttributeName, value, service);
                }
                else
                    SetAttribute(target, targetAttributeName, null, service);
            }
            catch (Exception exc)
            {
                throw new InvalidPluginExecutionException("Error setting attribute value for " + targetAttributeName + ". " + exc.Message);
            }

        }

        /// <summary>
        /// Starts the configured workflow against the given row only when tcs_workflow is set on
        /// the configuration.
        /// </summary>
        protected void ExecuteWorkflow(Entity config, Entity e, IOrganizationService service)
        {
            if (config.Contains("tcs_workflow"))
            {
                ExecuteWorkflowRequest workflowRequest = new ExecuteWorkflowRequest
                {
                    WorkflowId = ((EntityReference)config["tcs_workflow"]).Id,
                    EntityId = e.Id
                };
                service.Execute(workflowRequest);
            }
        }

        /// <summary>
        /// Steps run in order: load the configuration, check its required fields, fill the
        /// template, then process the results.
        /// </summary>
        protected override void Execute(CodeActivityContext executionContext)
        {
            // Get the context service.
            IWorkflowContext context = executionContext.GetExtension<IWorkflowContext>();
            IOrganizationServiceFactory factory = executionContext.GetExtension<IOrganizationServiceFactory>();
            IOrganizationService service = factory.CreateOrganizationService(context.UserId);

            var configEntityReference = inputEntity.Get(executionContext);
            // With no configuration reference, the step ends without doing anything.
            if (configEntityReference == null)
                return;

            var configEntity = service.Retrieve(configEntityReference.LogicalName, configEntityReference.Id, new ColumnSet(true));


            //Configuration Attributes
            var fetchResultAttribute = configEntity.GetAttributeValue<String>("tcs_fetchresultattribute");
            var targetAttribute = configEntity.GetAttributeValue<String>("tcs_targetattribute");
            var fetchXmlInput = configEntity.GetAttributeValue<String>("tcs_fetchxml");


            // Each of the three text settings must be present before any query runs.
            if (fetchResultAttribute == null)
                throw new InvalidPluginExecutionException("Fetch resut attribute has not been provided!");
            if (targetAttribute == null)
                throw new InvalidPluginExecutionException("Entity attribute has not been provided!");
            if (fetchXmlInput == null)
                throw new InvalidPluginExecutionException("Fetch Xml has not been provided!");


            //FetchXml
            try
            {
                var primaryEntity = service.Retrieve(context.PrimaryEntityName, context.PrimaryEntityId,
                    new ColumnSet(true));
                // Every attribute of the primary record is substituted, so the template can
                // reference any of its columns by logical name.
                foreach (var attribute in primaryEntity.Attributes)
                {
                    fetchXmlInput = ReplaceAttribute(attribute, fetchXmlInput);
                }
                var query = new FetchExpression(fetchXmlInput);


                //Set update direction
                var updateDirection = UPDATE_DIRECTION_NONE;
                // Without an update direction, the default of 0 only runs the workflow for each
                // result.
                if (configEntity.Contains("tcs_updatedirection"))
                {
                    updateDirection = ((OptionSetValue)configEntity["tcs_updatedirection"]).Value;
                }


                foreach (var entity in service.RetrieveMultiple(query).Entities)
                {
                    //Depending on the update direction, the entity and fetch entity are differentiated and processed accordingly
                    if (updateDirection == UPDATE_DIRECTION_ENTITY)
                    {
                        // Entity direction copies the fetch result attribute of the row onto the
                        // target attribute of the primary record.
                        var targetEntity = new Entity(context.PrimaryEntityName);
                        targetEntity.Id = context.PrimaryEntityId;
                        SetResultAttribute(targetEntity, targetAttribute, entity, fetchResultAttribute, service);
                        ExecuteWorkflow(configEntity, entity, service);
                        // Only the first fetched row is used in this direction.
                        break;
                    }
                    else if (updateDirection == UPDATE_DIRECTION_FETCH)
                    {
                        var targetEntity = new Entity(entity.LogicalName);
                        targetEntity.Id = entity.Id;
                        // Fetch direction swaps the roles: the primary record's target attribute
                        // is written into the fetch result attribute of each fetched row.
                        SetResultAttribute(targetEntity, fetchResultAttribute, primaryEntity, targetAttribute, service);
                        ExecuteWorkflow(configEntity, entity, service);
                    }
                    else
                        ExecuteWorkflow(configEntity, entity, service);
                }
            }
            catch (Exception e)
            {
                // Any failure is rethrown as a plugin error carrying only the original message.
                throw new InvalidPluginExecutionException(e.Message);
            }
        }
    }
}
