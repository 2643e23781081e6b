// Stand-in for System.Activities (Windows Workflow Foundation), which no served package holds:
// the members that the workflow activities of part 005 and the host stand-in call.
namespace System.Activities
{
    using System.Collections.Generic;
    using System.Linq;

    public abstract class CodeActivity
    {
        protected abstract void Execute(CodeActivityContext context);

        internal void Run(CodeActivityContext context)
        {
            Execute(context);
        }
    }

    public sealed class CodeActivityContext
    {
        private readonly IEnumerable<object> extensions;

        internal CodeActivityContext(IEnumerable<object> extensions)
        {
            this.extensions = extensions;
        }

        public T GetExtension<T>() where T : class
        {
            return extensions.OfType<T>().FirstOrDefault();
        }
    }

    public sealed class WorkflowInvoker
    {
        private readonly CodeActivity workflow;

        public WorkflowInvoker(CodeActivity workflow)
        {
            this.workflow = workflow;
            Extensions = new List<object>();
        }

        public ICollection<object> Extensions { get; private set; }

        public void Invoke()
        {
            workflow.Run(new CodeActivityContext(Extensions));
        }
    }
}
