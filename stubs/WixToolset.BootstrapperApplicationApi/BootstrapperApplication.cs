// Stand-in for the WiX Toolset's WixToolset.BootstrapperApplicationApi and for the Burn engine behind it,
// which can't run here: only the members CvadBootstrapperApplication calls. The engine installs nothing;
// it answers each request on a worker thread with status 0 and writes what it was asked on standard output.
using System;
using System.Threading;
using System.Threading.Tasks;

namespace WixToolset.BootstrapperApplicationApi
{
    public enum Display { None, Passive, Full }

    public enum LaunchAction { Install, Uninstall }

    public interface IBootstrapperCommand
    {
        Display Display { get; }
        LaunchAction Action { get; }
    }

    public interface IEngine
    {
        void Detect(IntPtr hwndParent);
        void Plan(LaunchAction action);
        void Apply(IntPtr hwndParent);
        void Quit(int exitCode);
    }

    public class StatusEventArgs : EventArgs
    {
        public StatusEventArgs(int status) { this.Status = status; }
        public int Status { get; private set; }
    }

    public class DetectCompleteEventArgs : StatusEventArgs { public DetectCompleteEventArgs(int status) : base(status) { } }

    public class PlanCompleteEventArgs : StatusEventArgs { public PlanCompleteEventArgs(int status) : base(status) { } }

    public class ApplyCompleteEventArgs : StatusEventArgs { public ApplyCompleteEventArgs(int status) : base(status) { } }

    public class ProgressEventArgs : EventArgs
    {
        public ProgressEventArgs(int overallPercentage) { this.OverallPercentage = overallPercentage; }
        public int OverallPercentage { get; private set; }
    }

    public class CreateEventArgs : EventArgs
    {
        public CreateEventArgs(IEngine engine, IBootstrapperCommand command) { this.Engine = engine; this.Command = command; }
        public IEngine Engine { get; private set; }
        public IBootstrapperCommand Command { get; private set; }
    }

    public abstract class BootstrapperApplication
    {
        protected IEngine engine;

        protected internal virtual void OnCreate(CreateEventArgs args) { this.engine = args.Engine; }
        protected internal abstract void Run();
        protected internal virtual void OnDetectComplete(DetectCompleteEventArgs args) { }
        protected internal virtual void OnPlanComplete(PlanCompleteEventArgs args) { }
        protected internal virtual void OnProgress(ProgressEventArgs args) { }
        protected internal virtual void OnApplyComplete(ApplyCompleteEventArgs args) { }
    }

    public static class ManagedBootstrapperApplication
    {
        public static void Run(BootstrapperApplication application)
        {
            var command = new Command { Display = Display.Full, Action = LaunchAction.Install };
            foreach (string argument in Environment.GetCommandLineArgs())
            {
                switch (argument.TrimStart('/', '-').ToLowerInvariant())
                {
                    case "quiet": command.Display = Display.None; break;
                    case "passive": command.Display = Display.Passive; break;
                    case "uninstall": command.Action = LaunchAction.Uninstall; break;
                }
            }
            application.OnCreate(new CreateEventArgs(new Engine(application), command));
            application.Run();
        }

        private sealed class Command : IBootstrapperCommand
        {
            public Display Display { get; set; }
            public LaunchAction Action { get; set; }
        }

        private sealed class Engine : IEngine
        {
            private readonly BootstrapperApplication application;

            public Engine(BootstrapperApplication application) { this.application = application; }

            public void Detect(IntPtr hwndParent)
            {
                Console.WriteLine("Detect");
                Task.Run(delegate { this.application.OnDetectComplete(new DetectCompleteEventArgs(0)); });
            }

            public void Plan(LaunchAction action)
            {
                Console.WriteLine("Plan: " + action);
                Task.Run(delegate { this.application.OnPlanComplete(new PlanCompleteEventArgs(0)); });
            }

            public void Apply(IntPtr hwndParent)
            {
                Console.WriteLine("Apply");
                Task.Run(delegate
                {
                    for (int percentage = 25; percentage <= 100; percentage += 25) { Thread.Sleep(250); this.application.OnProgress(new ProgressEventArgs(percentage)); }
                    this.application.OnApplyComplete(new ApplyCompleteEventArgs(0));
                });
            }

            /// <summary>
            /// This stub only writes the code as "Quit: 0x" and eight hex digits, which is all the
            /// tests read back, unlike the Burn engine, whose Quit sets the bundle's exit code.
            /// </summary>
            public void Quit(int exitCode) { Console.WriteLine("Quit: 0x" + exitCode.ToString("X8")); }
        }
    }
}
