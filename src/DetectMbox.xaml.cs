/*
 * Runs a modal search for the DALI port. The constructor starts detection on a CommDali, and its
 * progress callback records the reported port, progress and connection state, then queues a UI
 * update through the dispatcher. That update shows the progress and closes the window once a port
 * connects or progress goes negative. Unloading the window stops detection.
 */
using System.Windows;
using System.Windows.Controls;

namespace Ud700Dali
{
    /// <summary>
    /// Interaction logic for DetectMbox.xaml
    /// </summary>
    public partial class DetectMbox : Window
    {
        /// <summary>
        /// Set only when detection reports a connection, so it stays null after cancel or a failed
        /// search.
        /// </summary>
        public string DetectedPort { get; set; }
        public DetectMbox()
        {
            InitializeComponent();
            comm = new CommDali();
            comm.DetectPort(ChangeDetectState);
        }

        public delegate void ChangeDetectStateDelegate_();

        private CommDali comm;
        private string portName;
        private int progress;
        private bool connect;

        /// <summary>
        /// Stores the reported values in fields read by ChangeDetectStateDelegate, which is queued
        /// to commName's dispatcher rather than called directly, so the controls are updated on
        /// their own thread.
        /// </summary>
        private void ChangeDetectState(Comm comm, string port_name, int progress, bool connect)
        {
            portName = port_name;
            this.progress = progress;
            this.connect = connect;
            commName.Dispatcher.BeginInvoke(new ChangeDetectStateDelegate_(ChangeDetectStateDelegate), null);
        }

        public void ChangeDetectStateDelegate()
        {
            commName.Text = portName;
            commProgress.Value = progress;
            if (connect)
            {
                DetectedPort = portName;
                Close();
            }
            else if (progress < 0)
            {
                Close();
            }
        }

        private void onUnloaded(object sender, RoutedEventArgs e)
        {
            comm.StopDetect();
        }

        private void buttonCancel_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
