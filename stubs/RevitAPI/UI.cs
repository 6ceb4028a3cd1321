// Stand-in for Revit's UI API and its AdWindows ribbon and InfoCenter (see Document.cs). The host
// part that Revit does itself is here too: raising Idling and running raised external events.
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.Attributes
{
	public enum TransactionMode { Manual, ReadOnly }

	[AttributeUsage(AttributeTargets.Class)]
	public class TransactionAttribute : Attribute
	{
		public TransactionAttribute(TransactionMode mode)
		{
			Mode = mode;
		}

		public TransactionMode Mode { get; }
	}
}

namespace Autodesk.Revit.UI.Events
{
	public class IdlingEventArgs : EventArgs
	{
	}
}

namespace Autodesk.Revit.UI.Selection
{
	public enum ObjectType { Nothing, Element, PointOnElement, Edge, Face }

	public interface ISelectionFilter
	{
		bool AllowElement(Element elem);
		bool AllowReference(Reference reference, XYZ position);
	}

	/// <summary>
	/// The document's selection. The user's picks are queued in Picks; a pick refused by the
	/// filter can't be made, and with no pick left the user has cancelled.
	/// </summary>
	public class Selection
	{
		private readonly Document doc;
		private ICollection<ElementId> selected = new List<ElementId>();

		internal Selection(Document document)
		{
			doc = document;
		}

		public List<Reference> Picks { get; } = new List<Reference>();

		public ICollection<ElementId> GetElementIds() => selected.ToList();
		public void SetElementIds(ICollection<ElementId> elementIds) => selected = elementIds.ToList();

		public IList<Reference> PickObjects(ObjectType objectType, string statusPrompt) => PickObjects(objectType, null, statusPrompt);

		public IList<Reference> PickObjects(ObjectType objectType, ISelectionFilter selectionFilter, string statusPrompt)
		{
			var picks = Picks.Where(r => selectionFilter == null || (objectType == ObjectType.Element
				? selectionFilter.AllowElement(doc.GetElement(r.ElementId))
				: selectionFilter.AllowReference(r, r.GlobalPoint))).ToList();
			Picks.Clear();
			if (picks.Count == 0)
				throw new OperationCanceledException("The user cancelled the selection.");
			return picks;
		}
	}
}

namespace Autodesk.Revit.UI
{
	public enum Result { Failed = -1, Succeeded = 0, Cancelled = 1 }
	public enum TaskDialogResult { None, Ok, Cancel, Close }
	public enum PostableCommand { Default3DView }
	public enum ExternalEventRequest { Accepted, Pending, Denied, TimedOut }

