/*
 * Code-behind for a user control that only loads its XAML, plus a small display record that pairs
 * a Revit element's name with its id, built from an element or from a given name and id.
 */
using System.Windows.Controls;
using TorbeLor.Core;

namespace AltaTro
{
    /// <summary>
    /// Interaction logic for DefaultTaskControl.xaml
    /// </summary>
    public partial class DefaultTaskControl : UserControl
    {
        public DefaultTaskControl()
        {
            this.InitializeComponent();
        }
    }

    public class DisplayElem
    {
        public string Name { get; set; }
        public Autodesk.Revit.DB.ElementId Id { get; set; }

        public DisplayElem(Autodesk.Revit.DB.Element e)
        {
            Name = e.Name;
            Id = e.Id;
        }
        public DisplayElem(string n, Autodesk.Revit.DB.ElementId i)
        {
            Name = n; Id = i;
        }
    }
}
