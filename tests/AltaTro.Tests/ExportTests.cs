/*
 * Tests for the export window's model and view model. Project() binds the needed shared parameters
 * and stores values in them, and ExportWinVM is expected to read those values back split into
 * parts and in metres. The first test then checks when ExportCommand.CanExecute goes false and
 * true as fields become invalid and valid again, calls Model.Export, and checks the written
 * parameters, a freshly built view model and the IFC file. The second test checks that
 * CheckSharedParameters adds only the parameters the document lacks.
 */
using System.IO;
using System.Linq;
using AltaTro;
using Autodesk.Revit.DB;
using Xunit;
using static AltaTro.Tests.TestDoc;

namespace AltaTro.Tests
{
    public class ExportTests
    {
        /// <summary>
        /// The shared parameters must be bound by CheckSharedParameters first, or get_Parameter
        /// would find no parameter to Set.
        /// </summary>
        private static Document Project()
        {
            var doc = New();
            ExportWinModel.CheckSharedParameters(doc, ParameterLookup.NK_OccupancyType, ParameterLookup.SiteLandTitleNumber, ParameterLookup.NK_BuildingID,
                ParameterLookup.NK_QtoBuildingHeight, ParameterLookup.NK_GrossPlannedArea, ParameterLookup.NK_NetPlannedArea, ParameterLookup.IfcLongName);
            var info = doc.ProjectInformation;
            info.get_Parameter(ParameterLookup.SiteLandTitleNumber.Id).Set("0301-12/34/0/0");
            info.get_Parameter(BuiltInParameter.PROJECT_ADDRESS).Set("Karl Johans gate 8A");
            info.get_Parameter(ParameterLookup.NK_BuildingID.Id).Set("B1");
            // This value is in internal feet; the view model shows it as 3.048 metres (10 ×
            // 0.3048).
            info.get_Parameter(ParameterLookup.NK_QtoBuildingHeight.Id).Set(10.0);
            var level = new FilteredElementCollector(doc).OfClass(typeof(Level)).First();
            // 100 m² is converted to internal units here so the view model can show it again as
            // 100.
            level.get_Parameter(ParameterLookup.NK_GrossPlannedArea.Id).Set(CompUnits.ConvertToInternalFromMetersSquare(100));
            level.get_Parameter(ParameterLookup.IfcLongName.Id).Set("U01");
            return doc;
        }

