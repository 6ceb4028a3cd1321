/*
 * Reads building data from the project information and the building-story levels into the export
 * window's view model, writes the edited values back inside one transaction, and exports the
 * document to IFC. The view model's constructor calls Populate, and its export command closes the
 * window and then calls Export. Export makes sure the shared parameters exist and are bound, sets
 * their values, writes a temporary IFC file and rewrites it into the final file with
 * FixQuantities. Both Populate and Export read the static definitions in ParameterLookup, so those
 * must already be prepared.
 */
using Autodesk.Revit.DB;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows.Media.Media3D;
using TorbeLor.Core;

namespace AltaTro
{
    public class ExportWinModel
    {
        public Document Doc { get; set; }

        public ExportWinModel(Document doc)
        {
            Doc = doc;
        }

        /// <summary>
        /// Most shared parameter reads use ?. with a fallback, so a parameter the document lacks
        /// yields empty text or zero rather than an error.
        /// </summary>
        internal void Populate(ExportWinVM vm)
        {
            ProjectInfo projectInfo = Doc.ProjectInformation;

            // Bygningstype
            vm.Bygningstype = projectInfo.get_Parameter(ParameterLookup.NK_OccupancyType.Id)?.AsString() ?? "";

            // Bebygd Areal (Bruttoareal)
            vm.BebygdAreal = CompUnits.ConvertFromInternalToMetersSquare(projectInfo.get_Parameter(ParameterLookup.NK_GrossPlannedArea.Id)?.AsDouble() ?? 0);

            // Matrikkelnummer
            var parts = (projectInfo.get_Parameter(ParameterLookup.SiteLandTitleNumber.Id)?.AsString() ?? "").Split('-', '/');
            // A number is loaded only when splitting on '-' or '/' gives exactly five parts. For
            // example, "0301-208/1/0/0" gives Part1 "0301" and the numbers 208, 1, 0 and 0. Any
            // other count leaves Matrikkelnummer as it was.
            if (parts.Length == 5)
            {
                // Part1 is stored as text, keeping its leading zero, and Parts 2 to 5 as numbers; a
                // part that does not parse is set to null.
                if (int.TryParse(parts[0], out _)) vm.Matrikkelnummer.Part1 = parts[0];
                else vm.Matrikkelnummer.Part1 = null;
                if (int.TryParse(parts[1], out int res1)) vm.Matrikkelnummer.Part2 = res1;
                else vm.Matrikkelnummer.Part2 = null;
                if (int.TryParse(parts[2], out int res2)) vm.Matrikkelnummer.Part3 = res2;
                else vm.Matrikkelnummer.Part3 = null;
                if (int.TryParse(parts[3], out int res3)) vm.Matrikkelnummer.Part4 = res3;
                else vm.Matrikkelnummer.Part4 = null;
                if (int.TryParse(parts[4], out int res4)) vm.Matrikkelnummer.Part5 = res4;
                else vm.Matrikkelnummer.Part5 = null;
            }

            // Postadresse
            // Based on the format: "Street 8A" so any parts must be separated with spaces
            // Also a space between the street and the number
            var s = projectInfo.get_Parameter(BuiltInParameter.PROJECT_ADDRESS).AsString();
            // At least two words are required; a single word ends up whole in Part1.
            if (s.Split(' ').Length >= 2)
            {
                // The split point is the last space, so "Main Street 12B" gives Part1 "Main
                // Street" and lastbit "12B".
                int idx = s.LastIndexOf(' ');
                vm.Postadresse.Part1 = s.Substring(0, idx);
                var lastbit = s.Substring(idx + 1);
                // Extract number part and letters
                var rs = Regex.Match(lastbit, @"(\d*)([A-Za-z]*)");
                vm.Postadresse.Part2 = rs.Groups[1].Value;
                vm.Postadresse.Part3 = rs.Groups[2].Value;
            }
            else vm.Postadresse.Part1 = s;

            // Bygningsnummer
            vm.Bygningsnummer = projectInfo.get_Parameter(ParameterLookup.NK_BuildingID.Id)?.AsString() ?? "";

            // Mønehøyde
            vm.Monehoyde = CompUnits.ConvertFromInternalToMeters(projectInfo.get_Parameter(ParameterLookup.NK_QtoBuildingHeight.Id)?.AsDouble() ?? 0);

            // Etasjenummer
            var lvls = new FilteredElementCollector(Doc).OfClass(typeof(Level));
            // The counter advances only for building stories, so the default codes run H01, H02
            // and so on in the order the collector returns the levels.
            int i = 1;
            foreach (Level lvl in lvls)
            {
                // Only levels flagged as building stories are listed, and Export writes values
                // back only to these.
                if (lvl.get_Parameter(BuiltInParameter.LEVEL_IS_BUILDING_STORY).AsInteger() == 1)
                {
                    var lvlElev = CompUnits.ConvertFromInternalToMeters(lvl.ProjectElevation);
                    // The level id is kept so that Export can find the same element to write the
                    // edited values to.
                    var d = new LevelData(lvl.Name, lvlElev) { Id = lvl.Id };
                    vm.Levels.Add(d);
                    d.Bruttoareal = CompUnits.ConvertFromInternalToMetersSquare(lvl.get_Parameter(ParameterLookup.NK_GrossPlannedArea.Id)?.AsDouble() ?? 0);
                    d.Bruksareal = CompUnits.ConvertFromInternalToMetersSquare(lvl.get_Parameter(ParameterLookup.NK_NetPlannedArea.Id)?.AsDouble() ?? 0);

                    // Default to H## if IfcLongName is not set
                    var defaultName = $"H{i++.ToString().PadLeft(2, '0')}";
                    // The counter is incremented inside the interpolation, so the third story gets
                    // "H03". The default applies only when the parameter is absent or AsString
                    // returns null.
                    d.EtasjeNum = lvl.get_Parameter(ParameterLookup.IfcLongName.Id)?.AsString() ?? defaultName;
                }
            }

            // Bebygd areal autocomputed
            vm.BebygdAreal = vm.Levels.Sum(l => l.Bruttoareal);

            // Building types
            GetBuildingData(vm.BygningstypeData);
            // Selects the stored type, or the first one when none matches; the setter writes the
            // entry's second field back to Bygningstype.
            vm.SelectedBygData = vm.BygningstypeData.FirstOrDefault(t => t.Item2 == vm.Bygningstype) ?? vm.BygningstypeData.FirstOrDefault();
        }

