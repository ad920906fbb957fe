// Example host: does Revit's part for XZone on the Revit stand-in (stubs/), as Revit's Add-In Manager runs a
// command class: opens a model file, runs the named IExternalCommand on it, prints the result and saves the model.
// With --accept it presses the OK button of each dialog as it opens (for runs with no one at the screen, e.g. Xvfb).
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace XZoneHost
{
    static class Program
    {
        [STAThread]
        static int Main(string[] args)
        {
            bool accept = args.Contains("--accept");
            args = args.Where(a => a != "--accept").ToArray();
            if (args.Length < 2)
            {
                Console.Error.WriteLine("usage: XZoneHost.exe model.xml XZone.CmdZoneUI [saved.xml] [--accept]");
                return 2;
            }

            Autodesk.Revit.ApplicationServices.Application app = new Autodesk.Revit.ApplicationServices.Application();
            Document doc = app.OpenDocumentFile(args[0]);

            Assembly addin = Assembly.LoadFrom(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "XZone.dll"));
            IExternalCommand command = (IExternalCommand)Activator.CreateInstance(addin.GetType(args[1], true));

            if (accept)
            {
                Timer timer = new Timer { Interval = 300 };
                timer.Tick += (s, e) => Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.Modal)?.AcceptButton?.PerformClick();
                timer.Start();
            }

            string message = string.Empty;
            Result result;
            try
            {
                result = command.Execute(new ExternalCommandData(new UIApplication(app)), ref message, new ElementSet());
            }
            catch (Autodesk.Revit.Exceptions.OperationCanceledException)
            {
                // Revit takes a cancelled pick from a command as Cancelled, any other exception as Failed
                result = Result.Cancelled;
            }
            catch (Exception ex)
            {
                result = Result.Failed;
                message = ex.Message;
            }
            Console.WriteLine("Result: " + result + (string.IsNullOrEmpty(message) ? "" : " (" + message + ")"));

            if (args.Length > 2)
            {
                doc.SaveAs(args[2]);
                Console.WriteLine("Saved: " + args[2]);
            }
            return result == Result.Failed ? 1 : 0;
        }
    }
}
