/*
 * Reports whether a user belongs to a team. It queries the team by id, joined to teammembership
 * and filtered on the user's id. The step outputs true when at least one row comes back.
 */
using System;
using System.Activities;
using System.Linq;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Query;
using Microsoft.Xrm.Sdk.Workflow;

namespace CydaRix.Dynamics.MimeTro.Activities
{
    public class IsTeamMemberActivity:CodeActivity
    {
        [RequiredArgument]
        [Input("Team")]
        [ReferenceTarget("team")]
        public InArgument<EntityReference> team { get; set; }

        [RequiredArgument]
        [Input("User")]
        [ReferenceTarget("systemuser")]
        public InArgument<EntityReference> user { get; set; }

        [Output("Is Member")]
        public OutArgument<Boolean> isMember { get; set; }



        protected override void Execute(CodeActivityContext executionContext)
        {
            // Get the context service.
            IWorkflowContext context = executionContext.GetExtension<IWorkflowContext>();
            IOrganizationServiceFactory factory = executionContext.GetExtension<IOrganizationServiceFactory>();
            IOrganizationService service = factory.CreateOrganizationService(context.UserId);

            var team = this.team.Get(executionContext);
            var user = this.user.Get(executionContext);

            var query = new QueryExpression("team");
            query.ColumnSet = new ColumnSet(true);
            query.Criteria.AddCondition(new ConditionExpression("teamid", ConditionOperator.Equal, team.Id));
            // The link joins team to teammembership on teamid, so a team row is returned only if a
            // membership for the user exists.
            var link = query.AddLink("teammembership", "teamid", "teamid");
            link.LinkCriteria.AddCondition(new ConditionExpression("systemuserid", ConditionOperator.Equal, user.Id));

            // Only the existence of a row matters; no returned column is read.
            var result = service.RetrieveMultiple(query).Entities.FirstOrDefault();


            isMember.Set(executionContext, result != null);
            
        }
    }
}
