using System.Collections.Generic;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI.Selection;
using System.Linq;

namespace AltaTro
{
	/// <summary>
	/// Limits valid selection when using SelectReference() to elements specified in the constructor.
	/// </summary>
	internal class SelectFacesFilter : ISelectionFilter
	{
		/// <summary>
		/// Selection is checked only by element id, so any face or edge of a listed element is
		/// accepted.
		/// </summary>
		HashSet<ElementId> Ids;

		public SelectFacesFilter(IEnumerable<ElementId> ids)
		{
			// Duplicate ids collapse; an empty input rejects every pick.
			Ids = ids.ToHashSet();
		}


		public bool AllowElement(Element elem)
		{
			return Ids.Contains(elem.Id);
		}

		public bool AllowReference(Reference reference, XYZ position)
		{
			return Ids.Contains(reference.ElementId);
		}
	}
}
