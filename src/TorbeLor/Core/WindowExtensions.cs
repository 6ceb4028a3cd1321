/*
 * Extension helpers that give WPF windows a shared tool-window look and Enter/Escape key handling,
 * plus a tolerance comparison for Revit XYZ points. Prepare attaches the closing and key handlers,
 * and ClosingEvent detaches them when the window closes.
 */
using Autodesk.Revit.DB;
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Input;

namespace TorbeLor.Core
{
    public static class WindowExtensions
    {
        public static void ClosingEvent(object s, CancelEventArgs e)
        {
            if (s is Window w)
            {
                w.Finalize();
                w.Closing -= ClosingEvent;
                w.KeyDown -= KeyDownEvent;
            }
        }

        public static void KeyDownEvent(object s, KeyEventArgs e)
        {
            //Checking ModalWindow: If the no parent window of owner window is a modal window, return. Modeless windows dont use DialogResult.
            if (!System.Windows.Interop.ComponentDispatcher.IsThreadModal)
            {
                return;
            }

            // Enter closes the dialog with DialogResult true and Escape closes it with false;
            // other keys are ignored.
            bool isEnter = e.Key == Key.Enter;
            if (isEnter || e.Key == Key.Escape)
            {
                (s as Window).DialogResult = isEnter;
                (s as Window).Close();
            }
        }

        public static void Finalize(this Window win)
        {
        }

        /// <summary>
        /// Call once before showing the window. With keysEvent, Enter/Escape handling is added, and
        /// it only acts while the window is shown modally.
        /// </summary>
        public static void Prepare(this Window win, bool gripResize = false, bool keysEvent = true)
        {
            if (gripResize)
            {
                win.ResizeMode = ResizeMode.CanResizeWithGrip;
            }

            win.WindowStyle = WindowStyle.ToolWindow;
            win.ShowInTaskbar = false;
            win.FontFamily = new System.Windows.Media.FontFamily("Verdana");
            win.BorderThickness = new Thickness(0.2, 0, 0.2, 0.2);

            win.Closing += ClosingEvent;

            if (keysEvent)
            {
                win.KeyDown += KeyDownEvent;
            }
        }

        /// <summary>
        /// Checks each coordinate separately, which is a box test rather than a distance test.
        /// Example: (0,0,0) and (0.001,0.001,0.001) with tol 0.001 match, though their distance is
        /// about 0.0017.
        /// </summary>
        public static bool IsAlmostEq(this XYZ a, XYZ b, double tol)
        {
            return (Math.Abs(a.X - b.X) <= tol) && (Math.Abs(a.Y - b.Y) <= tol) && (Math.Abs(a.Z - b.Z) <= tol);
        }
    }
}
