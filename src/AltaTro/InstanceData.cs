/*
 * Plain holder for a location point with height and width values, with no behavior.
 */
using Autodesk.Revit.DB;

namespace AltaTro
{
    public class InstanceData
    {
        public XYZ Location;
        public double Height;
        public double Width;
    }
}
