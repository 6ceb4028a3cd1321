// Stand-in for Revit's elements, categories, collectors and transactions (see Document.cs).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
	public enum BuiltInCategory : long
	{
		INVALID = -1,
		OST_ProjectInformation = -2003101,
		OST_Levels = -2000240,
		OST_Site = -2001260,
		OST_Topography = -2001340,
		OST_Toposolid = -2001352,
		OST_Planting = -2001360,
		OST_Floors = -2000032,
		OST_Walls = -2000011,
		OST_Doors = -2000023,
		OST_Windows = -2000014,
		OST_GenericModel = -2000151,
	}

	public enum CategoryType { Model, Annotation, Internal }

	public class ElementId : IEquatable<ElementId>
	{
		public static readonly ElementId InvalidElementId = new ElementId(-1L);

		public ElementId(long id)
		{
			Value = id;
		}

		public ElementId(BuiltInCategory category) : this((long)category) { }

		public long Value { get; }

		public bool Equals(ElementId other) => other is not null && other.Value == Value;
		public override bool Equals(object obj) => Equals(obj as ElementId);
		public override int GetHashCode() => Value.GetHashCode();
		public static bool operator ==(ElementId a, ElementId b) => a is null ? b is null : a.Equals(b);
		public static bool operator !=(ElementId a, ElementId b) => !(a == b);
	}

	public class Category
	{
		internal Category(BuiltInCategory bic, string name, CategoryType type)
		{
			Id = new ElementId(bic);
			Name = name;
			CategoryType = type;
		}

		public ElementId Id { get; }
		public string Name { get; }
		public CategoryType CategoryType { get; }

		public static Category GetCategory(Document doc, BuiltInCategory categoryId)
		{
			// Only the categories listed in Categories exist here, so any other gives null,
			// whereas Revit knows every built-in category.
			return doc.Settings.Categories.FirstOrDefault(c => c.Id.Value == (long)categoryId);
		}
	}

	/// <summary>
	/// The categories of a new project, with their English names.
	/// </summary>
	public class Categories : IEnumerable<Category>
	{
		private readonly List<Category> list = new List<Category>
		{
			new Category(BuiltInCategory.OST_ProjectInformation, "Project Information", CategoryType.Internal),
			new Category(BuiltInCategory.OST_Levels, "Levels", CategoryType.Annotation),
			new Category(BuiltInCategory.OST_Site, "Site", CategoryType.Model),
			new Category(BuiltInCategory.OST_Topography, "Topography", CategoryType.Model),
			new Category(BuiltInCategory.OST_Toposolid, "Toposolid", CategoryType.Model),
			new Category(BuiltInCategory.OST_Planting, "Planting", CategoryType.Model),
			new Category(BuiltInCategory.OST_Floors, "Floors", CategoryType.Model),
			new Category(BuiltInCategory.OST_Walls, "Walls", CategoryType.Model),
			new Category(BuiltInCategory.OST_Doors, "Doors", CategoryType.Model),
			new Category(BuiltInCategory.OST_Windows, "Windows", CategoryType.Model),
			new Category(BuiltInCategory.OST_GenericModel, "Generic Models", CategoryType.Model),
		};

		public IEnumerator<Category> GetEnumerator() => list.GetEnumerator();
		IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
	}

	public class CategorySet : IEnumerable<Category>
	{
		private readonly List<Category> list = new List<Category>();

		public bool Insert(Category item)
		{
			list.Add(item);
			return true;
		}

		public bool Contains(Category item) => list.Contains(item);
		public IEnumerator<Category> GetEnumerator() => list.GetEnumerator();
		IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
	}

	public class Element
	{
		private readonly Dictionary<object, Parameter> parameters = new Dictionary<object, Parameter>();
		private string name = "";

		protected Element(Document doc, BuiltInCategory category = BuiltInCategory.INVALID)
		{
			Document = doc;
			Category = Category.GetCategory(doc, category);
			Id = doc.Add(this);
		}

		public Document Document { get; }
		public ElementId Id { get; }
		public string UniqueId { get; } = Guid.NewGuid().ToString();
		public Category Category { get; }
		public virtual string Name { get => name; set => name = value; }
		public bool Pinned { get; set; }
		public ElementId CreatedPhaseId { get; set; } = ElementId.InvalidElementId;
		public ElementId OwnerViewId { get; internal set; } = ElementId.InvalidElementId;
		internal ElementId TypeId = ElementId.InvalidElementId;

		public ElementId GetTypeId() => TypeId;

		public Parameter get_Parameter(BuiltInParameter parameterId)
		{
			// Any built-in parameter is made on first request and then kept, so this never gives
			// null here; Revit gives null for a parameter the element doesn't have.
			if (!parameters.TryGetValue(parameterId, out var p))
			{
				p = new Parameter(new InternalDefinition(parameterId.ToString()));
				parameters[parameterId] = p;
			}
			return p;
		}

		/// <summary>
		/// A shared parameter is there when the document binds it to this element's category.
		/// </summary>
		public Parameter get_Parameter(Guid guid)
		{
			var def = Document.ParameterBindings.DefinitionFor(guid, Category);
			if (def == null)
				return null;
			if (!parameters.TryGetValue(guid, out var p))
			{
				p = new Parameter(def);
				parameters[guid] = p;
			}
			return p;
		}

		public Parameter LookupParameter(string name)
		{
			var def = Document.ParameterBindings.DefinitionFor(name, Category);
			return def != null ? get_Parameter(def.GUID) : parameters.Values.FirstOrDefault(p => p.Definition.Name == name);
		}

		/// <summary>
		/// Elements other than DirectShape have no geometry here, while Revit returns the element's
		/// geometry.
		/// </summary>
		public virtual GeometryElement get_Geometry(Options options) => new GeometryElement(new List<GeometryObject>());

		/// <summary>
		/// Always null here, even for an element with geometry, for which Revit gives a box.
		/// </summary>
		public BoundingBoxXYZ get_BoundingBox(View view) => null;

		public GeometryObject GetGeometryObjectFromReference(Reference reference) => reference.GeometryObject;
	}

	public class ElementType : Element
	{
		protected ElementType(Document doc, BuiltInCategory category = BuiltInCategory.INVALID) : base(doc, category) { }
	}

	public class ProjectInfo : Element
	{
		internal ProjectInfo(Document doc) : base(doc, BuiltInCategory.OST_ProjectInformation)
		{
			Name = "Project Information";
		}
	}

	public class Level : Element
	{
		private Level(Document doc, double elevation) : base(doc, BuiltInCategory.OST_Levels)
		{
			Elevation = elevation;
			get_Parameter(BuiltInParameter.LEVEL_IS_BUILDING_STORY).Set(1);
		}

		public double Elevation { get; set; }
		/// <summary>
		/// Always equal to Elevation here, whereas in Revit the two can differ with the level's
		/// elevation base.
		/// </summary>
		public double ProjectElevation => Elevation;

		public static Level Create(Document document, double elevation) => new Level(document, elevation);
	}

	public class Phase : Element
	{
		internal Phase(Document doc, string name) : base(doc)
		{
			Name = name;
		}
	}

	public class PhaseArray : IEnumerable<Phase>
	{
		private readonly List<Phase> list = new List<Phase>();

		internal void Add(Phase p) => list.Add(p);
		public int Size => list.Count;
		public Phase this[int index] => list[index];
		public IEnumerator<Phase> GetEnumerator() => list.GetEnumerator();
		IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
	}

	public class Family : Element
	{
		internal Family(Document doc) : base(doc) { }

		public ISet<ElementId> GetFamilySymbolIds()
		{
			return new HashSet<ElementId>(Document.Elements.OfType<FamilySymbol>().Where(s => s.Family == this).Select(s => s.Id));
		}

		public static bool CanLoadFamilies(Document document) => !document.IsFamilyDocument;
	}

	public class FamilySymbol : ElementType
	{
		internal FamilySymbol(Document doc, Family family) : base(doc)
		{
			Family = family;
		}

		public Family Family { get; }
		public bool IsActive { get; private set; }
		public void Activate() => IsActive = true;
	}

	public class FamilyInstance : Element
	{
		/// <summary>
		/// The category is always Generic Models here, whatever the family; Revit gives the
		/// instance its family's category.
		/// </summary>
		internal FamilyInstance(Document doc, FamilySymbol symbol) : base(doc, BuiltInCategory.OST_GenericModel)
		{
			TypeId = symbol.Id;
		}
	}

	public class GraphicsStyle : Element
	{
		internal GraphicsStyle(Document doc) : base(doc) { }

		public Category GraphicsStyleCategory { get; internal set; }
	}

	public class SelectionFilterElement : Element
	{
		private readonly HashSet<ElementId> ids = new HashSet<ElementId>();

		private SelectionFilterElement(Document doc) : base(doc) { }

		public static SelectionFilterElement Create(Document document, string name) => new SelectionFilterElement(document) { Name = name };
		public void Clear() => ids.Clear();
		public void AddSet(ICollection<ElementId> idsToAdd) => ids.UnionWith(idsToAdd);
	}

	public class Material : Element
	{
		private Material(Document doc) : base(doc) { }

		public Color Color { get; set; } = new Color(127, 127, 127);
		public int Transparency { get; set; }
		public ElementId AppearanceAssetId { get; set; } = ElementId.InvalidElementId;

		/// <summary>
		/// Duplicate names are accepted here; Revit's Material.Create throws when the name is
		/// already in use.
		/// </summary>
		public static ElementId Create(Document document, string name) => new Material(document) { Name = name }.Id;
	}

	public class Color
	{
		public Color(byte red, byte green, byte blue)
		{
			Red = red;
			Green = green;
			Blue = blue;
		}

		public byte Red { get; }
		public byte Green { get; }
		public byte Blue { get; }
	}

	public class AppearanceAssetElement : Element
	{
		private Autodesk.Revit.DB.Visual.Asset asset;

		private AppearanceAssetElement(Document doc) : base(doc) { }

		public static AppearanceAssetElement Create(Document document, string name, Autodesk.Revit.DB.Visual.Asset asset)
		{
			return new AppearanceAssetElement(document) { Name = name, asset = asset.Copy() };
		}

		public Autodesk.Revit.DB.Visual.Asset GetRenderingAsset() => asset;
	}

	public class ProjectPosition
	{
		public ProjectPosition(double eastWest, double northSouth, double elevation, double angle)
		{
			EastWest = eastWest;
			NorthSouth = northSouth;
			Elevation = elevation;
			Angle = angle;
		}

		public double EastWest { get; set; }
		public double NorthSouth { get; set; }
		public double Elevation { get; set; }
		public double Angle { get; set; }
	}

	public class SiteLocation : Element
	{
		internal SiteLocation(Document doc) : base(doc) { }

		public double Latitude { get; set; }
		public double Longitude { get; set; }
		public string GeoCoordinateSystemId { get; private set; } = "";

		public void SetGeoCoordinateSystem(string coordinateSystem) => GeoCoordinateSystemId = coordinateSystem;
	}

	public class ProjectLocation : Element
	{
		private readonly SiteLocation site;
		private ProjectPosition position = new ProjectPosition(0, 0, 0, 0);

		internal ProjectLocation(Document doc, SiteLocation siteLocation, string name) : base(doc)
		{
			site = siteLocation;
			Name = name;
		}

		public static ProjectLocation Create(Document document, ElementId siteLocationId, string name)
		{
			return new ProjectLocation(document, (SiteLocation)document.GetElement(siteLocationId), name);
		}

		public SiteLocation GetSiteLocation() => site;

		/// <summary>
		/// The position is kept for the project origin, the one point the add-in asks about.
		/// </summary>
		public ProjectPosition GetProjectPosition(XYZ point) => position;
		public void SetProjectPosition(XYZ point, ProjectPosition p) => position = p;
	}

	public class ProjectLocationSet : IEnumerable<ProjectLocation>
	{
		private readonly List<ProjectLocation> list;

		internal ProjectLocationSet(IEnumerable<ProjectLocation> locations)
		{
			list = locations.ToList();
		}

		public IEnumerator<ProjectLocation> GetEnumerator() => list.GetEnumerator();
		IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
	}

	public class ElementSet : IEnumerable<Element>
	{
		private readonly List<Element> list = new List<Element>();

		public void Insert(Element e) => list.Add(e);
		public IEnumerator<Element> GetEnumerator() => list.GetEnumerator();
		IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
	}

	public class ElementClassFilter
	{
		private readonly Type type;

		public ElementClassFilter(Type type)
		{
			this.type = type;
		}

		public bool PassesFilter(Document document, ElementId elementId) => PassesFilter(document.GetElement(elementId));
		internal bool PassesFilter(Element e) => type.IsInstanceOfType(e);
	}

	public class FilteredElementCollector : IEnumerable<Element>
	{
		private IEnumerable<Element> elements;

		public FilteredElementCollector(Document document)
		{
			elements = document.Elements.ToList();
		}

		/// <summary>
		/// The elements of the view: no views, nothing that belongs to another view, and while
		/// the view isolates elements, only those.
		/// </summary>
		public FilteredElementCollector(Document document, ElementId viewId)
		{
			var view = (View)document.GetElement(viewId);
			elements = document.Elements.Where(e => !(e is View) && (e.OwnerViewId == ElementId.InvalidElementId || e.OwnerViewId == viewId)
				&& (view.Isolated == null || view.Isolated.Contains(e.Id))).ToList();
		}

		public FilteredElementCollector OfClass(Type type)
		{
			var filter = new ElementClassFilter(type);
			elements = elements.Where(filter.PassesFilter);
			return this;
		}

		public FilteredElementCollector OfCategory(BuiltInCategory category)
		{
			elements = elements.Where(e => e.Category != null && e.Category.Id.Value == (long)category);
			return this;
		}

		public FilteredElementCollector WhereElementIsNotElementType()
		{
			elements = elements.Where(e => !(e is ElementType));
			return this;
		}

		public ICollection<ElementId> ToElementIds() => elements.Select(e => e.Id).ToList();
		public IList<Element> ToElements() => elements.ToList();
		public Element FirstElement() => elements.FirstOrDefault();
		public IEnumerator<Element> GetEnumerator() => elements.GetEnumerator();
		IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
	}

	public enum TransactionStatus { Uninitialized, Started, Committed, RolledBack }

	/// <summary>
	/// Changes apply at once; a transaction only marks where they start and end.
	/// </summary>
	public class Transaction : IDisposable
	{
		private FailureHandlingOptions failureOptions = new FailureHandlingOptions();

		public Transaction(Document document, string name) { }

		public TransactionStatus Start() => TransactionStatus.Started;
		public TransactionStatus Commit() => TransactionStatus.Committed;
		/// <summary>
		/// Rolling back undoes nothing here, unlike Revit.
		/// </summary>
		public TransactionStatus RollBack() => TransactionStatus.RolledBack;
		public FailureHandlingOptions GetFailureHandlingOptions() => failureOptions;
		public void SetFailureHandlingOptions(FailureHandlingOptions options) => failureOptions = options;
		public void Dispose() { }
	}

	public class TransactionGroup : IDisposable
	{
		public TransactionGroup(Document document, string name) { }

		public TransactionStatus Start() => TransactionStatus.Started;
		public TransactionStatus Assimilate() => TransactionStatus.Committed;
		public void Dispose() { }
	}

	/// <summary>
	/// Elements here hold no placement of their own, so a move changes nothing.
	/// </summary>
	public static class ElementTransformUtils
	{
		public static void MoveElement(Document document, ElementId elementToMove, XYZ translation) { }
	}
}
