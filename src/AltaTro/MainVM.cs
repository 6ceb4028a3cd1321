/*
 * View model for the import window. It holds the chosen zip package path, project location values
 * and a list of NkTask items whose check states roll up into the tri-state AllNone. On
 * construction it loads materials and categories from the model and reads the current project
 * location. It also re-verifies and processes any package path left over from an earlier instance.
 * Browse picks and processes a package, and Import closes the window, shows progress and runs the
 * model's import inside one transaction group. PrepareTasks makes sure a set of named materials
 * exists, then assigns default categories and materials to each task by type and name.
 */
using Autodesk.Revit.DB;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Windows;
using TorbeLor.Core;

namespace AltaTro
{
    public class MainVM : NotifierBase
    {
        /// <summary>
        /// Placeholder shown until a package is chosen; the constructor compares against it to tell
        /// whether a real path has been set.
        /// </summary>
        private const string dummyVal = "velg en zip-pakke...";
        /// <summary>
        /// Static, so the last chosen path outlives this view model and is re-verified and
        /// processed by the next instance's constructor.
        /// </summary>
        private static string packagePath = dummyVal;
        private bool isPathValid;
        private double latLoc;
        private double lonLoc;
        private double eWNewLoc;
        private double nSNewLoc;

        public double TrueNorth;
        /// <summary>
        /// Set by NewMaterial when the document has no appearance asset to copy.
        /// </summary>
        internal bool NoAssetsFound;

        public string PackagePath
        {
            get => packagePath;
            set => SetNotify(ref packagePath, value);
        }
        public bool IsPathValid
        {
            get => isPathValid;
            set => SetNotify(ref isPathValid, value);
        }

        public double NSCurLoc { get; }
        public double EWCurLoc { get; }
        public double NSNewLoc
        {
            get => nSNewLoc;
            set => SetNotify(ref nSNewLoc, value);
        }
        public double EWNewLoc
        {
            get => eWNewLoc;
            set => SetNotify(ref eWNewLoc, value);
        }
        public double Lat
        {
            get => latLoc;
            set => SetNotify(ref latLoc, value);
        }
        public double Lon
        {
            get => lonLoc;
            set => SetNotify(ref lonLoc, value);
        }

        public string System = "";
        public string Coordinatesystem = "";
        private string prefix = "";
        public string Prefix
        {
            get => prefix;
            set => SetNotify(ref prefix, value);
        }
        public ObservableCollection<NkTask> Tasks { get; } = new ObservableCollection<NkTask>();
        /// <summary>
        /// True if all tasks are checked and false if all are unchecked, otherwise null; an empty
        /// Tasks list yields true.
        /// </summary>
        public bool? AllNone
        {
            get
            {
                bool allChecked = true;
                bool allUnchecked = true;
                foreach (var subtask in Tasks)
                {
                    // A null (mixed) task is neither, so it forces both flags to false.
                    if (subtask.IsChecked != false)
                        allUnchecked = false;
                    if (subtask.IsChecked != true)
                        allChecked = false;
                }

                return allChecked ? true : allUnchecked ? false : null;
            }
            set
            {
                foreach (var task in Tasks)
                {
                    // A null value from the UI becomes false, so a mixed state clicked by the user
                    // clears every task.
                    task.IsChecked = value.GetValueOrDefault();
                }
                // Each task change already raises this through Task_PropertyChanged; this call
                // still notifies when Tasks is empty.
                NotifyPropertyChanged(nameof(AllNone));
            }
        }

        public MainModel Model { get; }
        public List<DisplayElem> Materials { get; }
        public List<DisplayElem> RvtCategories { get; }

        public RelayCommand BrowseCommand { get; }
        public RelayCommand ImportCommand { get; }

        public MainVM(MainModel mod)
        {
            // Subscribed first so every task added later, including by ProcessPackage, gets its
            // IsChecked relay to AllNone.
            Tasks.CollectionChanged += Tasks_CollectionChanged;

            Model = mod;
            (Materials, RvtCategories) = Model.GetRevitData();

            // Only true when the static path still holds a package chosen in an earlier instance.
            if (PackagePath != dummyVal)
            {
                IsPathValid = Model.VerifyPackage(PackagePath);
                if (IsPathValid)
                {
                    Model.ProcessPackage(this, PackagePath);
                }
            }

            BrowseCommand = new RelayCommand(_win => BrowseAction(_win));
            ImportCommand = new RelayCommand(_win => ImportAction(_win));

            (EWCurLoc, NSCurLoc) = Model.GetProjectLocation();
        }

