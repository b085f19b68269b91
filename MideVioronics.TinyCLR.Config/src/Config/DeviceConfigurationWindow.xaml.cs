/*
 * Shows a device's configuration flags and USB friendly name as controls, lets the user add flags
 * or rename the device, and writes the result back through the DeviceConnection. The constructor
 * mirrors the starting flags into the controls and locks each one already set. Each control
 * handler then sets or clears one bit in newDeviceConfiguration and enables ApplyButton only while
 * that value differs from the starting deviceConfiguration. ApplyButton_Click validates the name,
 * asks for confirmation, sends the flags and the name together, and records success in needReboot,
 * which NeedReboot returns.
 */
using MideVioronics.TinyCLR.Debugger.WireProtocol.Commands;
using System;
using System.Windows;
using System.Windows.Controls;

namespace MideVioronics.TinyCLR.Config
{
    /// <summary>
    /// Interaction logic for DeviceConfigurationWindow.xaml
    /// </summary>
    public partial class DeviceConfigurationWindow : Window
    {
        /// <summary>
        /// Flags as read from the device when the window opened; never changed afterwards and used
        /// as the baseline for deciding whether Apply is enabled.
        /// </summary>
        Debugging_Deployment_Status.DeviceConfiguration deviceConfiguration;
        /// <summary>
        /// Pending flags that the handlers edit bit by bit and that ApplyButton_Click sends to the
        /// device.
        /// </summary>
        Debugging_Deployment_Status.DeviceConfiguration newDeviceConfiguration;
        DeviceConnection connection;
        /// <summary>
        /// True only after SetDeviceConfiguration reported success in ApplyButton_Click.
        /// </summary>
        bool needReboot;
        /// <summary>
        /// Name shown at open; it stays empty until the end of the constructor, so the TextChanged
        /// raised while the box is filled is ignored.
        /// </summary>
        string currentDeviceName = "";
        public DeviceConfigurationWindow(DeviceConnection connection, Debugging_Deployment_Status.DeviceConfiguration deviceConfiguration, string deviceName)
        {
            InitializeComponent();
            ApplyTextScale();

            this.deviceConfiguration = deviceConfiguration;
            this.connection = connection;
            // Pending flags start equal to the device's, so Apply stays disabled until a control
            // actually changes a bit.
            this.newDeviceConfiguration = deviceConfiguration;
            DisableDebugInterfaceCheckbox.Click += DisableDebugInterfaceCheckbox_Click;
            EnableExternalHeapCheckbox.Click += EnableExternalHeapCheckbox_Click;
            EnableExternalFlashCheckbox.Click += EnableExternalFlashCheckbox_Click;
            EnableSlowClockCheckBox.Click += EnableSlowClockCheckBox_Click;
            DeviceFriendlyName.TextChanged += DeviceFriendlyName_TextChanged;
            DisablePinApp.Click += DisablePinAppCheckBox_Click;

            // A flag already set on the device is shown checked and locked, so the user can add
            // flags here but cannot clear one.
            if ((deviceConfiguration & Debugging_Deployment_Status.DeviceConfiguration.DisableExternalFlash) != 0)
            {
                this.EnableExternalFlashCheckbox.IsEnabled = false;
                this.EnableExternalFlashCheckbox.IsChecked = true;
            }
            if ((deviceConfiguration & Debugging_Deployment_Status.DeviceConfiguration.DisableExternalHeap) != 0)
            {
                this.EnableExternalHeapCheckbox.IsEnabled = false;
                this.EnableExternalHeapCheckbox.IsChecked = true;
            }
            if ((deviceConfiguration & Debugging_Deployment_Status.DeviceConfiguration.DisableDebugsInterface) != 0)
            {
                this.DisableDebugInterfaceCheckbox.IsEnabled = false;
                this.DisableDebugInterfaceCheckbox.IsChecked = true;
            }
            if ((deviceConfiguration & Debugging_Deployment_Status.DeviceConfiguration.EnableSlowClock) != 0)
            {
                this.EnableSlowClockCheckBox.IsEnabled = false;
                this.EnableSlowClockCheckBox.IsChecked = true;
            }
            if ((deviceConfiguration & Debugging_Deployment_Status.DeviceConfiguration.DisablePinApp) != 0)
            {
                this.DisablePinApp.IsEnabled = false;
                this.DisablePinApp.IsChecked = true;
            }
            // The friendly-name box is locked when the name flag is already set, though its text
            // is still filled in below.
            if ((deviceConfiguration & Debugging_Deployment_Status.DeviceConfiguration.DisableWinUsbFriendlyName) != 0)
            {
                this.DeviceFriendlyName.IsEnabled = false;
            }
            // Combo index 0 means neither serial-number flag is set, 1 means the CDC one and 2
            // means the WinUSB one; with both flags set the CDC check wins and index 1 is shown.
            if ((deviceConfiguration & Debugging_Deployment_Status.DeviceConfiguration.DisableCdcSerialNumber) != 0 ||
                (deviceConfiguration & Debugging_Deployment_Status.DeviceConfiguration.DisableWinUsbSerialNumber) != 0)
            {
                this.DebugMode.IsEnabled = false;
                if ((deviceConfiguration & Debugging_Deployment_Status.DeviceConfiguration.DisableCdcSerialNumber) != 0)
                {
                    this.DebugMode.SelectedIndex = 1;
                }
                else
                {
                    this.DebugMode.SelectedIndex = 2;
                }
            }


            // Disabled explicitly after the controls are filled, so a change raised while filling
            // them cannot leave Apply enabled at open.
            this.ApplyButton.IsEnabled = false;
            this.TextWarning1.Content = Text.Text_ApplyConfiguration_Warning1;
            this.TextWarning2.Content = Text.Text_ApplyConfiguration_Warning2;
            this.TextWarning3.Content = Text.Text_ApplyConfiguration_Warning3;

            // Setting Text raises TextChanged while currentDeviceName is still empty, so the
            // handler returns early; assigning currentDeviceName only afterwards keeps the shown
            // name from counting as an edit.
            this.DeviceFriendlyName.Text = deviceName;
            this.currentDeviceName = deviceName;
        }
        /// <summary>
        /// Passes base window sizes and minimum widths for the mode combo, the name box and the
        /// Apply button to UiScale.
        /// </summary>
        private void ApplyTextScale()
        {
            UiScale.ApplyWindowSize(this, 420, 360, 420, 360);
            UiScale.ApplyMinWidth(this.DebugMode, 220);
            UiScale.ApplyMinWidth(this.DeviceFriendlyName, 220);
            UiScale.ApplyMinWidth(this.ApplyButton, 100);
        }
        /// <summary>
        /// Any text that differs from the name shown at open sets DisableWinUsbFriendlyName in the
        /// pending flags, and typing back the exact original clears it again. Example: a device
        /// opened as Dev1 gets the bit set and Apply enabled when Dev2 is typed; retyping Dev1
        /// clears the bit and, with no other change, disables Apply.
        /// </summary>
        private void DeviceFriendlyName_TextChanged(object sender, TextChangedEventArgs e)
        {

            // With no starting name the handler does nothing, so name edits on their own then
            // never set the flag or enable Apply.
            if (this.currentDeviceName == null || this.currentDeviceName.Length == 0)
            {
                return;
            }

            if (this.DeviceFriendlyName.Text.CompareTo(this.currentDeviceName) != 0)
            {
                newDeviceConfiguration |= Debugging_Deployment_Status.DeviceConfiguration.DisableWinUsbFriendlyName;
            }
            else
            {
                newDeviceConfiguration &= ~Debugging_Deployment_Status.DeviceConfiguration.DisableWinUsbFriendlyName;
            }

            // Compares the whole flag set, so Apply reflects every pending change and not just
            // this one.
            if (this.newDeviceConfiguration != this.deviceConfiguration)
            {
                this.ApplyButton.IsEnabled = true;
            }
            else
            {
                this.ApplyButton.IsEnabled = false;
            }
        }
        /// <summary>
        /// Checked sets the slow-clock bit and unchecked clears it. The four checkbox handlers
        /// below follow the same pattern for their own bit, so unchecking a box returns the flags
        /// to their start and Apply is disabled again.
        /// </summary>
        private void EnableSlowClockCheckBox_Click(object sender, RoutedEventArgs e)
        {
            CheckBox checkBox = (CheckBox)(sender);

            // IsChecked.Value relies on the box being two-state, where IsChecked is not null.
            if (checkBox.IsChecked.Value)
            {
                newDeviceConfiguration |= Debugging_Deployment_Status.DeviceConfiguration.EnableSlowClock;
            }
            else
            {
                newDeviceConfiguration &= ~Debugging_Deployment_Status.DeviceConfiguration.EnableSlowClock;
            }


            if (this.newDeviceConfiguration != this.deviceConfiguration)
            {
                this.ApplyButton.IsEnabled = true;
            }
            else
            {
                this.ApplyButton.IsEnabled = false;
            }
        }
        /// <summary>
        /// A box already set at open is locked, so this handler only toggles a bit the device did
        /// not already have.
        /// </summary>
        private void DisablePinAppCheckBox_Click(object sender, RoutedEventArgs e)
        {
            CheckBox checkBox = (CheckBox)(sender);

            if (checkBox.IsChecked.Value)
            {
                newDeviceConfiguration |= Debugging_Deployment_Status.DeviceConfiguration.DisablePinApp;
            }
            else
            {
                newDeviceConfiguration &= ~Debugging_Deployment_Status.DeviceConfiguration.DisablePinApp;
            }


            if (this.newDeviceConfiguration != this.deviceConfiguration)
            {
                this.ApplyButton.IsEnabled = true;
            }
            else
            {
                this.ApplyButton.IsEnabled = false;
            }
        }
        /// <summary>
        /// Checked adds DisableExternalFlash to the pending flags; unchecked removes it.
        /// </summary>
        private void EnableExternalFlashCheckbox_Click(object sender, RoutedEventArgs e)
        {
            CheckBox checkBox = (CheckBox)(sender);

            if (checkBox.IsChecked.Value)
            {
                newDeviceConfiguration |= Debugging_Deployment_Status.DeviceConfiguration.DisableExternalFlash;
            }
            else
            {
                newDeviceConfiguration &= ~Debugging_Deployment_Status.DeviceConfiguration.DisableExternalFlash;
            }


            if (this.newDeviceConfiguration != this.deviceConfiguration)
            {
                this.ApplyButton.IsEnabled = true;
            }
            else
            {
                this.ApplyButton.IsEnabled = false;
            }
        }
        /// <summary>
        /// Checked adds DisableExternalHeap to the pending flags; unchecked removes it.
        /// </summary>
        private void EnableExternalHeapCheckbox_Click(object sender, RoutedEventArgs e)
        {
            CheckBox checkBox = (CheckBox)(sender);

            if (checkBox.IsChecked.Value)
            {
                newDeviceConfiguration |= Debugging_Deployment_Status.DeviceConfiguration.DisableExternalHeap;
            }
            else
            {
                newDeviceConfiguration &= ~Debugging_Deployment_Status.DeviceConfiguration.DisableExternalHeap;
            }


            if (this.newDeviceConfiguration != this.deviceConfiguration)
            {
                this.ApplyButton.IsEnabled = true;
            }
            else
            {
                this.ApplyButton.IsEnabled = false;
            }
        }
        /// <summary>
        /// Checked adds DisableDebugsInterface; once this is applied, the box is shown checked and
        /// locked the next time the window opens.
        /// </summary>
        private void DisableDebugInterfaceCheckbox_Click(object sender, RoutedEventArgs e)
        {
            CheckBox checkBox = (CheckBox)(sender);

            if (checkBox.IsChecked.Value)
            {
                newDeviceConfiguration |= Debugging_Deployment_Status.DeviceConfiguration.DisableDebugsInterface;
            }
            else
            {
                newDeviceConfiguration &= ~Debugging_Deployment_Status.DeviceConfiguration.DisableDebugsInterface;
            }


            if (this.newDeviceConfiguration != this.deviceConfiguration)
            {
                this.ApplyButton.IsEnabled = true;
            }
            else
            {
                this.ApplyButton.IsEnabled = false;
            }
        }
        /// <summary>
        /// Maps the combo index onto the two serial-number bits so that at most one of them is set
        /// in the pending flags. Any other index, such as -1 with nothing selected, leaves both
        /// bits untouched. Example: choosing index 2 sets DisableWinUsbSerialNumber and clears
        /// DisableCdcSerialNumber.
        /// </summary>
        private void DebugModeListBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            ComboBox comboBox = (ComboBox)sender;
            if (comboBox.SelectedIndex == 0)
            {
                newDeviceConfiguration &= ~Debugging_Deployment_Status.DeviceConfiguration.DisableCdcSerialNumber;
                newDeviceConfiguration &= ~Debugging_Deployment_Status.DeviceConfiguration.DisableWinUsbSerialNumber;
            }
            else if (comboBox.SelectedIndex == 1)
            {
                newDeviceConfiguration &= ~Debugging_Deployment_Status.DeviceConfiguration.DisableWinUsbSerialNumber;
                newDeviceConfiguration |= Debugging_Deployment_Status.DeviceConfiguration.DisableCdcSerialNumber;
            }
            else if (comboBox.SelectedIndex == 2)
            {
                newDeviceConfiguration |= Debugging_Deployment_Status.DeviceConfiguration.DisableWinUsbSerialNumber;
                newDeviceConfiguration &= ~Debugging_Deployment_Status.DeviceConfiguration.DisableCdcSerialNumber;
            }

