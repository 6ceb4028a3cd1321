// Stand-in for Revit's Document and Application: Revit is a CAD host that can't be had outside
// Revit, so this keeps a project's elements in memory and does plainly what the add-in asks of it.
using Autodesk.Revit.ApplicationServices;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

namespace Autodesk.Revit.ApplicationServices
{
	public class Application
	{
		internal readonly ControlledApplication Controlled;
		internal Autodesk.Revit.DB.Document ActiveDocument;

		public Application()
		{
			Controlled = new ControlledApplication(this);
		}

		/// <summary>
		/// The version is fixed here, whereas Revit reports the version that is running.
		/// </summary>
		public string VersionNumber { get; } = "2025";
		public string SharedParametersFilename { get; set; } = "";
		public double ShortCurveTolerance => 0.00256;

		/// <summary>
		/// A new project as Revit's default template gives it; it becomes the active document.
		/// </summary>
		public Autodesk.Revit.DB.Document NewProjectDocument(Autodesk.Revit.DB.UnitSystem unitSystem)
		{
			// The unit system is ignored here, while Revit sets the new project's units from it.
			ActiveDocument = new Autodesk.Revit.DB.Document(this);
			return ActiveDocument;
		}

		public Autodesk.Revit.DB.Document OpenDocumentFile(string fileName)
		{
			// Unlike Revit, the file is not read and a missing file raises no error; the document
			// gets the same default contents as a new project, and only a name ending in .rfa
			// makes it a family document.
			return new Autodesk.Revit.DB.Document(this) { PathName = fileName, IsFamilyDocument = fileName.EndsWith(".rfa") };
		}

		/// <summary>
		/// The definitions live in memory for as long as the file is open; null without a file.
		/// </summary>
		public Autodesk.Revit.DB.DefinitionFile OpenSharedParameterFile()
		{
			return File.Exists(SharedParametersFilename) ? new Autodesk.Revit.DB.DefinitionFile() : null;
		}
	}

	public class ControlledApplication
	{
		private readonly Application app;

		public ControlledApplication(Application application)
		{
			app = application;
		}

		public string VersionNumber => app.VersionNumber;

		public event EventHandler<Autodesk.Revit.DB.Events.DocumentClosedEventArgs> DocumentClosed;

		internal void OnDocumentClosed(Autodesk.Revit.DB.Document doc)
		{
			DocumentClosed?.Invoke(this, new Autodesk.Revit.DB.Events.DocumentClosedEventArgs(doc.GetHashCode()));
		}
	}
}

namespace Autodesk.Revit.DB.Events
{
	public class DocumentClosedEventArgs : EventArgs
	{
		public DocumentClosedEventArgs(int documentId)
		{
			DocumentId = documentId;
		}

		public int DocumentId { get; }
	}
}

namespace Autodesk.Revit.DB
{
	public enum UnitSystem { Imperial, Metric }

	public class Document
	{
		private readonly Dictionary<long, Element> elements = new Dictionary<long, Element>();
		private long nextId = 1000;
		internal readonly Autodesk.Revit.UI.Selection.Selection Selection;
		internal readonly DirectShapeLibrary DirectShapes = new DirectShapeLibrary();

		internal Document(Application app)
		{
			Application = app;
			Selection = new Autodesk.Revit.UI.Selection.Selection(this);
			Settings = new Settings();
			ParameterBindings = new BindingMap(this);
			Create = new Autodesk.Revit.Creation.Document(this);

			ProjectInformation = new ProjectInfo(this);
			ProjectInformation.get_Parameter(BuiltInParameter.PROJECT_ADDRESS).Set("");
			var level = Level.Create(this, 0);
			level.Name = "Level 1";
			Phases = new PhaseArray { new Phase(this, "Existing"), new Phase(this, "New Construction") };
			new ViewFamilyType(this, ViewFamily.ThreeDimensional) { Name = "3D View" };
			var planType = new ViewFamilyType(this, ViewFamily.FloorPlan) { Name = "Floor Plan" };
			View3D.CreateIsometric(this, ElementId.InvalidElementId).Name = "{3D}";
			var plan = ViewPlan.Create(this, planType.Id, level.Id);
			plan.Name = "Level 1";
			ActiveView = plan;

			var site = new SiteLocation(this);
			ActiveProjectLocation = new ProjectLocation(this, site, "Internal");

			Material.Create(this, "Default");
			var asset = new Autodesk.Revit.DB.Visual.Asset("Generic",
				new Autodesk.Revit.DB.Visual.AssetPropertyDoubleArray4d("generic_diffuse"),
				new Autodesk.Revit.DB.Visual.AssetPropertyDouble("generic_transparency"));
			var panels = (Material)GetElement(Material.Create(this, "Analytical Panels"));
			panels.AppearanceAssetId = AppearanceAssetElement.Create(this, "Analytical Panels", asset).Id;
		}

