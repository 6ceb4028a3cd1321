// Stand-in for Revit's views, site elements, import options and failure handling (see Document.cs).
using System;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
	public enum ViewFamily { ThreeDimensional, FloorPlan }
	public enum ViewType { ThreeD, FloorPlan }
	public enum TemporaryViewMode { TemporaryHideIsolate }
	public enum DisplayStyle { Wireframe, HLR, Shading, ShadingWithEdges, Realistic }
	public enum PlanViewPlane { TopClipPlane, CutPlane, BottomClipPlane, ViewDepthPlane }

	public class ViewFamilyType : ElementType
	{
		internal ViewFamilyType(Document doc, ViewFamily family) : base(doc)
		{
			ViewFamily = family;
		}

		public ViewFamily ViewFamily { get; }
	}

	public class ViewDisplayModel
	{
		public bool SmoothEdges { get; set; }
	}

	public class PlanViewRange
	{
		private readonly Dictionary<PlanViewPlane, double> offsets = new Dictionary<PlanViewPlane, double>();

		public void SetOffset(PlanViewPlane plane, double offset) => offsets[plane] = offset;
	}

	public class View : Element
	{
		private ViewDisplayModel displayModel = new ViewDisplayModel();
		internal HashSet<ElementId> Isolated;

		protected View(Document doc, ViewType type) : base(doc)
		{
			ViewType = type;
		}

		public ViewType ViewType { get; }
		/// <summary>
		/// Always false here. Revit reports whether the view is a template.
		/// </summary>
		public bool IsTemplate => false;
		public DisplayStyle DisplayStyle { get; set; }

		public bool IsInTemporaryViewMode(TemporaryViewMode mode) => Isolated != null;
		public void DisableTemporaryViewMode(TemporaryViewMode mode) => Isolated = null;
		public void IsolateElementsTemporary(ICollection<ElementId> elementIds) => Isolated = new HashSet<ElementId>(elementIds);
		/// <summary>
		/// Does nothing, so the isolated set stays temporary. Revit turns the temporary
		/// hide/isolate into permanent hiding.
		/// </summary>
		public void ConvertTemporaryHideIsolateToPermanent() { }
		public ViewDisplayModel GetViewDisplayModel() => displayModel;
		public void SetViewDisplayModel(ViewDisplayModel model) => displayModel = model;
	}

	public class View3D : View
	{
		private View3D(Document doc) : base(doc, ViewType.ThreeD) { }

		/// <summary>
		/// viewFamilyTypeId is ignored. Revit creates the view from that view family type.
		/// </summary>
		public static View3D CreateIsometric(Document document, ElementId viewFamilyTypeId) => new View3D(document);
	}

	public class ViewPlan : View
	{
		private PlanViewRange range = new PlanViewRange();

		private ViewPlan(Document doc) : base(doc, ViewType.FloorPlan) { }

		/// <summary>
		/// The view family type and level are ignored. Revit builds the plan from both and
		/// associates it with that level.
		/// </summary>
		public static ViewPlan Create(Document document, ElementId viewFamilyTypeId, ElementId levelId) => new ViewPlan(document);
		public PlanViewRange GetViewRange() => range;
		public void SetViewRange(PlanViewRange newViewRange) => range = newViewRange;
	}

	public class Reference
	{
		public Reference(Element element) : this(element.Id, null) { }

		internal Reference(ElementId id, GeometryObject geometry)
		{
			ElementId = id;
			GeometryObject = geometry;
		}

		public ElementId ElementId { get; }
		public XYZ GlobalPoint { get; internal set; }
		internal GeometryObject GeometryObject { get; }
	}

	public class ReferenceWithContext
	{
		private readonly Reference reference;

		internal ReferenceWithContext(Reference r)
		{
			reference = r;
		}

		public Reference GetReference() => reference;
	}

	/// <summary>
	/// Elements here hold no placed geometry to hit, so no ray finds anything.
	/// </summary>
	public class ReferenceIntersector
	{
		public ReferenceIntersector(View3D view) { }

		public ReferenceWithContext FindNearest(XYZ origin, XYZ direction) => null;
	}

	public class Toposolid : Element
	{
		private Toposolid(Document doc) : base(doc, BuiltInCategory.OST_Toposolid) { }

		public static Toposolid Create(Document document, IList<CurveLoop> profileLoops, IList<XYZ> points, ElementId topoTypeId, ElementId levelId)
		{
			if (profileLoops == null || points.Count < 3)
				throw new ArgumentException("A toposolid needs a profile and at least three points.");
			return new Toposolid(document) { TypeId = topoTypeId };
		}

		public static void SetSmoothedSurface(Document document, bool smoothed) { }
	}

	public class ToposolidType : ElementType
	{
		private CompoundStructure structure = new CompoundStructure();

		internal ToposolidType(Document doc) : base(doc) { }

		/// <summary>
		/// The duplicate shares this type's CompoundStructure object, so changing one's layers
		/// through GetCompoundStructure changes both. A duplicate in Revit is a separate type with
		/// its own structure.
		/// </summary>
		public ElementType Duplicate(string name) => new ToposolidType(Document) { Name = name, structure = structure };
		/// <summary>
		/// Returns the stored object itself. Revit returns a copy that takes effect only through
		/// SetCompoundStructure.
		/// </summary>
		public CompoundStructure GetCompoundStructure() => structure;
		public void SetCompoundStructure(CompoundStructure value) => structure = value;
	}

	public enum MaterialFunctionAssignment { None, Structure, Substrate, Insulation, Finish1, Finish2, Membrane }

	public class CompoundStructureLayer
	{
		public CompoundStructureLayer(double width, MaterialFunctionAssignment function, ElementId materialId)
		{
			Width = width;
			Function = function;
			MaterialId = materialId;
		}

		public double Width { get; }
		public MaterialFunctionAssignment Function { get; }
		public ElementId MaterialId { get; }
	}

	public class CompoundStructure
	{
		private List<CompoundStructureLayer> layers = new List<CompoundStructureLayer>();

		public void SetLayers(IList<CompoundStructureLayer> newLayers) => layers = newLayers.ToList();
		public IList<CompoundStructureLayer> GetLayers() => layers;
	}

	public enum ImportPlacement { Origin, Centered, Shared, Site }
	public enum ImportUnit { Default, Foot, Inch, Meter, Centimeter, Millimeter }

	public class DWGImportOptions
	{
		public DWGImportOptions() { }

		public DWGImportOptions(DWGImportOptions other)
		{
			AutoCorrectAlmostVHLines = other.AutoCorrectAlmostVHLines;
			Placement = other.Placement;
			Unit = other.Unit;
			ThisViewOnly = other.ThisViewOnly;
		}

		public bool AutoCorrectAlmostVHLines { get; set; }
		public ImportPlacement Placement { get; set; }
		public ImportUnit Unit { get; set; }
		public bool ThisViewOnly { get; set; }
	}

	public class SKPImportOptions
	{
		public ImportPlacement Placement { get; set; }
		public ImportUnit Unit { get; set; }
	}

	public enum FailureProcessingResult { Continue, ProceedWithCommit, ProceedWithRollBack, WaitForUserInput }

	public class FailureDefinitionId : IEquatable<FailureDefinitionId>
	{
		public FailureDefinitionId(Guid guid)
		{
			Guid = guid;
		}

		public Guid Guid { get; }

		public bool Equals(FailureDefinitionId other) => other is not null && other.Guid == Guid;
		public override bool Equals(object obj) => Equals(obj as FailureDefinitionId);
		public override int GetHashCode() => Guid.GetHashCode();
		public static bool operator ==(FailureDefinitionId a, FailureDefinitionId b) => a is null ? b is null : a.Equals(b);
		public static bool operator !=(FailureDefinitionId a, FailureDefinitionId b) => !(a == b);
	}

	public static class BuiltInFailures
	{
		public static class InaccurateFailures
		{
			/// <summary>
			/// These ids get new GUIDs on every run. Revit's built-in failure definitions have
			/// fixed GUIDs.
			/// </summary>
			public static FailureDefinitionId InaccurateLine { get; } = new FailureDefinitionId(Guid.NewGuid());
			public static FailureDefinitionId InaccurateSketchLine { get; } = new FailureDefinitionId(Guid.NewGuid());
			public static FailureDefinitionId InaccurateCurveBasedFamily { get; } = new FailureDefinitionId(Guid.NewGuid());
		}

		public static class SiteFailures
		{
			public static FailureDefinitionId ToposolidSlopeExceedsThreshold { get; } = new FailureDefinitionId(Guid.NewGuid());
		}
	}

	public class FailureMessageAccessor
	{
		private readonly FailureDefinitionId id;

		public FailureMessageAccessor(FailureDefinitionId failureDefinitionId)
		{
			id = failureDefinitionId;
		}

		public FailureDefinitionId GetFailureDefinitionId() => id;
	}

	/// <summary>
	/// The failures of a transaction as it commits; a deleted warning is gone from the list.
	/// </summary>
	public class FailuresAccessor
	{
		private readonly List<FailureMessageAccessor> messages;

		public FailuresAccessor(IEnumerable<FailureMessageAccessor> failureMessages)
		{
			messages = failureMessages.ToList();
		}

		public IList<FailureMessageAccessor> GetFailureMessages() => messages.ToList();
		public void DeleteWarning(FailureMessageAccessor failure) => messages.Remove(failure);
	}

	public interface IFailuresPreprocessor
	{
		FailureProcessingResult PreprocessFailures(FailuresAccessor failuresAccessor);
	}

	public class FailureHandlingOptions
	{
		internal IFailuresPreprocessor Preprocessor;

		public FailureHandlingOptions SetFailuresPreprocessor(IFailuresPreprocessor preprocessor)
		{
			Preprocessor = preprocessor;
			return this;
		}
	}
}

namespace Autodesk.Revit.DB.Structure
{
	public enum StructuralType { NonStructural, Beam, Brace, Column, Footing, UnknownFraming }
}

namespace Autodesk.Revit.DB.Mechanical
{
	// The add-in names this namespace without using a type of it.
	internal static class Namespace { }
}

namespace Autodesk.Revit.DB.DirectContext3D
{
	// The add-in names this namespace without using a type of it.
	internal static class Namespace { }
}
