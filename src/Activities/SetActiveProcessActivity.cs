/*
 * Records a request to set the active process for the workflow's primary record. It creates a
 * tcs_setactivestate row holding the process id, the optional team id, and the record's id and
 * entity name, all stored as text. Creation reporting an error with the exact message "done" is
 * treated as success.
 */
using System;
using System.Activities;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Workflow;

namespace CydaRix.Dynamics.MimeTro.Activities
{
    public class SetActiveProcessActivity : CodeActivity
    {
        [RequiredArgument]
        [Input("Process")]
        [ReferenceTarget("workflow")]
        public InArgument<EntityReference> Process { get; set; }

        [Input("Team")]
        [ReferenceTarget("team")]
        public InArgument<EntityReference> Team { get; set; }

        protected override void Execute(CodeActivityContext executionContext)
        {
            // Get the context service.
            IWorkflowContext context = executionContext.GetExtension<IWorkflowContext>();
            IOrganizationServiceFactory factory = executionContext.GetExtension<IOrganizationServiceFactory>();
            IOrganizationService service = factory.CreateOrganizationService(context.UserId);

            var process = Process.Get(executionContext);
            // The Team argument is optional, so it is read only when the property is set.
            var team = Team != null ? Team.Get(executionContext) : null;
            var activeState = new Entity("tcs_setactivestate");
            activeState["tcs_processid"] = process.Id.ToString();
            if (team != null)
                activeState["tcs_teamid"] = team.Id.ToString();
            activeState["tcs_entityid"] = context.PrimaryEntityId.ToString();
            activeState["tcs_entityname"] = context.PrimaryEntityName;
            try
            {
                service.Create(activeState);
            }
            catch (Exception ex) {
                //the only expected exception has the message "done",
                //anything else should be thrown
                if (ex.Message != "done")
                {
                    // Any other error is rethrown with its original stack trace.
                    throw;
                }
            }

        }
    }
}