	public interface IExternalCommand
	{
		Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements);
	}

	public interface IExternalApplication
	{
		Result OnStartup(UIControlledApplication application);
		Result OnShutdown(UIControlledApplication application);
	}

	public interface IExternalEventHandler
	{
		void Execute(UIApplication app);
		string GetName();
	}

	/// <summary>
	/// A raised event stays pending until the host runs it with ExecutePending.
	/// </summary>
	public class ExternalEvent
	{
		private static readonly List<ExternalEvent> pending = new List<ExternalEvent>();
		private readonly IExternalEventHandler handler;

		private ExternalEvent(IExternalEventHandler h)
		{
			handler = h;
		}

		public static ExternalEvent Create(IExternalEventHandler handler) => new ExternalEvent(handler);

		public ExternalEventRequest Raise()
		{
			if (pending.Contains(this))
				return ExternalEventRequest.Pending;
			pending.Add(this);
			return ExternalEventRequest.Accepted;
		}

		public static void ExecutePending(UIApplication app)
		{
			var raised = pending.ToList();
			pending.Clear();
			foreach (var e in raised)
				e.handler.Execute(app);
		}
	}

	public class ExternalCommandData
	{
		public ExternalCommandData(UIApplication application)
		{
			Application = application;
		}

		public UIApplication Application { get; }
	}

	public class UIDocument
	{
		public UIDocument(Document document)
		{
			Document = document;
		}

		public Document Document { get; }
		public View ActiveView => Document.ActiveView;
		public Autodesk.Revit.UI.Selection.Selection Selection => Document.Selection;
	}

	public class UIApplication
	{
		public UIApplication(Application application)
		{
			Application = application;
		}

		public Application Application { get; }
		/// <summary>
		/// Always zero, unlike Revit, which returns the handle of its main window.
		/// </summary>
		public IntPtr MainWindowHandle => IntPtr.Zero;
		public UIDocument ActiveUIDocument => Application.ActiveDocument == null ? null : new UIDocument(Application.ActiveDocument);
		/// <summary>
		/// Does nothing. Revit queues the command to run once the current API context ends.
		/// </summary>
		public void PostCommand(RevitCommandId commandId) { }
	}

	public class RevitCommandId
	{
		private RevitCommandId(PostableCommand command)
		{
			Command = command;
		}

		public PostableCommand Command { get; }

		public static RevitCommandId LookupPostableCommandId(PostableCommand postableCommand) => new RevitCommandId(postableCommand);
	}

	public class UIControlledApplication
	{
		private readonly UIApplication uiApp;

		public UIControlledApplication(Application application)
		{
			uiApp = new UIApplication(application);
			ControlledApplication = application.Controlled;
		}

		public ControlledApplication ControlledApplication { get; }

		public event EventHandler<Autodesk.Revit.UI.Events.IdlingEventArgs> Idling;

		public void RaiseIdling() => Idling?.Invoke(uiApp, new Autodesk.Revit.UI.Events.IdlingEventArgs());

		/// <summary>
		/// Creates nothing here. Revit adds a tab to the ribbon.
		/// </summary>
		public void CreateRibbonTab(string tabName) { }

		public RibbonPanel CreateRibbonPanel(string tabName, string panelName) => new RibbonPanel(panelName);
	}

	public static class TaskDialog
	{
		/// <summary>
		/// Writes to the console and always returns Close. Revit shows a modal dialog and returns
		/// the button the user chose.
		/// </summary>
		public static TaskDialogResult Show(string title, string mainInstruction)
		{
			Console.WriteLine(title + ": " + mainInstruction);
			return TaskDialogResult.Close;
		}
	}

	public abstract class RibbonItemData
	{
		protected RibbonItemData(string name, string text)
		{
			Name = name;
			Text = text;
		}

		public string Name { get; }
		public string Text { get; }
		public string ToolTip { get; set; }
	}

	public class PushButtonData : RibbonItemData
	{
		public PushButtonData(string name, string text, string assemblyName, string className) : base(name, text)
		{
			AssemblyName = assemblyName;
			ClassName = className;
		}

		public string AssemblyName { get; }
		public string ClassName { get; }
		public System.Windows.Media.ImageSource Image { get; set; }
		public System.Windows.Media.ImageSource LargeImage { get; set; }
	}

	public class SplitButtonData : RibbonItemData
	{
		public SplitButtonData(string name, string text) : base(name, text) { }
	}

	public class RibbonItem
	{
		internal RibbonItem(RibbonItemData data)
		{
			Data = data;
		}

		public RibbonItemData Data { get; }
	}

	public class PushButton : RibbonItem
	{
		internal PushButton(PushButtonData data) : base(data) { }
	}

	public class SplitButton : RibbonItem
	{
		internal SplitButton(SplitButtonData data) : base(data) { }

		public bool IsSynchronizedWithCurrentItem { get; set; } = true;
		/// <summary>
		/// The button is returned but not kept in the split button's items, whereas Revit adds it
		/// to the split button.
		/// </summary>
		public PushButton AddPushButton(PushButtonData buttonData) => new PushButton(buttonData);
	}

	public class RibbonPanel
	{
		internal RibbonPanel(string name)
		{
			Name = name;
		}

		public string Name { get; }
		public RibbonItem AddItem(RibbonItemData itemData)
		{
			return itemData is SplitButtonData s ? new SplitButton(s) : new PushButton((PushButtonData)itemData);
		}

		public RibbonItem AddSeparator() => null;

		public IList<RibbonItem> AddStackedItems(RibbonItemData item1, RibbonItemData item2, RibbonItemData item3)
		{
			return new[] { item1, item2, item3 }.Select(AddItem).ToList();
		}
	}
}

namespace Autodesk.Internal.InfoCenter
{
	public class ResultItem
	{
		public string Category { get; set; }
		public string Title { get; set; }
		public Uri Uri { get; set; }
		public bool IsFavorite { get; set; }
		public bool IsNew { get; set; }

		public event EventHandler ResultClicked;
	}

	/// <summary>
	/// Keeps every balloon shown, newest last.
	/// </summary>
	public class InfoCenterPaletteManager
	{
		public List<ResultItem> Balloons { get; } = new List<ResultItem>();

		public void ShowBalloon(ResultItem resultItem) => Balloons.Add(resultItem);
	}
}

namespace Autodesk.Windows
{
	public static class ComponentManager
	{
		public static Autodesk.Internal.InfoCenter.InfoCenterPaletteManager InfoCenterPaletteManager { get; } = new Autodesk.Internal.InfoCenter.InfoCenterPaletteManager();
	}
}
