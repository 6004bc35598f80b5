/*
 * Checks two groups of plug-ins as the organization runs them. The first is a summary plug-in that
 * writes tcs_trace rows. The second is a quick-find pair: changes to tcs_quickfind rows keep a
 * RetrieveMultiple step in line with them, and that step swaps an incoming quick-find query for
 * the configured fetch. Each test registers only the steps it needs, then works through the admin
 * service and reads the results back.
 */
using System.Collections.Generic;
using System.Linq;
using CydaRix.Dynamics.MimeTro.Plugins;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Query;
using Xunit;

namespace CydaRix.Dynamics.MimeTro.Tests
{
    public class PluginTests : Host
    {
        [Fact]
        public void AttributeSummaryTracesCreateDeleteAndFetchQuery()
        {
            // One plug-in is registered on three messages, and its trace rows come back in the
            // order the operations ran.
            Register("Create", "contact", typeof(AttributeSummaryPlugin));
            Register("Delete", "contact", typeof(AttributeSummaryPlugin));
            Register("RetrieveMultiple", "account", typeof(AttributeSummaryPlugin));
            var contact = admin.Create(new Entity("contact") { ["lastname"] = "Smith", ["numberofchildren"] = 2 });
            admin.Delete("contact", contact);
            var fetch = "<fetch><entity name=\"account\"><all-attributes /></entity></fetch>";
            admin.RetrieveMultiple(new FetchExpression(fetch));

            // A create traces name=value; per attribute, a delete traces logicalname=id;, and a
            // fetch query traces its XML unchanged.
            Assert.Equal(new[] { "lastname=Smith;numberofchildren=2;", "contact=" + contact + ";", fetch }, All("tcs_trace").Select(t => (string)t["tcs_details"]));
        }

        [Fact]
        public void AttributeSummaryTracesNeitherItsOwnRowsNorQueryExpressions()
        {
            // The plug-in is registered on its own table, yet creating a trace row adds no second
            // one, and a QueryExpression on account adds none either.
            Register("Create", "tcs_trace", typeof(AttributeSummaryPlugin));
            Register("RetrieveMultiple", "account", typeof(AttributeSummaryPlugin));
            admin.Create(new Entity("tcs_trace") { ["tcs_details"] = "mine" });
            admin.RetrieveMultiple(new QueryExpression("account"));

            Assert.Equal("mine", All("tcs_trace").Single()["tcs_details"]);
        }

        private List<string> QuickFindSteps()
        {
            // Lists the quick-find plug-in's step rows as name at stage, so assertions see both
            // the message target and the stage.
            return All("sdkmessageprocessingstep").Where(s => ((string)s["name"]).StartsWith(typeof(RetrieveMultipleQuickFindPlugin).FullName))
                .Select(s => s["name"] + " at " + s.GetAttributeValue<OptionSetValue>("stage").Value).ToList();
        }

        [Fact]
        public void QuickFindRowIsUniqueAndRegistersMovesAndRemovesItsStep()
        {
            foreach (var message in new[] { "Create", "Update", "Delete" })
            {
                // All three messages are registered so that create, rename and delete each keep
                // the step in line.
                Register(message, "tcs_quickfind", typeof(QuickFindUniqueNamePlugin));
            }
            var quickFind = admin.Create(new Entity("tcs_quickfind") { ["tcs_name"] = "account" });
            // One tcs_quickfind row yields exactly one RetrieveMultiple step for its table, at
            // stage 20.
            Assert.Equal(new[] { typeof(RetrieveMultipleQuickFindPlugin).FullName + ": RetrieveMultiple of account at 20" }, QuickFindSteps());

            var refused = Assert.Throws<InvalidPluginExecutionException>(() => admin.Create(new Entity("tcs_quickfind") { ["tcs_name"] = "account" }));
            Assert.Equal("Cannot define multiple quick find queries for the same entity!", refused.Message);
            // The refused create stores nothing.
            Assert.Single(All("tcs_quickfind"));

            // Renaming moves the step to contact instead of adding a second one.
            admin.Update(new Entity("tcs_quickfind", quickFind) { ["tcs_name"] = "contact" });
            Assert.Equal(new[] { typeof(RetrieveMultipleQuickFindPlugin).FullName + ": RetrieveMultiple of contact at 20" }, QuickFindSteps());

            admin.Delete("tcs_quickfind", quickFind);
            Assert.Empty(QuickFindSteps());
        }