        [Fact]
        public void Export_ShowsTheStoredValues_WritesTheEditedOnesBack_AndExportsIfcWithItsQuantities()
        {
            var doc = Project();
            var vm = new ExportWinVM(new ExportWinModel(doc));

            // The stored cadastre string "0301-12/34/0/0" is split, with the four-digit kommune
            // number as Part1.
            Assert.Equal("0301", vm.Matrikkelnummer.Part1);
            Assert.Equal("0301-12/34/0/0", vm.Matrikkelnummer.Combined);
            // The address is split into street, house number "8" and letter "A".
            Assert.Equal(("Karl Johans gate", "8", "A"), (vm.Postadresse.Part1, vm.Postadresse.Part2, vm.Postadresse.Part3));
            Assert.Equal("B1", vm.Bygningsnummer);
            Assert.Equal(3.048, vm.Monehoyde, 6);
            var level = Assert.Single(vm.Levels);
            Assert.Equal(("U01", 100.0), (level.EtasjeNum, System.Math.Round(level.Bruttoareal, 6)));
            // With one level, BebygdAreal equals that level's gross area of 100.
            Assert.Equal(100, vm.BebygdAreal, 6);
            // No building type is stored yet, so the first entry is selected.
            Assert.Equal(vm.BygningstypeData.First(), vm.SelectedBygData);

            // Export stays disabled until an export path is set.
            Assert.False(vm.ExportCommand.CanExecute(null));
            string dir = Directory.CreateTempSubdirectory().FullName;
            vm.ExportPath = Path.Combine(dir, "hus.ifc");
            Assert.True(vm.ExportCommand.CanExecute(null));
            // Three digits fail the four-digit kommune rule, which disables export.
            vm.Matrikkelnummer.Part1 = "301";
            Assert.False(vm.ExportCommand.CanExecute(null));
            vm.Matrikkelnummer.Part1 = "0301";
            // "X1" is not a valid storey code, while "H02" is.
            level.EtasjeNum = "X1";
            Assert.False(vm.ExportCommand.CanExecute(null));
            level.EtasjeNum = "H02";
            // An address with every part empty is invalid, so export is disabled until one part is
            // filled.
            vm.Postadresse.Part1 = vm.Postadresse.Part2 = vm.Postadresse.Part3 = "";
            Assert.False(vm.ExportCommand.CanExecute(null));
            vm.Postadresse.Part1 = "Storgata";

            vm.SelectedBygData = vm.BygningstypeData.Last();
            vm.Monehoyde = 12.5;
            vm.Bygningsnummer = "B2";
            level.Bruksareal = 80;
            // Export writes the view model's values back into the parameters and writes the IFC
            // file at ExportPath.
            vm.Model.Export(vm);

            var again = new ExportWinVM(new ExportWinModel(doc));
            Assert.Equal(vm.BygningstypeData.Last(), again.SelectedBygData);
            // The last building type is stored as code "311", and a new view model selects it
            // again.
            Assert.Equal("311", again.Bygningstype);

            var info = doc.ProjectInformation;
            Assert.Equal("B2", info.get_Parameter(ParameterLookup.NK_BuildingID.Id).AsString());
            // Number and letter were cleared, so the stored address is the street followed by a
            // single space.
            Assert.Equal("Storgata ", info.get_Parameter(BuiltInParameter.PROJECT_ADDRESS).AsString());
            info.get_Parameter(BuiltInParameter.PROJECT_ADDRESS).Set("Storgata 8A");
            var address = new ExportWinVM(new ExportWinModel(doc)).Postadresse;
            // Reading "Storgata 8A" back splits it into street, number and letter again.
            Assert.Equal(("Storgata", "8", "A"), (address.Part1, address.Part2, address.Part3));
            // 12.5 m makes the round trip through internal units.
            Assert.Equal(12.5, CompUnits.ConvertFromInternalToMeters(info.get_Parameter(ParameterLookup.NK_QtoBuildingHeight.Id).AsDouble()), 6);
            var lvl = doc.GetElement(level.Id);
            Assert.Equal("H02", lvl.get_Parameter(ParameterLookup.IfcLongName.Id).AsString());
            // Bruksareal 80 m² is stored in the level's NK_NetPlannedArea.
            Assert.Equal(80, CompUnits.ConvertFromInternalToMetersSquare(lvl.get_Parameter(ParameterLookup.NK_NetPlannedArea.Id).AsDouble()), 6);

            var ifc = File.ReadAllLines(Path.Combine(dir, "hus.ifc"));
            // The line just before the element quantity must be its Height quantity of 12.5, so
            // the test relies on the writing order.
            int qto = System.Array.FindIndex(ifc, l => l.Contains("'Qto_BuildingBaseQuantities'"));
            Assert.StartsWith("IFCELEMENTQUANTITY(", ifc[qto].Split('=')[1]);
            Assert.EndsWith("=IFCQUANTITYLENGTH('Height',$,$,12.5);", ifc[qto - 1]);
            Assert.Contains(ifc, l => l.Contains("IFCPROPERTYSINGLEVALUE('IfcLongName',$,IFCTEXT('H02'),$)"));
            // The temporary hus_temp.ifc file must not be left next to the export.
            Assert.False(File.Exists(Path.Combine(dir, "hus_temp.ifc")));
        }

        [Fact]
        public void CheckSharedParameters_AddsOnlyWhatTheDocumentLacks()
        {
            var doc = New();
            doc.Application.SharedParametersFilename = "mine.txt";

            ExportWinModel.CheckSharedParameters(doc, ParameterLookup.NK_TrueNorth);
            ExportWinModel.CheckSharedParameters(doc, ParameterLookup.NK_TrueNorth, ParameterLookup.NK_NetPlannedArea);

            // NK_TrueNorth is bound once even though it is passed twice, and NK_NetPlannedArea
            // adds the second binding.
            Assert.Equal(2, doc.ParameterBindings.Size);
            Assert.Single(new FilteredElementCollector(doc).OfClass(typeof(SharedParameterElement)), e => e.Name == "NK_TrueNorth");
            Assert.NotNull(doc.ProjectInformation.get_Parameter(ParameterLookup.NK_TrueNorth.Id));
            // NK_NetPlannedArea is not bound to project information; Project() reads and writes it
            // on a level.
            Assert.Null(doc.ProjectInformation.get_Parameter(ParameterLookup.NK_NetPlannedArea.Id));
            // The user's shared parameter file setting is left as it was.
            Assert.Equal("mine.txt", doc.Application.SharedParametersFilename);
        }
    }
}
