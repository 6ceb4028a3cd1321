/*
 * External event handler that stores a material id and raises the event. When Revit runs the
 * handler, it passes that id to the open paint window's view model, and does nothing if that
 * window has closed.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using RevitUtils;

namespace AltaTro
{
    public class PaintEEHandler : BaseExtEvent
    {
        private ElementId MaterialId = ElementId.InvalidElementId;
        public PaintEEHandler() : base(true) { }

        public override void MainExecute(UIApplication app)
        {
            var w = PaintWinVM.Instance;
            if (w == null)
                return;

            w.SelectPaintFaces(MaterialId);
        }

        public ExternalEventRequest Run(ElementId id)
        {
            // Stored before Raise because MainExecute runs later, inside Revit's API context.
            MaterialId = id;
            return Raise();
        }
    }
}
