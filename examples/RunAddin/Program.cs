using System;
using System.Linq;
using System.Windows;
using System.Windows.Threading;
using AltaTro;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace RunAddin
{
    /// <summary>
    /// Starts the add-in as Revit does, with the Revit stand-in of stubs/ doing Revit's part, and
    /// runs the command named on the command line, e.g. ImportCommand. The add-in's windows are
    /// WPF, so this runs on Windows.
    /// </summary>
    internal static class Program
    {
        [STAThread]
        private static int Main(string[] args)
        {
            // The WPF application registers the pack URIs that the ribbon icons are loaded from.
            var wpf = new System.Windows.Application { ShutdownMode = ShutdownMode.OnExplicitShutdown };
            var revit = new Autodesk.Revit.ApplicationServices.Application();
            revit.NewProjectDocument(UnitSystem.Metric);
            var uiControlled = new UIControlledApplication(revit);
            var uiApp = new UIApplication(revit);
            var app = new App();
            app.OnStartup(uiControlled);

            // While a window of the add-in is open Revit idles: it raises Idling and runs the
            // external events that were raised.
            var idle = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(200) };
            idle.Tick += (s, e) =>
            {
                uiControlled.RaiseIdling();
                ExternalEvent.ExecutePending(uiApp);
            };
            idle.Start();

            string name = args.Length > 0 ? args[0] : "ImportCommand";
            var command = (IExternalCommand)Activator.CreateInstance(typeof(App).Assembly.GetType("AltaTro." + name, true));
            string message = "";
            Result result = command.Execute(new ExternalCommandData(uiApp), ref message, new ElementSet());
            Console.WriteLine($"{name}: {result} {message}");

            // A modeless window, such as the paint window, stays open after its command returns.
            var open = wpf.Windows.Cast<Window>().FirstOrDefault();
            if (open != null)
            {
                open.Closed += (s, e) => wpf.Shutdown();
                wpf.Run();
            }

            app.OnShutdown(uiControlled);
            return result == Result.Failed ? 1 : 0;
        }
    }
}
