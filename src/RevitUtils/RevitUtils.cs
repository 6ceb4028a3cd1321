/*
 * Base classes that wrap Revit commands and external events with start, finish and exception
 * logging to a FileLog named "Revit". Subclasses implement MainCommand or MainExecute, and any
 * exception they throw is logged and not rethrown to Revit.
 */
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using System;
using TorbeLor.Core;

namespace RevitUtils
{
    public abstract class BaseCommand : IExternalCommand
    {
        public static FileLog Log = new FileLog("Revit");
        /// <summary>
        /// The result starts as Failed, so a command that throws returns Failed after its exception
        /// is logged, and the finish entry is still written.
        /// </summary>
        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            Result res = Result.Failed;
            Type ty = GetType();
            Log.CommandStarted(ty);
            try
            {
                res = MainCommand(commandData, ref message, elements);
            }
            catch (Exception e)
            {
                Log.LogException(e);
            }
            Log.CommandFinished(ty);
            return res;
        }

        public abstract Result MainCommand(ExternalCommandData commandData, ref string message, ElementSet elements);
    }

    public abstract class BaseExtEvent : IExternalEventHandler
    {
        public static FileLog Log = new FileLog("Revit");
        private readonly ExternalEvent mainEvent;
        private bool LogStartAndEnd;

        /// <summary>
        /// Creates the Revit ExternalEvent bound to this handler; Raise asks Revit to call Execute
        /// later on the API thread.
        /// </summary>
        public BaseExtEvent(bool logStartEnd = true)
        {
            mainEvent = ExternalEvent.Create(this);
            LogStartAndEnd = logStartEnd;
        }

        /// <summary>
        /// With logStartEnd false, only the first execution logs a start entry and no finish entry
        /// is ever written; exceptions are logged either way.
        /// </summary>
        public void Execute(UIApplication app)
        {
            Type ty = GetType();
            if (LogStartAndEnd || LogTheFirstTime)
            {
                LogTheFirstTime = false;
                Log.CommandStarted(ty);
            }
            try
            {
                MainExecute(app);
            }
            catch (Exception e)
            {
                Log.LogException(e);
            }

            if (LogStartAndEnd)
            {
                Log.CommandFinished(ty);
            }
        }

        public string GetName()
        {
            return GetType().Name;
        }

        public ExternalEventRequest Raise()
        {
            return mainEvent.Raise();
        }

        public abstract void MainExecute(UIApplication app);
        private bool LogTheFirstTime = true;
    }
}
