/*
 * Tests drive MainWindowViewModel only through its commands and properties; all but the last run
 * against a DrawerStandIn pseudo-terminal whose PortName is passed as the connect command's
 * parameter. Executing the connect command while connected disconnects again. Drawer status
 * arrives asynchronously from the view model's side, so WaitForStatus blocks on PropertyChanged
 * instead of sleeping.
 */
using System;
using System.Collections.Concurrent;
using System.IO.Ports;
using System.Threading;
using BrisaRix.Stubs;
using Xunit;

namespace BrisaRix.Tests
{
    public class MainWindowViewModelTests
    {
        // The drawer's replies arrive on the reader thread, so the status is awaited, not slept for.
        private static void WaitForStatus(MainWindowViewModel viewModel, string status)
        {
            var changed = new ManualResetEventSlim();
            // The handler checks DrawerStatus itself, not e.PropertyName, and is attached before
            // the check below, so a change that lands between the check and the wait still sets
            // the event.
            viewModel.PropertyChanged += (s, e) => { if (viewModel.DrawerStatus == status) changed.Set(); };
            if (viewModel.DrawerStatus != status)
                changed.Wait(TimeSpan.FromSeconds(5));
            Assert.Equal(status, viewModel.DrawerStatus);
        }

        [Fact]
        public void ConnectTogglesTheConnectionAndReadsTheStatus()
        {
            using var drawer = new DrawerStandIn();
            var viewModel = new MainWindowViewModel();
            var raised = new ConcurrentQueue<string>();
            // A concurrent queue is used because notifications may be raised on another thread
            // while the test thread reads.
            viewModel.PropertyChanged += (s, e) => raised.Enqueue(e.PropertyName);

            viewModel.OnConnectClickedCommand.Execute(null);
            // A null port name leaves the view model disconnected.
            Assert.False(viewModel.IsConnected);

            viewModel.OnConnectClickedCommand.Execute(drawer.PortName);
            Assert.Contains("IsConnected", raised);
            Assert.Contains("ConnectedButtonText", raised);
            Assert.True(viewModel.IsConnected);
            Assert.Equal("Disconnect", viewModel.ConnectedButtonText);
            WaitForStatus(viewModel, "CLOSED");

            // Executing connect while connected disconnects, whatever the parameter, and resets
            // the status to UNKNOWN.
            viewModel.OnConnectClickedCommand.Execute(drawer.PortName);
            Assert.False(viewModel.IsConnected);
            Assert.Equal("Connect", viewModel.ConnectedButtonText);
            Assert.Equal("UNKNOWN", viewModel.DrawerStatus);

            var missing = new MainWindowViewModel();
            // A path with no device behind it must not throw and must leave the view model
            // disconnected.
            missing.OnConnectClickedCommand.Execute("/dev/no-such-drawer");
            Assert.False(missing.IsConnected);
        }

        [Fact]
        public void OpenDrawerThenGetStatusShowsOpen()
        {
            using var drawer = new DrawerStandIn();
            var viewModel = new MainWindowViewModel();
            viewModel.OnConnectClickedCommand.Execute(drawer.PortName);
            WaitForStatus(viewModel, "CLOSED");

            viewModel.OnOpenClickedCommand.Execute(null);
            viewModel.OnGetStatusClickedCommand.Execute(null);
            WaitForStatus(viewModel, "OPEN");

            viewModel.OnConnectClickedCommand.Execute(null);
        }

        [Fact]
        public void ClearStatusWhileConnectedShowsUnknown()
        {
            using var drawer = new DrawerStandIn();
            var viewModel = new MainWindowViewModel();
            viewModel.OnConnectClickedCommand.Execute(drawer.PortName);
            WaitForStatus(viewModel, "CLOSED");

            viewModel.OnClearStatusClickedCommand.Execute(null);
            // Clearing only resets the shown status and leaves the connection open.
            Assert.Equal("UNKNOWN", viewModel.DrawerStatus);
            Assert.True(viewModel.IsConnected);

            viewModel.OnConnectClickedCommand.Execute(null);
        }

        [Fact]
        public void PortNamesListsTheSerialPorts()
        {
            Assert.Equal(SerialPort.GetPortNames(), new MainWindowViewModel().PortNames);
        }
    }
}
