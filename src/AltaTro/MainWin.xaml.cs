/*
 * Main window code-behind. It appends the assembly version to the title, and after shouldShift is
 * set, it moves the window on its next resize by half the height change so the window keeps its
 * vertical center.
 */
using System.Windows;

namespace AltaTro
{
    public partial class MainWin : Window
    {
        public MainVM? ViewModel { get => DataContext as MainVM; }

        internal bool shouldShift;

        public MainWin()
        {
            InitializeComponent();
            Title += $" ({App.AssemblyVer})";

            TorbeLor.Core.WindowExtensions.Prepare(this, true, true);
            this.SizeChanged += MainWin_SizeChanged;
        }

        private void MainWin_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            if (!shouldShift)
                return;
            // Cleared first so only the one resize right after a browse shifts the window.
            shouldShift = false;
            // A height change from 600 to 800 gives dh = -100, moving Top up by 100.
            double dh = (e.PreviousSize.Height - e.NewSize.Height) / 2.0;
            Top += dh;
        }
    }
}
