/*
 * Drives a WPF desktop tool that finds attached devices, opens one DeviceConnection at a time, and
 * runs device operations on it: ping, reboot, pause and resume, deployment map and configuration
 * views, erasing, firmware updates, and loading or saving encrypted application files. The
 * ConnectionManager is built off the UI thread when the window loads. Its device-list events, like
 * the connection's debug-text and progress events, go back through the Dispatcher before they
 * touch controls. The fields port, connection and ports are shared state: PortListBox shows a
 * placeholder at index 0, so list index i stands for ports[i - 1], and the list is rebuilt only
 * while no connection is open. Long operations disable the whole window and run the blocking
 * connection call in Task.Run. They then close or reopen the connection and refresh buttons and
 * labels through UpdateConnectionButtons and UpdateDeviceInfo.
 */
using MideVioronics.Bootloader.Interface;
using static MideVioronics.TinyCLR.Config.ConfigHelpers;
using MideVioronics.TinyCLR.Debugger.WireProtocol.Commands;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;

namespace MideVioronics.TinyCLR.Config
{
    public partial class MainWindow : Window

    {

        /// <summary>
        /// Status label colours shared by every operation: green for success, red for failure,
        /// black while work is in progress.
        /// </summary>
        private static Brush successColor = Brushes.Green;
        private static Brush failedColor = Brushes.Red;
        private static Brush defaultColor = Brushes.Black;

        FirmwareStore store;

        /// <summary>
        /// Name of the port the open connection uses; it is null whenever connection is null, and
        /// Reboot uses it to find the same device again.
        /// </summary>
        string port;
        DeviceConnection connection;
        ConnectionManager connectionManager;
        /// <summary>
        /// Last port list from the ConnectionManager, kept current even while connected; entry i
        /// appears in PortListBox at index i + 1 because of the placeholder item.
        /// </summary>
        List<string> ports;

        /// <summary>
        /// Application key words, filled from KeyTextBox by ToKey32 or by the random key generator.
        /// </summary>
        uint[] applicationKey;
        uint applicationVersion;

        /// <summary>
        /// Key words for the Xtea instance that decrypts firmware file headers in
        /// FwBrowseButtonClick.
        /// </summary>
        const uint FW_UPLOAD_HEADER_K1 = 399344846u;
        const uint FW_UPLOAD_HEADER_K2 = 605897715u;
        const uint FW_UPLOAD_HEADER_K3 = 831303620u;
        const uint FW_UPLOAD_HEADER_K4 = 1228281510u;

        /// <summary>
        /// Key words used to decrypt application file headers on browse and passed as the upload
        /// key to AuthenticateApplication and SaveApp, so loading and saving use the same values.
        /// </summary>
        const uint APP_UPLOAD_HEADER_K1 = 534619492u;
        const uint APP_UPLOAD_HEADER_K2 = 738538580u;
        const uint APP_UPLOAD_HEADER_K3 = 996434631u;
        const uint APP_UPLOAD_HEADER_K4 = 1234564707u;

        /// <summary>
        /// Passed unchanged to AuthenticateApplication and SaveApp alongside the upload and
        /// application keys.
        /// </summary>
        private uint MagicNumber { get { return 697384415u; } }

        public MainWindow()
        {
            InitializeComponent();
            ApplyTextScale();

            this.store = new FirmwareStore();
            this.ports = new List<string>();

            //set the Version label content to the Version of the Config
            VersionLabel.Content = this.GetType().Assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>().InformationalVersion ?? "";
            VersionLabel.Visibility = Visibility.Hidden;

            KeyTextBox.Text = Text.Text_RequireAction_InputKey;

            ResizeMode = ResizeMode.CanResizeWithGrip;

            // The port list is populated on a background thread in MainWindow_Loaded. Keep the
            // window responsive until that finishes so a slow or stalled USB enumeration can't
            // hang the UI before it is ever shown.
            PortListBox.Items.Clear();
            PortListBox.Items.Add("Loading devices...");
            PortListBox.SelectedIndex = 0;
            PortListBox.IsEnabled = false;
            ConnectButton.IsEnabled = false;
            AppGroupBox.IsEnabled = false;
            FirmwareGroupBox.IsEnabled = false;
            AssembliesMenu.IsEnabled = false;
            EraseMenu.IsEnabled = false;
            UtilitiesMenu.IsEnabled = false;
            StatusLabel.Foreground = defaultColor;
            StatusLabel.Content = "Loading device list (please wait)...";
            StatusProgressBar.IsIndeterminate = true;
            StatusProgressBar.Visibility = Visibility.Visible;

            this.Loaded += MainWindow_Loaded;
        }

        private async void MainWindow_Loaded(object sender, RoutedEventArgs e)
        {
            // Unsubscribed at once so the setup below runs a single time even if Loaded is raised
            // again.
            this.Loaded -= MainWindow_Loaded;

            // Both the manager's construction and the first GetPorts call run on the thread pool;
            // the tuple returns them together so the UI thread touches neither until the await
            // resumes.
            var init = await Task.Run(() =>
            {
                var manager = new ConnectionManager(null);
                return (Manager: manager, Ports: manager.GetPorts());
            });

            connectionManager = init.Manager;

            // The handler is wired only once the manager exists, and Dispatcher.Invoke blocks the
            // raising thread until HandleDeviceListUpdate has run on the UI thread.
            connectionManager.DeviceListUpdated += (object s, EventArgs ev) =>
            {
                this.Dispatcher.Invoke(new Action(() => HandleDeviceListUpdate()));
            };

            // Reverses the disabling done in the constructor; group boxes and menus stay off until
            // UpdateDeviceInfo sees a connection.
            PortListBox.IsEnabled = true;
            ApplyPortList(init.Ports);
            UpdateConnectionButtons();
            UpdateDeviceInfo();
            StatusProgressBar.IsIndeterminate = false;
            StatusProgressBar.Visibility = Visibility.Hidden;
            StatusLabel.Foreground = defaultColor;
            StatusLabel.Content = init.Ports.Count == 0 ? "No devices found. Plug in a device and it will appear here." : "Ready.";
        }