        /// <summary>
        /// Each non-empty line of AdditonalData.bygningstype that splits on ';' into exactly two
        /// fields becomes a pair; other lines are skipped. Item2 is the value that is matched
        /// against and stored in Bygningstype.
        /// </summary>
        private void GetBuildingData(List<Tuple<string, string>> data)
        {
            foreach (var line in AdditonalData.bygningstype.Split(new string[] { Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries))
            {
                var dataparts = line.Split(';');
                if (dataparts.Length == 2)
                {
                    data.Add(new Tuple<string, string>(dataparts[0], dataparts[1]));
                }
            }
        }

        /// <summary>
        /// Writes the edited values back where Populate read them and exports the document to
        /// IFC as ExportPath, with the Caltetra property sets.
        /// </summary>
        internal void Export(ExportWinVM vm)
        {
            var options = new IFCExportOptions();
            // Without a chosen settings file, the built-in default JSON is used. Each top-level
            // key becomes an export option with its value converted to text; a null value is
            // passed as null.
            string settings = string.IsNullOrWhiteSpace(vm.SettingsPath) ? AdditonalData.DefaultExportSettings : File.ReadAllText(vm.SettingsPath);
            foreach (var kv in JsonConvert.DeserializeObject<Dictionary<string, object>>(settings))
            {
                options.AddOption(kv.Key, kv.Value?.ToString());
            }
            // The mapping text is rewritten to the same temp file name on each export. It must
            // exist on disk before Doc.Export runs below.
            string mappingPath = Path.Combine(Path.GetTempPath(), "Caltetra_IFC_Mapping.txt");
            File.WriteAllText(mappingPath, AdditonalData.IFC_Mapping);
            options.AddOption("ExportUserDefinedPsets", "true");
            options.AddOption("ExportUserDefinedPsetsFileName", mappingPath);

            string exportDir = Path.GetDirectoryName(vm.ExportPath);
            string exportName = Path.GetFileNameWithoutExtension(vm.ExportPath);
            // Creating the parameters, setting their values and exporting all happen in one
            // transaction, so the export sees the updated values and they are committed with it.
            using (var t = new Transaction(Doc, "Caltetra: export"))
            {
                t.Start();
                // Creates and binds any of these definitions the document lacks, so that the Set
                // calls below find a parameter to write.
                CheckSharedParameters(Doc, ParameterLookup.NK_OccupancyType, ParameterLookup.SiteLandTitleNumber, ParameterLookup.NK_BuildingID,
                    ParameterLookup.NK_QtoBuildingHeight, ParameterLookup.NK_GrossPlannedArea, ParameterLookup.NK_NetPlannedArea, ParameterLookup.IfcLongName);

                ProjectInfo projectInfo = Doc.ProjectInformation;
                projectInfo.get_Parameter(ParameterLookup.NK_OccupancyType.Id)?.Set(vm.Bygningstype);
                projectInfo.get_Parameter(ParameterLookup.SiteLandTitleNumber.Id)?.Set(vm.Matrikkelnummer.Combined);
                // PROJECT_ADDRESS is written as Postadresse.Combined, the same form that Populate
                // splits at its last space.
                projectInfo.get_Parameter(BuiltInParameter.PROJECT_ADDRESS).Set(vm.Postadresse.Combined);
                projectInfo.get_Parameter(ParameterLookup.NK_BuildingID.Id)?.Set(vm.Bygningsnummer);
                // The view model holds metres and square metres, so values are converted back to
                // internal units before they are written.
                projectInfo.get_Parameter(ParameterLookup.NK_QtoBuildingHeight.Id)?.Set(CompUnits.ConvertToInternalFromMeters(vm.Monehoyde));
                projectInfo.get_Parameter(ParameterLookup.NK_GrossPlannedArea.Id)?.Set(CompUnits.ConvertToInternalFromMetersSquare(vm.BebygdAreal));

                foreach (var l in vm.Levels)
                {
                    // The id saved by Populate is used to find the level that each LevelData came
                    // from.
                    var lvl = Doc.GetElement(l.Id);
                    lvl.get_Parameter(ParameterLookup.NK_GrossPlannedArea.Id)?.Set(CompUnits.ConvertToInternalFromMetersSquare(l.Bruttoareal));
                    lvl.get_Parameter(ParameterLookup.NK_NetPlannedArea.Id)?.Set(CompUnits.ConvertToInternalFromMetersSquare(l.Bruksareal));
                    lvl.get_Parameter(ParameterLookup.IfcLongName.Id)?.Set(l.EtasjeNum);
                }

                // With an export path of C:\out\house.ifc, this writes house_temp.ifc to C:\out,
                // and FixQuantities then produces house.ifc next to it.
                Doc.Export(exportDir, $"{exportName}_temp", options);
                t.Commit();
            }

            // Runs after the commit, on the temporary file that Doc.Export wrote.
            FixQuantities(exportDir, exportName);
        }

        /// <summary>
        /// Returns the central model's file name for a workshared model not stored in the cloud,
        /// and otherwise the document's own file name, without the extension. An unsaved document,
        /// or any exception, gives an empty string.
        /// </summary>
        internal static string GetDocTitle(Document doc)
        {
            try
            {
                string cpath = "";
                if (doc.IsWorkshared && !doc.IsModelInCloud) cpath = ModelPathUtils.ConvertModelPathToUserVisiblePath(doc.GetWorksharingCentralModelPath());
                else cpath = doc.PathName;
                if (string.IsNullOrWhiteSpace(cpath)) return "";
                return System.IO.Path.GetFileNameWithoutExtension(cpath);
            }
            catch { return ""; }
        }

        /// <summary>
        /// Streams the temporary IFC one line at a time, holding the previous line in last so it
        /// can still be replaced when the next line is the Qto_BuildingBaseQuantities property set.
        /// </summary>
        private void FixQuantities(string exportDir, string exportName)
        {
            string exportPath = Path.Combine(exportDir, $"{exportName}_temp.ifc");
            string outputPath = Path.Combine(exportDir, $"{exportName}.ifc");

            var lines = File.ReadLines(exportPath);
            using (StreamWriter writer = new StreamWriter(outputPath))
            {
                string? last = null;
                foreach (var line in lines)
                {
                    // The first line, and the line after a rewritten pair, are only held here;
                    // they are written on a later step.
                    if (last == null) last = line;
                    else if (line.Contains(@"Qto_BuildingBaseQuantities"))
                    {
                        // For "#12=IFCPROPERTYSINGLEVALUE('Height',$,IFCLENGTHMEASURE(7.5),$);",
                        // the entity id is "#12", the text after the last '(' is "7.5),$);", and
                        // the text before its first ')' is "7.5". The result is
                        // "#12=IFCQUANTITYLENGTH('Height',$,$,7.5);".
                        string entityId = last.Split('=').First();
                        string height = last.Split('(').Last().Split(')').First();
                        string tosave = $"{entityId}=IFCQUANTITYLENGTH('Height',$,$,{height});";
                        writer.WriteLine(tosave);

                        // "#13=IFCPROPERTYSET('g',#5,'Qto_BuildingBaseQuantities',$,(#12));"
                        // becomes
                        // "#13=IFCELEMENTQUANTITY('g',#5,'Qto_BuildingBaseQuantities',$,$,(#12));".
                        // Field 3 turns into two fields, adding the extra attribute the element
                        // quantity has.
                        var parts = line.Split(',');
                        parts[0] = parts[0].Replace("IFCPROPERTYSET", "IFCELEMENTQUANTITY");
                        parts[3] = @"$,$";
                        string newLine = string.Join(",", parts);

                        writer.WriteLine(newLine);
                        // Clearing last makes the next line be held again, so neither rewritten
                        // line is written a second time.
                        last = null;
                    }
                    else
                    {
                        writer.WriteLine(last);
                        last = line;
                    }
                }
                // Writes the line that is still held when the input ends.
                if (last != null) writer.WriteLine(last);
            }
            // The temporary file is deleted only after the final file has been written in full.
            File.Delete(exportPath);
        }



        /// <summary>
        /// Revit creates external definitions only through a shared parameter file. The
        /// application's file path is therefore pointed at a new empty temp file while the
        /// definitions are made, then set back.
        /// </summary>
        internal static void CheckSharedParameters(Document doc, params ParameterData[] defsToCheck)
        {
            var app = doc.Application;

            // make file
            var userPath = app.SharedParametersFilename;
            var tempPath = System.IO.Path.GetTempFileName();
            app.SharedParametersFilename = tempPath;
            DefinitionFile myDefFile = null;
            try
            {
                myDefFile = app.OpenSharedParameterFile();
                // make group
                var myExtDefs = myDefFile.Groups.Create("Caltetra").Definitions as ExternalDefinitions;

                var bm = doc.ParameterBindings;
                foreach (var pd in defsToCheck)
                {
                    // A parameter already present under this GUID is left unchanged, bindings
                    // included. Only missing ones are created and bound as instance parameters in
                    // the IFC group to their categories.
                    if (SharedParameterElement.Lookup(doc, pd.Id) == null)
                    {
                        ExternalDefinition myDef = myExtDefs.Create(CompUnits.GetExtDef(pd.Id, pd.Name, pd.Type)) as ExternalDefinition;
                        var cs = new CategorySet();

                        // Make category set
                        foreach (var cat in pd.Categories)
                        {
                            // An INVALID category, left when the document has no Floors or Walls
                            // category, reaches GetCategory here.
                            cs.Insert(Category.GetCategory(doc, cat));
                        }
                        // Make instance binding
                        var iB = new InstanceBinding(cs);

                        var groupId = GroupTypeId.Ifc;

                        // add to project doc bind map
                        bm.Insert(myDef, iB, groupId);
                    }
                }
            }
            finally
            {
                // Restores the user's shared parameter file path and removes the temp file, also
                // after an exception above.
                myDefFile?.Dispose();
                app.SharedParametersFilename = userPath;
                File.Delete(tempPath);
            }
        }
    }