		public Application Application { get; }
		public Autodesk.Revit.Creation.Document Create { get; }
		public ProjectInfo ProjectInformation { get; }
		public Settings Settings { get; }
		public BindingMap ParameterBindings { get; }
		public PhaseArray Phases { get; }
		public View ActiveView { get; set; }
		public ProjectLocation ActiveProjectLocation { get; set; }
		public ProjectLocationSet ProjectLocations => new ProjectLocationSet(Elements.OfType<ProjectLocation>());
		public bool IsFamilyDocument { get; internal set; }
		public bool IsWorkshared => false;
		public bool IsModelInCloud => false;
		public string PathName { get; internal set; } = "";
		public string Title => Path.GetFileNameWithoutExtension(PathName);

		internal IEnumerable<Element> Elements => elements.Values;

		internal ElementId Add(Element e)
		{
			var id = new ElementId(nextId++);
			elements[id.Value] = e;
			return id;
		}

		public Element GetElement(ElementId id)
		{
			return id != null && elements.TryGetValue(id.Value, out var e) ? e : null;
		}

		public Element GetElement(string uniqueId)
		{
			return Elements.FirstOrDefault(e => e.UniqueId == uniqueId);
		}

		public ICollection<ElementId> Delete(ElementId id)
		{
			// Revit also deletes the elements that depend on this one and returns their ids; here
			// only the given id is removed and returned.
			if (!elements.Remove(id.Value))
				throw new ArgumentException("The element does not exist in the document.");
			return new List<ElementId> { id };
		}

		public ModelPath GetWorksharingCentralModelPath()
		{
			return new ModelPath(PathName);
		}

		/// <summary>
		/// DWG, DXF and SKP files can't be read here, so nothing is linked.
		/// </summary>
		public bool Link(string file, DWGImportOptions options, View pDBView, out ElementId elementId)
		{
			elementId = ElementId.InvalidElementId;
			return false;
		}

		public ElementId Link(string file, SKPImportOptions options, View pDBView)
		{
			return ElementId.InvalidElementId;
		}

		public Family LoadFamily(Document targetDocument)
		{
			// Revit loads the family together with its types into the target document; no types
			// are made here.
			return new Family(targetDocument) { Name = Title };
		}

		public bool Close(bool saveModified)
		{
			// saveModified is ignored and nothing is saved, unlike Revit, which saves a modified
			// document when it is true.
			Application.Controlled.OnDocumentClosed(this);
			return true;
		}

		/// <summary>
		/// Writes an IFC file of the user-defined property sets named by the options: for each
		/// set and each element it applies to, the set's single values and then the set itself.
		/// </summary>
		public bool Export(string folder, string name, IFCExportOptions options)
		{
			// Revit's exporter writes the model's entities and geometry; this stub writes only
			// property sets, with nothing in the file relating them to elements.
			var lines = new List<string> { "ISO-10303-21;", "HEADER;", $"FILE_NAME('{name}.ifc','{DateTime.Now:s}',(''),(''),'','','');", "ENDSEC;", "DATA;" };
			int n = 1;
			if (options.TryGetOption("ExportUserDefinedPsetsFileName", out string psetFile) && File.Exists(psetFile))
			{
				foreach (var (pset, targets, props) in ReadPropertySets(psetFile))
				{
					foreach (var e in ElementsOf(targets))
					{
						var ids = new List<string>();
						foreach (var (prop, type, paramName) in props)
						{
							var value = IfcValue(e.LookupParameter(paramName), type);
							if (value == null)
								continue;
							ids.Add($"#{n}");
							lines.Add($"#{n++}=IFCPROPERTYSINGLEVALUE('{prop}',$,{value},$);");
						}
						if (ids.Count > 0)
							lines.Add($"#{n++}=IFCPROPERTYSET('{Guid.NewGuid():N}',$,'{pset}',$,({string.Join(",", ids)}));");
					}
				}
			}
			lines.Add("ENDSEC;");
			lines.Add("END-ISO-10303-21;");
			File.WriteAllLines(Path.Combine(folder, name + ".ifc"), lines);
			return true;
		}

