/*
 * Code-behind for the export window. It appends the assembly version to the title, applies the
 * shared Prepare step and opens clicked hyperlinks through CoreUtils.
 */
using System.Windows;
using System.Windows.Navigation;
using TorbeLor.Core;

namespace AltaTro
{
    /// <summary>
    /// Interaction logic for ExportWIN.xaml
    /// </summary>
    public partial class ExportWin : Window
    {
        public ExportWinVM? ViewModel => DataContext as ExportWinVM;

        public ExportWin()
        {
            this.InitializeComponent();
            this.Title += " (" + App.AssemblyVer + ")";

            this.Prepare(true, true);
        }

        private void Hyperlink_RequestNavigate(object sender, RequestNavigateEventArgs e)
        {
            CoreUtils.OpenURL(e.Uri.AbsoluteUri);
        }
    }
}
