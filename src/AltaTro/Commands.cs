/*
 * Defines the ribbon's external commands, each run through BaseCommand.Execute, which logs the
 * command and catches its exceptions. The face commands build a MainModel on the active document
 * and pass it element ids, and the rest open a fixed web page in the default browser. Manual
 * transaction mode leaves any model changes to transactions opened inside MainModel.
 */
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using RevitUtils;
using System.Collections.Generic;
using System.Linq;
using TorbeLor.Core;

namespace AltaTro
{
    [Transaction(TransactionMode.Manual)]
    public class DeleteFacesCommand : BaseCommand
    {
        public override Result MainCommand(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            Document d = commandData.Application.ActiveUIDocument.Document;
            MainModel m = new MainModel(d);
            Options opt = new Options();
            // Collects DirectShape instances visible in the active view and keeps only those for
            // which MainModel reports solids, using one shared default Options for every check.
            List<ElementId> directShapeIds = new FilteredElementCollector(d, d.ActiveView.Id)
                .WhereElementIsNotElementType()
                .OfClass(typeof(DirectShape))
                .ToElementIds()
                .Where(i => m.DirectShapeHasSolids(i, opt))
                .ToList();
            // When nothing qualifies, the message tells the user to run Make Editable first, and
            // the command ends as cancelled without calling MainModel.
            if (directShapeIds.Count == 0)
            {
                message = "No editable items found. Please make sure to use 'Make Editable' on the items you would like to modify.";
                return Result.Cancelled;
            }
            m.SelectDeleteFaces(directShapeIds);
            return Result.Succeeded;
        }
    }

    [Transaction(TransactionMode.Manual)]
    public class EditCommand : BaseCommand
    {
        public override Result MainCommand(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            Document d = commandData.Application.ActiveUIDocument.Document;
            MainModel m = new MainModel(d);
            // A null or empty result from IsolateSelect ends the command as cancelled, so
            // MakeEditable only ever receives at least one id.
            List<ElementId> selectedIds = m.IsolateSelect();
            if (selectedIds == null || selectedIds.Count == 0)
            {
                return Result.Cancelled;
            }
            m.MakeEditable(selectedIds);
            return Result.Succeeded;
        }
    }

    [Transaction(TransactionMode.Manual)]
    public class MarketCommand : BaseCommand
    {
        public override Result MainCommand(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            CoreUtils.OpenURL("https://market.example/fabrikam/");
            return Result.Succeeded;
        }
    }

    [Transaction(TransactionMode.Manual)]
    public class HelpCommand : BaseCommand
    {
        public override Result MainCommand(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            CoreUtils.OpenURL("https://helpcenter.example/hc/no/sections/revitbrukere");
            return Result.Succeeded;
        }
    }

    [Transaction(TransactionMode.Manual)]
    public class DocsCommand : BaseCommand
    {
        public override Result MainCommand(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            CoreUtils.OpenURL("https://www.ebyggesok.no/");
            return Result.Succeeded;
        }
    }
}