    /// <summary>
    /// Holds the editable export values for the window, keeps the total gross area and the
    /// storey-code check in step with the levels, and enables export only when every check passes.
    /// </summary>
    public class ExportWinVM : NotifierBase
    {
        public SiteNumberData Matrikkelnummer { get; } = new SiteNumberData();
        public AddressData Postadresse { get; } = new AddressData();

        /// <summary>
        /// exportPath and settingsPath are static, so a path chosen in one export window shows
        /// again the next time the window opens during the same Revit session.
        /// </summary>
        private static string exportPath = dummyVal;
        /// <summary>
        /// This placeholder text is shown until a file is chosen, and IsPathValid stays false while
        /// it is in place.
        /// </summary>
        private const string dummyVal = "velg en eksportfilbane...";
        public string ExportPath { get => exportPath; set => SetNotify(ref exportPath, value); }
        public bool IsPathValid => (exportPath != dummyVal ) && !string.IsNullOrEmpty(exportPath);

        private static string settingsPath = "";
        public string SettingsPath { get => settingsPath; set => SetNotify(ref settingsPath, value); }

        /// <summary>
        /// Each array holds a single element, the same instance as Matrikkelnummer or Postadresse.
        /// </summary>
        public SiteNumberData[] MatrikkelnummerSource { get; }
        public AddressData[] PostadresseSource { get; }