        /// <summary>
        /// Appends without adding a newline, so callers put their own line breaks at the start of
        /// each chunk.
        /// </summary>
        private void Print(string str)
        {
            DebugTextBox.AppendText(str);
            DebugTextBox.ScrollToEnd();
        }

        /// <summary>
        /// Queries the manager directly, unlike HandleDeviceListUpdate, which uses the manager's
        /// cached list.
        /// </summary>
        private void UpdatePortList()
        {
            ApplyPortList(connectionManager.GetPorts());
        }

        private void ApplyPortList(List<string> portList)
        {
            // ports is updated before the early return, so index lookups stay current even while
            // the visible list is frozen during a connection.
            ports = portList;

            // Don't disturb the connection management UI while a device is connected.
            if (connection != null) return;

            PortListBox.Items.Clear();
            // This placeholder sits at index 0, which is why selections are shifted by one
            // elsewhere and SelectedIndex 0 means no device.
            PortListBox.Items.Add("Select a device.");
            foreach (var p in ports)
            {
                PortListBox.Items.Add(p);
            }
            PortListBox.SelectedIndex = 0;
        }

        private void HandleDeviceListUpdate()
        {
            var newPorts = connectionManager.GetCachedPorts();

            // Acts only while the window is enabled; reboots, erases and updates disable the
            // window and close the connection themselves. Example: connected to A, and the list
            // becomes [B] while idle: the connection is closed, the list rebuilt, and the status
            // turns red.
            if (IsEnabled && connection != null && port != null && !newPorts.Contains(port))
            {
                CloseConnection();
                ApplyPortList(newPorts);
                UpdateConnectionButtons();
                UpdateDeviceInfo();
                StatusLabel.Foreground = failedColor;
                StatusLabel.Content = "Device disconnected.";
            }
            else
            {
                ApplyPortList(newPorts);
            }
        }

        private void UpdateConnectionButtons()
        {
            bool isConnected = connection != null;
            // A real device counts as selected only when SelectedIndex is above the placeholder's
            // 0; -1, meaning no selection, also fails the test.
            bool deviceSelected = ports.Any() && PortListBox.SelectedIndex > 0;

            if (isConnected && deviceSelected)
            {
                ConnectButton.Content = "Disconnect";
            }
            else
            {
                ConnectButton.Content = "Connect";
            }

            // The list is locked while connected, so the selection cannot drift away from the open
            // port.
            PortListBox.IsEnabled = !isConnected;
            ConnectButton.IsEnabled = ports.Any() && PortListBox.SelectedIndex > 0;
        }

        private void UpdateDeviceInfo()
        {
            // Loader mode leaves the assemblies, utilities and app-save controls off but still
            // allows app and firmware loading; firmware mode enables everything.
            if (connection != null)
            {
                DeviceVersionLabel.Content = connection.DeviceVersion;
                DeviceModeLabel.Content = connection.IsLoader ? "Loader" : "Firmware";

                AssembliesMenu.IsEnabled = !connection.IsLoader;
                EraseMenu.IsEnabled = !connection.IsLoader;
                UtilitiesMenu.IsEnabled = !connection.IsLoader;

                AppGroupBox.IsEnabled = true;
                FirmwareGroupBox.IsEnabled = true;

                // This later assignment wins over the one above, so the Erase menu is reachable in
                // loader mode too, with only Erase All enabled inside it.
                EraseMenu.IsEnabled = true;
                EraseAllMenu.IsEnabled = true;
                EraseAppMenu.IsEnabled = !connection.IsLoader;

                AppUpdateBrowseButton.IsEnabled = true;
                AppUpdateFilePath.IsEnabled = true;
                LoadAppButton.IsEnabled = true;
                KeyButton.IsEnabled = true;
                KeyTextBox.IsEnabled = true;

                AppSaveFilePath.IsEnabled = !connection.IsLoader;
                AppSaveBrowseButton.IsEnabled = !connection.IsLoader;
                SaveAppButton.IsEnabled = !connection.IsLoader;
            }
            else
            {
                DeviceVersionLabel.Content = "No device.";
                DeviceModeLabel.Content = "No device.";

                AssembliesMenu.IsEnabled = false;
                EraseMenu.IsEnabled = false;
                UtilitiesMenu.IsEnabled = false;

                AppGroupBox.IsEnabled = false;
                FirmwareGroupBox.IsEnabled = false;

                EraseMenu.IsEnabled = false;
            }
        }

        /// <summary>
        /// Connect may return null; the fields are set either way, so callers test connection
        /// afterwards rather than relying on an exception.
        /// </summary>
        private void OpenConnection(string port)
        {
            this.port = port;
            this.connection = connectionManager.Connect(port);

            if (connection != null)
            {
                // Debug text is subscribed only for a live connection and removed again in
                // CloseConnection.
                connection.DebugTextReceived += OnDebugText;
            }
        }

        private void CloseConnection()
        {
            // Unsubscribes before Dispose so no debug text arrives from a connection being torn
            // down; with no connection the call just clears both fields.
            if (connection != null)
            {
                connection.DebugTextReceived -= OnDebugText;
                connection.Dispose();
            }

            connection = null;
            port = null;
        }

        private void OnDebugText(object sender, string e)
        {
            // Invoke runs Print on the UI thread, where DebugTextBox can be changed, and blocks
            // the caller until the text is appended.
            this.Dispatcher.Invoke(new Action(() => Print(e)));
        }

        private void PortListBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            UpdateConnectionButtons();
        }

