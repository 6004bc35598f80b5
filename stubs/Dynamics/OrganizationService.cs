// Stand-in for the Dynamics 365 server (see Organization.cs): the organization service of one
// user, on the rows of the organization, through its event pipeline.
using System;
using Microsoft.Crm.Sdk.Messages;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Messages;
using Microsoft.Xrm.Sdk.Metadata;
using Microsoft.Xrm.Sdk.Query;

namespace Dynamics
{
    public class OrganizationService : IOrganizationService
    {
        private readonly Organization organization;
        private readonly Guid userId;

        public OrganizationService(Organization organization, Guid userId)
        {
            this.organization = organization;
            this.userId = userId;
        }

        private ExecutionContext Context(string message, string logicalName, Guid id)
        {
            return new ExecutionContext
            {
                MessageName = message,
                PrimaryEntityName = logicalName,
                PrimaryEntityId = id,
                UserId = userId,
                InitiatingUserId = userId,
                Depth = organization.Depth + 1
            };
        }

        /// <summary>
        /// An id that is already in use overwrites that row here. The real server rejects a
        /// duplicate key.
        /// </summary>
        public Guid Create(Entity entity)
        {
            var target = Organization.Copy(entity, null);
            if (target.Id == Guid.Empty)
            {
                target.Id = Guid.NewGuid();
            }
            var context = Context("Create", target.LogicalName, target.Id);
            context.InputParameters["Target"] = target;
            organization.Pipe(context, null, () => organization.Insert(target));
            return target.Id;
        }

        /// <summary>
        /// Retrieve reads the row directly, so no step registered on Retrieve runs. The real server
        /// sends Retrieve through the pipeline.
        /// </summary>
        public Entity Retrieve(string entityName, Guid id, ColumnSet columnSet)
        {
            return Organization.Copy(organization.Row(entityName, id), columnSet);
        }

        public void Update(Entity entity)
        {
            var before = organization.Row(entity.LogicalName, entity.Id);
            var target = Organization.Copy(entity, null);
            var context = Context("Update", target.LogicalName, target.Id);
            context.InputParameters["Target"] = target;
            organization.Pipe(context, before, () =>
            {
                var after = Organization.Copy(before, null);
                foreach (var attribute in target.Attributes)
                {
                    after[attribute.Key] = attribute.Value;
                }
                return organization.Insert(after);
            });
        }

        public void Delete(string entityName, Guid id)
        {
            var before = organization.Row(entityName, id);
            var context = Context("Delete", entityName, id);
            context.InputParameters["Target"] = new EntityReference(entityName, id);
            organization.Pipe(context, before, () => organization.Rows.Remove(id));
        }

        public EntityCollection RetrieveMultiple(QueryBase query)
        {
            var context = Context("RetrieveMultiple", Query.Parse(query).EntityName, Guid.Empty);
            context.InputParameters["Query"] = query;
            return (EntityCollection)organization.Pipe(context, null, () => Query.Run(organization, (QueryBase)context.InputParameters["Query"]));
        }

        /// <summary>
        /// Only four request types are handled here, and any other throws NotSupportedException.
        /// The real service accepts many more.
        /// </summary>
        public OrganizationResponse Execute(OrganizationRequest request)
        {
            switch (request)
            {
                case RetrieveEntityRequest retrieveEntity:
                    var metadata = new EntityMetadata { LogicalName = retrieveEntity.LogicalName };
                    typeof(EntityMetadata).GetProperty("ObjectTypeCode").SetValue(metadata, organization.TypeCodes[retrieveEntity.LogicalName]);
                    return new RetrieveEntityResponse { Results = { ["EntityMetadata"] = metadata } };
                case QueryExpressionToFetchXmlRequest toFetchXml:
                    return new QueryExpressionToFetchXmlResponse { Results = { ["FetchXml"] = Query.ToFetchXml((QueryExpression)toFetchXml.Query) } };
                // The stub only stores an asyncoperation row and nothing runs the workflow, unlike
                // the real server's asynchronous service.
                case ExecuteWorkflowRequest executeWorkflow:
                    var operation = new Entity("asyncoperation");
                    operation["workflowactivationid"] = new EntityReference("workflow", executeWorkflow.WorkflowId);
                    operation["regardingobjectid"] = organization.Rows[executeWorkflow.EntityId].ToEntityReference();
                    return new ExecuteWorkflowResponse { Results = { ["Id"] = Create(operation) } };
                case SetProcessRequest setProcess:
                    organization.Row(setProcess.Target.LogicalName, setProcess.Target.Id);
                    organization.ActiveProcesses[(userId, setProcess.Target.Id)] = setProcess.NewProcess;
                    return new SetProcessResponse();
                default:
                    throw new NotSupportedException(request.RequestName);
            }
        }

        /// <summary>
        /// Associate and Disassociate always throw here, where the real service links or unlinks
        /// the records.
        /// </summary>
        public void Associate(string entityName, Guid entityId, Relationship relationship, EntityReferenceCollection relatedEntities)
        {
            throw new NotSupportedException();
        }

        public void Disassociate(string entityName, Guid entityId, Relationship relationship, EntityReferenceCollection relatedEntities)
        {
            throw new NotSupportedException();
        }
    }
}
