/*
 * Tests for the import window's view models, MainVM and PaintWinVM, built on a MainModel of a
 * fresh document. They check that materials and DirectShape categories are listed in sorted order
 * and that the project location is shown in metres. They also check that PrepareTasks creates the
 * Nk_ materials only once and gives each task a category and material by its TaskType. Finally
 * they check the three-state check boxes of tasks and subtasks, and the case-insensitive name
 * filter.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using AltaTro;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Visual;
using Xunit;
using static AltaTro.Tests.TestDoc;

namespace AltaTro.Tests
{
    public class ImportTests
    {
        [Fact]
        public void MainVM_ListsMaterialsAndDirectShapeCategoriesSorted_AndTheLocationInMetres()
        {
            var doc = New();
            Material.Create(doc, "Concrete");
            // The position is given in feet: 1000 / 0.3048 ft is 1000 m, so EWCurLoc reads 1000.
            doc.ActiveProjectLocation.SetProjectPosition(XYZ.Zero, new ProjectPosition(1000 / 0.3048, 2000 / 0.3048, 0, 0));

            var vm = new MainVM(new MainModel(doc));

            // "Analytical Panels" and "Default" come with the new document and sort around
            // "Concrete".
            Assert.Equal(new[] { "Analytical Panels", "Concrete", "Default" }, vm.Materials.Select(m => m.Name));
            var categories = vm.RvtCategories.Select(c => c.Name).ToList();
            // The categories are in sorted order; Site is offered, Levels is not.
            Assert.Equal(categories.OrderBy(c => c), categories);
            Assert.Contains("Site", categories);
            Assert.DoesNotContain("Levels", categories);
            Assert.Equal(1000, vm.EWCurLoc, 6);
            Assert.Equal(2000, vm.NSCurLoc, 6);
        }

        [Fact]
        public void PrepareTasks_CreatesTheNkMaterialsOnce_AndGivesEachTaskItsCategoryAndMaterials()
        {
            var doc = New();
            var vm = new MainVM(new MainModel(doc));
            var building = new NkTask("bygning", "b.dwg", TaskType.Building);
            // The building task gets three subtasks, which PrepareTasks colours Nk_White, Nk_Gray
            // and Nk_Black.
            building.FillBuildingTask();
            var terrain = new NkTask("Terreng", "t.dwg", TaskType.Terrain);
            var vegetation = new NkTask("Vegetasjon", "v.skp", TaskType.Vegetation);
            var road = new NkTask("Veg", "r.dwg", TaskType.Generic);
            // The true flag and empty path make a group task, with its own material Nk_Gray and a
            // subtask given Nk_DarkGreenTr.
            var objects = new NkTask("Objekter", "", TaskType.Generic, true);
            objects.Subtasks.Add(new NkTask("Hekk", "h.dwg", TaskType.Generic));
            foreach (var t in new[] { building, terrain, vegetation, road, objects })
                vm.Tasks.Add(t);

            vm.PrepareTasks();

            // Each material is read back from the document, so the checks see the stored values
            // and not the view model's copies.
            Material Mat(string name) => doc.GetElement(vm.FindMaterial(name).Id) as Material;
            Assert.Equal((255, 255, 255), (Mat("Nk_White").Color.Red, Mat("Nk_White").Color.Green, Mat("Nk_White").Color.Blue));
            Assert.Equal(25, Mat("Nk_DarkGreenTr").Transparency);
            Assert.Equal(100, Mat("Nk_Transparent").Transparency);
            var asset = ((AppearanceAssetElement)doc.GetElement(Mat("Nk_DarkGreenTr").AppearanceAssetId)).GetRenderingAsset();
            // A transparency of 25 appears in the appearance asset as generic_transparency 0.25.
            Assert.Equal(0.25, ((AssetPropertyDouble)asset.FindByName("generic_transparency")).Value, 6);

            Assert.Equal("Site", building.SelectedCategory.Name);
            Assert.Equal(new[] { "Nk_White", "Nk_Gray", "Nk_Black" }, building.Subtasks.Select(s => s.SelectedMaterial.Name));
            Assert.Equal(("Topography", "Nk_Green"), (terrain.SelectedCategory.Name, terrain.SelectedMaterial.Name));
            Assert.Equal(("Planting", "Nk_DarkGreenTr"), (vegetation.SelectedCategory.Name, vegetation.SelectedMaterial.Name));
            Assert.Equal("Nk_Black", road.SelectedMaterial.Name);
            Assert.Equal("Nk_Gray", objects.SelectedMaterial.Name);
            Assert.Equal("Nk_DarkGreenTr", objects.Subtasks[0].SelectedMaterial.Name);

            int count = new FilteredElementCollector(doc).OfClass(typeof(Material)).Count();
            var again = new MainVM(new MainModel(doc));
            again.Tasks.Add(new NkTask("Terreng", "t.dwg", TaskType.Terrain));
            again.PrepareTasks();
            // A second PrepareTasks on the same document adds no materials and reuses the existing
            // Nk_Green by Id.
            Assert.Equal(count, new FilteredElementCollector(doc).OfClass(typeof(Material)).Count());
            Assert.Equal(terrain.SelectedMaterial.Id, again.Tasks[0].SelectedMaterial.Id);
        }

        [Fact]
        public void AllNoneAndIsChecked_FollowTheSubtasks()
        {
            var vm = new MainVM(new MainModel(New()));
            var building = new NkTask("bygning", "b.dwg", TaskType.Building);
            building.FillBuildingTask();
            vm.Tasks.Add(building);
            vm.Tasks.Add(new NkTask("Terreng", "t.dwg", TaskType.Terrain));
            var changed = new List<string>();
            vm.PropertyChanged += (s, e) => changed.Add(e.PropertyName);

            // Unchecking one subtask makes the parent null (mixed) and AllNone null, and raises
            // PropertyChanged for AllNone.
            building.Subtasks[1].IsChecked = false;
            Assert.Null(building.IsChecked);
            Assert.Null(vm.AllNone);
            Assert.Contains(nameof(MainVM.AllNone), changed);

            // Setting AllNone to false clears every task and subtask.
            vm.AllNone = false;
            Assert.All(building.Subtasks, s => Assert.False(s.IsChecked));
            Assert.False(vm.AllNone);

            building.IsChecked = true;
            Assert.All(building.Subtasks, s => Assert.True(s.IsChecked));
            // AllNone stays null because the building task is now checked while the terrain task
            // is still unchecked.
            Assert.Null(vm.AllNone);
        }

        [Fact]
        public void PaintWinVM_ListsMaterialsSorted_AndFiltersByNameInAnyCase()
        {
            var doc = New();
            Material.Create(doc, "Brick");
            var vm = new PaintWinVM(new MainModel(doc));
            Assert.Equal(new[] { "Analytical Panels", "Brick", "Default" }, vm.Materials.Select(m => m.Name));

            // "BRI" matches "Brick" because the filter ignores case.
            vm.NameFilter = "BRI";
            Assert.Equal(new[] { "Brick" }, vm.Materials.Where(m => m.Visible).Select(m => m.Name));

            // A whitespace-only filter shows every material.
            vm.NameFilter = " ";
            Assert.All(vm.Materials, m => Assert.True(m.Visible));
        }
    }
}