        [Fact]
        public void QuickFindRunsTheConfiguredFetchXml()
        {
            // Only Create is registered here, and that is enough for the query below to be
            // rewritten.
            Register("Create", "tcs_quickfind", typeof(QuickFindUniqueNamePlugin));
            // #keyword# appears twice, so the keyword is matched against both name and
            // accountnumber.
            admin.Create(new Entity("tcs_quickfind")
            {
                ["tcs_name"] = "account",
                ["tcs_fetchxml"] = "<fetch><entity name=\"account\"><all-attributes /><filter type=\"or\">"
                    + "<condition attribute=\"name\" operator=\"like\" value=\"#keyword#\" /><condition attribute=\"accountnumber\" operator=\"like\" value=\"#keyword#\" />"
                    + "</filter><order attribute=\"name\" /><link-entity name=\"contact\" from=\"parentcustomerid\" to=\"accountid\" link-type=\"outer\" /></entity></fetch>"
            });
            var contoso = admin.Create(new Entity("account") { ["name"] = "Contoso", ["accountnumber"] = "A-1" });
            admin.Create(new Entity("account") { ["name"] = "Fabrikam", ["accountnumber"] = "CON-2" });
            admin.Create(new Entity("account") { ["name"] = "Litware", ["accountnumber"] = "L-3" });
            foreach (var lastname in new[] { "Smith", "Jones" })
            {
                admin.Create(new Entity("contact") { ["lastname"] = lastname, ["parentcustomerid"] = new EntityReference("account", contoso) });
            }
            // The incoming fetch flags its filter with isquickfindfields, and its con% value is
            // what the configured fetch searches for.
            var fetch = "<fetch distinct=\"false\"><entity name=\"account\"><attribute name=\"name\" /><filter type=\"or\" isquickfindfields=\"true\">"
                + "<condition attribute=\"name\" operator=\"like\" value=\"con%\" /></filter>"
                + "<link-entity name=\"contact\" from=\"parentcustomerid\" to=\"accountid\"><attribute name=\"lastname\" /></link-entity></entity></fetch>";
            var query = new QueryExpression("account") { ColumnSet = new ColumnSet("name") };
            var quickFindFilter = query.Criteria.AddFilter(LogicalOperator.Or);
            // IsQuickFindFilter marks the QueryExpression form of the same search.
            quickFindFilter.IsQuickFindFilter = true;
            quickFindFilter.AddCondition("name", ConditionOperator.Like, "con%");
            // Without the quick-find flag, the query runs as written and matches names only.
            var plain = new QueryExpression("account") { ColumnSet = new ColumnSet("name") };
            plain.Criteria.AddCondition("name", ConditionOperator.Like, "con%");

            // Fabrikam matches only through its accountnumber CON-2, which the incoming fetch
            // never names, so the configured fetch replaced it. The results follow the configured
            // order by name.
            Assert.Equal(new[] { "Contoso", "Fabrikam" }, admin.RetrieveMultiple(new FetchExpression(fetch)).Entities.Select(e => (string)e["name"]));
            Assert.Equal(new[] { "Contoso", "Fabrikam" }, admin.RetrieveMultiple(query).Entities.Select(e => (string)e["name"]));
            Assert.Equal(new[] { "Contoso" }, admin.RetrieveMultiple(plain).Entities.Select(e => (string)e["name"]));
            // A QueryByAttribute is answered as given.
            var byAttribute = new QueryByAttribute("account") { ColumnSet = new ColumnSet("name") };
            byAttribute.AddAttributeValue("name", "Litware");
            Assert.Equal(new[] { "Litware" }, admin.RetrieveMultiple(byAttribute).Entities.Select(e => (string)e["name"]));
        }

        [Fact]
        public void RemoveTagRemovesNestedTagsWhole()
        {
            var xml = "<entity><filter><filter><condition /></filter></filter><attribute /><filter></filter></entity>";

            // Both the nested filter pair and the empty filter are removed, each from its opening
            // tag to its matching close, while the attribute stays.
            Assert.Equal("<entity><attribute /></entity>", new RetrieveMultipleQuickFindPlugin().RemoveTag(xml, "<filter", "/filter>"));
        }
    }
}
