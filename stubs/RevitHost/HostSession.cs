// Stand-in for Revit itself: the application (version 2027), the open project, the add-ins loaded
// through IExternalApplication, ApplicationInitialized, and the main thread that runs raised
// external events.
using System.Reflection;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace RevitHost
{
    public sealed class HostSession : IDisposable
    {
        private readonly List<IExternalApplication> addIns = new();

        private HostSession(string version)
        {
            Application = new Application(version);
            Application.FamilyTemplatePath = Path.Combine(AppContext.BaseDirectory, "Family Templates", "English");
            UIControlledApplication = new UIControlledApplication(Application);
            UIApplication = new UIApplication(Application);
            Document = ProjectTemplate.Create(Application);
            UIApplication.Activate(Document);
        }

        public Application Application { get; }
        public UIApplication UIApplication { get; }
        public UIControlledApplication UIControlledApplication { get; }
        public Document Document { get; }
        public IReadOnlyList<IExternalApplication> AddIns => addIns;

        /// <summary>Opens a new project without loading add-ins.</summary>
        public static HostSession Open(string version) => new HostSession(version);

        /// <summary>Opens a new project, loads each add-in assembly's IExternalApplication classes, calls OnStartup and raises ApplicationInitialized.</summary>
        public static HostSession Start(string version, params string[] addInAssemblies)
        {
            var session = Open(version);
            foreach (var name in addInAssemblies)
                foreach (var type in Assembly.Load(name).GetTypes().Where(t => typeof(IExternalApplication).IsAssignableFrom(t) && !t.IsAbstract))
                {
                    var addIn = (IExternalApplication)Activator.CreateInstance(type);
                    var result = addIn.OnStartup(session.UIControlledApplication);
                    Console.WriteLine($"Add-in {type.FullName}: OnStartup {result}");
                    if (result == Result.Succeeded) session.addIns.Add(addIn);
                }
            session.UIControlledApplication.Initialized();
            return session;
        }

        /// <summary>Runs raised external events on the calling thread, waiting up to the given time for the first.</summary>
        public int RunPending(TimeSpan wait, CancellationToken cancel = default) => ExternalEvent.RunPending(UIApplication, wait, cancel);

        /// <summary>The main loop: runs raised external events until cancelled.</summary>
        public void Run(CancellationToken cancel)
        {
            while (!cancel.IsCancellationRequested) RunPending(TimeSpan.FromMilliseconds(200), cancel);
        }

        public void Dispose()
        {
            foreach (var addIn in addIns) addIn.OnShutdown(UIControlledApplication);
            addIns.Clear();
        }
    }
}
