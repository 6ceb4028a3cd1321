// Stand-in for Revit's parameters, shared parameters, bindings and units (see Document.cs).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Autodesk.Revit.DB
{
	public enum BuiltInParameter
	{
		PROJECT_ADDRESS,
		LEVEL_IS_BUILDING_STORY,
		DISPLAY_COMMENT,
		VIEW_PHASE_FILTER,
	}

	public class ForgeTypeId : IEquatable<ForgeTypeId>
	{
		public ForgeTypeId(string typeId)
		{
			TypeId = typeId;
		}

		public string TypeId { get; }

		public bool Equals(ForgeTypeId other) => other is not null && other.TypeId == TypeId;
		public override bool Equals(object obj) => Equals(obj as ForgeTypeId);
		public override int GetHashCode() => TypeId.GetHashCode();
		public static bool operator ==(ForgeTypeId a, ForgeTypeId b) => a is null ? b is null : a.Equals(b);
		public static bool operator !=(ForgeTypeId a, ForgeTypeId b) => !(a == b);
	}

	public static class SpecTypeId
	{
		public static ForgeTypeId Length { get; } = new ForgeTypeId("autodesk.spec.aec:length-2.0.0");
		public static ForgeTypeId Area { get; } = new ForgeTypeId("autodesk.spec.aec:area-2.0.0");
		public static ForgeTypeId Angle { get; } = new ForgeTypeId("autodesk.spec.aec:angle-2.0.0");
	}

	public static class UnitTypeId
	{
		public static ForgeTypeId Meters { get; } = new ForgeTypeId("autodesk.unit.unit:meters-1.0.1");
		public static ForgeTypeId SquareMeters { get; } = new ForgeTypeId("autodesk.unit.unit:squareMeters-1.0.1");
	}

	public static class GroupTypeId
	{
		public static ForgeTypeId Ifc { get; } = new ForgeTypeId("autodesk.parameter.group:ifc-1.0.0");
	}

	/// <summary>
	/// Internal units are feet and square feet.
	/// </summary>
	public static class UnitUtils
	{
		private const double FootInMeters = 0.3048;

		private static double MetersPerInternal(ForgeTypeId unit)
		{
			if (unit == UnitTypeId.Meters)
				return FootInMeters;
			if (unit == UnitTypeId.SquareMeters)
				return FootInMeters * FootInMeters;
			// Only meters and square meters are converted here; any other unit throws. Revit's
			// UnitUtils converts between its whole set of units.
			throw new ArgumentException("Unsupported unit: " + unit.TypeId);
		}

		public static double ConvertToInternalUnits(double value, ForgeTypeId unitTypeId) => value / MetersPerInternal(unitTypeId);
		public static double ConvertFromInternalUnits(double value, ForgeTypeId unitTypeId) => value * MetersPerInternal(unitTypeId);
	}

	public class Parameter
	{
		private object value;

		internal Parameter(Definition definition)
		{
			Definition = definition;
		}

		public Definition Definition { get; }
		public bool HasValue => value != null;

		/// <summary>
		/// Set stores any value and always reports success. In Revit, a parameter has one storage
		/// type and is read through the matching As method, which this stub does not check.
		/// </summary>
		public bool Set(string v) { value = v; return true; }
		public bool Set(double v) { value = v; return true; }
		public bool Set(int v) { value = v; return true; }
		public bool Set(ElementId v) { value = v; return true; }

		public string AsString() => value as string;
		public double AsDouble() => value is double d ? d : 0;
		public int AsInteger() => value is int i ? i : 0;
		/// <summary>
		/// The raw value is formatted with the invariant culture and has no units. Revit's
		/// AsValueString formats the value as shown to the user, in the document's display units.
		/// </summary>
		public string AsValueString() => Convert.ToString(value, CultureInfo.InvariantCulture);
	}

	public abstract class Definition
	{
		protected Definition(string name)
		{
			Name = name;
		}

		public string Name { get; }
	}

	public class InternalDefinition : Definition
	{
		internal InternalDefinition(string name) : base(name) { }
	}

	public class ExternalDefinition : Definition
	{
		internal ExternalDefinition(ExternalDefinitionCreationOptions options) : base(options.Name)
		{
			GUID = options.GUID == Guid.Empty ? Guid.NewGuid() : options.GUID;
		}

		public Guid GUID { get; }
	}

	public class ExternalDefinitionCreationOptions
	{
		public ExternalDefinitionCreationOptions(string name, ForgeTypeId dataType)
		{
			Name = name;
			Type = dataType;
		}

		public string Name { get; set; }
		public ForgeTypeId Type { get; set; }
		public Guid GUID { get; set; }
	}

	public class Definitions
	{
		protected readonly List<Definition> List = new List<Definition>();
	}

	public class ExternalDefinitions : Definitions
	{
		public Definition Create(ExternalDefinitionCreationOptions options)
		{
			var d = new ExternalDefinition(options);
			List.Add(d);
			return d;
		}
	}

	public class DefinitionGroup
	{
		internal DefinitionGroup(string name)
		{
			Name = name;
		}

		public string Name { get; }
		public Definitions Definitions { get; } = new ExternalDefinitions();
	}

	/// <summary>
	/// Groups can only be created here, not looked up by name or enumerated as Revit's
	/// DefinitionGroups allows.
	/// </summary>
	public class DefinitionGroups
	{
		private readonly List<DefinitionGroup> groups = new List<DefinitionGroup>();

		public DefinitionGroup Create(string name)
		{
			var g = new DefinitionGroup(name);
			groups.Add(g);
			return g;
		}
	}

	public class DefinitionFile : IDisposable
	{
		internal DefinitionFile() { }

		public DefinitionGroups Groups { get; } = new DefinitionGroups();
		public void Dispose() { }
	}

	public abstract class Binding
	{
	}

	public abstract class ElementBinding : Binding
	{
		protected ElementBinding(CategorySet categories)
		{
			Categories = categories;
		}

		public CategorySet Categories { get; }
	}

	public class InstanceBinding : ElementBinding
	{
		public InstanceBinding(CategorySet categories) : base(categories) { }
	}

	/// <summary>
	/// Binds shared parameters to categories: the elements of a bound category then have the
	/// parameter.
	/// </summary>
	public class BindingMap
	{
		private readonly Document doc;
		private readonly List<(ExternalDefinition Definition, ElementBinding Binding)> bindings = new List<(ExternalDefinition, ElementBinding)>();

		internal BindingMap(Document document)
		{
			doc = document;
		}

		public int Size => bindings.Count;

		/// <summary>
		/// groupTypeId is ignored. Revit uses it to place the bound parameter under that group.
		/// </summary>
		public bool Insert(Definition key, Binding item, ForgeTypeId groupTypeId)
		{
			if (!(key is ExternalDefinition def) || !(item is ElementBinding binding) || bindings.Any(b => b.Definition.GUID == def.GUID))
				return false;
			bindings.Add((def, binding));
			new SharedParameterElement(doc, def);
			return true;
		}

		internal ExternalDefinition DefinitionFor(Guid guid, Category category) => Bound(category).FirstOrDefault(d => d.GUID == guid);
		internal ExternalDefinition DefinitionFor(string name, Category category) => Bound(category).FirstOrDefault(d => d.Name == name);

		private IEnumerable<ExternalDefinition> Bound(Category category)
		{
			return bindings.Where(b => category != null && b.Binding.Categories.Contains(category)).Select(b => b.Definition);
		}
	}

	public class SharedParameterElement : Element
	{
		private readonly ExternalDefinition definition;

		internal SharedParameterElement(Document doc, ExternalDefinition def) : base(doc)
		{
			definition = def;
			Name = def.Name;
		}

		public Guid GuidValue => definition.GUID;

		public static SharedParameterElement Lookup(Document document, Guid guid)
		{
			return document.Elements.OfType<SharedParameterElement>().FirstOrDefault(e => e.GuidValue == guid);
		}
	}
}
