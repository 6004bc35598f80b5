/*
 * Reads one attribute of the workflow's primary record and outputs it as text. A lookup becomes
 * the referenced row's id, and any other value becomes its ToString form. Curly braces are removed
 * from the result, and a missing attribute outputs an empty string.
 */
using System.Activities;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Query;
using Microsoft.Xrm.Sdk.Workflow;

namespace CydaRix.Dynamics.MimeTro.Activities
{
    public class RecordIdActivity:CodeActivity
    {
        [RequiredArgument]
        [Input("Attribute Name")]
        public InArgument<string> attributeName { get; set; }
        
        [Output("RecordId")]
        public OutArgument<string> recordId { get; set; }

        protected override void Execute(CodeActivityContext executionContext)
        {
            // Get the context service.
            IWorkflowContext context = executionContext.GetExtension<IWorkflowContext>();
            IOrganizationServiceFactory factory = executionContext.GetExtension<IOrganizationServiceFactory>();
            IOrganizationService service = factory.CreateOrganizationService(context.UserId);

            var attributeName = this.attributeName.Get(executionContext);
            // Only the requested column is retrieved; if it is empty on the record, Contains is
            // false.
            var record = service.Retrieve(context.PrimaryEntityName, context.PrimaryEntityId, new ColumnSet(attributeName));
            var rid = "";
            if (record.Contains(attributeName))
            {
                if (record[attributeName] is EntityReference)
                {
                    rid = ((EntityReference) record[attributeName]).Id.ToString();
                }
                else
                {
                    rid = record[attributeName].ToString();
                }
            }
            // Braces are stripped, so a text value "{A}" is output as "A".
            executionContext.SetValue(recordId, rid.Replace("{", "").Replace("}", ""));

        }
    }
}