        /// <summary>
        /// Connects to ports[portSelectIndex - 1] or disconnects, depending on the button caption;
        /// the index is a PortListBox index, so the placeholder's 0 must not be passed. Example:
        /// with items placeholder, COM3 and COM5, index 2 opens ports[1], COM5.
        /// </summary>
        private async void DoConnect(object sender, RoutedEventArgs e, int portSelectIndex)
        {
            bool connected = false;

            try
            {
                // The window stays disabled for the whole attempt and is re-enabled in finally,
                // even when an exception escapes.
                this.IsEnabled = false;
                StatusLabel.Foreground = defaultColor;
                StatusLabel.Content = ConnectButton.Content == "Connect" ? "Connecting..." : "Disconnecting...";

                // RefreshUI and the short delay give the dispatcher a turn to render the status
                // text before the blocking Connect below.
                await Task.Run(() => RefreshUI());
                await Task.Delay(100);

                // The caption set by UpdateConnectionButtons decides the action: "Connect" opens a
                // connection, anything else disconnects.
                if ((string)ConnectButton.Content == "Connect")
                {
                    try
                    {
                        OpenConnection(this.ports[portSelectIndex - 1]);

                        if (connection == null)
                        {
                            StatusLabel.Foreground = failedColor;
                            StatusLabel.Content = "Connection failed.";
                        }
                        else
                        {
                            UpdateDeviceInfo();
                            UpdateConnectionButtons();
                            StatusLabel.Foreground = successColor;
                            StatusLabel.Content = "Connected.";

                            connected = true;
                        }
                    }
                    catch (Exception)
                    {
                        StatusLabel.Foreground = failedColor;
                        StatusLabel.Content = "Connection failed.";
                    }
                }
                else
                {
                    DisconnectButtonClick(sender, e);
                }
            }
            catch (Exception ex)
            {
                StatusLabel.Foreground = failedColor;
                StatusLabel.Content = "Connection failed.";
                MessageBox.Show(ex.Message, Text.Text_Caption_Error, MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                this.IsEnabled = true;
            }

            // Runs after the window is re-enabled and only for a new connection. A DeviceVersion
            // that contains any entry of Text_CompatibleversionList as a substring counts as
            // supported; a mismatch only warns and keeps the connection open.
            if (connected)
            {
                bool supportedVersion = false;

                foreach (var t in Text.Text_CompatibleversionList)
                {
                    if (connection.DeviceVersion.IndexOf(t) >= 0)
                    {
                        supportedVersion = true;
                        break;
                    }
                }

                if (!supportedVersion)
                {
                    MessageBox.Show(Text.Text_VersionMismatch, Text.Text_Caption_Warning, MessageBoxButton.OK, MessageBoxImage.Warning);
                }
            }
        }

        /// <summary>
        /// Passes the current list index; LoadAppButtonClick instead passes the index it found for
        /// a newly appeared port.
        /// </summary>
        private async void ConnectButtonClick(object sender, RoutedEventArgs e)
        {
            DoConnect(sender, e, PortListBox.SelectedIndex);
        }

        /// <summary>
        /// Also called from DoConnect and after a configuration change that needs a reboot; it
        /// rebuilds the port list, which ApplyPortList allows once connection is null.
        /// </summary>
        private void DisconnectButtonClick(object sender, RoutedEventArgs e)
        {
            CloseConnection();
            this.UpdatePortList();
            UpdateConnectionButtons();
            UpdateDeviceInfo();

            StatusLabel.Foreground = successColor;
            StatusLabel.Content = "Disconnected.";
        }

        private async void PingButtonClick(object sender, RoutedEventArgs e)
        {
            StatusLabel.Foreground = defaultColor;
            StatusLabel.Content = "Pinging...";
            // Ping blocks, so it runs on the thread pool while the window stays enabled.
            bool success = await Task.Run(() => connection.Ping());
            StatusLabel.Foreground = success ? successColor : failedColor;
            StatusLabel.Content = success ? "Ping successful." : "Operation failed.";
        }

        private async void RebootButtonClick(object sender, RoutedEventArgs e)
        {
            this.IsEnabled = false;
            StatusLabel.Foreground = defaultColor;
            StatusLabel.Content = "Rebooting...";

            // Reboot closes and reopens the connection, so the window stays disabled until the
            // port is back.
            await Reboot();

            StatusLabel.Foreground = successColor;
            StatusLabel.Content = "Reboot completed.";

            this.IsEnabled = true;
        }

        private async void DeploymentMapButtonClick(object sender, RoutedEventArgs e)
        {
            // A null map prints only the heading and the trailing newline.
            var map = connection.GetDeploymentMap();

            Print("\nDeployment Map:");
            if (map != null)
            {
                // Regions are numbered from 1, and address, sector size and sector count print as
                // eight uppercase hex digits; for example, a sector size of 4096 prints as
                // 0x00001000.
                for (int i = 0; i < map.Length; i++)
                {
                    var str = "\nRegion " + (i + 1).ToString() + ":";
                    str += "\n\t- Start Address: 0x" + map[i].Address.ToString("X8");
                    str += "\n\t- Sector Size  : 0x" + map[i].SectorSize.ToString("X8");
                    str += "\n\t- Sector Count : 0x" + map[i].SectorCount.ToString("X8");
                    str += "\n\t- Secured      : " + (map[i].IsSecured ? "Yes" : "No");
                    Print(str);
                }
            }
            Print("\n");
        }

        private async void DeviceConfigurationButtonClick(object sender, RoutedEventArgs e)
        {
            var deviceName = string.Empty;
            // The device name comes back through the ref parameter, which starts as an empty
            // string.
            var deviceconfig = connection.GetDeviceConfiguration(ref deviceName);

            DeviceConfigurationWindow window = new DeviceConfigurationWindow(connection, deviceconfig, deviceName) { ResizeMode = ResizeMode.CanResizeWithGrip };
            // The app is paused while the configuration dialog is open. It is resumed afterwards
            // unless the dialog reports that a reboot is needed; in that case the device is
            // rebooted and the UI disconnects instead.
            connection.PauseApp();
            window.ShowDialog();
            if (window.NeedReboot())
            {
                connection.Reboot(true);
                DisconnectButtonClick(sender, e);
            }
            else
            {
                connection.ResumeApp();
            }
        }

        private async void ViewAssemblyButtonClick(object sender, RoutedEventArgs e)
        {
            // The connection's assemblies are listed in a modal viewer; an empty list shows an
            // information message instead of an empty window.
            AssembliesViewer window = new AssembliesViewer { ResizeMode = ResizeMode.CanResizeWithGrip };

            window.AssembliesListView.Items.Clear();

            foreach (var item in connection.GetAssemblies())
            {
                window.AssembliesListView.Items.Add(item);
            }

            if (window.AssembliesListView.Items == null || window.AssembliesListView.Items.Count == 0)
            {
                MessageBox.Show(Text.Text_Information_NoAssembly, Text.Text_Caption_Title, MessageBoxButton.OK, MessageBoxImage.Information);
            }
            else
            {
                window.ShowDialog();
            }
        }

        private void ApplyTextScale()
        {
            // Passes UiScale the base window size, minimum widths for the action buttons, fixed
            // widths for browse buttons and the version box, and the debug box height.
            UiScale.ApplyWindowSize(this, 520.0, 660.0, 520.0, 560.0);
            UiScale.ApplyMinWidth(ConnectButton, 120.0);
            UiScale.ApplyMinWidth(UpdateFirmwareFileButton, 130.0);
            UiScale.ApplyMinWidth(KeyButton, 130.0);
            UiScale.ApplyMinWidth(LoadAppButton, 130.0);
            UiScale.ApplyMinWidth(SaveAppButton, 130.0);
            UiScale.ApplyMinWidth(ClearDebugTextButton, 120.0);

            UiScale.ApplyWidth(FwBrowseButton, 42.0);
            UiScale.ApplyWidth(AppUpdateBrowseButton, 42.0);
            UiScale.ApplyWidth(AppSaveBrowseButton, 42.0);
            UiScale.ApplyWidth(AppVersionTextBox, 90.0);
            UiScale.ApplyHeight(DebugTextBox, 200.0);
        }

        /// <summary>
        /// Reboots the device, then waits for a port with the same name to reappear and reconnects
        /// to it. The caller must have an open connection. Polling runs every 100 ms with no time
        /// limit.
        /// </summary>
        private async Task Reboot(bool coldBoot = false)
        {
            var oldPort = this.port;

            await Task.Run(() => connection.Reboot(coldBoot));

            // Closing first lets each UpdatePortList call in the poll rebuild PortListBox; the old
            // connection object is disposed rather than reused.
            CloseConnection();


            string newPort = null;
            while (newPort == null)
            {
                await Task.Delay(100);
                this.UpdatePortList();
                // SingleOrDefault gives null until the old port name is listed again.
                newPort = ports.SingleOrDefault(p => p == oldPort);
            }

            OpenConnection(newPort);

            // Once reboot, the app does not shown on device tree at the beginning. 
            // This will let port list not select the item even though connected. 
            // It is only for UI and it does not care.
            PortListBox.SelectedIndex = ports.IndexOf(newPort) + 1;

            // Re-reads version and mode from the new connection object.
            UpdateDeviceInfo();
        }

        private async void EraseAppButtonClick(object sender, RoutedEventArgs e)
        {
            // Nothing changes unless the user confirms.
            if (MessageBox.Show(Text.Text_Question_Erase, Text.Text_Caption_ApplicationErase, MessageBoxButton.YesNo, MessageBoxImage.Warning) == MessageBoxResult.Yes)
            {
                this.IsEnabled = false;
                StatusLabel.Foreground = defaultColor;
                StatusLabel.Content = "Erasing...";

                // The progress handler is attached only around the erase call and removed before
                // Reboot replaces this connection object.
                connection.ProgressUpdated += EraseAppProgressUpdated;
                bool valid = await Task.Run(() => connection.EraseApp());
                connection.ProgressUpdated -= EraseAppProgressUpdated;

                // Reboot runs whether or not the erase succeeded; the status afterwards reflects
                // only EraseApp's result.
                await Reboot();

                StatusLabel.Foreground = valid ? successColor : failedColor;
                StatusLabel.Content = valid ? "Erase completed." : "Operation failed.";
                this.IsEnabled = true;

                StatusProgressBar.Visibility = Visibility.Hidden;
            }
        }

        private async void EraseAllButtonClick(object sender, RoutedEventArgs e)
        {// erase
            // The window is disabled before the confirmation box. Declining still reaches the
            // status update below, which then shows "Operation failed." because erased stays
            // false.
            this.IsEnabled = false;
            StatusLabel.Foreground = defaultColor;
            StatusLabel.Content = "Connecting...";

            bool erased = false;
            await Task.Run(() => RefreshUI());
            await Task.Delay(100);

            if (MessageBox.Show(Text.Text_Question_EraseAll, Text.Text_Caption_ApplicationErase, MessageBoxButton.YesNo, MessageBoxImage.Warning) == MessageBoxResult.Yes)
            {

                connection.ProgressUpdated += EraseAllProgressUpdated;

                try
                {
                    // Any exception from EraseAll is swallowed and leaves erased false.
                    erased = await Task.Run(() => connection.EraseAll());
                }
                catch (Exception)
                {
                }
                connection.ProgressUpdated -= EraseAllProgressUpdated;

                // After Erase All the connection is dropped rather than reopened, and the port
                // list is rebuilt so the user can pick the device again.
                CloseConnection();

                this.UpdatePortList();
                UpdateConnectionButtons();
                UpdateDeviceInfo();

            }

            StatusLabel.Foreground = erased ? successColor : failedColor;
            StatusLabel.Content = erased ? Text.Text_Information_EraseAllCompleted : "Operation failed.";
            this.IsEnabled = true;
        }

        /// <summary>
        /// In loader mode, a firmware file is written first, and the device's new port is found and
        /// connected before the application is deployed. In firmware mode, the app is deployed
        /// directly after the user confirms. Key and file checks come after the firmware step.
        /// </summary>
        private async void LoadAppButtonClick(object sender, RoutedEventArgs e)
        {
            // Seconds allowed for each of the two waits below: for the new port to appear and for
            // the connection to open.
            int timeout = 5; // 5 seconds
            bool needReboot = false;
            if (connection.IsLoader)
            {
                if (FwUpdateFilePath.Text == null || FwUpdateFilePath.Text.Length == 0 || !File.Exists(FwUpdateFilePath.Text))
                {
                    MessageBox.Show(Text.Text_Invalid_Firmware_FilePath, Text.Text_Caption_Error, MessageBoxButton.OK, MessageBoxImage.Error);
                    return;
                }
                else
                {

                    // Port snapshot taken before the firmware update; afterwards the device is
                    // recognised as the single port missing from this snapshot.
                    var currentPort = connectionManager.GetPorts();

                    // UpdateFirmwareFileButtonClick is async void and cannot be awaited. It
                    // disables the window before its first await, so a window still enabled means
                    // the update was declined. The loop below waits for it to re-enable it.
                    UpdateFirmwareFileButtonClick(sender, e);
                    if (this.IsEnabled)
                    {
                        return;
                    }

                    // Polls until UpdateFirmwareFileButtonClick re-enables the window, which it
                    // does once the update ends, whether it failed or not.
                    while (!this.IsEnabled)
                    {
                        await Task.Run(() => RefreshUI());
                        await Task.Delay(100);
                    }

                    var startTime = DateTime.Now;
                    int idx = 0;
                    bool found = false;
                    List<string> newPorts;
                    do
                    {
                        await Task.Run(() => RefreshUI());
                        await Task.Delay(100);

                        idx = 0;
                        found = false;
                        // Exactly one new port must appear; zero or several keep the loop waiting
                        // until the timeout.
                        newPorts = connectionManager.GetPorts().Except(currentPort).ToList();

                        if (newPorts.Count == 1)
                        {
                            var newPort = newPorts.First();

                            // DoConnect expects a PortListBox index, and the placeholder at 0
                            // means a real port gives idx of at least 1. Example: items
                            // placeholder, COM3 and COM7, with COM7 new, give idx 2, and DoConnect
                            // opens ports[1].
                            foreach (var d in this.PortListBox.Items)
                            {
                                if (d.ToString() == newPort)
                                {
                                    found = true;
                                    break;
                                }
                                idx++;
                            }
                        }

                        if (found)
                        {
                            break;
                        }

                        // If no match appears within timeout seconds of startTime, a transfer
                        // error is shown and nothing is deployed.
                        var diff = (DateTime.Now - startTime);
                        if (diff.TotalSeconds > timeout)
                        {
                            MessageBox.Show(Text.Text_FirmwareUpdate_TransferError, Text.Text_Caption_Error, MessageBoxButton.OK, MessageBoxImage.Error);
                            return;
                        }

                    } while (newPorts.Count != 1 || !found || idx < 1);

                    // DoConnect is async void, so its completion is detected by polling for a
                    // non-null connection below, with the same limit.
                    DoConnect(sender, e, idx);

                    startTime = DateTime.Now;
                    while (this.connection == null)
                    {
                        await Task.Run(() => RefreshUI());
                        await Task.Delay(100);

                        var diff = (DateTime.Now - startTime);
                        if (diff.TotalSeconds > timeout)
                        {
                            MessageBox.Show(Text.Text_FirmwareUpdate_TransferError, Text.Text_Caption_Error, MessageBoxButton.OK, MessageBoxImage.Error);
                            return;
                        }
                    }

                    // Restores the list selection to the connected port; needReboot makes the
                    // deploy question below count as answered Yes.
                    this.PortListBox.SelectedIndex = idx;
                    needReboot = true;
                }
            }

            // A blank or invalid key replaces the box text with a prompt and returns before
            // anything is sent.
            if (KeyTextBox.Text == null || KeyTextBox.Text.Length == 0 || !ValidateKey(KeyTextBox.Text))
            {
                MessageBox.Show(Text.Text_Invalid_Key, Text.Text_Caption_Error, MessageBoxButton.OK, MessageBoxImage.Error);
                KeyTextBox.Text = Text.Text_RequireAction_InputKeyDecryption;
                return;
            }
            if (AppUpdateFilePath.Text == null || AppUpdateFilePath.Text.Length == 0 || !File.Exists(AppUpdateFilePath.Text))
            {
                MessageBox.Show(Text.Text_Invalid_FilePath, Text.Text_Caption_Error, MessageBoxButton.OK, MessageBoxImage.Error);
                AppUpdateFilePath.Text = Text.Text_RequireAction_InputFileDeployApp;
                return;
            }
            var filename = AppUpdateFilePath.Text;
            applicationKey = ToKey32(KeyTextBox.Text);

            var uploadkey = new uint[] { APP_UPLOAD_HEADER_K1, APP_UPLOAD_HEADER_K2, APP_UPLOAD_HEADER_K3, APP_UPLOAD_HEADER_K4 };
            try
            {
                uint version;
                // Returns the buffer to load and, through version, the application version; a null
                // buffer is reported as a bad format or key.
                var buffer = connection.AuthenticateApplication(filename, MagicNumber, uploadkey, applicationKey, out version);
                if (buffer != null)
                {
                    string verStr = IntegerToVersion(version).ToString();
                    if ((needReboot ? MessageBoxResult.Yes : MessageBox.Show(Text.Text_Question_Deploy + " " + verStr + "?", Text.Text_Caption_ApplicationUpdate, MessageBoxButton.YesNo, MessageBoxImage.Question)) == MessageBoxResult.Yes)
                    {
                        var map = connection.GetDeploymentMap();

                        if (map == null)
                        {
                            MessageBox.Show(Text.Text_Invalid_FilePath, Text.Text_Caption_Error, MessageBoxButton.OK, MessageBoxImage.Error);
                            return;
                        }
                        // Total flash is the sum of SectorSize × SectorCount over all regions,
                        // added sector by sector. Example: 8 sectors of 0x4000 plus 2 of 0x20000
                        // give 0x60000 bytes, so a 0x70000-byte buffer is refused.
                        uint flashAvailable = 0;
                        for (int i = 0; i < map.Length; ++i)
                        {
                            for (int x = 0; x < (int)map[i].SectorCount; ++x)
                            {
                                flashAvailable += map[i].SectorSize;
                            }
                        }
                        if (flashAvailable < buffer.Length)
                        {
                            MessageBox.Show(Text.Text_ApplicationUpdate_FileTooLarge, Text.Text_Caption_Error, MessageBoxButton.OK, MessageBoxImage.Error);
                            return;
                        }

                        this.IsEnabled = false;
                        StatusLabel.Foreground = defaultColor;
                        StatusLabel.Content = "Loading.";

                        // Progress is reported only during LoadApp; the handler is removed before
                        // Reboot replaces the connection.
                        connection.ProgressUpdated += LoadAppProgressUpdated;
                        bool valid = await Task.Run(() => connection.LoadApp(buffer));

                        connection.ProgressUpdated -= LoadAppProgressUpdated;

                        // A cold reboot follows the load whether or not it succeeded, and
                        // reconnects through Reboot's port poll.
                        await Reboot(true);

                        // Close transfer text
                        ProgressBarUpdate(100, 100, "", false);

                        StatusLabel.Foreground = valid ? successColor : failedColor;
                        StatusLabel.Content = valid ? "Application v" + verStr + " loaded." : "Operation failed.";
                        this.IsEnabled = true;
                    }
                }
                else
                {
                    MessageBox.Show(Text.Text_Invalid_FileFormatOrKey, Text.Text_Caption_Error, MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
            catch (Exception ex)
            {
                // connection can be null here if the failure came during Reboot, which clears it
                // before reconnecting.
                if (connection != null)
                {
                    connection.ProgressUpdated -= LoadAppProgressUpdated;
                }
                StatusProgressBar.Visibility = Visibility.Hidden;
                this.IsEnabled = true;
                MessageBox.Show(ex.ToString(), Text.Text_Caption_Error, MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private async void AppSaveButtonClick(object sender, RoutedEventArgs e)
        {
            // Unlike LoadAppButtonClick, there is no length test here; an empty key is left to
            // ValidateKey.
            if (KeyTextBox.Text == null || !ValidateKey(KeyTextBox.Text))
            {
                MessageBox.Show(Text.Text_Invalid_Key, Text.Text_Caption_Error, MessageBoxButton.OK, MessageBoxImage.Error);
                KeyTextBox.Text = Text.Text_RequireAction_InputKeyEncryption;
                return;
            }

            // Any path containing ".tca" anywhere passes, because the test uses IndexOf rather
            // than the extension.
            if (AppSaveFilePath.Text == null || AppSaveFilePath.Text.Length == 0 || AppSaveFilePath.Text.IndexOf(".tca") < 0)
            {
                MessageBox.Show(Text.Text_Invalid_FilePath, Text.Text_Caption_Error, MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }

            if (AppVersionTextBox.Text == null || AppVersionTextBox.Text.Length == 0)
            {
                MessageBox.Show(Text.Text_Invalid_Version, Text.Text_Caption_Error, MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }

            try
            {
                // Any exception from VersionStringToInteger is treated as an invalid version.
                applicationVersion = VersionStringToInteger(AppVersionTextBox.Text);
            }
            catch
            {
                MessageBox.Show(Text.Text_Invalid_Version, Text.Text_Caption_Error, MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }

            applicationKey = ToKey32(KeyTextBox.Text);

            if (applicationKey == null)
            {
                MessageBox.Show(Text.Text_Invalid_Key, Text.Text_Caption_Error, MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }

            try
            {
                this.IsEnabled = false;
                StatusLabel.Foreground = defaultColor;
                StatusLabel.Content = "Saving...";

                connection.ProgressUpdated += SaveAppProgressUpdated;

                var filename = AppSaveFilePath.Text;
                var uploadkey = new uint[] { APP_UPLOAD_HEADER_K1, APP_UPLOAD_HEADER_K2, APP_UPLOAD_HEADER_K3, APP_UPLOAD_HEADER_K4 };
                bool success = false;
                try
                {

                    // SaveApp runs on the thread pool; the key record is written only if SaveApp
                    // returns without throwing.
                    await Task.Run(() =>
                    {
                        connection.SaveApp(filename, MagicNumber, uploadkey, applicationKey, applicationVersion);
                    });

                    //save key and debug info, for record
                    var filenameKey = AppSaveFilePath.Text.Substring(0, AppSaveFilePath.Text.Length - 3) + "txt";

                    // The record file name drops the last three characters of the path and appends
                    // txt, so out/app.tca becomes out/app.txt. The record holds the version, the
                    // key as typed and a C# byte array.
                    string stringKey = "Version: " + AppVersionTextBox.Text;
                    stringKey += "\n";

                    stringKey += "\n";
                    stringKey += "Key: " + KeyTextBox.Text;
                    stringKey += "\n";
                    stringKey += "\n";

                    stringKey += "Key in C# Code:";
                    stringKey += "\n";
                    stringKey += "byte[] ApplicationKey = new byte[]{";
                    // Each key word is split by BitConverter.GetBytes in machine byte order,
                    // giving 16 bytes for four words. A space precedes every byte but the first
                    // and a comma follows every byte but the sixteenth, e.g. {0x01, 0x02, … 0x10}.
                    for (int i = 0; i < applicationKey.Length; i++)
                    {
                        var b = BitConverter.GetBytes(applicationKey[i]);
                        for (int j = 0; j < b.Length; j++)
                            stringKey += (i * 4 + j > 0 ? " " : "") + "0x" + b[j].ToString("x2") + (i * 4 + j < 15 ? "," : "");
                    }
                    stringKey += "};";

                    // File.WriteAllText replaces any existing record of the same name.
                    File.WriteAllText(filenameKey, stringKey);
                    MessageBox.Show(Text.Text_Information_AppSaved + filename + "\n\n" + Text.Text_Information_KeySaved + filenameKey, Text.Text_Caption_Title, MessageBoxButton.OK, MessageBoxImage.Information);
                    success = true;
                }
                catch
                {
                }

                // Reached whether or not the save worked, because the inner catch turns every
                // failure into success = false.
                connection.ProgressUpdated -= SaveAppProgressUpdated;

                StatusLabel.Foreground = success ? successColor : failedColor;
                StatusLabel.Content = success ? "Save completed." : "Operation failed.";
                this.IsEnabled = true;

                if (!success)
                {
                    MessageBox.Show(Text.Text_ApplicationCreate_Failed, Text.Text_Caption_Title, MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.ToString(), Text.Text_Caption_Error, MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private async void ResumeAppButtonClick(object sender, RoutedEventArgs e)
        {
            StatusLabel.Foreground = defaultColor;
            StatusLabel.Content = "Resuming...";
            // ResumeApp and PauseApp return a flag that picks the status colour and text.
            var success = await Task.Run(() => connection.ResumeApp());
            StatusLabel.Foreground = success ? successColor : failedColor;
            StatusLabel.Content = success ? "Resume completed." : "Operation failed.";
        }

        private async void PauseAppButtonClick(object sender, RoutedEventArgs e)
        {
            StatusLabel.Foreground = defaultColor;
            StatusLabel.Content = "Pausing...";
            var success = await Task.Run(() => connection.PauseApp());
            StatusLabel.Foreground = success ? successColor : failedColor;
            StatusLabel.Content = success ? "Pause completed." : "Operation failed.";
        }

        private void ClearDebugTextButtonClick(object sender, RoutedEventArgs e)
        {
            DebugTextBox.Clear();
        }

        private async void UpdateFirmwareLatestButtonClick(object sender, RoutedEventArgs e)
        {
            this.IsEnabled = false;
            StatusLabel.Foreground = defaultColor;
            StatusLabel.Content = "Updating...";

            string update;
            try
            {
                // The parameterless UpdateFirmware returns a status string, and only an exact
                // match with Text_FirmwareUpdate_Uploaded counts as success; an exception is shown
                // as the transfer-error text.
                update = await connection.UpdateFirmware();
            }
            catch (Exception)
            {
                update = Text.Text_FirmwareUpdate_TransferError;
            }

            bool success = update.CompareTo(Text.Text_FirmwareUpdate_Uploaded) == 0;
            StatusLabel.Foreground = success ? successColor : failedColor;
            StatusLabel.Content = update;
            // The connection is closed afterwards in every case, so the user must reconnect.
            CloseConnection();
            this.UpdatePortList();
            UpdateConnectionButtons();
            UpdateDeviceInfo();

            this.IsEnabled = true;
        }

        private void FwBrowseButtonClick(object sender, RoutedEventArgs e)
        {
            // Cleared first so a cancelled dialog or a rejected file leaves no path behind.
            FwUpdateFilePath.Text = "";

            var dialog = new OpenFileDialog
            {
                CheckFileExists = true,
                Filter = "Firmwares (*.ghi, *.glb)|*.ghi;*.glb"
            };

            if (dialog.ShowDialog() != true) return;

            var buffer = File.ReadAllBytes(dialog.FileName);
            var xtea = new Xtea(new uint[] { FW_UPLOAD_HEADER_K1, FW_UPLOAD_HEADER_K2, FW_UPLOAD_HEADER_K3, FW_UPLOAD_HEADER_K4 });
            var header = new UploadHeader();
            try
            {
                // Only the first UploadHeader.TotalSize bytes are decrypted, in place in buffer,
                // before being deserialized; any exception rejects the file.
                xtea.Decrypt(buffer, 0, (int)UploadHeader.TotalSize);

                var reader = new BinaryReader(new MemoryStream(buffer));
                header.Deserialize(reader);
            }
            catch (Exception)
            {
                MessageBox.Show(Text.Text_Invalid_Firmware_FilePath, Text.Text_Caption_Error, MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }

            FwUpdateFilePath.Text = dialog.FileName;
            // Low byte of the header version, used only to choose the zero padding below.
            uint v = header.Version & 0xFF;

            // For .glb files the version shown is the five characters just before the
            // four-character extension, e.g. fw-2.1.0.glb gives 2.1.0; the header check above
            // still applies.
            if (dialog.FileName.IndexOf(".glb") > 0)
            {
                string ver = dialog.FileName.Substring(dialog.FileName.Length - (5 + 4), 5);
                FwUpdateVersionLable.Content = "Version: " + ver;
            }
            else if (v <= 0x3C)
            {
                // Otherwise IntegerToVersion's text gets trailing zeros: three when the low byte
                // is below 10, two otherwise. For example, low bytes 5, 20 and 70 give 000, 00 and
                // 00.
                FwUpdateVersionLable.Content = "Version: " + IntegerToVersion(header.Version) + (v < 10 ? "000" : "00");
            }
            else
            {
                FwUpdateVersionLable.Content = "Version: " + IntegerToVersion(header.Version) + "00";
            }
        }

        private void AppSaveBrowseButtonClick(object sender, RoutedEventArgs e)
        {
            var dialog = new SaveFileDialog
            {
                Filter = "TinyCLR Apps (*.tca)|*.tca"
            };

            if (dialog.ShowDialog() != true)
            {
                return;
            }

            // Choosing a save path clears the update path, and AppUpdateBrowseButtonClick does the
            // reverse, so browsing fills at most one of the two.
            AppSaveFilePath.Text = dialog.FileName;
            AppUpdateFilePath.Text = "";
        }

        private async void AppUpdateBrowseButtonClick(object sender, RoutedEventArgs e)
        {
            AppUpdateFilePath.Text = "";

            var dialog = new OpenFileDialog
            {
                CheckFileExists = true,
                Filter = "TinyCLR Application (*.tca)|*.tca"
            };

            if (dialog.ShowDialog() != true)
            {
                return;
            }

            var buffer = File.ReadAllBytes(dialog.FileName);
            var xtea = new Xtea(new uint[] { APP_UPLOAD_HEADER_K1, APP_UPLOAD_HEADER_K2, APP_UPLOAD_HEADER_K3, APP_UPLOAD_HEADER_K4 });
            // The header is read only so that a file that fails to decrypt or deserialize is
            // refused here, before its path is accepted.
            try
            {
                xtea.Decrypt(buffer, 0, (int)UploadHeader.TotalSize);

                var header = new UploadHeader();

                var reader = new BinaryReader(new MemoryStream(buffer));
                header.Deserialize(reader);
            }
            catch (Exception)
            {
                MessageBox.Show(Text.Text_Invalid_FileFormatOrKey, Text.Text_Caption_Error, MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }

            AppUpdateFilePath.Text = dialog.FileName;
            AppSaveFilePath.Text = "";
        }

        /// <summary>
        /// Path checks and the Yes/No question come before the window is disabled and before the
        /// first await; LoadAppButtonClick relies on that order to tell a declined update from one
        /// in progress.
        /// </summary>
        private async void UpdateFirmwareFileButtonClick(object sender, RoutedEventArgs e)
        {
            if (FwUpdateFilePath.Text == null || FwUpdateFilePath.Text.Length == 0 || !File.Exists(FwUpdateFilePath.Text))
            {
                MessageBox.Show(Text.Text_Invalid_FilePath, Text.Text_Caption_Error, MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }

            if (MessageBox.Show(Text.Text_Question_UpdateFirmware, Text.Text_Caption_FirmwareUpdate, MessageBoxButton.YesNo, MessageBoxImage.Warning) == MessageBoxResult.Yes)
            {
                this.IsEnabled = false;
                StatusLabel.Foreground = defaultColor;
                StatusLabel.Content = Text.Text_ConnectDevice_EnterBootloader;

                await Task.Run(() => RefreshUI());
                await Task.Delay(100);

                string filename = FwUpdateFilePath.Text;
                // Progress is forwarded only while this connection performs the update and is
                // detached before the connection is closed.
                connection.ProgressUpdated += FirmwareProgressUpdated;

                bool success = true;
                string error = "";
                // Real update
                try
                {
                    // success is true only when the returned text equals
                    // Text_FirmwareUpdate_Uploaded; whatever string comes back is shown as the
                    // status.
                    error = await connection.UpdateFirmware(filename);
                    success = error.CompareTo(Text.Text_FirmwareUpdate_Uploaded) == 0;
                }
                catch
                {
                    success = false;
                    error = Text.Text_FirmwareUpdate_TransferError;
                    StatusProgressBar.Visibility = Visibility.Hidden;
                }

                StatusLabel.Foreground = success ? successColor : failedColor;
                StatusLabel.Content = error;

                connection.ProgressUpdated -= FirmwareProgressUpdated;

                // The connection is closed and the list refreshed whatever the outcome;
                // re-enabling the window last is what releases the wait loop in
                // LoadAppButtonClick.
                this.CloseConnection();
                this.UpdatePortList();
                UpdateConnectionButtons();
                UpdateDeviceInfo();
                this.IsEnabled = true;
            }
        }

        private void UpdateKeyButton_Click(object sender, RoutedEventArgs e)
        {
            // Sixteen bytes from the system cryptographic random number generator form the new
            // key.
            byte[] keys = new byte[16];
            using (var random = RandomNumberGenerator.Create())
            {
                random.GetBytes(keys);
            }
            // An existing array is reused in place, so its length decides how many words are
            // filled from the 16 bytes.
            if (applicationKey == null)
            {
                applicationKey = new uint[4];
            }
            for (int i = 0; i < applicationKey.Length; i++)
            {
                // Words are read in machine byte order, four bytes each: bytes 0–3 give word 0,
                // bytes 4–7 word 1, and so on.
                applicationKey[i] = BitConverter.ToUInt32(keys, i * 4);
            }
            this.KeyTextBox.Text = "";
            // The text shows each byte as two uppercase hex digits joined by dashes, e.g. 0A-1B-…,
            // 47 characters for 16 bytes.
            for (int i = 0; i < keys.Length; i++)
            {
                this.KeyTextBox.Text += keys[i].ToString("x2").ToUpper();
                if (i != keys.Length - 1)
                    this.KeyTextBox.Text += "-";
            }
        }

        private void AboutButtonClick(object sender, RoutedEventArgs e)
        {
            var about = new AboutWindow(VersionLabel.Content.ToString() ?? "") { ResizeMode = ResizeMode.NoResize };
            about.ShowDialog();
        }

        private void EraseAppProgressUpdated(object sender, long value, long total, string status)
        {
            // Progress handlers forward through Dispatcher.Invoke because ProgressBarUpdate
            // changes controls; this one ignores the device's status text.
            this.Dispatcher.Invoke(new Action(() => ProgressBarUpdate(value, total, "Erasing...", false)));
        }

        private void EraseAllProgressUpdated(object sender, long value, long total, string status)
        {
            this.Dispatcher.Invoke(new Action(() => ProgressBarUpdate(value, total, "Erasing... ", false)));
        }

        private void LoadAppProgressUpdated(object sender, long value, long total, string status)
        {
            // Keeps the status up to and including its first space, so "Loading 42%" becomes
            // "Loading "; with no space, IndexOf returns -1 and the text becomes empty.
            int space = status.IndexOf(' ');
            status = status.Substring(0, space + 1);
            this.Dispatcher.Invoke(new Action(() => ProgressBarUpdate(value, total, status, true)));
        }

        private void SaveAppProgressUpdated(object sender, long value, long total, string status)
        {
            // Uses a fixed label and passes true as the last flag, like the load handler.
            this.Dispatcher.Invoke(new Action(() => ProgressBarUpdate(value, total, "Saving app: ", true)));
        }

        private void FirmwareProgressUpdated(object sender, long value, long total, string status)
        {
            // Shows the device's own status text; the last flag is false only while the status
            // equals Text_Erasing.
            this.Dispatcher.Invoke(new Action(() => ProgressBarUpdate(value, total, status, (status.CompareTo(Text.Text_Erasing) != 0))));
        }
    }
}
