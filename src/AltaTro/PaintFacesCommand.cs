/*
 * Revit external command that opens the paint window modelessly. Its view model is kept in the
 * static PaintWinVM.Instance, so a run made while an instance is stored fails without opening a
 * second window.
 */
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using RevitUtils;

namespace AltaTro
{
    [Transaction(TransactionMode.Manual)]
    public class PaintFacesCommand : BaseCommand
    {
        public override Result MainCommand(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            var doc = commandData.Application.ActiveUIDocument.Document;

            if (doc.IsFamilyDocument)
            {
                message = "Please use a project document";
                return Result.Failed;
            }

            // There should only be one instance of the window
            if (PaintWinVM.Instance != null)
            {
                return Result.Failed;
            }

            PaintWinVM.Instance = new PaintWinVM(new MainModel(doc));
            var win = new PaintWin { DataContext = PaintWinVM.Instance };
            System.Windows.Interop.WindowInteropHelper helper = new System.Windows.Interop.WindowInteropHelper(win);
            helper.Owner = commandData.Application.MainWindowHandle;

            // Show returns at once, unlike ShowDialog, so the command reports success while the
            // window stays open over Revit.
            win.Show();

            return Result.Succeeded;
        }
    }
}
