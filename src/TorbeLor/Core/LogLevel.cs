/*
 * Severity levels for log entries, each written as a four-letter code.
 */
using System.Windows;
using Autodesk.Revit.DB;
using System.Windows.Controls;

namespace TorbeLor.Core
{
	public enum LogLevel
	{ INFO, WARN, ERRO, CRIT, DEBG }
}
