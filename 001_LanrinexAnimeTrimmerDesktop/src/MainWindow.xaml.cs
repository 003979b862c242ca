/*
 * Lets the user pick a source and a destination folder and enter intro and ending times, then
 * trims every file in the source folder with VideoEditor on a background task, writing each result
 * under the same file name in the destination. One progress bar per file is built up front and
 * named by its index, and per-file percentage events find their bar through the shared count
 * variable. A second task refreshes the elapsed-time label every second until the shared finished
 * flag is set. Worker threads touch controls only through Dispatcher.Invoke.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Anime_Trimmer;
using Microsoft.Win32;
using System.IO;
using Ookii.Dialogs.Wpf;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Threading;
using System.Runtime.ExceptionServices;
using System.Diagnostics;

namespace Lanrinex.AnimeTrimmer.Desktop
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>

    public partial class MainWindow : Window
    {
        #region Private member & properties                
        private string SourceDir { get; set; }
        private string DestinationDir { get; set; }

        private Stopwatch Watch { get; set; }        
        #endregion
        #region Constructor
        public MainWindow()
        {
            
            // Every first-chance exception goes to debug output, including ones that are caught
            // later.
            AppDomain.CurrentDomain.FirstChanceException += (sender, err) =>
            {                
                Debug.WriteLine(err.Exception);
            }; 

            InitializeComponent();
        }
        #endregion
        #region UI Generation fields
        /// <summary>
        /// MadeProgress finds the bar by the name progress{id}, so id must equal the file's index
        /// in the trimming order.
        /// </summary>
        private StackPanel GetProgressPanel(string filename, int id)
        {
            StackPanel parent = new StackPanel() 
            { 
                Orientation = Orientation.Horizontal,
                Margin = new Thickness(2)
            };

            Label label = new Label()
            {
                Content = new FileInfo(filename).Name
            };

            ProgressBar progress = new ProgressBar()
            {
                Name = $"progress{id}",

                Width = 200,
                Height = 15
            };

            parent.Children.Add(progress);

            parent.Children.Add(label);

            return parent;
        }
        #endregion
        #region Events
        /// <summary>
        /// Both path boxes share this handler, and the sender's name picks the target: any control
        /// other than txtSource sets the destination. Cancelling the dialog changes nothing.
        /// </summary>
        private void SelectDirectory(object sender, MouseButtonEventArgs e)
        {
            VistaFolderBrowserDialog dialog = new VistaFolderBrowserDialog();
            if (dialog.ShowDialog() == true)
            {
                var control = (Control)sender;
                if (control.Name == nameof(txtSource))
                {
                    SourceDir = dialog.SelectedPath;
                    txtSource.Text = dialog.SelectedPath;
                }
                else
                {
                    DestinationDir = dialog.SelectedPath;
                    txtDestination.Text = dialog.SelectedPath;
                }
            }
        }
        private void btnTrim_Click(object sender, RoutedEventArgs e)
        {
            // Reads the text box rather than SourceDir and lists only top-level files, in the same
            // order used for the bars and for trimming.
            string[] files = Directory.GetFiles(txtSource.Text);

            progTotal.Maximum = files.Length;
            lbCount.Content = "0 / " + files.Length;

            int count = 0;

            stackPanel1.Children.Clear();
            // count++ numbers the bars 0 to n-1.
            foreach (string file in files)
                stackPanel1.Children.Add(GetProgressPanel(file, count++));
            // Accepts "1:30" or "01:30" as minutes and seconds. Other input throws here, after the
            // bars are built but before any task starts.
            TimeSpan intro = TimeSpan.ParseExact(txtIntro.Text, new[] { @"mm\:ss", @"m\:ss" }, null);
            TimeSpan ending = TimeSpan.ParseExact(txtEnding.Text, new[] { @"mm\:ss", @"m\:ss" }, null);
            // Length is the span kept from the intro onward: an intro of 1:30 and an ending of
            // 22:00 give 20:30.
            TimeSpan length = ending - intro;
            Watch = Stopwatch.StartNew();
            bool finished = false;
            Task.Factory.StartNew(UpdateTime);
            // A failed trim stops the clock and is shown to the user instead of being lost with the task.
            Task.Factory.StartNew(StartTrimming).ContinueWith(task =>
            {
                finished = true;
                MessageBox.Show(this, task.Exception.GetBaseException().Message);
            }, CancellationToken.None, TaskContinuationOptions.OnlyOnFaulted, TaskScheduler.FromCurrentSynchronizationContext());

            void UpdateTime()
            {
                // The flag is checked after each one-second sleep, so the clock stops up to a
                // second after trimming ends or fails.
                while (true)
                {
                    lbTime.Dispatcher.Invoke(new Action(() => lbTime.Content = Watch.Elapsed.ToString(@"hh\:mm\:ss")));
                    Thread.Sleep(1000);
                    if (finished)
                        return;                                         
                }
            }

            void StartTrimming()
            {
                // Resetting to 0 makes count serve two roles: it counts finished files and it
                // indexes the current file's bar, so each ++count moves MadeProgress on to the
                // next bar.
                count = 0;
                VideoEditor videoEditor = new VideoEditor();

                videoEditor.PercentageChanged += MadeProgress;

                foreach (string file in files)
                {
                    videoEditor.Trim(file, $@"{DestinationDir}\{new FileInfo(file).Name}", intro, length);

                    // Invoke blocks, so count is already incremented before the next Trim call
                    // starts reporting.
                    progTotal.Dispatcher.Invoke(new Action(() => 
                    { 
                        progTotal.Value = ++count;
                        lbCount.Content = $"{count}/{files.Length}";
                    }));
                }
                finished = true;
                lbTime.Dispatcher.Invoke(new Action(() =>
                {              
                    lbTime.FontWeight = FontWeights.Bold;
                    lbCount.FontWeight = FontWeights.Bold;
                    lbTime.Foreground = Brushes.Green;
                    lbCount.Foreground = Brushes.Green;

                }));
            }

            // Handles VideoEditor's percentage events. It reads count when the dispatched action
            // runs, not when the event was raised.
            void MadeProgress(int percent)
            {            
                this.Dispatcher.Invoke(new Action(() =>
                {
                    var pb =(ProgressBar)LogicalTreeHelper.FindLogicalNode(this, $"progress{count}");
                    pb.Value = percent;
                }));
            }
        }
        #endregion
    }
}
