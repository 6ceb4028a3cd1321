/*
 * Paint window code-behind. The Paint button sends the selected material's id through the app's
 * external event, Escape closes the window, and closing clears the static view model instance so
 * queued paint requests do nothing.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace AltaTro
{
    public partial class PaintWin : Window
    {
        public PaintWin()
        {
            InitializeComponent();
            TorbeLor.Core.WindowExtensions.Prepare(this, true, false);
            Closing += (s, e) => PaintWinVM.Instance = null;
        }

        private void PaintButton_Click(object sender, RoutedEventArgs e)
        {
            // Nothing is sent when no MaterialItem is selected.
            if (MaterialList.SelectedItem is not MaterialItem m)
                return;

            App.PaintEE.Run(m.Id);
        }

        private void Window_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Escape)
                Close();
        }
    }
}
