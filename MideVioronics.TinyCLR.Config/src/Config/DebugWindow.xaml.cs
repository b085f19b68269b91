/*
 * Hosts a WPF panel that connects to a TinyCLR device over USB or serial through MFDeploy and
 * shows the device's debug text, identity and assemblies. It can also ping, reboot, erase, deploy,
 * save, pause and resume apps, and flash newer firmware through the bootloader. The fields
 * connection and port hold the one open session; UpdatePortList, UpdateConnectionButtons and
 * UpdateDeviceInfo redraw the UI from that state and are called again after each change. Long
 * device calls run in Task.Run while the whole control is disabled, and events from the device are
 * passed to the UI thread through the Dispatcher.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using MideVioronics.TinyCLR.Debugger.Management;
using Microsoft.Win32;

namespace MideVioronics.TinyCLR.Config {
    using Bootloader = MideVioronics.Bootloader.Interface;

    /// <summary>
    /// Interaction logic for DebugWindow.xaml
    /// </summary>
    public partial class DebugWindow : UserControl {
        private MFDeploy tool;
        private MFDevice connection;
        private MFPortDefinition port;
        private ReadOnlyCollection<MFPortDefinition> ports;
        /// <summary>
        /// Source of newer firmware images, queried by UpdateFirmwareButtonClick with currentDevice
        /// and currentDeviceVersion.
        /// </summary>
        private FirmwareStore store;

        private string currentDevice;
        private Version currentCoreVersion;
        private Version currentDeviceVersion;

        public DebugWindow() {
            this.InitializeComponent();
            this.store = new FirmwareStore();
            this.tool = new MFDeploy();
            // The device-list event is passed through Dispatcher.Invoke because UpdatePortList
            // rewrites PortListBox, which may only be touched on the UI thread.
            this.tool.OnDeviceListUpdate += (s, e) => this.Dispatcher.Invoke(
                    () => this.UpdatePortList());
            this.UpdatePortList();
            this.UpdateConnectionButtons();
            this.UpdateDeviceInfo();
        }

        private void Print(string str) {
            this.DebugTextBox.AppendText(str);
            this.DebugTextBox.ScrollToEnd();
        }

        private void UpdatePortList() {
            // The cached port list is refreshed even while connected, but the list box is left
            // alone then, so the selected entry stays put.
            this.ports = this.tool.EnumPorts(
                    TransportType.USB, TransportType.Serial);

            if (this.connection != null) {
                return;
            }

            this.PortListBox.Items.Clear();
            // Index 0 is a placeholder, so list index i maps to ports[i - 1]: selecting index 2
            // picks ports[1].
            this.PortListBox.Items.Add("Please select a device.");
            foreach (MFPortDefinition p in this.ports) {
                this.PortListBox.Items.Add(p.Name);
            }
            this.PortListBox.SelectedIndex = 0;
        }

        private void UpdateConnectionButtons() {
            bool connected = this.connection != null;
            // Connect is enabled only when no session is open, at least one port exists and a real
            // port rather than the placeholder is selected.
            this.ConnectButton.IsEnabled = !connected && this.ports.Any()
                    && this.PortListBox.SelectedIndex > 0;
            this.DisconnectButton.IsEnabled = connected;
            this.PortListBox.IsEnabled = !connected;
        }

        private void UpdateDeviceInfo() {
            if (this.connection != null) {
                // These values are cached so the firmware update can look up a newer image for
                // this device name and solution version after the UI has changed.
                this.currentDevice = this.connection.MFDeviceInfo.HalDeviceName; 
                this.currentCoreVersion = this.connection.MFDeviceInfo.HalBuildVersion;
                this.currentDeviceVersion = this.connection.MFDeviceInfo.SolutionBuildVersion; 

                this.DeviceLabel.Content = this.currentDevice;
                this.NameLabel.Content = this.currentDevice;
                this.CoreVersionLabel.Content =
                        this.currentCoreVersion.ToString();
                this.DeviceVersionLabel.Content =
                        this.currentDeviceVersion.ToString();

                this.CommandsPanel.IsEnabled = true;
                // Items are cleared first so reconnecting does not append a second copy of the
                // assembly list.
                this.AssembliesListView.Items.Clear();
                foreach (MFDevice.IAssemblyInfo info in
                        this.connection.MFDeviceInfo.Assemblies) {
                    this.AssembliesListView.Items.Add(info);
                }
            } else {
                this.currentDevice = null;
                this.currentCoreVersion = null;
                this.currentDeviceVersion = null;

                this.DeviceLabel.Content = "No device.";
                this.NameLabel.Content = "No device.";
                this.CoreVersionLabel.Content = "No device.";
                this.DeviceVersionLabel.Content = "No device.";

                this.CommandsPanel.IsEnabled = false;
                this.AssembliesListView.Items.Clear();
            }
        }

        private void OpenConnection(MFPortDefinition port) {
            // The port is kept so reboot and firmware update can find the same device again after
            // it re-enumerates.
            this.port = port;
            this.connection = this.tool.Connect(port);
            this.connection.Connect(1000, false);
            // Debug text is subscribed only after Connect returns, so a failed connect leaves no
            // handler attached.
            this.connection.OnDebugText += this.OnDebugText;
        }

        /// <summary>
        /// Requires an open connection; the handler is removed before Dispose so no debug text
        /// arrives for a released device.
        /// </summary>
        private void CloseConnection() {
            this.connection.OnDebugText -= this.OnDebugText;
            this.connection.Dispose();
            this.connection = null;
            this.port = null;
        }

        private void OnDebugText(object sender, DebugOutputEventArgs e) {
            // Device events may come from a non-UI thread, so the text is appended through the
            // Dispatcher.
            this.Dispatcher.Invoke(() => this.Print(e.Text));
        }

        private void PortListBox_SelectionChanged(object sender,
                SelectionChangedEventArgs e) {
            this.UpdateConnectionButtons();
        }

        private void ConnectButtonClick(object sender, RoutedEventArgs e) {
            try {
                // The minus one skips the placeholder entry at index 0.
                this.OpenConnection(
                        this.ports[this.PortListBox.SelectedIndex - 1]);
                this.UpdateDeviceInfo();
                this.UpdateConnectionButtons();
                this.StatusLabel.Content = "Connected.";
            } catch (Exception) {
                // If Connect threw after tool.Connect had returned a device, the half-open session
                // is closed so connection is null again.
                if (this.connection != null) {
                    this.CloseConnection();
                }
                this.UpdateDeviceInfo();
                this.StatusLabel.Content = "Connection failed.";
            }
        }

        private void DisconnectButtonClick(object sender, RoutedEventArgs e) {
            this.CloseConnection();
            // The port list is rebuilt only after connection is cleared, because UpdatePortList
            // leaves the list box alone while connected.
            this.UpdatePortList();
            this.UpdateConnectionButtons();
            this.UpdateDeviceInfo();
            this.StatusLabel.Content = "Disconnected.";
        }

        private async void PingButtonClick(object sender, RoutedEventArgs e) {
            this.StatusLabel.Content = "Pinging.";
            // The ping counts as a success only when the device answers as the TinyCLR debug
            // engine.
            bool success = await Task.Run(() => this.connection.Ping()
                    == PingConnectionType.TinyClrDebugEngine);
            this.StatusLabel.Content = success ? "Pinged." : "Failed.";
        }

        private async void RebootButtonClick(object sender,
                RoutedEventArgs e) {
            MFPortDefinition oldPort = this.port;

            // Disabling the whole control blocks other buttons while the device is unavailable.
            this.IsEnabled = false;
            this.StatusLabel.Content = "Rebooting.";

            await Task.Run(() => this.connection.Reboot(false)); 
            this.CloseConnection();

            MFPortDefinition p = null;
            while (p == null) {
                // With connection now null, each pass rebuilds the list box from freshly
                // enumerated ports.
                this.UpdatePortList();
                // The device counts as back when a port matches the old Port, Transport and Name;
                // the list is polled every 100 ms until one appears, and SingleOrDefault throws if
                // more than one matches.
                p = this.ports.SingleOrDefault(x => x.Port == oldPort.Port
                        && x.Transport == oldPort.Transport
                        && x.Name == oldPort.Name);
                await Task.Delay(100);
            }

            this.OpenConnection(p);
            // The plus one accounts for the placeholder at list index 0.
            this.PortListBox.SelectedIndex = this.ports.IndexOf(p) + 1;
            this.UpdateDeviceInfo();

            this.StatusLabel.Content = "Rebooted.";
            this.IsEnabled = true;
        }

        private async void EnterLoaderButtonClick(object sender,
                RoutedEventArgs e) {
            this.IsEnabled = false;
            this.StatusLabel.Content = "Rebooting to loader.";

            // Once the device is in its loader the debug session is closed, and the panel shows no
            // device.
            await this.connection.RebootToBootloaderAsync();
            this.CloseConnection();
            this.UpdateConnectionButtons();
            this.UpdateDeviceInfo();

            this.StatusLabel.Content = "Rebooted to loader.";
            this.IsEnabled = true;
        }

        private async void EraseAppButtonClick(object sender,
                RoutedEventArgs e) {
            this.IsEnabled = false;
            this.StatusLabel.Content = "Erasing.";

            bool success = await Task.Run(() => {
                return this.connection.Erase(EraseOptions.Deployment);
            });

            this.StatusLabel.Content = success ? "Erased." : "Failed.";
            this.IsEnabled = true;
        }

        private async void LoadAppButtonClick(object sender,
                RoutedEventArgs e) {
            var dlg = new OpenFileDialog() {
                CheckFileExists = true,
                Filter = "TinyCLR Apps (*.tca)|*.tca"
            };
            if (dlg.ShowDialog() != true) {
                return;
            }

            this.IsEnabled = false;
            this.StatusLabel.Content = "Loading.";
            uint entry = 0;
            // Fires during Deploy, off the UI thread; value / total is shown as a percentage, so
            // 512 of 2048 displays 25 percent.
            MFDevice.OnProgressHandler progress = (long value, long total,
                    string status) => this.Dispatcher.Invoke(
                    () => this.StatusLabel.Content = string.Format(
                    "Loading app: {0:P0}", value / (double) total));
            this.connection.OnProgress += progress;
            bool success = await Task.Run(() => {
                return this.connection.Deploy(dlg.FileName, null, ref entry);
            });
            // The handler is removed afterwards so later deploys do not stack several progress
            // updaters.
            this.connection.OnProgress -= progress;

            this.StatusLabel.Content = success ? "Loaded." : "Failed.";
            this.IsEnabled = true;
        }

        private async void SaveAppButtonClick(object sender,
                RoutedEventArgs e) {
            var dlg = new SaveFileDialog() {
                Filter = "TinyCLR Apps (*.tca)|*.tca"
            };
            if (dlg.ShowDialog() != true) {
                return;
            }

            this.IsEnabled = false;
            this.StatusLabel.Content = "Saving.";
            MFDevice.OnProgressHandler progress = (long value, long total,
                    string status) => this.Dispatcher.Invoke(
                    () => this.StatusLabel.Content = string.Format(
                    "Saving app: {0:P0}", value / (double) total));
            this.connection.OnProgress += progress;

            // The deployment data is read from the device on a worker thread, then its HexData
            // bytes are written to the chosen file.
            MFApplicationDeployment.MFApplicationDeploymentData data =
                    await Task.Run(() => new MFApplicationDeployment(
                    this.connection).CreateDeploymentData());
            await Task.Run(() => File.WriteAllBytes(dlg.FileName, data.HexData));

            this.connection.OnProgress -= progress;
            this.StatusLabel.Content = "Saved.";
            this.IsEnabled = true;
        }

        private async void ResumeAppButtonClick(object sender,
                RoutedEventArgs e) {
            this.StatusLabel.Content = "Resuming.";
            bool success = await Task.Run(
                    () => this.connection.DbgEngine.ResumeExecution());
            this.StatusLabel.Content = success ? "Resumed." : "Failed.";
        }

        private async void PauseAppButtonClick(object sender, RoutedEventArgs e) {
            this.StatusLabel.Content = "Pausing.";
            bool success = await Task.Run(
                    () => this.connection.DbgEngine.PauseExecution());
            this.StatusLabel.Content = success ? "Paused." : "Failed.";
        }

        private void ClearDebugTextButtonClick(object sender,
                RoutedEventArgs e) {
            this.DebugTextBox.Clear();
        }

        private async void UpdateFirmwareButtonClick(object sender,
                RoutedEventArgs e) {
            MFPortDefinition oldPort = this.port;

            this.IsEnabled = false;
            this.StatusLabel.Content = "Checking for update.";

            // A null result means the store has nothing newer for this device name and version.
            LoadResult result = await this.store.FindNewerAsync(
                    this.currentDevice, this.currentDeviceVersion);
            if (result == null) {
                this.StatusLabel.Content = "No update found.";
                this.IsEnabled = true;
                return;
            }
            // The hash is checked before rebooting, so a bad download leaves the device running as
            // it was.
            if (!result.VerifyHash()) {
                this.StatusLabel.Content = "The firmware file is corrupt.";
                this.IsEnabled = true;
                return;
            }

            this.StatusLabel.Content = "Rebooting.";

            // Bootloader ports present before the reboot are recorded, so a port that appears
            // afterwards can be identified as the loader.
            List<string> initialPorts = Bootloader.SerialInterface
                    .FindAvailableDevices();
            bool isSerial = this.port.Transport == TransportType.Serial;
            string debugSerial = this.port.Name;

            await this.connection.RebootToBootloaderAsync();
            CloseConnection();

            string loaderPort = null;
            // Polls every 500 ms. Exactly one new port is taken as the loader, and continue then
            // exits through the loop condition. With none new and the debug port not usable,
            // polling goes on.
            while (loaderPort == null) {
                await Task.Delay(500);
                List<string> newPorts =
                        Bootloader.SerialInterface.FindAvailableDevices();
                List<string> diff =
                        newPorts.Except(initialPorts).ToList();

                if (diff.Count == 1) {
                    loaderPort = diff.First();
                    continue;
                }
                
                // A serial device may bring its loader up on the same port name it used for
                // debugging; this passes on the first poll whenever that name was already listed.
                if (isSerial && newPorts.Contains(debugSerial)) {
                    loaderPort = debugSerial;
                    break;
                }

                // More than one new port makes the loader ambiguous, so the update is abandoned
                // and the UI is reset without reconnecting.
                if (diff.Count > 1) {
                    this.UpdatePortList();
                    this.UpdateConnectionButtons();
                    this.UpdateDeviceInfo();
                    this.StatusLabel.Content = "Too many ports found.";
                    this.IsEnabled = true;
                    return;
                }
            }

            Bootloader.SerialInterface loader = new
                    Bootloader.SerialInterface(loaderPort);
            loader.Connect();
            // The link speed is raised before the transfer.
            loader.IncreaseSpeed();

            this.StatusLabel.Content = "Starting upload.";
            // Progress is BytesSent over sent plus remaining, so 300 sent with 700 remaining shows
            // 30 percent.
            Bootloader.SerialInterface.UploadProgressHandler progress = (object s,
                    Bootloader.SerialInterface.UploadProgressEventArgs ee) =>
                    this.Dispatcher.Invoke(() => this.StatusLabel.Content =
                    string.Format("File uploading: {0:P0}", ee.BytesSent /
                    (double) (ee.BytesSent + ee.BytesRemaining)));
            loader.OnUploadProgress += progress;
            bool uploaded = false;
            switch (await Task.Run(() => loader.Upload(result.Data,
                    result.Format))) {
                case Bootloader.SerialInterface.UploadResult.Success:
                    this.StatusLabel.Content = "Upload complete.";
                    uploaded = true;
                    break;
                case Bootloader.SerialInterface.UploadResult.TransferError:
                    this.StatusLabel.Content =
                            "There was an error during the upload.";
                    break;
                case Bootloader.SerialInterface.UploadResult.CrcError:
                    this.StatusLabel.Content =
                            "The uploaded file is corrupt.";
                    break;
                default:
                    // Any upload result not handled above is treated as a programming error and
                    // throws.
                    throw new InvalidOperationException();
            }
            loader.OnUploadProgress -= progress;

            // The loader is told to run the firmware whether or not the upload succeeded, then the
            // serial link is released.
            loader.RunFirmware();
            loader.Disconnect();
            // After a failed upload the UI is refreshed and re-enabled with no session reopened,
            // leaving the error text in StatusLabel.
            if (!uploaded) {
                this.UpdatePortList();
                this.UpdateConnectionButtons();
                this.UpdateDeviceInfo();
                this.IsEnabled = true;
                return;
            }

            MFPortDefinition p = null;
            // After success the old debug port is polled for every 100 ms, matching the reconnect
            // in RebootButtonClick, and the session is reopened on it.
            while (p == null) {
                this.UpdatePortList();
                p = this.ports.SingleOrDefault(x => x.Port == oldPort.Port
                        && x.Transport == oldPort.Transport
                        && x.Name == oldPort.Name);
                await Task.Delay(100);
            }

            this.OpenConnection(p);
            // The plus one again skips the placeholder so the list shows the reconnected port.
            this.PortListBox.SelectedIndex = this.ports.IndexOf(p) + 1;
            this.UpdateDeviceInfo();

            this.IsEnabled = true;
        }
    }
}
