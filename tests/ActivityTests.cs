/*
 * Runs the custom workflow activities against the Host's organization. Each test seeds rows
 * through the admin service, runs one activity with WorkflowInvoker through Host.Run, and then
 * checks either the rows the activity wrote or the outputs it returned. Most tests drive the
 * lookup-config activity. It reads a tcs_lookupconfig row, fills the #attribute# placeholders in
 * its fetch from the primary record, copies a value one way or the other, and may queue a workflow
 * per affected row.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CydaRix.Dynamics.MimeTro.Activities;
using CydaRix.Dynamics.MimeTro.Plugins;
using Dynamics;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Query;
using Xunit;

namespace CydaRix.Dynamics.MimeTro.Tests
{
    public class ActivityTests : Host
    {
        /// <summary>
        /// Caller id for activity runs. It differs from admin's random id, and xUnit builds a new
        /// instance per test, so each test gets a fresh one. It exists as a systemuser row only
        /// where a test creates it.
        /// </summary>
        private readonly Guid user = Guid.NewGuid();

        /// <summary>
        /// Stores a tcs_lookupconfig row and returns its id. In these tests, direction 799840000
        /// copies the first fetch result onto the record, and 799840001 copies the record onto
        /// every result. A null workflow leaves tcs_workflow null, and then no asyncoperation is
        /// queued.
        /// </summary>
        private Guid Config(string fetchXml, string resultAttribute, string targetAttribute, int direction, Guid? workflow)
        {
            return admin.Create(new Entity("tcs_lookupconfig")
            {
                ["tcs_fetchxml"] = fetchXml,
                ["tcs_fetchresultattribute"] = resultAttribute,
                ["tcs_targetattribute"] = targetAttribute,
                ["tcs_updatedirection"] = new OptionSetValue(direction),
                ["tcs_workflow"] = workflow == null ? null : new EntityReference("workflow", workflow.Value)
            });
        }

        private void RunConfig(Guid config, Guid contact)
        {
            // The contact is the primary record, and the config reaches the activity only through
            // the inputEntity reference.
            Run(new CustomActivity(), user, "contact", contact, new Dictionary<string, object> { ["inputEntity"] = new EntityReference("tcs_lookupconfig", config) });
        }

        private static string AccountFetch(string condition)
        {
            // The condition is spliced into the filter as raw XML, so it may carry #attribute#
            // placeholders for the activity to fill.
            return "<fetch><entity name=\"account\"><all-attributes /><filter>" + condition + "</filter></entity></fetch>";
        }

        [Fact]
        public void LookupConfigCopiesTheFirstResultOntoTheRecordAndQueuesItsWorkflow()
        {
            var workflow = admin.Create(new Entity("workflow"));
            var account = admin.Create(new Entity("account") { ["telephone1"] = "555-0100" });
            var contact = admin.Create(new Entity("contact") { ["parentcustomerid"] = new EntityReference("account", account) });
            // #parentcustomerid# is filled with the contact's parent account id, so the fetch
            // finds exactly that account.
            var fetch = AccountFetch("<condition attribute=\"accountid\" operator=\"eq\" value=\"#parentcustomerid#\" />");
            RunConfig(Config(fetch, "telephone1", "telephone1", 799840000, workflow), contact);

            Assert.Equal("555-0100", admin.Retrieve("contact", contact, new ColumnSet("telephone1"))["telephone1"]);
            // Single proves the workflow is queued once, and regardingobjectid shows it runs on
            // the fetched account rather than on the contact.
            var operation = All("asyncoperation").Single();
            Assert.Equal(workflow, operation.GetAttributeValue<EntityReference>("workflowactivationid").Id);
            Assert.Equal(account, operation.GetAttributeValue<EntityReference>("regardingobjectid").Id);
        }

        [Fact]
        public void LookupConfigCopiesTheRecordOntoEveryResult()
        {
            var workflow = admin.Create(new Entity("workflow"));
            var contact = admin.Create(new Entity("contact"));
            var accounts = new[] { "Alpha", "Atlas", "Beta" }.Select(name => admin.Create(new Entity("account") { ["name"] = name })).ToList();
            // like A% matches Alpha and Atlas but not Beta. The contact's contactid is written
            // into primarycontactid on each match.
            RunConfig(Config(AccountFetch("<condition attribute=\"name\" operator=\"like\" value=\"A%\" />"), "primarycontactid", "contactid", 799840001, workflow), contact);

            // Beta, outside the fetch, keeps a null primarycontactid.
            Assert.Equal(new Guid?[] { contact, contact, null }, accounts.Select(a => admin.Retrieve("account", a, new ColumnSet(true)).GetAttributeValue<EntityReference>("primarycontactid")?.Id));
            // One asyncoperation is queued per matched account, compared in creation order.
            Assert.Equal(accounts.Take(2), All("asyncoperation").Select(o => o.GetAttributeValue<EntityReference>("regardingobjectid").Id));
        }

        [Fact]
        public void LookupConfigWritesADottedTargetThroughTheLookup()
        {
            var parent = admin.Create(new Entity("account") { ["name"] = "Parent" });
            admin.Create(new Entity("account") { ["name"] = "Source", ["telephone1"] = "555-0200" });
            var contact = admin.Create(new Entity("contact") { ["parentcustomerid"] = new EntityReference("account", parent) });
            // The dotted target makes the activity follow the contact's parentcustomerid and write
            // telephone1 on that account, not on the contact.
            RunConfig(Config(AccountFetch("<condition attribute=\"name\" operator=\"eq\" value=\"Source\" />"), "telephone1", "parentcustomerid.telephone1", 799840000, null), contact);

            Assert.Equal("555-0200", admin.Retrieve("account", parent, new ColumnSet("telephone1"))["telephone1"]);
            // With no workflow on the config, nothing is queued.
            Assert.Empty(All("asyncoperation"));
        }

        [Fact]
        public void LookupConfigWritesAnAliasedIdAsAReferenceToTheLinkedRow()
        {
            var account = admin.Create(new Entity("account"));
            admin.Create(new Entity("contact") { ["lastname"] = "Source", ["parentcustomerid"] = new EntityReference("account", account) });
            var contact = admin.Create(new Entity("contact"));
            var fetch = "<fetch><entity name=\"contact\"><filter><condition attribute=\"lastname\" operator=\"eq\" value=\"Source\" /></filter>"
                + "<link-entity name=\"account\" from=\"accountid\" to=\"parentcustomerid\" alias=\"parent\"><attribute name=\"accountid\" /></link-entity></entity></fetch>";
            // parent.accountid names the column returned under the link-entity alias.
            RunConfig(Config(fetch, "parent.accountid", "parentcustomerid", 799840000, null), contact);

            var written = admin.Retrieve("contact", contact, new ColumnSet("parentcustomerid")).GetAttributeValue<EntityReference>("parentcustomerid");
            // The aliased id is written as an EntityReference carrying the linked account's
            // logical name and id.
            Assert.Equal(("account", account), (written.LogicalName, written.Id));
        }

        /// <summary>
        /// Each row leaves out one setting. The messages are compared exactly, so any change in the
        /// activity's wording fails here.
        /// </summary>
        [Theory]
        [InlineData(null, "name", "name", "Fetch Xml has not been provided!")]
        [InlineData("<fetch />", null, "name", "Fetch resut attribute has not been provided!")]
        [InlineData("<fetch />", "name", null, "Entity attribute has not been provided!")]
        public void LookupConfigWithoutASettingIsRefused(string fetchXml, string resultAttribute, string targetAttribute, string message)
        {
            var contact = admin.Create(new Entity("contact"));

            Assert.Equal(message, Assert.Throws<InvalidPluginExecutionException>(() => RunConfig(Config(fetchXml, resultAttribute, targetAttribute, 799840000, null), contact)).Message);
        }

        /// <summary>
        /// Subclass that calls ReplaceAttribute on the one-token template
        /// &lt;v&gt;#name#&lt;/v&gt;, so the result shows how a single value is written into fetch
        /// XML.
        /// </summary>
        private class ReplaceProbe : CustomActivity
        {
            public string Replace(string name, object value)
            {
                return ReplaceAttribute(new KeyValuePair<string, object>(name, value), "<v>#" + name + "#</v>");
            }
        }

        [Fact]
        public void ReplaceAttributeWritesLookupsOptionSetsAndEncodedText()
        {
            var id = Guid.NewGuid();
            var probe = new ReplaceProbe();

            // A lookup becomes its bare Guid and an option set becomes its integer. Text is
            // XML-escaped, so A & <B> turns into A &amp; &lt;B&gt;.
            Assert.Equal("<v>" + id + "</v>", probe.Replace("parentcustomerid", new EntityReference("account", id)));
            Assert.Equal("<v>3</v>", probe.Replace("statuscode", new OptionSetValue(3)));
            Assert.Equal("<v>A &amp; &lt;B&gt;</v>", probe.Replace("name", "A & <B>"));
        }

        [Fact]
        public void SetActiveProcessGivesTheProcessToTeamMembersAndTheCaller()
        {
            // SetActiveProcessPlugin runs on Create of tcs_setactivestate. The checks below find
            // no such row left after a run.
            Register("Create", "tcs_setactivestate", typeof(SetActiveProcessPlugin));
            var member = admin.Create(new Entity("systemuser"));
            // The caller gets a systemuser row with the fixed test id because it receives the
            // process as well as the team member.
            admin.Create(new Entity("systemuser", user));
            var team = admin.Create(new Entity("team"));
            admin.Create(new Entity("teammembership") { ["teamid"] = team, ["systemuserid"] = member });
            var process = admin.Create(new Entity("workflow"));
            var contact = admin.Create(new Entity("contact"));
            var inputs = new Dictionary<string, object> { ["Process"] = new EntityReference("workflow", process), ["Team"] = new EntityReference("team", team) };
            Run(new SetActiveProcessActivity(), user, "contact", contact, inputs);

            // ActiveProcesses is keyed by the pair (user id, record id).
            Assert.Equal(process, organization.ActiveProcesses[(member, contact)].Id);
            Assert.Equal(process, organization.ActiveProcesses[(user, contact)].Id);
            Assert.Empty(All("tcs_setactivestate"));
            var missing = Guid.NewGuid();
            // A primary record that does not exist makes the run throw KeyNotFoundException, and
            // still no tcs_setactivestate row is left.
            Assert.Throws<KeyNotFoundException>(() => Run(new SetActiveProcessActivity(), user, "contact", missing, inputs));
            Assert.Empty(All("tcs_setactivestate"));
        }

        [Fact]
        public void FieldChangeComparesThePreAndPostImages()
        {
            var account = new EntityReference("account", Guid.NewGuid());
            var context = new ExecutionContext();
            var birthdate = new DateTime(1990, 5, 1);
            context.PreEntityImages["PreImage"] = new Entity("contact") { ["lastname"] = "Smith", ["firstname"] = "Ann", ["parentcustomerid"] = account, ["donotemail"] = true, ["birthdate"] = birthdate, ["address1_latitude"] = 47.6 };
            // parentcustomerid here is a new EntityReference with the same id, so an unchanged
            // result means references are compared by value, not by instance.
            context.PostEntityImages["PostImage"] = new Entity("contact") { ["lastname"] = "Jones", ["firstname"] = "Ann", ["parentcustomerid"] = new EntityReference("account", account.Id), ["donotemail"] = true, ["birthdate"] = birthdate, ["address1_latitude"] = 47.6 };
            // The context carries only the two images, keyed PreImage and PostImage, and
            // hasChanged is read from the activity's outputs.
            Func<string, object> hasChanged = name => Run(new FieldChangeActivity(), context, new Dictionary<string, object> { ["attributeName"] = name })["hasChanged"];

            Assert.Equal(true, hasChanged("lastname"));
            Assert.Equal(false, hasChanged("firstname"));
            Assert.Equal(false, hasChanged("parentcustomerid"));
            Assert.Equal(new object[] { false, false, false }, new[] { "donotemail", "birthdate", "address1_latitude" }.Select(hasChanged));
            // An attribute missing from both images counts as unchanged.
            Assert.Equal(false, hasChanged("telephone1"));
        }

        [Fact]
        public void IsTeamMemberTellsAMemberFromAnother()
        {
            var member = admin.Create(new Entity("systemuser"));
            var other = admin.Create(new Entity("systemuser"));
            var team = admin.Create(new Entity("team"));
            admin.Create(new Entity("teammembership") { ["teamid"] = team, ["systemuserid"] = member });
            // The team is both the primary record and the team input; only the user input changes
            // between calls.
            Func<Guid, object> isMember = id => Run(new IsTeamMemberActivity(), user, "team", team, new Dictionary<string, object>
            {
                ["team"] = new EntityReference("team", team),
                ["user"] = new EntityReference("systemuser", id)
            })["isMember"];

            Assert.Equal(true, isMember(member));
            Assert.Equal(false, isMember(other));
        }

        [Fact]
        public void RecordIdGivesAnAttributeAsTextWithoutBraces()
        {
            var account = Guid.NewGuid();
            // description holds {abc} to show that braces are stripped from plain text, not only
            // from ids.
            var contact = admin.Create(new Entity("contact") { ["parentcustomerid"] = new EntityReference("account", account), ["description"] = "{abc}" });
            Func<string, object> recordId = name => Run(new RecordIdActivity(), user, "contact", contact, new Dictionary<string, object> { ["attributeName"] = name })["recordId"];

            // A lookup yields its Guid in the default hyphenated form, without braces.
            Assert.Equal(account.ToString(), recordId("parentcustomerid"));
            Assert.Equal("abc", recordId("description"));
            // An attribute the record lacks yields an empty string, not null.
            Assert.Equal("", recordId("telephone1"));
        }
    }
}