		private static IEnumerable<(string, string[], List<(string, string, string)>)> ReadPropertySets(string file)
		{
			(string, string[], List<(string, string, string)>) current = default;
			foreach (var line in File.ReadLines(file))
			{
				if (line.TrimStart().StartsWith("#") || string.IsNullOrWhiteSpace(line))
					continue;
				var f = line.Split('\t', StringSplitOptions.RemoveEmptyEntries).Select(s => s.Trim()).ToArray();
				if (f[0] == "PropertySet:")
				{
					if (current.Item1 != null)
						yield return current;
					current = (f[1], f[3].Split(','), new List<(string, string, string)>());
				}
				else if (current.Item1 != null)
				{
					current.Item3.Add((f[0], f[1], f.Length > 2 ? f[2] : f[0]));
				}
			}
			if (current.Item1 != null)
				yield return current;
		}

		private IEnumerable<Element> ElementsOf(string[] ifcClasses)
		{
			foreach (var c in ifcClasses.Select(s => s.Trim()))
			{
				if (c == "IfcProject" || c == "IfcBuilding" || c == "IfcSite")
					yield return ProjectInformation;
				else if (c == "IfcBuildingStorey")
					foreach (var l in Elements.OfType<Level>())
						yield return l;
			}
		}

		private static string IfcValue(Parameter p, string type)
		{
			if (p == null || !p.HasValue)
				return null;
			var inv = CultureInfo.InvariantCulture;
			switch (type)
			{
				case "Length": return $"IFCLENGTHMEASURE({UnitUtils.ConvertFromInternalUnits(p.AsDouble(), UnitTypeId.Meters).ToString("0.0#####", inv)})";
				case "Area": return $"IFCAREAMEASURE({UnitUtils.ConvertFromInternalUnits(p.AsDouble(), UnitTypeId.SquareMeters).ToString("0.0#####", inv)})";
				case "Real": return $"IFCREAL({p.AsDouble().ToString("0.0#####", inv)})";
				case "Boolean": return p.AsInteger() == 0 ? "IFCBOOLEAN(.F.)" : "IFCBOOLEAN(.T.)";
				default: return $"IFCTEXT('{p.AsValueString()}')";
			}
		}
	}

	public class IFCExportOptions
	{
		private readonly Dictionary<string, string> options = new Dictionary<string, string>();

		public void AddOption(string name, string value)
		{
			options[name] = value;
		}

		internal bool TryGetOption(string name, out string value) => options.TryGetValue(name, out value);
	}

	public class ModelPath
	{
		internal readonly string Path;

		internal ModelPath(string path)
		{
			Path = path;
		}
	}

	public static class ModelPathUtils
	{
		public static string ConvertModelPathToUserVisiblePath(ModelPath path) => path.Path;
	}

	public class Settings
	{
		public Categories Categories { get; } = new Categories();
	}
}

namespace Autodesk.Revit.Creation
{
	public class Document
	{
		private readonly Autodesk.Revit.DB.Document doc;

		internal Document(Autodesk.Revit.DB.Document document)
		{
			doc = document;
		}

		public Autodesk.Revit.DB.FamilyInstance NewFamilyInstance(Autodesk.Revit.DB.Curve curve, Autodesk.Revit.DB.FamilySymbol symbol, Autodesk.Revit.DB.Level level, Autodesk.Revit.DB.Structure.StructuralType structuralType)
		{
			return new Autodesk.Revit.DB.FamilyInstance(doc, symbol);
		}

		public Autodesk.Revit.DB.FamilyInstance NewFamilyInstance(Autodesk.Revit.DB.XYZ location, Autodesk.Revit.DB.FamilySymbol symbol, Autodesk.Revit.DB.View specView)
		{
			return new Autodesk.Revit.DB.FamilyInstance(doc, symbol) { OwnerViewId = specView.Id };
		}
	}
}