        /// <summary>
        /// Derived and without a setter; it is re-raised from each level's IsEtasjeNumBad
        /// notification in LvlData_PropertyChanged.
        /// </summary>
        public bool AreLvlNamesBad { get => Levels.Any(i => i.IsEtasjeNumBad); }

        private string occupancyType = "";
        public string Bygningstype { get => occupancyType; set => SetNotify(ref occupancyType, value); }

        private string buildingId = "";
        public string Bygningsnummer { get => buildingId; set => SetNotify(ref buildingId, value); }

        private double qtoHeight = 0.0;
        public double Monehoyde { get => qtoHeight; set => SetNotify(ref qtoHeight, value); }

        double grossPlannedArea = 0;
        public double BebygdAreal { get => grossPlannedArea; set => SetNotify(ref grossPlannedArea, value); }

        public List<LevelData> Levels { get; } = new List<LevelData>();

        public ExportWinModel Model { get; }


        public List<Tuple<string, string>> BygningstypeData { get; } = new List<Tuple<string, string>>();

        private Tuple<string, string> selectedBygData = null;

        public Tuple<string, string> SelectedBygData
        {
            get => selectedBygData;
            // Selecting an entry also sets Bygningstype to its Item2, which Export writes to the
            // occupancy type parameter.
            set
            {
                SetNotify(ref selectedBygData, value);
                Bygningstype = value.Item2;
            }
        }

