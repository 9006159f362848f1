// Stand-in for Windows Workflow Foundation 3 (System.Workflow.ComponentModel, System.Workflow.Activities,
// System.Workflow.Runtime), whose assemblies Mono ships empty: the base types that custom activities
// derive from and call (Activity, CompositeActivity, SequenceActivity, DependencyObject/DependencyProperty,
// ActivityExecutionContext, ActivityExecutionStatus, the validation attribute and validator, IPendingWork and
// the work batch), called members only, plus WorkflowRunner: a small in-memory executor (not a WF type)
// that runs an activity or a sequence through its Execute, with the host's services, and then commits the
// work batch, as the workflow runtime does at the end of a run. Not WF: no scheduler, persistence or designer.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Transactions;
using System.Workflow.ComponentModel;
using System.Workflow.Runtime;

namespace System.Workflow.ComponentModel
{
    public enum ActivityExecutionStatus { Initialized = 0, Executing = 1, Canceling = 2, Closed = 3, Compensating = 4, Faulting = 5 }

    [Flags]
    public enum DependencyPropertyOptions { Default = 1, ReadOnly = 2, Optional = 4, Metadata = 8, NonSerialized = 16, DelegateProperty = 32 }

    public partial class PropertyMetadata
    {
        public PropertyMetadata() { }
        public PropertyMetadata(object defaultValue) { DefaultValue = defaultValue; }
        public PropertyMetadata(DependencyPropertyOptions options) { Options = options; }
        public PropertyMetadata(object defaultValue, DependencyPropertyOptions options) { DefaultValue = defaultValue; Options = options; }
        public object DefaultValue { get; set; }
        public DependencyPropertyOptions Options { get; set; }
    }

    public sealed partial class DependencyProperty
    {
        private DependencyProperty(string name, Type propertyType, Type ownerType, PropertyMetadata metadata)
        {
            Name = name;
            PropertyType = propertyType;
            OwnerType = ownerType;
            DefaultMetadata = metadata ?? new PropertyMetadata();
            // As in WF: a value type without a default starts at its zero value.
            if (DefaultMetadata.DefaultValue == null && propertyType.IsValueType)
                DefaultMetadata.DefaultValue = Activator.CreateInstance(propertyType);
        }

        public string Name { get; }
        public Type PropertyType { get; }
        public Type OwnerType { get; }
        public PropertyMetadata DefaultMetadata { get; }

        public static DependencyProperty Register(string name, Type propertyType, Type ownerType) { return Register(name, propertyType, ownerType, null); }
        public static DependencyProperty Register(string name, Type propertyType, Type ownerType, PropertyMetadata defaultMetadata)
        {
            return new DependencyProperty(name, propertyType, ownerType, defaultMetadata);
        }

        public override string ToString() { return Name; }
    }

    public abstract partial class DependencyObject
    {
        private readonly Dictionary<DependencyProperty, object> values = new Dictionary<DependencyProperty, object>();

        public object GetValue(DependencyProperty dependencyProperty)
        {
            object value;
            return values.TryGetValue(dependencyProperty, out value) ? value : dependencyProperty.DefaultMetadata.DefaultValue;
        }

        public void SetValue(DependencyProperty dependencyProperty, object value) { values[dependencyProperty] = value; }
    }

    public partial class Activity : DependencyObject
    {
        internal Guid instanceId;

        public Activity() { }
        public Activity(string name) { Name = name; }

        public string Name { get; set; }
        public CompositeActivity Parent { get; internal set; }
        public ActivityExecutionStatus ExecutionStatus { get; internal set; }
        protected Guid WorkflowInstanceId { get { return instanceId; } }

        protected internal virtual ActivityExecutionStatus Execute(ActivityExecutionContext executionContext) { return ActivityExecutionStatus.Closed; }
    }

    public sealed partial class ActivityCollection : Collection<Activity>
    {
        private readonly CompositeActivity owner;
        public ActivityCollection(CompositeActivity owner) { this.owner = owner; }
        protected override void InsertItem(int index, Activity item) { item.Parent = owner; base.InsertItem(index, item); }
    }

    public partial class CompositeActivity : Activity
    {
        public CompositeActivity() { Activities = new ActivityCollection(this); }
        public CompositeActivity(string name) : base(name) { Activities = new ActivityCollection(this); }
        public ActivityCollection Activities { get; }
    }

    /// <summary>What an activity's Execute gets: the runtime's services (the host's, by type) and a way to run children.</summary>
    public sealed partial class ActivityExecutionContext : IServiceProvider
    {
        private readonly IDictionary<Type, object> services;

        internal ActivityExecutionContext(Activity activity, IDictionary<Type, object> services) { Activity = activity; this.services = services; }

        public Activity Activity { get; }

        public object GetService(Type serviceType)
        {
            object service;
            if (services.TryGetValue(serviceType, out service)) return service;
            return services.Values.FirstOrDefault(serviceType.IsInstanceOfType);
        }

        public T GetService<T>() { return (T)GetService(typeof(T)); }

        /// <summary>Runs a child to its end; the runner has no scheduler, so a child that answers Executing stays so.</summary>
        public void ExecuteActivity(Activity activity)
        {
            activity.instanceId = Activity.instanceId;
            activity.ExecutionStatus = ActivityExecutionStatus.Executing;
            activity.ExecutionStatus = activity.Execute(new ActivityExecutionContext(activity, services));
        }
    }
}