        /// <summary>
        /// Keeps the PropertyChanged subscriptions in step with the collection, so added tasks
        /// update AllNone and removed ones stop doing so.
        /// </summary>
        private void Tasks_CollectionChanged(object? sender, NotifyCollectionChangedEventArgs e)
        {
            if (e.NewItems != null)
            {
                foreach (NkTask item in e.NewItems)
                    item.PropertyChanged += Task_PropertyChanged;
            }
            if (e.OldItems != null)
            {
                foreach (NkTask item in e.OldItems)
                    item.PropertyChanged -= Task_PropertyChanged;
            }
        }
        private void Task_PropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(NkTask.IsChecked))
            {
                NotifyPropertyChanged(nameof(AllNone));
            }
        }


        /// <summary>
        /// Sets the window's shouldShift flag before the dialog, so MainWin moves the window on its
        /// next resize.
        /// </summary>
        private void BrowseAction(object? _win)
        {
            if (_win is MainWin w)
                w.shouldShift = true;
            var fd = new OpenFileDialog()
            {
                Filter = "Caltetra zip package (*.zip)|*.zip"
            };

            if (fd.ShowDialog() == true)
            {
                PackagePath = fd.FileName;
                // If verification fails, IsPathValid becomes false and nothing is processed; a
                // cancelled dialog leaves the previous path and state unchanged.
                IsPathValid = Model.VerifyPackage(PackagePath);
                if (IsPathValid)
                {
                    Model.ProcessPackage(this, PackagePath);
                }
            }
        }
        /// <summary>
        /// The window's center is captured before Close so ProgressWin can be placed there; if the
        /// argument isn't a Window, the point stays at (300, 300).
        /// </summary>
        private void ImportAction(object? _win)
        {
            System.Windows.Point mainPos = new System.Windows.Point(300, 300);

            if (_win is Window w)
            {
                mainPos.X = w.Left + (w.Width / 2);
                mainPos.Y = w.Top + (w.Height / 2);

                w.Close();
            }
            ProgressWin.Setup(Tasks, mainPos);

            // Assimilate merges all transactions that Import commits into a single undo entry
            // named by this group.
            using (var tg = new TransactionGroup(Model.Doc, "Caltetra: import"))
            {
                tg.Start();
                Model.Import(this);
                tg.Assimilate();
            }
        }

        /// <summary>
        /// Case-insensitive substring match where the first hit wins, so "Nk_Gray" also matches a
        /// material named "Nk_Gray2". FindCategory needs an exact name.
        /// </summary>
        public DisplayElem? FindMaterial(string n) => Materials.FirstOrDefault(m => m.Name.ToLower().Contains(n.ToLower()));
        public DisplayElem? FindCategory(string n) => RvtCategories.FirstOrDefault(c => c.Name == n);

        internal void PrepareTasks()
        {
            // Revit 2023 and earlier use a material whose name contains "default" as the
            // appearance source, later versions use "Analytical Panels", and the first material is
            // the fallback.
            var rvtVersion = int.Parse(Model.Doc.Application.VersionNumber);
            string appearanceReference = rvtVersion <= 2023 ? "default" : "Analytical Panels";
            var defaultMat = FindMaterial(appearanceReference) ?? Materials.FirstOrDefault();
            DisplayElem whiteMat;
            DisplayElem grayMat;
            DisplayElem greenMat;
            DisplayElem blueMat;
            DisplayElem blackMat;
            DisplayElem dGreenTrMat;

            // Creating materials needs an open transaction. Existing materials are found by name
            // first, so running this again reuses them instead of creating duplicates.
            using (var tr = new Transaction(Model.Doc, "Caltetra: prepare materials"))
            {
                tr.Start();

                whiteMat = FindMaterial("Nk_White") ?? NewMaterial(defaultMat, new Color(255, 255, 255), "Nk_White");
                grayMat = FindMaterial("Nk_Gray") ?? NewMaterial(defaultMat, new Color(166, 166, 166), "Nk_Gray");
                greenMat = FindMaterial("Nk_Green") ?? NewMaterial(defaultMat, new Color(102, 152, 72), "Nk_Green");
                blueMat = FindMaterial("Nk_Blue") ?? NewMaterial(defaultMat, new Color(97, 162, 240), "Nk_Blue");
                blackMat = FindMaterial("Nk_Black") ?? NewMaterial(defaultMat, new Color(25, 25, 25), "Nk_Black");
                // Transparency 25 is also written to the appearance asset as 0.25 by NewMaterial.
                dGreenTrMat = FindMaterial("Nk_DarkGreenTr") ?? NewMaterial(defaultMat, new Color(32, 61, 14), "Nk_DarkGreenTr", 25);
                // Fully transparent (100) and stored on the model rather than assigned to any task
                // here.
                Model.TransparentMat = FindMaterial("Nk_Transparent") ?? NewMaterial(defaultMat, new Color(255, 255, 255), "Nk_Transparent", 100);

                tr.Commit();
            }

            var siteCategory = FindCategory("Site");
            var terrCategory = FindCategory("Topography");
            var vegCategory = FindCategory("Planting");

            foreach (NkTask task in Tasks)
            {
                switch (task.Type)
                {
                    // Uses the three subtasks added by FillBuildingTask, in their order: white,
                    // gray, black.
                    case TaskType.Building:
                        task.SelectedCategory = siteCategory;
                        task.Subtasks[0].SelectedMaterial = whiteMat;
                        task.Subtasks[1].SelectedMaterial = grayMat;
                        task.Subtasks[2].SelectedMaterial = blackMat;
                        break;
                    case TaskType.Terrain:
                        task.SelectedCategory = terrCategory;
                        task.SelectedMaterial = greenMat;
                        break;
                    case TaskType.Vegetation:
                        task.SelectedCategory = vegCategory;
                        task.SelectedMaterial = dGreenTrMat;
                        break;
                    // Any other type gets the site category, with the material chosen by the
                    // task's Name and then by each subtask's Name; unmatched names fall back to
                    // gray.
                    default:
                        task.SelectedCategory = siteCategory;
                        if (task.Name == "Veg")
                            task.SelectedMaterial = blackMat;
                        else if (task.Name == "Vann")
                            task.SelectedMaterial = blueMat;
                        else
                            task.SelectedMaterial = grayMat;

                        foreach (NkTask item in task.Subtasks)
                        {
                            item.SelectedCategory = siteCategory;
                            if (item.Name == "Hekk")
                                item.SelectedMaterial = dGreenTrMat;
                            else if (item.Name == "Jernbane")
                                item.SelectedMaterial = blackMat;
                            else
                                item.SelectedMaterial = grayMat;
                        }
                        break;
                }
            }
        }

        /// <summary>
        /// Creates the material with the given shading color and optional transparency. It then
        /// copies an existing appearance asset, recolors its generic diffuse, and sets generic
        /// transparency to transp/100 (e.g. 25 gives 0.25) before assigning it.
        /// </summary>
        private DisplayElem NewMaterial(DisplayElem source, Color color, string name, int transp = 0)
        {
            var id = Material.Create(Model.Doc, name);
            var m = Model.Doc.GetElement(id) as Material;
            m.Color = color;
            if (transp > 0)
                m.Transparency = transp;

            var srcMat = Model.Doc.GetElement(source.Id) as Material;
            var srcAppAssetElem = Model.Doc.GetElement(srcMat.AppearanceAssetId) as AppearanceAssetElement;
            // When the source material has no appearance asset, the first AppearanceAssetElement
            // in the document is used instead.
            if (srcAppAssetElem == null)
            {
                foreach (Element elem in new FilteredElementCollector(Model.Doc).OfClass(typeof(AppearanceAssetElement)))
                {
                    srcAppAssetElem = (AppearanceAssetElement)elem;
                    break;
                }
            }
            if (srcAppAssetElem == null)
            {
                // The new material keeps only its shading color and transparency in this case.
                NoAssetsFound = true;
            }
            else
            {
                var asset = srcAppAssetElem.GetRenderingAsset();
                var newAppAssetElem = AppearanceAssetElement.Create(Model.Doc, name, asset);

                using (var editScope = new Autodesk.Revit.DB.Visual.AppearanceAssetEditScope(Model.Doc))
                {
                    var assetEdit = editScope.Start(newAppAssetElem.Id);

                    var rcl = assetEdit.FindByName("generic_diffuse");
                    // Only applied when the copied asset has this property with a four-value type;
                    // other asset schemas keep their copied values.
                    if (rcl is Autodesk.Revit.DB.Visual.AssetPropertyDoubleArray4d apd)
                        apd.SetValueAsColor(color);

                    if (transp > 0)
                    {
                        var apc = assetEdit.FindByName("generic_transparency") as Autodesk.Revit.DB.Visual.AssetPropertyDouble;
                        if (apc != null)
                        {
                            apc.Value = 0.01 * transp;
                        }
                    }

                    editScope.Commit(false);
                }

                m.AppearanceAssetId = newAppAssetElem.Id;

            }

            var nw = new DisplayElem(m);
            // Added to Materials so later FindMaterial calls in PrepareTasks find it instead of
            // creating it again.
            Materials.Add(nw);
            return nw;
        }
    }
}
