// Stand-in for the Dynamics 365 event pipeline: hands a plug-in or a workflow activity the services,
// the execution context and the target that the platform gives a step, runs it as the calling user
// and returns its OutputParameters.
namespace Crm
{
    using System;
    using System.Activities;
    using Microsoft.Xrm.Sdk;
    using Microsoft.Xrm.Sdk.Workflow;

    public static class Host
    {
        public static ParameterCollection Run(object step, OrganizationService service, Guid userId, object target)
        {
            // Only the user ids and the Target are set; Dataverse also fills MessageName, Stage,
            // PrimaryEntityName, Depth and the other context fields, which stay null, zero or
            // empty in this stub.
            ExecutionContext context = new ExecutionContext { UserId = userId, InitiatingUserId = userId };
            context.InputParameters["Target"] = target;
            ServiceFactory factory = new ServiceFactory(service);
            Tracing tracing = new Tracing();

            if (step is IPlugin plugin)
            {
                plugin.Execute(new ServiceProvider(context, factory, tracing));
            }
            else
            {
                WorkflowInvoker invoker = new WorkflowInvoker((CodeActivity)step);
                invoker.Extensions.Add(context);
                invoker.Extensions.Add(factory);
                invoker.Extensions.Add(tracing);
                invoker.Invoke();
            }
            return context.OutputParameters;
        }

        private sealed class ServiceProvider : IServiceProvider
        {
            private readonly object[] services;

            public ServiceProvider(params object[] services)
            {
                this.services = services;
            }

            public object GetService(Type serviceType)
            {
                return Array.Find(services, serviceType.IsInstanceOfType);
            }
        }

        private sealed class ServiceFactory : IOrganizationServiceFactory
        {
            private readonly OrganizationService service;

            public ServiceFactory(OrganizationService service)
            {
                this.service = service;
            }

            public IOrganizationService CreateOrganizationService(Guid? userId)
            {
                // A null user gives a service bound to Guid.Empty here, whereas Dataverse runs a
                // service created for a null user as the SYSTEM user.
                return service.ForUser(userId ?? Guid.Empty);
            }
        }

        private sealed class Tracing : ITracingService
        {
            public void Trace(string format, params object[] args)
            {
                Console.Error.WriteLine(format, args);
            }
        }

        private sealed class ExecutionContext : IPluginExecutionContext, IWorkflowContext
        {
            public int Stage { get; set; }
            public IPluginExecutionContext ParentContext { get; set; }
            public int Mode { get; set; }
            public int IsolationMode { get; set; }
            public int Depth { get; set; }
            public string MessageName { get; set; }
            public string PrimaryEntityName { get; set; }
            public Guid? RequestId { get; set; }
            public string SecondaryEntityName { get; set; }
            public ParameterCollection InputParameters { get; } = new ParameterCollection();
            public ParameterCollection OutputParameters { get; } = new ParameterCollection();
            public ParameterCollection SharedVariables { get; } = new ParameterCollection();
            public Guid UserId { get; set; }
            public Guid InitiatingUserId { get; set; }
            public Guid BusinessUnitId { get; set; }
            public Guid OrganizationId { get; set; }
            public string OrganizationName { get; set; }
            public Guid PrimaryEntityId { get; set; }
            public EntityImageCollection PreEntityImages { get; } = new EntityImageCollection();
            public EntityImageCollection PostEntityImages { get; } = new EntityImageCollection();
            public EntityReference OwningExtension { get; set; }
            public Guid CorrelationId { get; set; }
            public bool IsExecutingOffline { get; set; }
            public bool IsOfflinePlayback { get; set; }
            public bool IsInTransaction { get; set; }
            public Guid OperationId { get; set; }
            public DateTime OperationCreatedOn { get; set; }
        }
    }
}
