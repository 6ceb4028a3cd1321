/*
 * Revit external command that rejects family documents, sets up the shared parameter definitions
 * for the open project, and opens the main window modally over a view model built on the document.
 */
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Visual;
using Autodesk.Revit.UI;
using RevitUtils;

namespace AltaTro
{
    [Transaction(TransactionMode.Manual)]
    public class ImportCommand : BaseCommand
    {
        public override Result MainCommand(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            var doc = commandData.Application.ActiveUIDocument.Document;

            if (doc.IsFamilyDocument)
            {
                message = "Please use a project document";
                return Result.Failed;
            }

            ParameterLookup.PrepareParameters(doc);
            var vm = new MainVM(new MainModel(doc));
            var win = new MainWin { DataContext = vm };
            // Giving the WPF window Revit's main window as its owner keeps the dialog above Revit
            // while it is open.
            System.Windows.Interop.WindowInteropHelper helper = new System.Windows.Interop.WindowInteropHelper(win);
            helper.Owner = commandData.Application.MainWindowHandle;

            win.ShowDialog();

            return Result.Succeeded;
        }
    }
}
