/*
 * Plugin that handles a tcs_setactivestate record by switching the record named by tcs_entityname
 * and tcs_entityid to the business process in tcs_processid. It sends one request for each member
 * of the team in tcs_teamid and for the calling user. GetTeamMembers supplies the member list, and
 * each SetProcessRequest runs through a service created for that member. When a process is given,
 * the plugin throws after the loop.
 */
using Microsoft.Crm.Sdk.Messages;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Messages;
using Microsoft.Xrm.Sdk.Query;
using System;
using System.Collections.Generic;
using System.Linq;

namespace CydaRix.Dynamics.MimeTro.Plugins
{
    public class SetActiveProcessPlugin : IPlugin
    {
        /// <summary>
        /// Inner-joins systemuser to teammembership on systemuserid, filtered to the team, and
        /// returns entities carrying only their Id.
        /// </summary>
        protected List<Entity> GetTeamMembers(Guid teamId, IOrganizationService service)
        {
            var usersquery = new QueryExpression("systemuser");
            usersquery.ColumnSet = new ColumnSet("systemuserid");
            var teamMemberShipEntity = new LinkEntity("systemuser", "teammembership", "systemuserid", "systemuserid", JoinOperator.Inner);
            var teamCondition = new ConditionExpression("teamid", ConditionOperator.Equal, teamId);
            teamMemberShipEntity.LinkCriteria.AddCondition(teamCondition);
            usersquery.LinkEntities.Add(teamMemberShipEntity);
            return service.RetrieveMultiple(usersquery).Entities.ToList();
        }

        public void Execute(IServiceProvider serviceProvider)
        {
            ITracingService tracer = (ITracingService)serviceProvider.GetService(typeof(ITracingService));
            IPluginExecutionContext context = (IPluginExecutionContext)serviceProvider.GetService(typeof(IPluginExecutionContext));
            if (context.InputParameters.Contains("Target"))
            {
                Entity target = (Entity)context.InputParameters["Target"];
                if (target.LogicalName != "tcs_setactivestate") return;
                IOrganizationServiceFactory factory = (IOrganizationServiceFactory)serviceProvider.GetService(typeof(IOrganizationServiceFactory));
                IOrganizationService orgService = factory.CreateOrganizationService(context.UserId);

                List<Entity> team = null;
                if (target.Contains("tcs_teamid"))
                {
                    // The team, process and target ids are stored as GUID strings and parsed here.
                    team = GetTeamMembers(Guid.Parse((String)target["tcs_teamid"]), orgService);
                }

                if (team == null) team = new List<Entity>();
                // The caller is added only when not already a member, so nobody is sent the
                // request twice. For example, with team A and B, a call by A yields A and B, while
                // a call by C yields A, B and C.
                if (team.Find((Entity u) => { return u.Id == context.UserId; }) == null)
                    team.Add(new Entity("systemuser") { Id = context.UserId });

                EntityReference process = null;
                if (target.Contains("tcs_processid"))
                {
                    process = new EntityReference("workflow", Guid.Parse((String)target["tcs_processid"]));
                }

                // Without a process, no request is sent and nothing is thrown.
                if (process == null) return;

                var entityName = (String)target["tcs_entityname"];
                var entityId = Guid.Parse((String)target["tcs_entityid"]);
                foreach(var user in team)
                {
                    // Reassigning orgService makes each request run as that user.
                    orgService = factory.CreateOrganizationService(user.Id);
                    var setProcessRequest = new SetProcessRequest
                    {
                        NewProcess = process,
                        Target = new EntityReference(entityName, entityId)
                    };
                    orgService.Execute(setProcessRequest);
                }
                // Reached after every request has been executed, and it reports "done" to the
                // caller as a plugin error.
                throw new InvalidPluginExecutionException("done");
            }
        }
    }
}
