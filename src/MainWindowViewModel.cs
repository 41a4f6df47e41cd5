/*
 * Binds the window's commands to a RenlavioEmeaUsbDrawer and turns its open/closed and connection
 * state into values for display. Each command forwards to the device object. The device's two
 * change events are relayed as PropertyChanged notifications for the properties derived from them,
 * so the bound view reads them again. The properties keep no state of their own; each getter reads
 * the device object.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.IO.Ports;
using System.Windows.Input;

namespace BrisaRix
{
    internal class MainWindowViewModel : INotifyPropertyChanged
    {
        /// <summary>
        /// Rebuilt on every read from the ports the system currently reports, so it lists the ports
        /// present when the binding reads it; no change notification is ever raised for it.
        /// </summary>
        public List<string> PortNames
        {
            get
            {
                var portNames = new List<string>();

                foreach (string portName in SerialPort.GetPortNames())
                    portNames.Add(portName);

                return portNames;
            }
        }

        /// <summary>
        /// Maps the device's three-valued IsOpen: true gives "OPEN", false "CLOSED", and null (no
        /// status reply yet, after a clear, or after a disconnect) gives "UNKNOWN".
        /// </summary>
        public string DrawerStatus 
        {
            get 
            {
                if (_usbDrawer.IsOpen == true) return "OPEN";
                if (_usbDrawer.IsOpen == false) return "CLOSED";
                return "UNKNOWN"; 
            }

            private set { }
        }

        public string ConnectedButtonText
        {
            get
            {
                if (_usbDrawer.IsConnected) return "Disconnect";
                return "Connect";
            }

            private set { }
        }

        public bool IsConnected { get { return _usbDrawer.IsConnected; } }

        public ICommand OnOpenClickedCommand { get; private set; }
        public ICommand OnGetStatusClickedCommand { get; private set; }
        public ICommand OnClearStatusClickedCommand { get; private set; }
        public ICommand OnConnectClickedCommand { get; private set; }


        public event PropertyChangedEventHandler PropertyChanged;

        private RenlavioEmeaUsbDrawer _usbDrawer = new RenlavioEmeaUsbDrawer();

        public MainWindowViewModel()
        {
            this.OnOpenClickedCommand = new DelegateCommand(_openDrawer);
            this.OnGetStatusClickedCommand = new DelegateCommand(_getStatus);
            this.OnConnectClickedCommand = new DelegateCommand(_connectDrawer);
            this.OnClearStatusClickedCommand = new DelegateCommand(_clearStatus);

            // The names passed here must match the property names exactly. DrawerStatusChanged can
            // also be raised from the listener's worker thread, so these notifications do not
            // always come from the UI thread.
            _usbDrawer.DrawerStatusChanged += (sender, e) => this._notifyPropertyChanged("DrawerStatus");
            _usbDrawer.DrawerConnectionStatusChanged += (sender, e) => { this._notifyPropertyChanged("IsConnected"); this._notifyPropertyChanged("ConnectedButtonText"); };
        }
            
        void _notifyPropertyChanged([CallerMemberName] string propertyName = "")
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        void _openDrawer(object parameter)
        {
            _usbDrawer.Open();
        }
        void _getStatus(object parameter)
        {
            _usbDrawer.GetStatus();
        }
        /// <summary>
        /// One command toggles the link: when connected it disconnects, otherwise it connects using
        /// the parameter as the port name; a null parameter does nothing.
        /// </summary>
        void _connectDrawer(object parameter)
        {
            if (this.IsConnected)
            {
                _usbDrawer.Disconnect();
            }
            else
            {
                if (parameter != null)
                    _usbDrawer.Connect((string)parameter);
            }
        }
        void _clearStatus(object parameter)
        {
            _usbDrawer.ClearStatus();
            _notifyPropertyChanged("DrawerStatus");
        }
    }
}
