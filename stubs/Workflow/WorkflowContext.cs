// Stand-in for Microsoft.Xrm.Sdk.Workflow, which no served package holds:
// the workflow context that Dynamics 365 hands a workflow activity as an extension.
namespace Microsoft.Xrm.Sdk.Workflow
{
    public interface IWorkflowContext : IExecutionContext
    {
    }
}
