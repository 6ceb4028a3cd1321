/*
 * Registers the plugin's ribbon tab and buttons when Revit starts, and runs queued work one item
 * at a time from Revit's Idling event. Tasks holds one queue per key: a common queue under -1,
 * plus per-document queues. AddTask fills these queues and UiApp_Idling drains them, common queue
 * first, one action per idle call and only while a document is active. A document's queue is
 * dropped when Revit reports that document closed. Startup queues CheckForUpdates on the common
 * queue, so the update check runs at the first idle moment with an open document and may show an
 * Info Center balloon through ShowRvtBalloonTip.
 */
using Autodesk.Internal.InfoCenter;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Events;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Events;
using Autodesk.Windows;
using RevitUtils;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Windows.Media.Imaging;
using TorbeLor.Core;

namespace AltaTro
{
    public class App : IExternalApplication
    {
        /// <summary>
        /// Revit's major version as parsed at startup. It stays -1 until OnStartup runs and becomes
        /// 0 if the version string does not parse, because int.TryParse writes 0 on failure.
        /// </summary>
        internal static int RvtVer = -1;
        /// <summary>
        /// Filled in AddPanel from the assembly's file version attribute; CheckForUpdates relies on
        /// AddPanel having run first.
        /// </summary>
        internal static string AssemblyVer = "";
        const int CommonTasksId = -1;
        /// <summary>
        /// Action queues keyed by document key. The common queue is created up front so
        /// UiApp_Idling can index it directly. The dictionary is static and has no locking, and
        /// here it is only touched from startup, idling and document events.
        /// </summary>
        internal static Dictionary<int, Queue<Action<UIApplication>>> Tasks =
            new Dictionary<int, Queue<Action<UIApplication>>>() {
            {CommonTasksId, new Queue<Action<UIApplication>>() }
            };
        internal static PaintEEHandler PaintEE;
        public Result OnStartup(UIControlledApplication uiApp)
        {
            // The discard ignores the parse result; on failure RvtVer is 0, which AddPanel maps to
            // the 2023 resource path.
            _ = int.TryParse(uiApp.ControlledApplication.VersionNumber, out RvtVer);
            AddPanel(uiApp);
            uiApp.Idling += UiApp_Idling;
            uiApp.ControlledApplication.DocumentClosed += ControlledApplication_DocumentClosed;
            PaintEE = new PaintEEHandler();
            AddTask(CheckForUpdates);
            return Result.Succeeded;
        }

        /// <summary>
        /// Appends an action to the queue for docId, creating that queue on first use. Nothing runs
        /// here; UiApp_Idling runs the actions later, one per idle event, in the order they were
        /// added.
        /// </summary>
        public static void AddTask(Action<UIApplication> t, int docId = CommonTasksId)
        {
            if (!Tasks.TryGetValue(docId, out Queue<Action<UIApplication>> q))
            {
                q = new Queue<Action<UIApplication>>();
                Tasks[docId] = q;
            }

            q.Enqueue(t);
        }

        /// <summary>
        /// Drops any pending actions stored under the closed document's id so they are not run
        /// afterwards.
        /// </summary>
        private void ControlledApplication_DocumentClosed(object sender, DocumentClosedEventArgs e)
        {
            Tasks.Remove(e.DocumentId);
        }

        /// <summary>
        /// Runs at most one queued action per Idling event, and none while there is no active
        /// document. Example: two common actions and one document action take three idle events to
        /// run, with the two common ones first.
        /// </summary>
        private void UiApp_Idling(object sender, IdlingEventArgs e)
        {
            // Revit passes the UIApplication as the sender of Idling.
            UIApplication app = sender as UIApplication;
            if (app.ActiveUIDocument == null)
            {
                return;
            }

            // The common queue always exists, so direct indexing cannot miss, and it takes
            // priority over document queues.
            Queue<Action<UIApplication>> q = Tasks[CommonTasksId];
            if (q.Count > 0)
            {
                Action<UIApplication> a = q.Dequeue();
                a(app);
                return;
            }

            // Document queues are looked up by the active document's hash code, so actions queued
            // for another open document wait until that document becomes active.
            int key = app.ActiveUIDocument.Document.GetHashCode();
            if (!Tasks.TryGetValue(key, out q))
            {
                return;
            }

            if (q.Count == 0)
            {
                return;
            }

            Action<UIApplication> ua = q.Dequeue();
            ua(app);
        }

