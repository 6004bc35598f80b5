// Stand-in for the Dynamics 365 server, which can't be had here: one organization whose rows are
// held in memory, with the system rows that register plug-in steps and the event pipeline that
// runs them on Create, Update, Delete and RetrieveMultiple.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Query;

namespace Dynamics
{
    public class Organization : IOrganizationServiceFactory
    {
        internal readonly OrderedDictionary<Guid, Entity> Rows = new OrderedDictionary<Guid, Entity>();
        internal readonly Dictionary<string, int> TypeCodes = new Dictionary<string, int>();
        private readonly Dictionary<string, Type> pluginTypes = new Dictionary<string, Type>();
        internal int Depth;

        /// <summary>
        /// The process each user has made active on each record, by (user id, record id).
        /// </summary>
        public Dictionary<(Guid, Guid), EntityReference> ActiveProcesses { get; } = new Dictionary<(Guid, Guid), EntityReference>();

        public Organization(params string[] logicalNames)
        {
            foreach (var logicalName in logicalNames)
            {
                TypeCodes[logicalName] = 10000 + TypeCodes.Count;
            }
            foreach (var message in new[] { "Create", "Update", "Delete", "RetrieveMultiple" })
            {
                var messageRow = Insert(new Entity("sdkmessage") { ["name"] = message });
                foreach (var typeCode in TypeCodes.Values)
                {
                    Insert(new Entity("sdkmessagefilter") { ["sdkmessageid"] = messageRow.ToEntityReference(), ["primaryobjecttypecode"] = typeCode });
                }
            }
        }

        public void RegisterAssembly(Assembly assembly)
        {
            foreach (var type in assembly.GetTypes().Where(t => typeof(IPlugin).IsAssignableFrom(t) && !t.IsAbstract))
            {
                pluginTypes[type.FullName] = type;
                Insert(new Entity("plugintype") { ["typename"] = type.FullName });
            }
        }

        public IOrganizationService CreateOrganizationService(Guid? userId)
        {
            return new OrganizationService(this, userId ?? Guid.Empty);
        }

        internal static Entity Copy(Entity entity, ColumnSet columns)
        {
            var copy = new Entity(entity.LogicalName, entity.Id);
            foreach (var attribute in entity.Attributes)
            {
                if (columns == null || columns.AllColumns || columns.Columns.Contains(attribute.Key))
                {
                    copy[attribute.Key] = attribute.Value;
                }
            }
            return copy;
        }

        internal Entity Row(string logicalName, Guid id)
        {
            if (!Rows.TryGetValue(id, out var row) || row.LogicalName != logicalName)
            {
                throw new KeyNotFoundException(logicalName + " With Id = " + id + " Does Not Exist");
            }
            return row;
        }

        /// <summary>
        /// Stores a copy of the entity without its null values, under its id or a new one.
        /// </summary>
        internal Entity Insert(Entity entity)
        {
            var row = new Entity(entity.LogicalName, entity.Id == Guid.Empty ? Guid.NewGuid() : entity.Id);
            foreach (var attribute in entity.Attributes.Where(a => a.Value != null))
            {
                row[attribute.Key] = attribute.Value;
            }
            row[row.LogicalName + "id"] = row.Id;
            Rows[row.Id] = row;
            return row;
        }

        /// <summary>
        /// Runs the steps before the operation, the operation, then the steps after it; an
        /// exception after the operation puts back the row as it was before.
        /// </summary>
        internal object Pipe(ExecutionContext context, Entity before, Func<object> operation)
        {
            // Every Update and Delete gets a full-row PreImage, and every Create and Update a
            // full-row PostImage, whether or not a step asks for one. The real server supplies
            // only the images registered on a step, under their registered names.
            if (before != null)
            {
                context.PreEntityImages["PreImage"] = Copy(before, null);
            }
            RunSteps(context, true);
            var result = operation();
            try
            {
                if (result is Entity after)
                {
                    context.PostEntityImages["PostImage"] = Copy(after, null);
                }
                RunSteps(context, false);
            }
            catch
            {
                // Only the primary row is put back or removed here, and rows written by the steps
                // stay. The real server rolls back the whole transaction, the steps' writes
                // included.
                if (before != null)
                {
                    Rows[before.Id] = before;
                }
                else
                {
                    Rows.Remove(context.PrimaryEntityId);
                }
                throw;
            }
            return result;
        }

        private Entity Referenced(Entity row, string attribute)
        {
            var reference = row.GetAttributeValue<EntityReference>(attribute);
            return reference != null && Rows.TryGetValue(reference.Id, out var referenced) ? referenced : null;
        }

        private void RunSteps(ExecutionContext context, bool beforeOperation)
        {
            // Depth is counted but never limited, and no mode on the step row is read, so each
            // matching step runs at once. The real server stops a chain beyond its maximum depth
            // and queues asynchronous steps.
            var typeCode = TypeCodes.GetValueOrDefault(context.PrimaryEntityName, -1);
            var steps = Rows.Values
                .Where(step => step.LogicalName == "sdkmessageprocessingstep"
                    && Referenced(step, "sdkmessageid")?.GetAttributeValue<string>("name") == context.MessageName
                    && Referenced(step, "sdkmessagefilterid") is Entity filter
                    && filter.GetAttributeValue<int>("primaryobjecttypecode") == typeCode
                    && filter.GetAttributeValue<EntityReference>("sdkmessageid").Id == step.GetAttributeValue<EntityReference>("sdkmessageid").Id
                    && step.GetAttributeValue<OptionSetValue>("stage").Value < 30 == beforeOperation)
                .OrderBy(step => step.GetAttributeValue<OptionSetValue>("stage").Value)
                .ThenBy(step => step.GetAttributeValue<int>("rank"))
                .ToList();
            foreach (var step in steps)
            {
                context.Stage = step.GetAttributeValue<OptionSetValue>("stage").Value;
                // Each run of a step gets a new plug-in instance here, while the real server may
                // cache an instance and reuse it.
                var plugin = (IPlugin)Activator.CreateInstance(pluginTypes[Referenced(step, "plugintypeid").GetAttributeValue<string>("typename")]);
                Depth++;
                try
                {
                    plugin.Execute(new StepServices(this, context));
                }
                finally
                {
                    Depth--;
                }
            }
        }

        private class StepServices : IServiceProvider, ITracingService
        {
            private readonly Organization organization;
            private readonly ExecutionContext context;

            public StepServices(Organization organization, ExecutionContext context)
            {
                this.organization = organization;
                this.context = context;
            }

            public object GetService(Type serviceType)
            {
                if (serviceType == typeof(IPluginExecutionContext))
                {
                    return context;
                }
                if (serviceType == typeof(IOrganizationServiceFactory))
                {
                    return organization;
                }
                return serviceType == typeof(ITracingService) ? this : null;
            }

            /// <summary>
            /// Trace prints straight to the console, where the real tracing service writes to the
            /// plug-in trace log.
            /// </summary>
            public void Trace(string format, params object[] args)
            {
                Console.WriteLine(format, args);
            }
        }
    }
}