namespace System.Workflow.ComponentModel.Compiler
{
    public enum ValidationOption { None = 0, Optional = 1, Required = 2 }

    [AttributeUsage(AttributeTargets.Property | AttributeTargets.Field, AllowMultiple = false)]
    public sealed partial class ValidationOptionAttribute : Attribute
    {
        public ValidationOptionAttribute(ValidationOption validationOption) { ValidationOption = validationOption; }
        public ValidationOption ValidationOption { get; }
    }

    public partial class ValidationError
    {
        public ValidationError(string errorText, int errorNumber) { ErrorText = errorText; ErrorNumber = errorNumber; }
        public string ErrorText { get; }
        public int ErrorNumber { get; }
    }

    public sealed partial class ValidationErrorCollection : Collection<ValidationError> { }

    public partial class ValidationManager : IServiceProvider
    {
        public object GetService(Type serviceType) { return null; }
    }

    /// <summary>Checks an activity's declaration; this stand-in has no rules of WF's own, so the base finds no error.</summary>
    public partial class ActivityValidator
    {
        public virtual ValidationErrorCollection Validate(ValidationManager manager, object obj) { return new ValidationErrorCollection(); }
    }
}

namespace System.Workflow.ComponentModel.Design
{
    /// <summary>Only the namespace is needed: activities import it for their designers, which this stand-in has not.</summary>
    public partial class ActivityDesigner { }
}

namespace System.Workflow.ComponentModel.Serialization
{
    /// <summary>Only the namespace is needed: activities import it for markup serialization, which this stand-in has not.</summary>
    public partial class WorkflowMarkupSerializer { }
}

namespace System.Workflow.Activities
{
    /// <summary>Runs its children one after another, each to its end.</summary>
    public partial class SequenceActivity : CompositeActivity
    {
        public SequenceActivity() { }
        public SequenceActivity(string name) : base(name) { }

        protected internal override ActivityExecutionStatus Execute(ActivityExecutionContext executionContext)
        {
            foreach (var child in Activities.ToList())
                executionContext.ExecuteActivity(child);
            return ActivityExecutionStatus.Closed;
        }
    }
}

namespace System.Workflow.Activities.Rules
{
    /// <summary>Only the namespace is needed: activities import it for declarative rules, which this stand-in has not.</summary>
    public partial class RuleDefinitions { }
}

namespace System.Workflow.Runtime
{
    /// <summary>Work an activity hands to the runtime, done when the run commits.</summary>
    public interface IPendingWork
    {
        bool MustCommit(ICollection items);
        void Commit(Transaction transaction, ICollection items);
        void Complete(bool succeeded, ICollection items);
    }

    public interface IWorkBatch
    {
        void Add(IPendingWork work, object workItem);
    }

    /// <summary>The running workflow's batch and instance id, set while WorkflowRunner runs it.</summary>
    public static partial class WorkflowEnvironment
    {
        [ThreadStatic] private static WorkBatch batch;
        [ThreadStatic] private static Guid instanceId;

        public static IWorkBatch WorkBatch { get { return batch; } }
        public static Guid WorkflowInstanceId { get { return instanceId; } }

        internal static void Enter(WorkBatch workBatch, Guid id) { batch = workBatch; instanceId = id; }
    }

    internal sealed class WorkBatch : IWorkBatch
    {
        internal readonly List<KeyValuePair<IPendingWork, ArrayList>> Items = new List<KeyValuePair<IPendingWork, ArrayList>>();

        public void Add(IPendingWork work, object workItem)
        {
            var entry = Items.FirstOrDefault(i => i.Key == work);
            if (entry.Key == null) Items.Add(entry = new KeyValuePair<IPendingWork, ArrayList>(work, new ArrayList()));
            entry.Value.Add(workItem);
        }
    }

    /// <summary>
    /// Not a WF type: the stand-in's executor. Runs an activity (a sequence runs its children in order) with the
    /// given services, then commits the work batch in a transaction and completes it; when the run throws, the
    /// batch is completed as failed and the error goes to the caller.
    /// </summary>
    public static class WorkflowRunner
    {
        public static ActivityExecutionStatus Run(Activity activity, Guid workflowInstanceId, params object[] services)
        {
            var byType = new Dictionary<Type, object>();
            foreach (var service in services.Where(s => s != null))
                foreach (var type in service.GetType().GetInterfaces().Concat(new[] { service.GetType() }))
                    byType[type] = service;
            var batch = new WorkBatch();
            WorkflowEnvironment.Enter(batch, workflowInstanceId);
            try
            {
                activity.instanceId = workflowInstanceId;
                activity.ExecutionStatus = ActivityExecutionStatus.Executing;
                activity.ExecutionStatus = activity.Execute(new ActivityExecutionContext(activity, byType));
                using (var scope = new TransactionScope())
                {
                    foreach (var work in batch.Items.Where(w => w.Key.MustCommit(w.Value)))
                        work.Key.Commit(Transaction.Current, work.Value);
                    scope.Complete();
                }
                foreach (var work in batch.Items)
                    work.Key.Complete(true, work.Value);
                return activity.ExecutionStatus;
            }
            catch
            {
                foreach (var work in batch.Items)
                    work.Key.Complete(false, work.Value);
                throw;
            }
            finally
            {
                WorkflowEnvironment.Enter(null, Guid.Empty);
            }
        }
    }
}
