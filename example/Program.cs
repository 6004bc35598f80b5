// The start: does on the stand-in server (stubs/Dynamics) and workflow runtime
// (stubs/System.Activities) what an administrator and a user do on a real server, and prints each
// result it reads back. An exception stops it with its message.
using System;
using System.Activities;
using System.Collections.Generic;
using System.Linq;
using CydaRix.Dynamics.MimeTro;
using CydaRix.Dynamics.MimeTro.Activities;
using CydaRix.Dynamics.MimeTro.Plugins;
using Dynamics;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Query;

namespace Example
{
    public class Program
    {
        /// <summary>
        /// Main sets this once, before any Run call. Run hands the same instance to the activities,
        /// so they work on the rows, registered steps and ActiveProcesses that Main reads back
        /// afterwards.
        /// </summary>
        private static Organization organization;

        /// <summary>
        /// Runs one activity with the given in-arguments and returns its out-arguments by name,
        /// such as "recordId", "hasChanged" or "isMember". ExecutionContext implements
        /// IWorkflowContext and Organization implements IOrganizationServiceFactory, so both are
        /// added as extensions for the activity to look up.
        /// </summary>
        private static IDictionary<string, object> Run(CodeActivity activity, ExecutionContext context, Dictionary<string, object> inputs)
        {
            var invoker = new WorkflowInvoker(activity);
            invoker.Extensions.Add(context);
            invoker.Extensions.Add(organization);
            return invoker.Invoke(inputs);
        }

        /// <summary>
        /// Reads every row of one entity with all columns. The read goes through RetrieveMultiple,
        /// so a step registered on RetrieveMultiple for that entity would also run. Main registers
        /// none for asyncoperation, tcs_setactivestate or tcs_trace, the names passed here.
        /// </summary>
        private static IEnumerable<Entity> All(IOrganizationService service, string logicalName)
        {
            return service.RetrieveMultiple(new QueryExpression(logicalName) { ColumnSet = new ColumnSet(true) }).Entities;
        }

