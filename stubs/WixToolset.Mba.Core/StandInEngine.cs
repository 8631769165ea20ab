// Stand-in for the WiX Burn engine, the host program that loads a bootstrapper application (not
// rebuilt here). A test or an example plays the engine with it: it holds string variables and
// formats "[Name]" references, records what the application asks (splash, Detect, Plan, Apply,
// Quit, log lines), and raises the events in the engine's order for the packages it is given.
// Unlike Burn it raises them at once, on the caller's thread.
using System.Reflection;
using System.Text.RegularExpressions;

namespace WixToolset.Mba.Core
{
    /// <summary>A package of the bundle as detection finds it.</summary>
    public sealed record StandInPackage(string Id, PackageState State, bool Cached = false);

    /// <summary>The command line the engine hands to the application.</summary>
    public sealed class StandInCommand : IBootstrapperCommand
    {
        public LaunchAction Action { get; set; } = LaunchAction.Install;

        public Display Display { get; set; } = Display.Full;

        public string CommandLine { get; set; } = "";
    }

    public sealed class StandInEngine : IEngine
    {
        /// <summary>The status Burn reports when the user cancelled.</summary>
        public const int UserExit = 1602;

        private static readonly Regex VariableReference = new Regex(@"\[([^\[\]]+)\]");

        private readonly Dictionary<string, string> _variables = new Dictionary<string, string>(StringComparer.Ordinal);
        private BootstrapperApplication? _application;

        // What detection finds, in the order the engine reports it.
        public List<RelatedOperation> RelatedMsiPackages { get; } = new List<RelatedOperation>();

        public List<StandInPackage> Packages { get; } = new List<StandInPackage>();

        /// <summary>An error the engine reports while it applies, or null.</summary>
        public string? ApplyError { get; set; }

        // What the application asked of the engine.
        public bool SplashScreenClosed { get; private set; }

        public int DetectCount { get; private set; }

        public List<LaunchAction> PlannedActions { get; } = new List<LaunchAction>();

        public int ApplyCount { get; private set; }

        public int? QuitExitCode { get; private set; }

        public List<(LogLevel Level, string Message)> LogEntries { get; } = new List<(LogLevel, string)>();

        /// <summary>Loads the application the way the host does: through the factory its assembly names, then runs it.</summary>
        public void Run(Assembly applicationAssembly, IBootstrapperCommand command)
        {
            var attribute = applicationAssembly.GetCustomAttribute<BootstrapperApplicationFactoryAttribute>()
                ?? throw new InvalidOperationException("The assembly names no bootstrapper application factory.");
            var factory = (BaseBootstrapperApplicationFactory)Activator.CreateInstance(attribute.BootstrapperApplicationFactoryType)!;
            var application = (BootstrapperApplication)factory.CreateApplication(this, command);
            Attach(application);
            application.Run();
        }

        /// <summary>The application whose events this engine raises.</summary>
        public void Attach(BootstrapperApplication application) => _application = application;

        public void CloseSplashScreen() => SplashScreenClosed = true;

        public void Detect()
        {
            DetectCount++;
            var application = Application;
            application.OnDetectBegin(new DetectBeginEventArgs());
            foreach (var operation in RelatedMsiPackages)
            {
                application.OnDetectRelatedMsiPackage(new DetectRelatedMsiPackageEventArgs(operation));
            }
            foreach (var package in Packages)
            {
                application.OnDetectPackageComplete(new DetectPackageCompleteEventArgs(package.Id, package.State, package.Cached));
            }
            application.OnDetectComplete(new DetectCompleteEventArgs(0));
        }

        public void Plan(LaunchAction action)
        {
            PlannedActions.Add(action);
            Application.OnPlanComplete(new PlanCompleteEventArgs(0));
        }

        public void Apply(IntPtr hwndParent)
        {
            ApplyCount++;
            var application = Application;
            application.OnApplyBegin(new ApplyBeginEventArgs());
            int status = 0;
            for (int i = 0; i < Packages.Count && status == 0; i++)
            {
                string id = Packages[i].Id;
                int percentage = (i + 1) * 100 / Packages.Count;
                var begin = new ExecutePackageBeginEventArgs(id);
                application.OnExecutePackageBegin(begin);
                var message = new ExecuteMsiMessageEventArgs(id);
                var executeProgress = new ExecuteProgressEventArgs(percentage);
                var progress = new ProgressEventArgs(percentage);
                if (begin.Cancel
                    || Raise(application.OnExecuteMsiMessage, message).Result == Result.Cancel
                    || Raise(application.OnExecuteProgress, executeProgress).Cancel
                    || Raise(application.OnProgress, progress).Cancel)
                {
                    status = UserExit;
                }
            }
            if (status == 0 && ApplyError != null)
            {
                application.OnError(new ErrorEventArgs(ApplyError));
                status = 1603;
            }
            application.OnApplyComplete(new ApplyCompleteEventArgs(status));
        }

        public void Quit(int exitCode) => QuitExitCode = exitCode;

        public void Log(LogLevel level, string message) => LogEntries.Add((level, message));

        public string GetVariableString(string name) => _variables.TryGetValue(name, out var value) ? value : "";

        public void SetVariableString(string name, string value, bool formatted) => _variables[name] = value;

        /// <summary>Replaces each "[Name]" with the variable's value; an unknown variable becomes empty.</summary>
        public string FormatString(string format) =>
            VariableReference.Replace(format ?? "", match => GetVariableString(match.Groups[1].Value));

        private BootstrapperApplication Application =>
            _application ?? throw new InvalidOperationException("No bootstrapper application is attached to the engine.");

        private static T Raise<T>(Action<T> raise, T args)
        {
            raise(args);
            return args;
        }
    }
}
