/*
 * Helpers that build a new metric project with ParameterLookup's parameters prepared, run a
 * command through MainCommand, make DirectShapes out of triangles, and read their geometry back.
 */
using System.Collections.Generic;
using System.Linq;
using AltaTro;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using RevitUtils;

namespace AltaTro.Tests
{
    /// <summary>
    /// Stand-in documents as the tests set them up.
    /// </summary>
    internal static class TestDoc
    {
        public static Document New()
        {
            var doc = new Application().NewProjectDocument(UnitSystem.Metric);
            ParameterLookup.PrepareParameters(doc);
            return doc;
        }

        public static Result Run(BaseCommand command, Document doc, out string message)
        {
            message = "";
            // The message starts empty, and the element set passed in is empty.
            return command.MainCommand(new ExternalCommandData(new UIApplication(doc.Application)), ref message, new ElementSet());
        }

        /// <summary>
        /// A DirectShape as the import leaves it: a mesh of the given triangles in one material.
        /// </summary>
        public static DirectShape MeshShape(Document doc, ElementId material, params XYZ[][] triangles)
        {
            var tp = new TessellatedShapeBuilder();
            tp.OpenConnectedFaceSet(true);
            foreach (var t in triangles)
                tp.AddFace(new TessellatedFace(t, material));
            tp.CloseConnectedFaceSet();
            tp.Target = TessellatedShapeBuilderTarget.AnyGeometry;
            // Any geometry is allowed, with mesh as the fallback, to give the mesh that the import
            // leaves behind.
            tp.Fallback = TessellatedShapeBuilderFallback.Mesh;
            tp.Build();

            var category = new ElementId(BuiltInCategory.OST_Site);
            var type = DirectShapeType.Create(doc, "shape" + doc.GetHashCode(), category);
            type.SetShape(tp.GetBuildResult().GetGeometricalObjects());
            return DirectShape.CreateElementInstance(doc, type.Id, category, "shape", Transform.Identity);
        }

        public static List<GeometryObject> Shape(Element e)
        {
            // The first geometry object is taken to be the instance of the shape's type, and its
            // instance geometry is returned as a list.
            return ((GeometryInstance)e.get_Geometry(new Options()).First()).GetInstanceGeometry().ToList();
        }

        /// <summary>
        /// A right triangle with legs of 10 starting at x, so triangles 20 apart don't overlap.
        /// </summary>
        public static XYZ[] Triangle(double x) => new[] { new XYZ(x, 0, 0), new XYZ(x + 10, 0, 0), new XYZ(x, 10, 0) };
    }
}