        private void AddPanel(UIControlledApplication uiApp)
        {
            string tabName = "FABRIKAM CALTETRA";
            uiApp.CreateRibbonTab(tabName);
            string panelName = "CALTETRA";
            RibbonPanel panel = uiApp.CreateRibbonPanel(tabName, panelName);

            Assembly thisAssembly = Assembly.GetExecutingAssembly();
            string assemblyLocation = thisAssembly.Location;
            // Single throws unless the assembly has exactly one file version attribute, which
            // would abort startup.
            AssemblyVer = ((AssemblyFileVersionAttribute)
            thisAssembly.GetCustomAttributes(typeof(AssemblyFileVersionAttribute), true).Single()).Version;

            int verNumber = RvtVer < 2023 ? 2023 : RvtVer;
            string uriRoot = $"pack://application:,,,/AltaTro{verNumber};component/Resources/";

            const string id = "Import_Btn";
            PushButtonData importData = new PushButtonData(id, "Import", assemblyLocation, typeof(ImportCommand).FullName)
            {
                LargeImage = new BitmapImage(new Uri(uriRoot + "icon32.png")),
                Image = new BitmapImage(new Uri(uriRoot + "icon16.png")),
                ToolTip = "Importér en zip-filpakke fra Caltetra."
            };

            const string idm = "Market_Btn";
            PushButtonData marketData = new PushButtonData(idm, "Last ned data",assemblyLocation, typeof(MarketCommand).FullName)
            {
                LargeImage = new BitmapImage(new Uri(uriRoot + "etorg32.png")),
                Image = new BitmapImage(new Uri(uriRoot + "etorg16.png")),
                ToolTip = "Last ned e-Torg zip-pakker."
            };

            const string idh = "Help_Btn";
            PushButtonData helpData = new PushButtonData(idh, "Hjelp", assemblyLocation, typeof(HelpCommand).FullName)
            {
                LargeImage = new BitmapImage(new Uri(uriRoot + "etorg32.png")),
                Image = new BitmapImage(new Uri(uriRoot + "etorg16.png")),
                ToolTip = "Gå til ressurssenteret."
            };

            const string idSplit = "Caltetra_SB";
            SplitButtonData splitButtonData = new SplitButtonData(idSplit, "Caltetra");
            SplitButton sb = panel.AddItem(splitButtonData) as SplitButton;

            // Keeps the split button's face on its first item instead of switching to the last one
            // clicked.
            sb.IsSynchronizedWithCurrentItem = false;
            _ = sb.AddPushButton(importData);
            _ = sb.AddPushButton(marketData);
            _ = sb.AddPushButton(helpData);

            _ = panel.AddSeparator();

            const string id1 = "make_editable";
            PushButtonData editData = new PushButtonData(id1, "Rediger bygg", assemblyLocation, typeof(EditCommand).FullName)
            {
                Image = new BitmapImage(new Uri(uriRoot + "editIcon16.png")),
                ToolTip = "Gjør en bygning eller objekt redigerbart slik at bygningsdeler kan slettes og tilegnes materialer."
            };

            const string id2 = "paint_faces";
            PushButtonData paintData = new PushButtonData(id2, "Tekstur på Faces", assemblyLocation, typeof(PaintFacesCommand).FullName)
            {
                Image = new BitmapImage(new Uri(uriRoot + "paintFaceIcon16.png")),
                ToolTip = "Legg et material på en face etter at objektet er gjort redigerbart."
            };

            const string id3 = "delete_faces";
            PushButtonData deleteData = new PushButtonData(id3, "Slett Faces",assemblyLocation, typeof(DeleteFacesCommand).FullName)
            {
                Image = new BitmapImage(new Uri(uriRoot + "delFaceIcon16.png")),
                ToolTip = "Slett deler av en bygning eller et objekt."
            };
            // The three small-icon buttons are stacked in one panel column.
            _ = panel.AddStackedItems(editData, paintData, deleteData);

        }


        public Result OnShutdown(UIControlledApplication application)
        {
            // Unhooks the two handlers attached in OnStartup.
            application.Idling -= UiApp_Idling;
            application.ControlledApplication.DocumentClosed -= ControlledApplication_DocumentClosed;
            return Result.Succeeded;
        }

        /// <summary>
        /// Check whether a new version of Caltetra's Revit plugin is available, and show a
        /// Revit balloon tip if so.
        /// </summary>
        public void CheckForUpdates(UIApplication a)
        {
            string baseUrl = "https://updates.example/demodata/";
            string filename = "AltaTro.exe";
            string verFilename = "versioninfo.txt";

            // Get remote version
            string remoteVer = null;
            // Any download failure is swallowed and leaves remoteVer null, so the check ends
            // without a message.
            try
            {
                using WebClient wc = new WebClient();
                string contents = wc.DownloadString(baseUrl + verFilename);
                // Takes the first non-empty line starting with "revit" and keeps the trimmed rest
                // after those five characters. Example: the line "revit 1.5.0" gives remoteVer
                // "1.5.0".
                foreach (string l in contents.Split(Environment.NewLine,
                    StringSplitOptions.RemoveEmptyEntries))
                {
                    if (l.StartsWith("revit"))
                    {
                        remoteVer = l.Substring(5).Trim();
                        break;
                    }
                }
            }
            catch
            {
            }
            if (string.IsNullOrWhiteSpace(remoteVer))
            {
                return;
            }

            // Compare remote version with local version 
            Version remote = new Version(remoteVer);
            Version current = new Version(AssemblyVer.Substring(0, AssemblyVer.LastIndexOf('.')));
            if (remote <= current)
            {
                return;
            }

            // User has older version, show balloon tip
            ShowRvtBalloonTip("Caltetra",
                "New version available! Click here to download '" + remoteVer + "'",
                baseUrl + filename);
        }

        /// <summary>
        /// Shows a Revit Info Center balloon with Title as its category and text as its title. Only
        /// a non-blank url gives the item a link and a click handler that opens that url through
        /// the shell; without one the balloon is plain text.
        /// </summary>
        internal static void ShowRvtBalloonTip(string Title, string text, string url = "")
        {
            ResultItem ri = new ResultItem
            {
                Category = Title,
                Title = text,
            };
            if (!string.IsNullOrWhiteSpace(url))
            {
                ri.Uri = new Uri(url);
                ri.IsFavorite = true;
                ri.IsNew = true;
                // The sender is the clicked ResultItem, whose Uri was set above.
                ri.ResultClicked += (s, e) =>
                {
                    if (s is ResultItem rI)
                    {
                        _ = Process.Start(new ProcessStartInfo(rI.Uri.AbsoluteUri) { UseShellExecute = true });
                    }

                    return;
                };
            }
            ComponentManager.InfoCenterPaletteManager.ShowBalloon(ri);
        }
    }
}