        public RelayCommand ExportCommand { get; }
        public RelayCommand BrowseExport { get; }
        public RelayCommand BrowseSettings { get; }

        private void BrowseAction(bool isExpPath)
        {
            if (isExpPath)
            {
                var saveFileDialog = new Microsoft.Win32.SaveFileDialog()
                {
                    Filter = "new ifc file (*.ifc)|*.ifc",
                };
                if (saveFileDialog.ShowDialog() == true)
                {
                    ExportPath = saveFileDialog.FileName;
                    // IsPathValid is derived from ExportPath, so it is raised here by hand; the
                    // export command's check reads it.
                    NotifyPropertyChanged("IsPathValid");
                }
            }
            else
            {
                var fileDialog = new Microsoft.Win32.OpenFileDialog
                {
                    Filter = "ifc settings file (*.json)|*.json",
                    CheckFileExists = true
                };

                // Process open file dialog box results
                if (fileDialog.ShowDialog() == true)
                {
                    SettingsPath = fileDialog.FileName;
                }
            }
        }

        public ExportWinVM(ExportWinModel m)
        {
            Model = m;
            // Populate fills the level list before the loop subscribes to it, so values set during
            // Populate raise none of the handlers below.
            Model.Populate(this);
            foreach (var l in Levels)
            {
                l.PropertyChanged += LvlData_PropertyChanged;
            }
            MatrikkelnummerSource = new SiteNumberData[] { Matrikkelnummer };
            PostadresseSource = new AddressData[] { Postadresse };

            // Export is allowed only when a real path is chosen, the site number and address both
            // pass IsValid, and every storey code matches its pattern. The command parameter is
            // the window to close.
            ExportCommand = new RelayCommand(w => ExportAction(w), _ => IsPathValid && Matrikkelnummer.IsValid && Postadresse.IsValid && !AreLvlNamesBad);
            BrowseExport = new RelayCommand(_ => BrowseAction(true));
            BrowseSettings = new RelayCommand(_ => BrowseAction(false));
        }

        private void LvlData_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            if (e.PropertyName == "IsEtasjeNumBad")
                NotifyPropertyChanged("AreLvlNamesBad");
            // A change to any level's gross area recomputes BebygdAreal as the sum. For example,
            // levels of 120 and 95 m² give 215, replacing a value typed in by hand.
            if (e.PropertyName == "Bruttoareal")
            {
                BebygdAreal = Levels.Sum(l => l.Bruttoareal);
            }
        }

        /// <summary>
        /// The window is closed first, and then the export runs within the same call.
        /// </summary>
        private void ExportAction(object _win)
        {
            (_win as System.Windows.Window)?.Close();

            Model.Export(this);
        }
    }
}
