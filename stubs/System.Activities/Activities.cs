// Stand-in for the Windows Workflow Foundation runtime (System.Activities), which can't be had
// here: only what the activities and their host call. WorkflowInvoker runs one CodeActivity.
using System.Collections.Generic;

namespace System.Activities
{
    /// <summary>
    /// Runs one CodeActivity: WorkflowInvoker fills each Argument property, binds inputs by
    /// property name, calls Execute and returns the OutArgument values by name.
    /// RequiredArgumentAttribute is never checked here, unlike Workflow Foundation, which refuses a
    /// run that is missing a required input.
    /// </summary>
    [AttributeUsage(AttributeTargets.Property)]
    public sealed class RequiredArgumentAttribute : Attribute
    {
    }

    public abstract class Argument
    {
        internal abstract object Read(CodeActivityContext context);
    }

    public sealed class InArgument<T> : Argument
    {
        public T Get(CodeActivityContext context)
        {
            return (T)Read(context);
        }

        internal override object Read(CodeActivityContext context)
        {
            return context.Values.TryGetValue(this, out var value) ? value : default(T);
        }
    }

    public sealed class OutArgument<T> : Argument
    {
        public void Set(CodeActivityContext context, T value)
        {
            context.Values[this] = value;
        }

        internal override object Read(CodeActivityContext context)
        {
            return context.Values.TryGetValue(this, out var value) ? value : default(T);
        }
    }

    public sealed class CodeActivityContext
    {
        internal readonly Dictionary<Argument, object> Values = new Dictionary<Argument, object>();
        private readonly IEnumerable<object> extensions;

        internal CodeActivityContext(IEnumerable<object> extensions)
        {
            this.extensions = extensions;
        }

        public T GetExtension<T>() where T : class
        {
            foreach (var extension in extensions)
            {
                if (extension is T found)
                {
                    return found;
                }
            }
            return null;
        }

        public void SetValue<T>(OutArgument<T> argument, T value)
        {
            argument.Set(this, value);
        }
    }

    public abstract class CodeActivity
    {
        protected abstract void Execute(CodeActivityContext context);

        internal void Run(CodeActivityContext context)
        {
            Execute(context);
        }
    }

    public sealed class WorkflowInvoker
    {
        private readonly CodeActivity activity;

        public WorkflowInvoker(CodeActivity activity)
        {
            this.activity = activity;
        }

        public List<object> Extensions { get; } = new List<object>();

        /// <summary>
        /// Binds the inputs to the activity's InArgument properties by name, runs it, and returns
        /// every OutArgument property by name.
        /// </summary>
        public IDictionary<string, object> Invoke(IDictionary<string, object> inputs)
        {
            var context = new CodeActivityContext(Extensions);
            var outputs = new Dictionary<string, object>();
            var arguments = new Dictionary<string, Argument>();
            foreach (var property in activity.GetType().GetProperties())
            {
                if (!typeof(Argument).IsAssignableFrom(property.PropertyType))
                {
                    continue;
                }
                var argument = (Argument)property.GetValue(activity) ?? (Argument)Activator.CreateInstance(property.PropertyType);
                property.SetValue(activity, argument);
                arguments[property.Name] = argument;
                // An input whose name matches no argument property is silently dropped here,
                // whereas Workflow Foundation's WorkflowInvoker throws ArgumentException.
                if (inputs != null && inputs.TryGetValue(property.Name, out var value))
                {
                    context.Values[argument] = value;
                }
            }
            activity.Run(context);
            foreach (var argument in arguments)
            {
                if (argument.Value.GetType().GetGenericTypeDefinition() == typeof(OutArgument<>))
                {
                    outputs[argument.Key] = argument.Value.Read(context);
                }
            }
            return outputs;
        }
    }
}
