/*
 * Converts metres and square metres to and from Revit's internal units, and builds the creation
 * options for a shared parameter definition with a given GUID and name, choosing the data spec
 * from a ParamType.
 */
using Autodesk.Revit.DB;
using System;

namespace AltaTro
{
    public static class CompUnits
    {
        private static Func<ElementId, long> GetIdValueDelegate;

        /// <summary>
        /// Revit stores lengths internally in feet and areas in square feet, so callers convert
        /// every value they show or enter in metric.
        /// </summary>
        public static double ConvertToInternalFromMeters(double v)
        {
            return UnitUtils.ConvertToInternalUnits(v, UnitTypeId.Meters);
        }

        public static double ConvertToInternalFromMetersSquare(double v)
        {
            return UnitUtils.ConvertToInternalUnits(v, UnitTypeId.SquareMeters);
        }

        internal static double ConvertFromInternalToMeters(double v)
        {
            return UnitUtils.ConvertFromInternalUnits(v, UnitTypeId.Meters);
        }

        internal static double ConvertFromInternalToMetersSquare(double v)
        {
            return UnitUtils.ConvertFromInternalUnits(v, UnitTypeId.SquareMeters);
        }

        public static ExternalDefinitionCreationOptions GetExtDef(Guid id, string name, ParamType type = ParamType.Text)
        {
            // The text spec is the default, so ParamType.Text and any value the switch does not
            // list both get it; Bool is also named by its spec identifier string.
            ForgeTypeId typeId = new ForgeTypeId("autodesk.spec:spec.string-2.0.0");
            switch (type)
            {
                case ParamType.Area: typeId = SpecTypeId.Area; break;
                case ParamType.Length: typeId = SpecTypeId.Length; break;
                case ParamType.Bool: typeId = new ForgeTypeId("autodesk.spec:spec.bool-1.0.0"); break;
                case ParamType.Angle: typeId = SpecTypeId.Angle; break;
            }

            // The definition carries the caller's fixed GUID, which is what
            // SharedParameterElement.Lookup matches in CheckSharedParameters.
            return new ExternalDefinitionCreationOptions(name, typeId)
            {
                GUID = id,
            };
        }
    }
}
