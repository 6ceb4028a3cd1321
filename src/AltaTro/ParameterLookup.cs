/*
 * Holds the shared parameter definitions used by the export, each with a fixed GUID, a name, a
 * data type and the categories it binds to. The fields start null. PrepareParameters rebuilds them
 * for a given document and must run before any field is read; the export and import commands call
 * it first. Categories are resolved per document: floors and walls are found in the document's own
 * category list.
 */
using Autodesk.Revit.DB;
using System;

namespace AltaTro
{
    internal static class ParameterLookup
    {
        public static ParameterData SiteLandTitleNumber;

        public static ParameterData NK_OccupancyType;
        public static ParameterData NK_BuildingID;

        //project param
        public static ParameterData NK_QtoBuildingHeight;
        public static ParameterData NK_GrossPlannedArea;
        public static ParameterData NK_NetPlannedArea;

        //floor param
        public static ParameterData IfcLongName;

        //wall param
        public static ParameterData NK_IsExternal;

        public static ParameterData NK_LoadBearing;

        public static ParameterData NK_TrueNorth;

        // Initialized in the external command entry points
        // as the doc and categories differ (lang)
        internal static void PrepareParameters(Document doc)
        {
            // The project information category id is cast to its BuiltInCategory, so the bindings
            // follow whatever category this document reports.
            var bicProjectInfo = (BuiltInCategory)doc.ProjectInformation.Category.Id.Value;
            var bicFloors = BuiltInCategory.INVALID;
            var bicWalls = BuiltInCategory.INVALID;
            var cm = doc.Settings.Categories;
            foreach (Category c in cm)
            {
                // Matched by id, as the display names differ per Revit language; a category the
                // document lacks stays INVALID.
                if ((BuiltInCategory)c.Id.Value == BuiltInCategory.OST_Floors)
                    bicFloors = (BuiltInCategory)c.Id.Value;
                if ((BuiltInCategory)c.Id.Value == BuiltInCategory.OST_Walls)
                    bicWalls = (BuiltInCategory)c.Id.Value;
            }
            // The GUID identifies the parameter. CheckSharedParameters creates a definition only
            // when no shared parameter with that GUID exists in the document, so these values must
            // match any parameters already present.
            SiteLandTitleNumber = new ParameterData(new Guid("{6EF2569A-CBF5-46E5-8EFC-CBD893278810}"), "SiteLandTitleNumber", ParamType.Text, new BuiltInCategory[] { bicProjectInfo });

            NK_OccupancyType = new ParameterData(new Guid("{A4289ADB-F92F-4291-8044-5B9644242E89}"), "NK_OccupancyType", ParamType.Text, new BuiltInCategory[] { bicProjectInfo });
            NK_BuildingID = new ParameterData(new Guid("{07069471-8904-46EB-8894-1222F28613F5}"), "NK_BuildingID", ParamType.Text, new BuiltInCategory[] { bicProjectInfo });
            NK_QtoBuildingHeight = new ParameterData(new Guid("{ED5EF597-C543-4389-B862-6E4E2D4023F6}"), "NK_QtoBuildingHeight", ParamType.Length, new BuiltInCategory[] { bicProjectInfo });
            // Gross planned area binds to both project information and levels, because the export
            // writes the building total to the first and each storey's area to the second.
            NK_GrossPlannedArea = new ParameterData(new Guid("{5D39A711-3420-48C0-AAA3-A7120195E474}"), "NK_GrossPlannedArea", ParamType.Area, new BuiltInCategory[] { bicProjectInfo, BuiltInCategory.OST_Levels });
            NK_NetPlannedArea = new ParameterData(new Guid("{C83FF2FA-B522-48DE-9C2C-49727081C0E3}"), "NK_NetPlannedArea", ParamType.Area, new BuiltInCategory[] { BuiltInCategory.OST_Levels });

            IfcLongName = new ParameterData(new Guid("{2DDBC108-82CF-446E-9814-6F6955725786}"), "IfcLongName", ParamType.Text, new BuiltInCategory[] { BuiltInCategory.OST_Levels });

            // Doors and windows use BuiltInCategory members directly, while walls and floors use
            // the values found in the loop above.
            NK_IsExternal = new ParameterData(new Guid("{75941EA6-EB00-4415-99C7-067E5B73130E}"), "NK_IsExternal", ParamType.Bool, new BuiltInCategory[] { BuiltInCategory.OST_Doors, BuiltInCategory.OST_Windows, bicWalls, bicFloors });
            NK_LoadBearing = new ParameterData(new Guid("{4D816208-1285-4F51-A00D-C297C1FE331B}"), "NK_LoadBearing", ParamType.Bool, new BuiltInCategory[] { bicWalls, bicFloors });
            NK_TrueNorth = new ParameterData(new Guid("{BF587D68-67CE-4298-9BAA-B38775AE69AF}"), "NK_TrueNorth", ParamType.Angle, new BuiltInCategory[] { bicProjectInfo });
        }
    }
}
