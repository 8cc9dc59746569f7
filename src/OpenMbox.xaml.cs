/*
 * Lets the user pick the module's port from Comm's sorted port list, or find one with DetectMbox,
 * and checks it by opening it. The saved Config.CommPort is preselected only if it is in the list.
 * OK opens a CommDali asynchronously, and OpenState then either closes the window, leaving the
 * open port in GetPort and the name in PortName, or reports the failure. Cancel closes any opened
 * port and clears PortName.
 */
using System;
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;

namespace Ud700Dali
{
    /// <summary>
    /// Interaction logic for OpenMbox.xaml
    /// </summary>
    public partial class OpenMbox : Window
    {
        public string PortName { get; set; }
        public OpenMbox()
        {
            InitializeComponent();
            PortName = Config.CommPort;

            // Names shorter than three characters, like names missing from the current list, are
            // treated as no selection.
            if (PortName == null || PortName.Length < 3)
                PortName = null;
            string[] ports = Comm.getPortList();
            Array.Sort(ports);
            ObservableCollection<string> portItems = new ObservableCollection<string>();
            bool thisPortExists = false;
            foreach (string p in ports)
            {
                portItems.Add(p);
                if (p == PortName)
                    thisPortExists = true;
            }

            portName.ItemsSource = portItems;

            if (thisPortExists)
                portName.Text = PortName;
            else
                PortName = null;
           
        }

        /// <summary>
        /// Otevření dialogu pro nalezení podporovaných příjímac USB HID
        /// Počká až převezme detekovaný port, to se projeví nastvením property DetectedPort v DetectMbox
        /// </summary>
        private void detectButton_Click(object sender, RoutedEventArgs e)
        {
            DetectMbox dlg = new DetectMbox();
            dlg.Owner = this;
            dlg.ShowDialog();
            // The detected port only fills the box; nothing is opened until OK.
            if (dlg.DetectedPort != null)
                portName.Text = dlg.DetectedPort;
        }

        /// <summary>
        /// Zahájení komunikace přes vybraný port
        /// </summary>
        private void okButton_Click(object sender, RoutedEventArgs e)
        {
            PortName = portName.Text;
            if (PortName != null && PortName.Length > 0)
            {
                DaliPort = new CommDali();
                DaliPort.OpenPort(OpenState, PortName);
                // OK stays disabled until OpenState reports the outcome, so a second open can't
                // start while one is pending.
                okButton.IsEnabled = false;
            }
        }

        /// <summary>
        /// Vyhodnocení pokusu o otevření USB HID, zpracování musí provest asynchronně přes okna v Dispatcher.BeginInvoke
        /// </summary>
        private void OpenState(Comm comm, string port_name, int progress, bool connect)
        {
            // A failed open is closed and DaliPort cleared before the UI work is queued, so the
            // queued code can use DaliPort != null as its success flag.
            if (!connect && DaliPort != null)
            {
                DaliPort.Close();
                DaliPort = null;
            }
            okButton.Dispatcher.BeginInvoke(new Action(() => 
            {
                okButton.IsEnabled = true;
                if (DaliPort != null)
                    Close();
                else
                    MessageBox.Show("Komunikační port nelze využívat",
                    (string)Application.Current.FindResource("Error_Mbox_Caption"), MessageBoxButton.OK, MessageBoxImage.Stop);

            }), null);
        }

        private void stornoButton_Click(object sender, RoutedEventArgs e)
        {
            if (DaliPort != null)
                DaliPort.Close();
            Close();
            // A null PortName tells the caller that no port was chosen.
            PortName = null;
        }

        private CommDali DaliPort;
        /// <summary>
        /// Handle komunikací přes USB HID
        /// </summary>
        public CommDali GetPort() { return DaliPort; }
    }
}
