/*
 * Revit external command that rejects family documents, prepares the shared parameter definitions
 * for the open project, then shows the export window modally as a child of Revit's main window,
 * over a view model filled from the document.
 */
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Visual;
using Autodesk.Revit.UI;
using RevitUtils;

namespace AltaTro
{
    [Transaction(TransactionMode.Manual)]
    public class ExportCommand : BaseCommand
    {
        public override Result MainCommand(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            var doc = commandData.Application.ActiveUIDocument.Document;

            if (doc.IsFamilyDocument)
            {
                message = "Please use a project document";
                return Result.Failed;
            }

            // This must run before the view model is built, because Populate reads the static
            // definitions it fills.
            ParameterLookup.PrepareParameters(doc);
            var vm = new ExportWinVM(new ExportWinModel(doc));
            var win = new ExportWin { DataContext = vm };
            System.Windows.Interop.WindowInteropHelper helper = new System.Windows.Interop.WindowInteropHelper(win);
            helper.Owner = commandData.Application.MainWindowHandle;

            win.ShowDialog();

            return Result.Succeeded;
        }
    }
}