            // The handler can run while ApplyButton is still null, and the enable step is skipped
            // in that case.
            if (this.ApplyButton != null)
            {
                if (this.newDeviceConfiguration != this.deviceConfiguration)
                {
                    this.ApplyButton.IsEnabled = true;
                }
                else
                {
                    this.ApplyButton.IsEnabled = false;
                }
            }
        }
        /// <summary>
        /// Accepts only ASCII letters and digits, with a length of 1 to 31 characters. Example:
        /// Board1 passes, "Board 1" fails at the space, and an empty box passes the loop but then
        /// fails the length test.
        /// </summary>
        private bool DoCheckFriendlyName()
        {
            int i;
            bool result = true;

            for (i = 0; i < this.DeviceFriendlyName.Text.Length; i++)
            {
                result = (this.DeviceFriendlyName.Text[i] >= '0' && this.DeviceFriendlyName.Text[i] <= '9')
                            || (this.DeviceFriendlyName.Text[i] >= 'A' && this.DeviceFriendlyName.Text[i] <= 'Z')
                            || (this.DeviceFriendlyName.Text[i] >= 'a' && this.DeviceFriendlyName.Text[i] <= 'z');
                if (!result)
                {
                    break;
                }

            }
            // Length is tested only after every character passes, so an invalid character decides
            // the result first.
            if (result)
            {
                result = (this.DeviceFriendlyName.Text.Length > 0 && this.DeviceFriendlyName.Text.Length < 32);
            }

            return result;
        }
        private void ApplyButton_Click(object sender, RoutedEventArgs e)
        {
            // The name is validated even when only flags changed, because the flags and the name
            // are always sent together.
            if (!this.DoCheckFriendlyName())
            {
                MessageBox.Show(Text.Text_ApplyConfiguration_DeviceNameInvalid, "Error!", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }

            MessageBoxResult result = MessageBox.Show(Text.Text_ApplyConfiguration_Confirm, "Warning!", MessageBoxButton.OKCancel, MessageBoxImage.Warning);

            // Reset before the outcome is known, so a cancel or a failed write reports that no
            // reboot is needed.
            this.needReboot = false;
            if (result == MessageBoxResult.OK)
            {
                if (connection.SetDeviceConfiguration(this.newDeviceConfiguration, this.DeviceFriendlyName.Text))
                {
                    MessageBox.Show(Text.Text_ApplyConfiguration_Success, "Success!", MessageBoxButton.OK, MessageBoxImage.Information);
                    this.needReboot = true;
                    // The window closes only on success; after a failure it stays open so the user
                    // can try again.
                    this.Close();
                }
                else
                {
                    MessageBox.Show(Text.Text_ApplyConfiguration_Failed, "Error!", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
        }
        /// <summary>
        /// Returns whether the last Apply wrote the configuration successfully.
        /// </summary>
        public bool NeedReboot()
        {
            return this.needReboot;
        }
    }
}
