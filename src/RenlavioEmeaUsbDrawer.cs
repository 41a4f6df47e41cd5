/*
 * Talks to a device over a serial port at 9600 baud, 8 data bits and no parity, sending hex-coded
 * byte commands and reading four-byte replies as open or closed. Connect opens the port, starts a
 * BackgroundWorker that reads replies byte by byte and parses them, then queries the status.
 * IsOpen (null while unknown) and IsConnected hold the state, and the two events announce changes,
 * possibly from the listener thread. Disconnect cancels the listener and closes the port.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO.Ports;
using System.Threading;
using System.Threading.Tasks;

namespace BrisaRix
{
    internal class RenlavioEmeaUsbDrawer
    {
        public delegate void ChangeEventHandler(object sender, EventArgs e);
        public event ChangeEventHandler DrawerStatusChanged;
        public event ChangeEventHandler DrawerConnectionStatusChanged;
        /// <summary>
        /// Set to null at construction, by ClearStatus and on disconnect; only a parsed status
        /// reply sets it to true or false.
        /// </summary>
        public bool? IsOpen { get; private set; }
        public bool IsConnected { get; private set; }

        private SerialPort _comPort;
        private BackgroundWorker _bgwComListener = new BackgroundWorker();
        /// <summary>
        /// A read ends when the whole buffer equals one of these codes, including the NAK and
        /// overflow codes, which _parseMessage then ignores.
        /// </summary>
        private List<string> _commandList;

        private const int BAUD_RATE = 9600;
        private const int DATA_BITS = 8;
        private const StopBits STOP_BITS = StopBits.One;
        private const Parity PARITY = Parity.None;

        private const string FIRING_CODE = "07";

        /// <summary>
        /// Codes are written in the form BitConverter.ToString produces, uppercase hex pairs joined
        /// by hyphens, so received bytes compare directly as text, and _hexToBytes turns them into
        /// bytes to send.
        /// </summary>
        private const string GET_STATUS_CODE = "1D-61";
        private const string STATUS_OPEN_CODE = "10-00-00-0F";
        private const string STATUS_CLOSE_CODE = "14-00-00-0F";

        private const string NAK_CODE = "15-15-15-15";
        private const string MEMORY_OVERFLOW_CODE = "4F-76-65-72-66-6C-6F-77";
        private const string END_OF_LINE = "0D-0A";

        public RenlavioEmeaUsbDrawer()
        {
            _commandList = new List<string> { FIRING_CODE, GET_STATUS_CODE, STATUS_OPEN_CODE, STATUS_CLOSE_CODE, NAK_CODE, MEMORY_OVERFLOW_CODE};
            this.IsOpen = null;
            this.IsConnected = false;

            // Without this, CancelAsync in the disconnect and error paths throws
            // InvalidOperationException.
            _bgwComListener.WorkerSupportsCancellation = true;
            _bgwComListener.DoWork += _bgwComListener_DoWork;
        }
        public async void Connect(string strComPort)
        {
            // The listener starts only after the port opens, and a status query follows so the
            // state is known right after connecting. A listener still ending after the last
            // disconnect is waited for, so that a new one reads the new port.
            if(await _connect(strComPort))
            {
                while (_bgwComListener.IsBusy)
                    await Task.Delay(10);
                _bgwComListener.RunWorkerAsync();

                _sendCommand(GET_STATUS_CODE);
            }
        }
        public void Disconnect()
        {
            _disconnect();
        }
        public void Open()
        {
            _sendCommand(FIRING_CODE);
        }
        public async void GetStatus()
        {
            _sendCommand(GET_STATUS_CODE);
        }
        public void ClearStatus()
        {
            this.IsOpen = null;
            DrawerStatusChanged?.Invoke(this, new EventArgs());
        }

        private async Task<bool> _connect(string strComPort)
        {
            // One SerialPort is created and reused across connections; only its settings are
            // reassigned on each connect.
            if (this._comPort == null)
                this._comPort = new SerialPort();

            if (!this._comPort.IsOpen)
            {
                try
                {
                    this._comPort.PortName = strComPort;
                    this._comPort.BaudRate = BAUD_RATE;
                    this._comPort.DataBits = DATA_BITS;
                    this._comPort.Parity = PARITY;
                    this._comPort.Open();
                    this.IsConnected = true;
                    DrawerConnectionStatusChanged?.Invoke(this, new EventArgs());
                    return true;
                }
                catch (Exception)
                { }
            }

            // Reached when the port was already open or opening it threw, for example because the
            // port is missing or in use; no event is raised then.
            return false;
        }
        private async Task<bool> _disconnect()
        {
            if (_comPort == null)
            {
                this.IsConnected = false;
                return false;
            }

            if (_bgwComListener.IsBusy)
            {
                // After cancellation is requested, a status query is sent so a reply can end the
                // pending read and the loop can see the cancellation. The 500 ms sleep blocks the
                // calling thread before the port closes; if no reply arrives, closing the port
                // makes the read fail instead.
                _bgwComListener.CancelAsync();
                _sendCommand(GET_STATUS_CODE);
                Thread.Sleep(500);
            }

            _comPort.Close();

            this.IsConnected = false;
            this.IsOpen = null;

            DrawerStatusChanged?.Invoke(this, new EventArgs());
            DrawerConnectionStatusChanged?.Invoke(this, new EventArgs());

            return true;
        }
        private async Task _sendCommand(string Command)
        {
            byte[] commandByteString = _hexToBytes(Command);
            // The method is async, so this exception faults the returned Task rather than being
            // thrown to the caller.
            if (!IsConnected) throw new Exception("The drawer is not connected.");

            try
            {
                _comPort.Write(commandByteString, 0, commandByteString.Length);
            }
            catch (Exception)
            {
                // A failed write disconnects as a failed read does, unless a disconnect is under way.
                if (_bgwComListener.CancellationPending) return;
                _bgwComListener.CancelAsync();
                _disconnect();
            }
        }
        /// <summary>
        /// Reads one byte at a time until the buffer matches a known code or contains a line
        /// ending; a read error cancels the listener, disconnects and returns the bytes gathered so
        /// far. After a disconnect has cancelled the listener, the read fails as the port closes,
        /// and the bytes are returned at once.
        /// </summary>
        private byte[] _readCommand()
        {
            List<byte> commandBuffer = new List<byte>();
            bool commandDone = false;
            do
            {
                try
                {
                    byte[] tempBuffer = new byte[1];
                    _comPort.Read(tempBuffer, 0, tempBuffer.Length);
                    commandBuffer.AddRange(tempBuffer);
                }
                catch (Exception)
                {
                    if (_bgwComListener.CancellationPending) return commandBuffer.ToArray();
                    _bgwComListener.CancelAsync();
                    _disconnect();
                    return commandBuffer.ToArray();
                }

                // Example: bytes 10, 00, 00, 0F arriving give the buffer text "10", "10-00",
                // "10-00-00", then "10-00-00-0F", which matches STATUS_OPEN_CODE and ends the
                // read.
                if (_isEndOfLine(commandBuffer.ToArray())) { commandDone = true; }
            }
            while (!commandDone);

            return commandBuffer.ToArray();
        }
        private bool _isEndOfLine(byte[] commandBuffer)
        {
            // A code matches only as the entire buffer, so a stray leading byte prevents any code
            // match, and the read then goes on until a 0D 0A pair appears.
            string strValueIn = BitConverter.ToString(commandBuffer); //convert the byte buffer to string

            //check if command has been received
            if (_commandList.Contains(strValueIn))
                return true;

            //check if end of line has been received
            if (strValueIn.Contains(END_OF_LINE)) return true;


            //no end of message found
            return false;
        }
        private void _parseMessage(byte[] bMessageIn)
        {
            string messageString = BitConverter.ToString(bMessageIn); //convert the byte buffer to string

            // State changes only on an exact whole-buffer match; other replies and partial buffers
            // returned after a read error are ignored.
            if (messageString == STATUS_OPEN_CODE)
            {
                this.IsOpen = true;
                DrawerStatusChanged?.Invoke(this, new EventArgs());
            }

            if (messageString == STATUS_CLOSE_CODE)
            {
                this.IsOpen = false;
                DrawerStatusChanged?.Invoke(this, new EventArgs());
            }
        }
        private static byte[] _hexToBytes(string strHex)
        {
            strHex.Trim();
            // Hyphens and spaces are removed, then each digit pair becomes a byte: "1D-61" becomes
            // "1D61", which gives 0x1D and 0x61. An odd trailing digit is dropped because Length /
            // 2 rounds down, and a non-hex pair makes Convert.ToByte throw FormatException.
            strHex = strHex.Replace("-", string.Empty).Replace(" ", string.Empty);

            byte[] oBytes = new byte[strHex.Length / 2];
            for (int i = 0; i < oBytes.Length * 2; i += 2)
            {
                oBytes[i / 2] = Convert.ToByte(strHex.Substring(i, 2), 16);
            }

            return oBytes;
        }
        private void _bgwComListener_DoWork(object sender, DoWorkEventArgs e)
        {
            while (true)
            {
                // Cancellation is checked only between reads, so the loop ends only after the
                // current _readCommand returns.
                if (_bgwComListener.CancellationPending)
                {
                    e.Cancel = true;
                    return;
                }

                byte[] commandBuffer = _readCommand();
                // Parsing runs on the worker thread, so DrawerStatusChanged handlers run there as
                // well.
                _parseMessage(commandBuffer);
            }
        }
    }
}