        public static void Main()
        {
            // As administrator: the organization, the plug-in assembly and its steps.
            organization = new Organization("account", "contact", "systemuser", "team", "teammembership", "workflow", "asyncoperation",
                "tcs_lookupconfig", "tcs_quickfind", "tcs_setactivestate", "tcs_trace");
            // Steps fire only on the logical names passed to the constructor, because only those
            // names get a type code and message filters. RegisterAssembly records each concrete
            // IPlugin type in the assembly of Common, so a step that names one by its full type
            // name can create it.
            organization.RegisterAssembly(typeof(Common).Assembly);
            var admin = organization.CreateOrganizationService(Guid.NewGuid());
            foreach (var message in new[] { "Create", "Update", "Delete" })
            {
                Common.RegisterStep(admin, message, "tcs_quickfind", 40, typeof(QuickFindUniqueNamePlugin).FullName, false);
            }
            Common.RegisterStep(admin, "Create", "tcs_setactivestate", 40, typeof(SetActiveProcessPlugin).FullName, false);
            Common.RegisterStep(admin, "Create", "contact", 40, typeof(AttributeSummaryPlugin).FullName, false);
            Common.RegisterStep(admin, "Delete", "contact", 40, typeof(AttributeSummaryPlugin).FullName, false);
            Common.RegisterStep(admin, "RetrieveMultiple", "account", 40, typeof(AttributeSummaryPlugin).FullName, false);

            // Seed rows.
            var alice = admin.Create(new Entity("systemuser") { ["fullname"] = "Alice" });
            var bob = admin.Create(new Entity("systemuser") { ["fullname"] = "Bob" });
            var team = admin.Create(new Entity("team") { ["name"] = "Sales" });
            // teamid and systemuserid hold bare Guids here, not references. Query.Text reduces
            // both Guids and EntityReferences to the id text, so a condition on these columns
            // matches either form.
            admin.Create(new Entity("teammembership") { ["teamid"] = team, ["systemuserid"] = alice });
            var process = admin.Create(new Entity("workflow") { ["name"] = "Follow up" });
            var contoso = admin.Create(new Entity("account") { ["name"] = "Contoso", ["accountnumber"] = "A-100", ["telephone1"] = "555-0100" });
            // Like in Query.Matches ignores case, so "con%" matches the name Contoso. It also
            // matches Fabrikam's account number "CON-7", but not through the name condition alone.
            // Litware matches neither.
            admin.Create(new Entity("account") { ["name"] = "Fabrikam", ["accountnumber"] = "CON-7" });
            admin.Create(new Entity("account") { ["name"] = "Litware", ["accountnumber"] = "L-300" });
            // parentcustomerid references Contoso. RecordIdActivity reads this attribute later,
            // and the lookup config's FetchXML names it as its condition value.
            var contact = admin.Create(new Entity("contact") { ["lastname"] = "Smith", ["parentcustomerid"] = new EntityReference("account", contoso) });

            // As a user: a quick find configured for account, then quick finds on account.
            var user = organization.CreateOrganizationService(bob);
            // This goes through the pipeline like any Create. If a step on tcs_quickfind throws
            // after the insert, Organization.Pipe removes the row again and the exception ends
            // Main.
            user.Create(new Entity("tcs_quickfind")
            {
                ["tcs_name"] = "account",
                ["tcs_fetchxml"] = "<fetch><entity name=\"account\"><attribute name=\"name\" /><filter type=\"or\">"
                    + "<condition attribute=\"name\" operator=\"like\" value=\"#keyword#\" />"
                    + "<condition attribute=\"accountnumber\" operator=\"like\" value=\"#keyword#\" /></filter></entity></fetch>"
            });
            var fetch = new FetchExpression("<fetch distinct=\"false\"><entity name=\"account\"><attribute name=\"name\" />"
                + "<filter type=\"or\" isquickfindfields=\"true\"><condition attribute=\"name\" operator=\"like\" value=\"con%\" /></filter></entity></fetch>");
            Console.WriteLine("Quick find 'con%' (FetchXML): " + string.Join(", ", user.RetrieveMultiple(fetch).Entities.Select(e => e["name"])));
            var query = new QueryExpression("account") { ColumnSet = new ColumnSet("name") };
            var quickFindFilter = query.Criteria.AddFilter(LogicalOperator.Or);
            // This marks the or-filter as the quick-find filter, as isquickfindfields="true" does
            // in the FetchXML above. Query.Parse therefore gives both queries the same column,
            // filter and Distinct setting.
            quickFindFilter.IsQuickFindFilter = true;
            quickFindFilter.AddCondition("name", ConditionOperator.Like, "con%");
            Console.WriteLine("Quick find 'con%' (QueryExpression): " + string.Join(", ", user.RetrieveMultiple(query).Entities.Select(e => e["name"])));

            // The activities, run by the workflow runtime for the contact.
            var context = new ExecutionContext { UserId = bob, PrimaryEntityName = "contact", PrimaryEntityId = contact };
            var recordId = Run(new RecordIdActivity(), context, new Dictionary<string, object> { ["attributeName"] = "parentcustomerid" });
            Console.WriteLine("RecordIdActivity parentcustomerid: " + recordId["recordId"]);

            // The images use the keys PreImage and PostImage, which Organization.Pipe fills for
            // real operations. Only lastname differs between them: Smith before, Jones after.
            context.PreEntityImages["PreImage"] = new Entity("contact", contact) { ["lastname"] = "Smith" };
            context.PostEntityImages["PostImage"] = new Entity("contact", contact) { ["lastname"] = "Jones" };
            var changed = Run(new FieldChangeActivity(), context, new Dictionary<string, object> { ["attributeName"] = "lastname" });
            Console.WriteLine("FieldChangeActivity lastname Smith -> Jones: Has Changed = " + changed["hasChanged"]);

            // Only Alice has a teammembership row for Sales, so the two lines contrast a member
            // with a non-member.
            foreach (var member in new[] { alice, bob })
            {
                var inputs = new Dictionary<string, object> { ["team"] = new EntityReference("team", team), ["user"] = new EntityReference("systemuser", member) };
                Console.WriteLine("IsTeamMemberActivity " + admin.Retrieve("systemuser", member, new ColumnSet("fullname"))["fullname"]
                    + " in Sales: Is Member = " + Run(new IsTeamMemberActivity(), context, inputs)["isMember"]);
            }

            // The loop below reads ActiveProcesses. Only SetProcessRequest in OrganizationService
            // writes it, keyed by the requesting service's user id and the target record id.
            Run(new SetActiveProcessActivity(), context, new Dictionary<string, object>
            {
                ["Process"] = new EntityReference("workflow", process),
                ["Team"] = new EntityReference("team", team)
            });
            foreach (var member in new[] { alice, bob })
            {
                // For a user with no SetProcessRequest on this contact, TryGetValue fails and
                // "none" is printed.
                var active = organization.ActiveProcesses.TryGetValue((member, contact), out var activeProcess) ? activeProcess.Id.ToString() : "none";
                Console.WriteLine("SetActiveProcessActivity: active process of " + admin.Retrieve("systemuser", member, new ColumnSet("fullname"))["fullname"] + " on the contact: " + active);
            }
            Console.WriteLine("SetActiveProcessActivity: tcs_setactivestate rows left: " + All(admin, "tcs_setactivestate").Count());

            // Contoso, the contact's parent, is the only account with telephone1 set (555-0100).
            // So that is the one value this config's FetchXML can find for the contact.
            var config = admin.Create(new Entity("tcs_lookupconfig")
            {
                ["tcs_fetchxml"] = "<fetch><entity name=\"account\"><attribute name=\"telephone1\" /><filter>"
                    + "<condition attribute=\"accountid\" operator=\"eq\" value=\"#parentcustomerid#\" /></filter></entity></fetch>",
                ["tcs_fetchresultattribute"] = "telephone1",
                ["tcs_targetattribute"] = "telephone1",
                ["tcs_updatedirection"] = new OptionSetValue(799840000),
                ["tcs_workflow"] = new EntityReference("workflow", process)
            });
            Run(new CustomActivity(), context, new Dictionary<string, object> { ["inputEntity"] = new EntityReference("tcs_lookupconfig", config) });
            // Retrieve reads the stored row directly and runs no step. The value printed is
            // therefore what the activity and any steps left in the row.
            Console.WriteLine("CustomActivity: contact telephone1 = " + admin.Retrieve("contact", contact, new ColumnSet("telephone1"))["telephone1"]);
            // OrganizationService.Execute creates one asyncoperation row for each
            // ExecuteWorkflowRequest, with both workflowactivationid and regardingobjectid set. So
            // the .Id reads below find a reference on such rows.
            foreach (var operation in All(admin, "asyncoperation"))
            {
                Console.WriteLine("CustomActivity: queued workflow " + operation.GetAttributeValue<EntityReference>("workflowactivationid").Id
                    + " on " + operation.GetAttributeValue<EntityReference>("regardingobjectid").LogicalName + " " + operation.GetAttributeValue<EntityReference>("regardingobjectid").Id);
            }

            // Delete the contact, then the traces that AttributeSummaryPlugin wrote.
            admin.Delete("contact", contact);
            // Every tcs_trace row is listed, whichever step or query wrote it. The indexer throws
            // if a row lacks tcs_details, which happens when the value was null, since Insert
            // drops null values.
            foreach (var trace in All(admin, "tcs_trace"))
            {
                Console.WriteLine("tcs_trace: " + trace["tcs_details"]);
            }
        }
    }
}
