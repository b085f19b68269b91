/*
 * Drives a device bootloader over a serial link from a WPF panel. Choosing a list entry past the
 * placeholder at index 0 drops any current link, then opens a new one, raises its speed and shows
 * the device name and version. The command buttons then run, erase or replace the firmware through
 * the shared connection field, and report each outcome in the status label. Erase and upload run
 * on a worker thread while the whole control is disabled, and upload progress is passed back to
 * the UI thread through the dispatcher.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using MideVioronics.Bootloader.Interface;
using MideVioronics.TinyCLR.Debugger;
using Microsoft.Win32;

namespace MideVioronics.TinyCLR.Config
{
    /// <summary>
    /// LoaderWindow.xaml 的交互逻辑
    /// </summary>
    public partial class LoaderWindow : UserControl
    {
        /// <summary>
        /// Null while no device is connected; the command handlers use it without a null check,
        /// relying on CommandsPanel being disabled in that state.
        /// </summary>
        SerialInterface connection;

        public LoaderWindow()
        {
            InitializeComponent();
            UpdatePortList();
        }
        void UpdatePortList()
        {
            // The selection is kept across the rebuild: the placeholder returns to index 0, and a
            // port that is no longer found gives IndexOf -1, which leaves nothing selected.
            var selectedPort = (string)PortListBox.SelectedItem;
            PortListBox.Items.Clear();
            PortListBox.Items.Add("Please select a connection.");

            SerialInterface.FindAvailableDevices().ForEach(d =>
            {
                PortListBox.Items.Add(d);
            });

            PortListBox.SelectedIndex = selectedPort == null ? 0 : PortListBox.Items.IndexOf(selectedPort);
        }
        /// <summary>
        /// With refresh, the selection is reset to the placeholder and the port list is rebuilt.
        /// </summary>
        void Disconnect(bool refresh)
        {
            if (connection != null)
            {
                connection.Disconnect();
                connection = null;
            }

            DeviceLabel.Content = "No device.";
            Version.Content = "No device.";
            StatusLabel.Content = "Disconnected.";
            CommandsPanel.IsEnabled = false;

            if (refresh)
            {
                // Selecting index 0 first means the selection-changed handler it triggers only
                // disconnects, and the rebuild then reselects the placeholder.
                PortListBox.SelectedIndex = 0;
                UpdatePortList();
            }
        }
        /// <summary>
        /// If any of these calls throws, the field is already set, so the caller's Disconnect(true)
        /// can still close the half-open link.
        /// </summary>
        void Connect(string port)
        {
            connection = new SerialInterface(port);
            connection.Connect();
            connection.IncreaseSpeed();

            DeviceLabel.Content = connection.GetName();
            Version.Content = connection.GetVersion();
            StatusLabel.Content = "Connected.";
            CommandsPanel.IsEnabled = true;
        }
        private void PortListBoxOnSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Dropping the old link first keeps at most one connection open.
            Disconnect(false);

            if (PortListBox.SelectedIndex > 0)
            {
                try
                {
                    Connect((string)PortListBox.SelectedItem);
                }
                catch (Exception)
                {
                    Disconnect(true);
                    // Written after Disconnect(true), which would otherwise leave "Disconnected."
                    // in the label.
                    StatusLabel.Content = "Connection failed.";
                }
            }
        }
        private void RefreshPortListButtonClick(object sender, RoutedEventArgs e)
        {
            UpdatePortList();
        }
        private void RunButtonClick(object sender, RoutedEventArgs e)
        {
            // Only Started disconnects and resets the list; the other outcomes keep the link open.
            switch (connection.RunFirmware())
            {
                case SerialInterface.StartResult.Started:
                    Disconnect(true);
                    StatusLabel.Content = "Firmware started.";
                    break;

                case SerialInterface.StartResult.NoFirmware:
                    StatusLabel.Content = "There is no firmware.";
                    break;

                case SerialInterface.StartResult.FirmwareIsCorrupt:
                    StatusLabel.Content = "The firmware is corrupt.";
                    break;
            }
        }
        private async void EraseButtonClick(object sender, RoutedEventArgs e)
        {
            StatusLabel.Content = "Erasing.";

            // Disabling the control stops other commands from touching the connection while the
            // worker thread uses it; an exception leaves erased false, so the label reads
            // "Failed.".
            IsEnabled = false;
            var erased = false;
            try
            {
                erased = await Task.Run(() => connection.Erase());
            }
            catch (Exception)
            {
            }
            IsEnabled = true;

            StatusLabel.Content = erased ? "Erased." : "Failed.";
        }
        private async void UpdateButtonClick(object sender, RoutedEventArgs e)
        {
            var dlg = new OpenFileDialog
            {
                CheckFileExists = true,
                Filter = "Firmwares (*.ghi, *.glb)|*.ghi;*.glb"
            };

            // ShowDialog returns a nullable bool, and both null and false count as cancelled.
            if (!(dlg.ShowDialog() ?? false))
            {
                return;
            }

            StatusLabel.Content = "Starting upload.";
            IsEnabled = false;

            // Progress is the fraction of bytes sent, e.g. 300 sent with 900 remaining gives
            // 300/1200 = 0.25, shown as 25 percent; Dispatcher.Invoke lets the label be updated
            // from the worker thread.
            SerialInterface.UploadProgressHandler progress = (s, ee) => Dispatcher.Invoke(() => StatusLabel.Content = string.Format("File uploading: {0:P0}", (double)ee.BytesSent / (ee.BytesSent + ee.BytesRemaining)));

            connection.OnUploadProgress += progress;

            // Names ending in "ghi" upload as GbiImage; any other, including .glb, as BinaryImage.
            // A file that can't be read or a link that drops counts as a transfer error.
            SerialInterface.UploadResult result;
            try
            {
                result = await Task.Run(() => connection.Upload(File.ReadAllBytes(dlg.FileName), dlg.FileName.EndsWith("ghi", StringComparison.InvariantCultureIgnoreCase) ? UploadFormat.GbiImage : UploadFormat.BinaryImage));
            }
            catch (Exception)
            {
                result = SerialInterface.UploadResult.TransferError;
            }
            switch (result)
            {
                case SerialInterface.UploadResult.Success:
                    StatusLabel.Content = "Upload complete.";
                    break;

                case SerialInterface.UploadResult.TransferError:
                    StatusLabel.Content = "There was an error during the upload.";
                    break;

                case SerialInterface.UploadResult.CrcError:
                    StatusLabel.Content = "The uploaded file is corrupt.";
                    break;

                default:
                    throw new InvalidOperationException();
            }

            // Unsubscribing keeps a later upload on the same connection from running this handler
            // twice.
            connection.OnUploadProgress -= progress;

            IsEnabled = true;
        }
    }
}
