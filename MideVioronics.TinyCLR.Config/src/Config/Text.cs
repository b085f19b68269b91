/*
 * Holds the user-facing texts of the config tool as public static string fields, plus a list of
 * version strings. Callers read each entry by field name. For example, DeviceConfigurationWindow
 * uses the ApplyConfiguration entries for its warning labels and message boxes.
 */
namespace MideVioronics.TinyCLR.Config
{
    /// <summary>
    /// Fields are static and not readonly, so any caller can replace a text at run time, and every
    /// later reader sees the new value.
    /// </summary>
    public static class Text
    {
        public static string Text_Invalid_Key = "Invalid key.";
        public static string Text_Invalid_FilePath = "Invalid file path.";
        public static string Text_Invalid_Firmware_FilePath = "Invalid firmware file path.";
        public static string Text_Invalid_Version = "Invalid version.";
        public static string Text_Invalid_FileFormatOrKey = "Invalid .tca file or key.";
        public static string Text_Invalid_TooManyPort = "Too many ports found.";
        /// <summary>
        /// Ends in a space, so text appended after it reads as one sentence.
        /// </summary>
        public static string Text_Question_Deploy = "Do you want to update the application to version ";
        public static string Text_Question_Erase = "The application will be erased. Do you want to continue?";
        public static string Text_Question_EraseAll = "The firmware and application will be erased. Do you want to continue?";
        public static string Text_Question_UpdateFirmware = "The firmware will be erased. Do you want to continue?";
        public static string Text_RequireAction_InputKey = "Enter or generate a key.";
        public static string Text_RequireAction_InputKeyEncryption = "Key is required for creating apps.";
        public static string Text_RequireAction_InputKeyDecryption = "Key is required for updating apps.";
        public static string Text_RequireAction_InputFileDeployApp = "Select application file (.tca) to deploy...";
        public static string Text_RequireAction_InputFileCreateApp = "Select application file (.tca) to save...";
        public static string Text_Caption_Title = "TinyCLR Config";
        public static string Text_Caption_ApplicationUpdate = "Application update";
        public static string Text_Caption_ApplicationErase = "Application erase";
        public static string Text_Caption_FirmwareUpdate = "Firmware update";
        public static string Text_Caption_Error = "Error";
        public static string Text_Caption_Warning = "Warning";
        /// <summary>
        /// The leading dash and trailing colon-space make these two entries prefixes for text
        /// placed after them.
        /// </summary>
        public static string Text_Information_AppSaved = "- Application was saved successfully to: ";
        public static string Text_Information_KeySaved = "- Key was saved successfully to: ";
        public static string Text_Information_NoAssembly = "No assembly found on the device.";
        /// <summary>
        /// Like Text_ApplyConfiguration_Success, these messages end by asking the user to reconnect
        /// the device.
        /// </summary>
        public static string Text_Information_EraseAllCompleted = "Erased all. Please reconnect.";
        public static string Text_ConnectDevice_EnterBootloader = "Connecting to loader mode...";
        public static string Text_ConnectDevice_Failed = "Can't connect to the device. Refresh the port list and try again.";
        public static string Text_FirmwareUpdate_NotFound = "No update found.";
        public static string Text_FirmwareUpdate_Corrupted = "The firmware file is corrupt.";
        /// <summary>
        /// Same wording as Text_Invalid_TooManyPort, but a separate field, so changing one does not
        /// change the other.
        /// </summary>
        public static string Text_FirmwareUpdate_TooManyPort = "Too many ports found.";
        public static string Text_FirmwareUpdate_Uploaded = "Upload complete. Please reconnect.";
        public static string Text_FirmwareUpdate_TransferError = "There was an error during the upload.";
        public static string Text_FirmwareUpdate_CorruptUpload = "The uploaded file is corrupt.";
        /// <summary>
        /// Shown by DeviceConfigurationWindow before writing; an OK answer lets the write proceed,
        /// and Cancel stops it.
        /// </summary>
        public static string Text_ApplyConfiguration_Confirm = "Configuration can be set only once and can only be undone by an erase. Do you want to continue?";
        public static string Text_ApplyConfiguration_Success = "New configuration has been applied. Please reconnect the device.";
        /// <summary>
        /// Shown when SetDeviceConfiguration returns false; the configuration window then stays
        /// open.
        /// </summary>
        public static string Text_ApplyConfiguration_Failed = "Updating configuration failed. Please reset the device and try again.";
        /// <summary>
        /// Warning1 to Warning3 fill the three warning labels of DeviceConfigurationWindow when it
        /// is constructed.
        /// </summary>
        public static string Text_ApplyConfiguration_Warning1 = "Undo by firmware update or 'Erase All'.";
        public static string Text_ApplyConfiguration_Warning2 = "Undo by 'Erase All'.";
        public static string Text_ApplyConfiguration_Warning3 = "Note: each individual configuration can be set only once.";
        public static string Text_ApplicationUpdate_FileTooLarge = "Application size is larger than deployment region.";
        public static string Text_ApplicationCreate_Failed = "Failed to create the application. Reset the device and try again.";
        /// <summary>
        /// Shown when the friendly name is not 1 to 31 ASCII letters or digits.
        /// </summary>
        public static string Text_ApplyConfiguration_DeviceNameInvalid = "Invalid device name.";
        public static string Text_Load_Firmware = "Loading firmware...";
        public static string Text_Erasing = "Erasing...";
        public static string Text_VersionMismatch = "Device version mismatch. Some features may not work correctly.";
        /// <summary>
        /// Thirteen version strings in mixed forms: some have a v prefix and three numbers, some
        /// have four numbers and some have two. The trailing comma before the closing brace is
        /// allowed in C# array initializers.
        /// </summary>
        public static string[] Text_CompatibleversionList = new string[] { "v2.1.5",
                                                                        "v2.1.4",
                                                                        "v2.1.3",
                                                                        "2.1.0.5000",
                                                                        "2.1.0.5100",
                                                                        "2.1.0.5200",
                                                                        "2.1.0.5300",
                                                                        "2.1.0.6",
                                                                        "2.2",
                                                                        "2.3",
                                                                        "2.4",
                                                                        "2.5",
                                                                        "3.0",};
    }
}
