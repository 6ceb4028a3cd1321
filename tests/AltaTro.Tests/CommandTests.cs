/*
 * Tests of EditCommand, DeleteFacesCommand and the three URL commands, each run through
 * TestDoc.Run on a fresh document. EditCommand works on the selected DirectShape, or on a pick
 * from Selection.Picks when nothing is selected, and turns its mesh into one Solid per triangle.
 * DeleteFacesCommand only acts on shapes that EditCommand has already made solid, so those tests
 * run EditCommand first. The URL test puts stubs/browser first on PATH and names a log file in
 * BROWSER_LOG, then reads back the URL that the launched program is expected to write there.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using AltaTro;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using RevitUtils;
using Xunit;
using static AltaTro.Tests.TestDoc;

namespace AltaTro.Tests
{
    public class CommandTests
    {
        [Fact]
        public void EditCommand_TurnsTheSelectedMeshIntoOneSolidPerTriangle()
        {
            var doc = New();
            var brick = Material.Create(doc, "Brick");
            var ds = MeshShape(doc, brick, Triangle(0), Triangle(20));
            new UIDocument(doc).Selection.SetElementIds(new[] { ds.Id });

            // The message is discarded because success leaves nothing to check in it.
            Assert.Equal(Result.Succeeded, Run(new EditCommand(), doc, out _));

            var solids = Shape(ds).Cast<Solid>().ToList();
            Assert.Equal(2, solids.Count);
            // Each solid has exactly one face, and that face keeps the mesh's material, so the two
            // triangles give two one-face solids in Brick.
            Assert.All(solids, s => Assert.Equal(brick, Assert.Single(s.Faces).MaterialElementId));
        }

        [Fact]
        public void EditCommand_WithNothingSelected_MakesThePickEditable_AndCancelsWithoutAPick()
        {
            var doc = New();
            var mat = Material.Create(doc, "Brick");
            var picked = MeshShape(doc, mat, Triangle(0));
            var other = MeshShape(doc, mat, Triangle(20));
            var selection = new UIDocument(doc).Selection;
            // Nothing is selected, so the command must take this queued pick; the second run below
            // finds no pick and returns Cancelled.
            selection.Picks.Add(new Reference(picked));

            Assert.Equal(Result.Succeeded, Run(new EditCommand(), doc, out _));
            Assert.IsType<Solid>(Assert.Single(Shape(picked)));
            Assert.IsType<Mesh>(Assert.Single(Shape(other)));
            // The command must not leave the active view in temporary hide/isolate mode after it
            // finishes.
            Assert.False(doc.ActiveView.IsInTemporaryViewMode(TemporaryViewMode.TemporaryHideIsolate));

            Assert.Equal(Result.Cancelled, Run(new EditCommand(), doc, out _));
            Assert.IsType<Mesh>(Assert.Single(Shape(other)));
        }

        [Fact]
        public void DeleteFacesCommand_RemovesThePickedSolids_AndRefusesOtherPicks()
        {
            var doc = New();
            var mat = Material.Create(doc, "Brick");
            var ds = MeshShape(doc, mat, Triangle(0), Triangle(20), Triangle(40));
            var mesh = MeshShape(doc, mat, Triangle(60));
            new UIDocument(doc).Selection.SetElementIds(new[] { ds.Id });
            // After this run ds holds three solids in triangle order, while mesh stays a Mesh
            // because it was not selected.
            Run(new EditCommand(), doc, out _);
            var solids = Shape(ds).Cast<Solid>().ToList();
            var selection = new UIDocument(doc).Selection;

            // A pick on a shape that is still a mesh is refused: the command still returns
            // Succeeded, but ds keeps all three solids.
            selection.Picks.Add(new Reference(mesh));
            Assert.Equal(Result.Succeeded, Run(new DeleteFacesCommand(), doc, out _));
            Assert.Equal(3, Shape(ds).Count);

            // Picking the single face of the middle solid removes only that solid, and the other
            // two stay in their order.
            selection.Picks.Add(solids[1].Faces[0].Reference);
            Assert.Equal(Result.Succeeded, Run(new DeleteFacesCommand(), doc, out _));
            Assert.Equal(new[] { solids[0], solids[2] }, Shape(ds));
            Assert.IsType<Mesh>(Assert.Single(Shape(mesh)));
        }

        [Fact]
        public void DeleteFacesCommand_WithoutEditableShapes_CancelsWithItsMessage()
        {
            var doc = New();
            MeshShape(doc, Material.Create(doc, "Brick"), Triangle(0));

            // The document holds only a mesh shape, so there is nothing to delete; the command
            // cancels and its message opens with this text.
            Assert.Equal(Result.Cancelled, Run(new DeleteFacesCommand(), doc, out string message));
            Assert.StartsWith("No editable items found.", message);
        }

        [Theory]
        [InlineData(typeof(MarketCommand), "https://market.example/fabrikam/")]
        [InlineData(typeof(HelpCommand), "https://helpcenter.example/hc/no/sections/revitbrukere")]
        [InlineData(typeof(DocsCommand), "https://www.ebyggesok.no/")]
        public void UrlCommands_HandTheirUrlToTheBrowser(Type command, string url)
        {
            string root = AppContext.BaseDirectory;
            // Walks up from the test output folder until it reaches the folder that holds stubs,
            // so the test works from any build directory.
            while (!Directory.Exists(Path.Combine(root, "stubs")))
                root = Path.GetDirectoryName(root);
            string log = Path.GetTempFileName();
            string path = Environment.GetEnvironmentVariable("PATH");
            // The ":" separator is the Unix PATH form, and putting stubs/browser first makes the
            // browser launch find that folder before any real browser.
            Environment.SetEnvironmentVariable("PATH", Path.Combine(root, "stubs", "browser") + ":" + path);
            Environment.SetEnvironmentVariable("BROWSER_LOG", log);
            try
            {
                Assert.Equal(Result.Succeeded, Run((BaseCommand)Activator.CreateInstance(command), New(), out _));
                // Polls up to 100 times at 50 ms, about five seconds, because the launched program
                // may write the log after the command has returned.
                for (int i = 0; i < 100 && File.ReadAllText(log) == ""; i++)
                    Thread.Sleep(50);
                Assert.Equal(url, File.ReadAllText(log).Trim());
            }
            finally
            {
                // Restores PATH so later tests don't launch the stub browser; BROWSER_LOG stays
                // set.
                Environment.SetEnvironmentVariable("PATH", path);
                File.Delete(log);
            }
        }
    }
}
