// Stand-in for WixToolset.Mba.Core (the WiX v4 bootstrapper API, not served here): the base of a
// bootstrapper application, its factory and the assembly attribute through which the engine finds
// that factory. The engine raises the events through the internal On* methods.
namespace WixToolset.Mba.Core
{
    public abstract class BootstrapperApplication : IBootstrapperApplication
    {
        protected readonly IEngine engine;

        protected BootstrapperApplication(IEngine engine)
        {
            this.engine = engine;
        }

        public event EventHandler<DetectBeginEventArgs>? DetectBegin;
        public event EventHandler<DetectRelatedMsiPackageEventArgs>? DetectRelatedMsiPackage;
        public event EventHandler<DetectPackageCompleteEventArgs>? DetectPackageComplete;
        public event EventHandler<DetectCompleteEventArgs>? DetectComplete;
        public event EventHandler<PlanCompleteEventArgs>? PlanComplete;
        public event EventHandler<ApplyBeginEventArgs>? ApplyBegin;
        public event EventHandler<ExecutePackageBeginEventArgs>? ExecutePackageBegin;
        public event EventHandler<ExecuteMsiMessageEventArgs>? ExecuteMsiMessage;
        public event EventHandler<ExecuteProgressEventArgs>? ExecuteProgress;
        public event EventHandler<ProgressEventArgs>? Progress;
        public event EventHandler<ErrorEventArgs>? Error;
        public event EventHandler<ApplyCompleteEventArgs>? ApplyComplete;

        /// <summary>The application's own loop; the engine calls it once the application is created.</summary>
        protected internal abstract void Run();

        /// <summary>
        /// These On* methods are internal and not virtual. In WiX the base class raises each event
        /// from a protected virtual On* method, which a derived application can override; no such
        /// override is possible here.
        /// </summary>
        internal void OnDetectBegin(DetectBeginEventArgs args) => DetectBegin?.Invoke(this, args);
        internal void OnDetectRelatedMsiPackage(DetectRelatedMsiPackageEventArgs args) => DetectRelatedMsiPackage?.Invoke(this, args);
        internal void OnDetectPackageComplete(DetectPackageCompleteEventArgs args) => DetectPackageComplete?.Invoke(this, args);
        internal void OnDetectComplete(DetectCompleteEventArgs args) => DetectComplete?.Invoke(this, args);
        internal void OnPlanComplete(PlanCompleteEventArgs args) => PlanComplete?.Invoke(this, args);
        internal void OnApplyBegin(ApplyBeginEventArgs args) => ApplyBegin?.Invoke(this, args);
        internal void OnExecutePackageBegin(ExecutePackageBeginEventArgs args) => ExecutePackageBegin?.Invoke(this, args);
        internal void OnExecuteMsiMessage(ExecuteMsiMessageEventArgs args) => ExecuteMsiMessage?.Invoke(this, args);
        internal void OnExecuteProgress(ExecuteProgressEventArgs args) => ExecuteProgress?.Invoke(this, args);
        internal void OnProgress(ProgressEventArgs args) => Progress?.Invoke(this, args);
        internal void OnError(ErrorEventArgs args) => Error?.Invoke(this, args);
        internal void OnApplyComplete(ApplyCompleteEventArgs args) => ApplyComplete?.Invoke(this, args);
    }

    public abstract class BaseBootstrapperApplicationFactory
    {
        protected abstract IBootstrapperApplication Create(IEngine engine, IBootstrapperCommand bootstrapperCommand);

        internal IBootstrapperApplication CreateApplication(IEngine engine, IBootstrapperCommand command) => Create(engine, command);
    }

    /// <summary>Names, on the application's assembly, the factory the engine creates it with.</summary>
    [AttributeUsage(AttributeTargets.Assembly)]
    public sealed class BootstrapperApplicationFactoryAttribute : Attribute
    {
        public BootstrapperApplicationFactoryAttribute(Type bootstrapperApplicationFactoryType)
        {
            BootstrapperApplicationFactoryType = bootstrapperApplicationFactoryType;
        }

        public Type BootstrapperApplicationFactoryType { get; }
    }
}
