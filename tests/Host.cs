/*
 * Gives every test class a fresh organization with the listed tables and the plug-in assembly
 * loaded, plus an admin service under a random user id. Run hands an activity its execution
 * context and the organization as WorkflowInvoker extensions, and the activity finds both by type
 * through GetExtension.
 */
using System;
using System.Activities;
using System.Collections.Generic;
using System.Linq;
using Dynamics;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Query;

namespace CydaRix.Dynamics.MimeTro.Tests
{
    /// <summary>
    /// What the server and the workflow runtime do for the tests: an organization with the plug-in
    /// assembly, its steps registered by Common.RegisterStep, and activities run by WorkflowInvoker.
    /// </summary>
    public abstract class Host
    {
        protected readonly Organization organization = new Organization("account", "contact", "systemuser", "team", "teammembership",
            "workflow", "asyncoperation", "tcs_lookupconfig", "tcs_quickfind", "tcs_setactivestate", "tcs_trace");
        protected readonly IOrganizationService admin;

        protected Host()
        {
            organization.RegisterAssembly(typeof(Common).Assembly);
            admin = organization.CreateOrganizationService(Guid.NewGuid());
        }

        protected void Register(string message, string logicalName, Type plugin)
        {
            // Registers the plug-in type at stage 40 through Common.RegisterStep. A test calls
            // this before creating the rows that should trigger the plug-in.
            Common.RegisterStep(admin, message, logicalName, 40, plugin.FullName, false);
        }

        protected List<Entity> All(string logicalName)
        {
            return admin.RetrieveMultiple(new QueryExpression(logicalName) { ColumnSet = new ColumnSet(true) }).Entities.ToList();
        }

        protected IDictionary<string, object> Run(CodeActivity activity, Guid userId, string logicalName, Guid id, Dictionary<string, object> inputs)
        {
            // Builds a context with only the caller, the primary table and the record id set.
            return Run(activity, new ExecutionContext { UserId = userId, PrimaryEntityName = logicalName, PrimaryEntityId = id }, inputs);
        }

        protected IDictionary<string, object> Run(CodeActivity activity, ExecutionContext context, Dictionary<string, object> inputs)
        {
            var invoker = new WorkflowInvoker(activity);
            // GetExtension returns the first extension that matches the requested type, so the
            // context is found before the organization if both could match.
            invoker.Extensions.Add(context);
            invoker.Extensions.Add(organization);
            return invoker.Invoke(inputs);
        }
    }
}
