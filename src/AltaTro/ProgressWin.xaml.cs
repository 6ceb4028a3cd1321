/*
 * Shows a progress window for a run of checked tasks on its own STA thread. Setup builds the
 * window on a new thread with its own dispatcher loop and waits until the static Instance is set.
 * After that, Increment and Complete pass step updates to that thread through Dispatcher.Invoke.
 * The constructor turns the checked tasks into a flat list of display names, whose count sets the
 * bar maximum, and a timer refreshes the elapsed and remaining time. Closing the window shuts down
 * its dispatcher and clears Instance, after which Increment and Complete do nothing.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;

namespace AltaTro
{
    /// <summary>
    /// Interaction logic for ProgressWin.xaml
    /// </summary>
    public partial class ProgressWin : Window
    {
        /// <summary>
        /// Set by Setup and read from other threads by Increment and Complete; null before Setup
        /// and after the window closes.
        /// </summary>
        private static ProgressWin Instance;
        private DispatcherTimer ElapsedUpdater;
        /// <summary>
        /// Index of the item now running, which is also the number of items finished.
        /// </summary>
        private int Current = 0;
        private int Total = 0;
        private List<string> Names = new List<string>();
        private Stopwatch Timer = new Stopwatch();
        private Point StartPos;
        public ProgressWin(ICollection<NkTask> tasks, Point sp)
        {
            Timer.Start();
            ElapsedUpdater = new DispatcherTimer(TimeSpan.FromSeconds(1.2), DispatcherPriority.Normal, UpdateEstimate, this.Dispatcher);
            foreach (NkTask t in tasks)
            {
                // Sub-tasks and building tasks add one entry each; any other task adds one entry
                // per checked subtask, named "Parent: Child", so a parent with 3 of 5 subtasks
                // checked adds 3.
                if (t.IsChecked != false)
                    if (t.IsSubTask)
                    {
                        Names.Add(t.Name);
                        Total++;
                    }
                    else if (t.IsBuildingTask)
                    {
                        Names.Add(t.Name);
                        Total++;
                    }
                    else
                        foreach (NkTask sub in t.Subtasks)
                        {
                            if (sub.IsChecked != false)
                            {
                                Names.Add(t.Name + ": " + sub.Name);
                                Total++;
                            }

                        }
            }

            InitializeComponent();
            // Shows the first item as "[1/N] name"; with no items, Names is empty and the text
            // stays blank rather than indexing it.
            CurrentItem.Text = Total == 0 ? "" : $"[{Current + 1}/{Total}] {Names[Current]}";
            // Fills the time line at once instead of waiting for the first 1.2 s tick.
            UpdateEstimate(null, EventArgs.Empty);
            ElapsedUpdater.Start();
            Progress.Maximum = Total;
            StartPos = sp;
            Loaded += ProgressWin_Loaded;
        }
        private void ProgressWin_Loaded(object sender, RoutedEventArgs e)
        {
            // Centers the window on the point passed to Setup.
            this.Left = StartPos.X - Width / 2;
            this.Top = StartPos.Y - Height / 2;
        }
        private void IncrementProgress()
        {
            Current++;
            Progress.Value += 1;
            // Calls after the final one still move the bar but leave the text alone.
            if (Current > Total)
                return;
            if (Current == Total)
            {
                CurrentItem.Text = "Done";
                Elapsed.Text = "";
                ElapsedUpdater.Stop();
                // Closes the window 1.5 s after finishing so "Done" stays readable; the timer runs
                // on this window's dispatcher.
                new DispatcherTimer(TimeSpan.FromSeconds(1.5), DispatcherPriority.Normal, (s, e) => Close(), this.Dispatcher).Start();
            }
            else
                CurrentItem.Text = $"[{Current + 1}/{Total}] {Names[Current]}";
        }
        private void CompleteProgress()
        {
            // Jumps to the last item so the next increment reaches Total and takes the finish
            // path, whatever the count was. With Total 0, Current becomes -1 and the increment
            // brings it to 0, which equals Total.
            Current = Total - 1;
            IncrementProgress();
        }
        private void UpdateEstimate(object s, EventArgs e)
        {
            // in seconds
            string units = "s";
            double elapsed = Timer.ElapsedMilliseconds / 1000.0;
            bool bSec = true;
            // Past one minute, both values switch to minutes and show two decimals.
            if (elapsed > 60)
            {
                elapsed /= 60;
                units = "m";
                bSec = false;
            }


            // The estimate is the average time per finished item times the items left; before any
            // item finishes, it divides by 1, giving elapsed × Total. Example: 30 s elapsed with 3
            // of 10 done gives 10 s each × 7 = 70 s.
            int alt = Current == 0 ? 1 : Current;
            double eta = (elapsed / alt) * (Total - Current);

            if (bSec)
                Elapsed.Text = $"Elapsed: {elapsed:N0}{units} | Est. Remaining: {eta:N0}{units}";
            else
                Elapsed.Text = $"Elapsed: {elapsed:N2}{units} | Est. Remaining: {eta:N2}{units}";
        }

        public static void Increment()
        {
            // Read once, as closing the window nulls the field before the queued call runs.
            var win = Instance;
            // Invoke blocks the caller until the update has run on the window thread.
            win?.Dispatcher.Invoke(() => win.IncrementProgress());
        }
        public static void Complete()
        {
            var win = Instance;
            win?.Dispatcher.Invoke(() => win.CompleteProgress());
        }

        public static void Setup(ICollection<NkTask> tasks, Point centerPos)
        {
            // The window gets its own STA thread and message loop so it keeps updating while the
            // calling thread is busy. Setup returns once the window exists, so calls that follow
            // reach it.
            var ready = new ManualResetEventSlim();
            Thread thread = new Thread(() =>
            {
                // Installs a dispatcher context so async code started on this thread resumes on
                // it.
                SynchronizationContext.SetSynchronizationContext(
                    new DispatcherSynchronizationContext(System.Windows.Threading.Dispatcher.CurrentDispatcher));
                Instance = new ProgressWin(tasks, centerPos);
                Instance.Closed += (s, e) =>
                {
                    // Ends the Dispatcher.Run call below, letting the thread exit.
                    System.Windows.Threading.Dispatcher.CurrentDispatcher.BeginInvokeShutdown(DispatcherPriority.Normal);
                    Instance = null;
                };
                // Signals before Show, so Setup may return while the window is still opening;
                // Instance is already assigned by then.
                ready.Set();
                Instance.Show();
                System.Windows.Threading.Dispatcher.Run();
            });
            thread.SetApartmentState(ApartmentState.STA);
            // A background thread does not keep the process alive.
            thread.IsBackground = true;
            thread.Start();
            ready.Wait();
        }

        private void DismissButton_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private void Window_MouseDown(object sender, MouseButtonEventArgs e)
        {
            // DragMove throws unless the left button is down, for example on a right click; the
            // empty catch ignores that.
            if (e.ButtonState == MouseButtonState.Pressed)
                try
                {
                    // In case of maximized window, drag shifts it confusingly
                    if (ResizeMode != ResizeMode.NoResize)
                    {
                        // Once switched off, resizing stays off for the rest of the window's life.
                        this.ResizeMode = ResizeMode.NoResize;
                        this.UpdateLayout();
                    }
                    this.DragMove();
                }
                catch { }
        }
    }
}
