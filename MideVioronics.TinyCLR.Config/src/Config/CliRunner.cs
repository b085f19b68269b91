/*
 * Runs a command-line front end for devices reached over a port. RunAsync handles help and version
 * flags, takes the command name from --cmd or the first positional word, and dispatches to one
 * Run* handler, which returns an ExitCode value as an int. Each run creates one ArgumentParser,
 * one notifier and one ConnectionManager and passes them to the handlers. Device handlers check
 * local input, call Connect to pick and open a port, and use the connection inside a using block.
 * Messages go through the IUserNotifier, and data goes to standard output, as JSON when --json is
 * given. Any exception that escapes a handler becomes the Unexpected exit code in RunAsync.
 */
namespace MideVioronics.TinyCLR.Config
{
    using System;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.Globalization;
    using System.IO;
    using System.Linq;
    using System.Reflection;
    using System.Threading.Tasks;
    using MideVioronics.Bootloader.Interface;

    /// <summary>
    /// Has no mutable fields, so the handlers share nothing but the constant below and the objects
    /// passed to them.
    /// </summary>
    internal static class CliRunner
    {
        /// <summary>
        /// Magic value for application file headers. load-app and save-app pass it to the
        /// connection, and tca-info compares a decrypted header's MagicNumber with it to decide
        /// whether the file is valid.
        /// </summary>
        private const uint LegacyApplicationSignature = 697384415u;

        /// <summary>
        /// Exit codes returned by RunAsync. Zero is the only success value and every failure is
        /// negative. PrintHelp prints the same table by hand, so a change here must also be made
        /// there.
        /// </summary>
        internal enum ExitCode
        {
            Success = 0,
            Usage = -1,
            Connection = -2,
            Operation = -3,
            Input = -4,
            Unexpected = -5
        }

        /// <summary>
        /// Help and version are checked on the raw args before any command is chosen. For example,
        /// 'ping --help' prints help and returns Success without connecting to a device.
        /// </summary>
        public static async Task<int> RunAsync(string[] args)
        {
            // The parser is built once and given to every handler; its option keys ignore case.
            var parser = new ArgumentParser(args);

            if (IsBareFlag(args, "help") || IsBareFlag(args, "?"))
            {
                PrintHelp();
                return (int)ExitCode.Success;
            }

            if (IsBareFlag(args, "version") || IsBareFlag(args, "v"))
            {
                PrintVersion();
                return (int)ExitCode.Success;
            }

            // An explicit --cmd wins over a positional word. Example: args 'info' and
            // '--port:COM3' give options {port: COM3} and remainder ['info'], so the command is
            // 'info'.
            var command = parser.GetValue("cmd") ?? parser.GetRemainderFirst();
            // With no command at all, help is printed but the result is Usage, which is not the
            // Success an explicit --help returns.
            if (string.IsNullOrWhiteSpace(command))
            {
                PrintHelp();
                return (int)ExitCode.Usage;
            }

            // The notifier is told whether --yes or -y was passed. The erase handlers also check
            // these keys themselves before asking for confirmation.
            var notifier = new CliNotifier(Console.Out, Console.Error, parser.HasAny("yes", "y"));
            // A single manager serves the whole run; handlers that need a device get their
            // connection from it through Connect.
            var connectionManager = new ConnectionManager(notifier);

            try
            {
                // Matching ignores case, so 'PING' and 'ping' select the same handler. Several
                // case labels are aliases for one handler.
                switch (command.ToLowerInvariant())
                {
                    case "ports":
                    case "list-ports":
                        // Listing ports needs no connection, so the handler gets only the manager
                        // and the parser.
                        return RunListPorts(connectionManager, parser);

                    case "ping":
                        return RunPing(connectionManager, parser, notifier);

                    case "info":
                    case "device-info":
                        return RunDeviceInfo(connectionManager, parser, notifier);

                    case "assemblies":
                        return RunAssemblies(connectionManager, parser, notifier);

                    case "erase-app":
                        // Async handlers are awaited inside the try, so a fault in their task
                        // reaches the catch below and does not escape RunAsync.
                        return await RunEraseApp(connectionManager, parser, notifier);

                    case "erase-all":
                        return await RunEraseAll(connectionManager, parser, notifier);

                    case "deployment-map":
                        return RunDeploymentMap(connectionManager, parser, notifier);

                    case "reboot":
                        return RunReboot(connectionManager, parser, notifier);

                    case "pause":
                        return RunPause(connectionManager, parser, notifier);

                    case "resume":
                        return RunResume(connectionManager, parser, notifier);

                    case "update-firmware":
                        return await RunUpdateFirmware(connectionManager, parser, notifier);

                    case "load-app":
                        return await RunLoadApp(connectionManager, parser, notifier);

                    case "save-app":
                        return await RunSaveApp(connectionManager, parser, notifier);

                    case "set-config":
                        return RunSetConfig(connectionManager, parser, notifier);

                    case "get-config":
                    case "read-config":
                        return RunGetConfig(connectionManager, parser, notifier);

                    case "get-rtc":
                        return RunGetRtc(connectionManager, parser, notifier);

                    case "set-rtc":
                        return RunSetRtc(connectionManager, parser, notifier);

                    case "tca-info":
                        // tca-info and build-tca work on local files only and never receive the
                        // connection manager.
                        return RunTcaInfo(parser, notifier);

                    case "build-tca":
                        return RunBuildTca(parser, notifier);

                    default:
                        // The unknown name is echoed before the help text, and the run ends with
                        // Usage.
                        notifier.Error($"Unknown command '{command}'.");
                        PrintHelp();
                        return (int)ExitCode.Usage;
                }
            }
            catch (Exception ex)
            {
                // By default only the message is shown. --verbose also writes the full exception,
                // including its stack trace, to standard error. Exit codes that handlers return
                // normally never pass through here.
                notifier.Error(ex.Message);
                if (parser.HasAny("verbose"))
                {
                    Console.Error.WriteLine(ex);
                }

                return (int)ExitCode.Unexpected;
            }
        }

        /// <summary>
        /// An empty port list gives Connection in both output modes, even though JSON mode still
        /// prints an empty array.
        /// </summary>
        private static int RunListPorts(ConnectionManager connectionManager, ArgumentParser parser)
        {
            var ports = connectionManager.GetPorts();
            if (parser.HasAny("json"))
            {
                var json = new JsonWriter().BeginArray();
                for (int i = 0; i < ports.Count; i++)
                {
                    // A separator is written before every element after the first, so the array
                    // has no leading or trailing comma.
                    if (i > 0) json.Comma();
                    json.BeginObject()
                      .KeyValue("name", ports[i])
                      .EndObject();
                }
                Console.WriteLine(json.EndArray().ToString());
                // The JSON branch returns here, so the plain-text message below is printed only
                // without --json.
                return ports.Count == 0 ? (int)ExitCode.Connection : (int)ExitCode.Success;
            }

            if (ports.Count == 0)
            {
                Console.WriteLine("No devices found.");
                return (int)ExitCode.Connection;
            }

            foreach (var port in ports)
            {
                Console.WriteLine(port);
            }

            return (int)ExitCode.Success;
        }

        /// <summary>
        /// Connect has already reported why a connection failed, so a null connection only needs
        /// the exit code here. The using statement skips Dispose when the value is null and
        /// disposes the connection on every return path otherwise.
        /// </summary>
        private static int RunPing(ConnectionManager manager, ArgumentParser parser, IUserNotifier notifier)
        {
            using (var connection = Connect(manager, parser, notifier))
            {
                if (connection == null) return (int)ExitCode.Connection;

                // A false result from Ping maps to Operation, which separates a silent device from
                // a port that could not be opened.
                if (!connection.Ping())
                {
                    notifier.Error("Ping failed.");
                    return (int)ExitCode.Operation;
                }

                notifier.Info("Ping successful.");
                return (int)ExitCode.Success;
            }
        }

        private static int RunDeviceInfo(ConnectionManager manager, ArgumentParser parser, IUserNotifier notifier)
        {
            using (var connection = Connect(manager, parser, notifier))
            {
                if (connection == null) return (int)ExitCode.Connection;

                // In bootloader mode only the mode is reported and the result is still Success.
                // The name and version fields are read only in firmware mode.
                if (connection.IsLoader)
                {
                    if (parser.HasAny("json"))
                    {
                        Console.WriteLine(new JsonWriter().BeginObject()
                            .KeyValue("mode", "bootloader")
                            .EndObject().ToString());
                    }
                    else
                    {
                        Console.WriteLine("mode: bootloader");
                        // The warning goes through the notifier, so standard output holds only the
                        // mode line.
                        notifier.Warning("Device is in bootloader mode. " +
                            "Firmware version and HAL info are only available in firmware mode.");
                    }
                    return (int)ExitCode.Success;
                }

                if (parser.HasAny("json"))
                {
                    // Null strings become empty, so every JSON key gets a string value. The text
                    // branch below prints null as empty through interpolation anyway.
                    Console.WriteLine(new JsonWriter().BeginObject()
                        .KeyValue("device", connection.DeviceName ?? string.Empty).Comma()
                        .KeyValue("manufacturer", connection.ManufacturerName ?? string.Empty).Comma()
                        .KeyValue("firmware", connection.DeviceVersion ?? string.Empty).Comma()
                        .KeyValue("core", connection.CoreVersion ?? string.Empty).Comma()
                        .KeyValue("mode", "firmware")
                        .EndObject().ToString());
                }
                else
                {
                    Console.WriteLine($"device:       {connection.DeviceName}");
                    Console.WriteLine($"manufacturer: {connection.ManufacturerName}");
                    Console.WriteLine($"firmware:     {connection.DeviceVersion}");
                    Console.WriteLine($"core:         {connection.CoreVersion}");
                    Console.WriteLine("mode:         firmware");
                }
                return (int)ExitCode.Success;
            }
        }

        private static int RunAssemblies(ConnectionManager manager, ArgumentParser parser, IUserNotifier notifier)
        {
            using (var connection = Connect(manager, parser, notifier))
            {
                if (connection == null) return (int)ExitCode.Connection;

                var assemblies = connection.GetAssemblies();
                var asJson = parser.HasAny("json");

                // A null list and an empty list are treated alike and count as Success.
                // deployment-map, by contrast, fails on an empty result.
                if (assemblies == null || assemblies.Count == 0)
                {
                    if (asJson)
                    {
                        // JSON mode prints an empty array rather than a warning, so the output
                        // stays parseable.
                        Console.WriteLine("[]");
                    }
                    else
                    {
                        notifier.Warning(Text.Text_Information_NoAssembly);
                    }
                    return (int)ExitCode.Success;
                }

                if (asJson)
                {
                    var json = new JsonWriter().BeginArray();
                    for (int i = 0; i < assemblies.Count; i++)
                    {
                        if (i > 0) json.Comma();
                        json.BeginObject()
                            .KeyValue("name", assemblies[i].Name).Comma()
                            .KeyValue("version", assemblies[i].Version.ToString())
                            .EndObject();
                    }
                    Console.WriteLine(json.EndArray().ToString());
                }
                else
                {
                    foreach (var asm in assemblies)
                    {
                        Console.WriteLine($"{asm.Name} {asm.Version}");
                    }
                }

                return (int)ExitCode.Success;
            }
        }

        /// <summary>
        /// The confirmation comes before Connect, so declining never opens a port. A declined
        /// prompt returns Usage, and --yes or -y skips the prompt.
        /// </summary>
        private static async Task<int> RunEraseApp(ConnectionManager manager, ArgumentParser parser, IUserNotifier notifier)
        {
            if (!parser.HasAny("yes", "y") && !notifier.Confirm(Text.Text_Question_Erase))
            {
                return (int)ExitCode.Usage;
            }

            using (var connection = Connect(manager, parser, notifier))
            {
                if (connection == null) return (int)ExitCode.Connection;

                // The blocking erase runs on a pool thread through Task.Run and is awaited. The
                // connection stays inside the using block until it finishes.
                var result = await Task.Run(() => connection.EraseApp());
                if (!result)
                {
                    notifier.Error("Erase application failed.");
                    return (int)ExitCode.Operation;
                }

                notifier.Info("Application erased.");
                return (int)ExitCode.Success;
            }
        }

        /// <summary>
        /// Same confirm-then-connect order as RunEraseApp, with its own prompt text and completion
        /// message.
        /// </summary>
        private static async Task<int> RunEraseAll(ConnectionManager manager, ArgumentParser parser, IUserNotifier notifier)
        {
            if (!parser.HasAny("yes", "y") && !notifier.Confirm(Text.Text_Question_EraseAll))
            {
                return (int)ExitCode.Usage;
            }

            using (var connection = Connect(manager, parser, notifier))
            {
                if (connection == null) return (int)ExitCode.Connection;

                // A false result from EraseAll maps to Operation; a thrown exception ends in
                // RunAsync's catch.
                var result = await Task.Run(() => connection.EraseAll());
                if (!result)
                {
                    notifier.Error("Erase all failed.");
                    return (int)ExitCode.Operation;
                }

                notifier.Info(Text.Text_Information_EraseAllCompleted);
                return (int)ExitCode.Success;
            }
        }

        private static int RunDeploymentMap(ConnectionManager manager, ArgumentParser parser, IUserNotifier notifier)
        {
            using (var connection = Connect(manager, parser, notifier))
            {
                if (connection == null) return (int)ExitCode.Connection;

                var map = connection.GetDeploymentMap();
                var asJson = parser.HasAny("json");

                // A missing or empty map returns Operation. JSON mode still prints an empty array
                // so the output stays parseable.
                if (map == null || map.Length == 0)
                {
                    if (asJson) Console.WriteLine("[]");
                    else notifier.Warning("No deployment map available.");
                    return (int)ExitCode.Operation;
                }

                if (asJson)
                {
                    var json = new JsonWriter().BeginArray();
                    for (int i = 0; i < map.Length; i++)
                    {
                        if (i > 0) json.Comma();
                        // Index is 1-based. Address and sector size are hex strings padded to
                        // eight digits, so an address of 4096 becomes "0x00001000". sectorCount
                        // and secured stay numeric and boolean.
                        json.BeginObject()
                            .KeyValue("index", i + 1).Comma()
                            .KeyValue("address", "0x" + map[i].Address.ToString("X8")).Comma()
                            .KeyValue("sectorSize", "0x" + map[i].SectorSize.ToString("X8")).Comma()
                            .KeyValue("sectorCount", map[i].SectorCount).Comma()
                            .KeyValue("secured", map[i].IsSecured)
                            .EndObject();
                    }
                    Console.WriteLine(json.EndArray().ToString());
                }
                else
                {
                    for (int i = 0; i < map.Length; i++)
                    {
                        // The text form prints the sector count in hex as well, so a count of 16
                        // appears as 0x00000010 while the JSON form gives 16.
                        Console.WriteLine($"Region {i + 1}: Start=0x{map[i].Address:X8}, SectorSize=0x{map[i].SectorSize:X8}, Count=0x{map[i].SectorCount:X8}, Secured={(map[i].IsSecured ? "Yes" : "No")}");
                    }
                }

                return (int)ExitCode.Success;
            }
        }

        private static int RunReboot(ConnectionManager manager, ArgumentParser parser, IUserNotifier notifier)
        {
            using (var connection = Connect(manager, parser, notifier))
            {
                if (connection == null) return (int)ExitCode.Connection;

                // --cold with any value asks for a cold reboot. Reboot returns no result here, so
                // Success only means the call returned without an exception.
                var coldReboot = parser.HasAny("cold");
                connection.Reboot(coldReboot);
                notifier.Info(coldReboot ? "Cold reboot requested." : "Reboot requested.");
                return (int)ExitCode.Success;
            }
        }

        private static int RunPause(ConnectionManager manager, ArgumentParser parser, IUserNotifier notifier)
        {
            using (var connection = Connect(manager, parser, notifier))
            {
                if (connection == null) return (int)ExitCode.Connection;

                // PauseApp and ResumeApp report their outcome as a bool, and false maps to
                // Operation.
                if (!connection.PauseApp())
                {
                    notifier.Error("Pause failed.");
                    return (int)ExitCode.Operation;
                }

                notifier.Info("Application paused.");
                return (int)ExitCode.Success;
            }
        }

        private static int RunResume(ConnectionManager manager, ArgumentParser parser, IUserNotifier notifier)
        {
            using (var connection = Connect(manager, parser, notifier))
            {
                if (connection == null) return (int)ExitCode.Connection;

                // Mirrors RunPause with ResumeApp and its own messages.
                if (!connection.ResumeApp())
                {
                    notifier.Error("Resume failed.");
                    return (int)ExitCode.Operation;
                }

                notifier.Info("Application resumed.");
                return (int)ExitCode.Success;
            }
        }

        /// <summary>
        /// The connection is opened before --file is checked, so a bad path is reported only after
        /// a port has been opened.
        /// </summary>
        private static async Task<int> RunUpdateFirmware(ConnectionManager manager, ArgumentParser parser, IUserNotifier notifier)
        {
            using (var connection = Connect(manager, parser, notifier))
            {
                if (connection == null) return (int)ExitCode.Connection;

                var firmwarePath = parser.GetValue("file");
                string result;

                // Without --file the parameterless UpdateFirmware overload is used.
                if (!string.IsNullOrWhiteSpace(firmwarePath))
                {
                    if (!File.Exists(firmwarePath))
                    {
                        notifier.Error(Text.Text_Invalid_Firmware_FilePath);
                        return (int)ExitCode.Input;
                    }

                    result = await connection.UpdateFirmware(firmwarePath);
                }
                else
                {
                    result = await connection.UpdateFirmware();
                }

                // Success means ordinal equality with the text resource for a finished upload. Any
                // other returned string is shown as the error text.
                if (!string.Equals(result, Text.Text_FirmwareUpdate_Uploaded, StringComparison.Ordinal))
                {
                    notifier.Error(result);
                    return (int)ExitCode.Operation;
                }

                notifier.Info(result);
                return (int)ExitCode.Success;
            }
        }

        /// <summary>
        /// The file must exist and the key must pass ValidateKey before Connect is called, so bad
        /// input returns Input without touching the device.
        /// </summary>
        private static async Task<int> RunLoadApp(ConnectionManager manager, ArgumentParser parser, IUserNotifier notifier)
        {
            var filePath = parser.GetValue("file");
            var key = parser.GetValue("key");

            if (string.IsNullOrWhiteSpace(filePath) || !File.Exists(filePath))
            {
                notifier.Error(Text.Text_Invalid_FilePath);
                return (int)ExitCode.Input;
            }

            if (!ConfigHelpers.ValidateKey(key))
            {
                notifier.Error(Text.Text_Invalid_Key);
                return (int)ExitCode.Input;
            }

            using (var connection = Connect(manager, parser, notifier))
            {
                if (connection == null) return (int)ExitCode.Connection;

                // The text key is converted only after ValidateKey has accepted it. appVersion
                // receives the version that is shown in the success message.
                var applicationKey = ConfigHelpers.ToKey32(key);
                var appBuffer = connection.AuthenticateApplication(
                    filePath,
                    LegacyApplicationSignature,
                    ConfigHelpers.AppUploadHeaderKey,
                    applicationKey,
                    out uint appVersion);

                // A null buffer is reported as a wrong file format or key and returns Input, not
                // Operation.
                if (appBuffer == null)
                {
                    notifier.Error(Text.Text_Invalid_FileFormatOrKey);
                    return (int)ExitCode.Input;
                }

                // Only the buffer returned by AuthenticateApplication is sent, on a pool thread,
                // and the call is awaited.
                var ok = await Task.Run(() => connection.LoadApp(appBuffer));
                if (!ok)
                {
                    notifier.Error("Load application failed.");
                    return (int)ExitCode.Operation;
                }

                notifier.Info("Application loaded. Version: " + ConfigHelpers.IntegerToVersion(appVersion));
                return (int)ExitCode.Success;
            }
        }

        /// <summary>
        /// Needs --out ending in .tca in any letter case, a valid key and a version string. All
        /// three are checked before connecting.
        /// </summary>
        private static async Task<int> RunSaveApp(ConnectionManager manager, ArgumentParser parser, IUserNotifier notifier)
        {
            var filePath = parser.GetValue("out");
            var key = parser.GetValue("key");
            var versionText = parser.GetValue("version");

            if (string.IsNullOrWhiteSpace(filePath) || !filePath.EndsWith(".tca", StringComparison.OrdinalIgnoreCase))
            {
                notifier.Error(Text.Text_Invalid_FilePath);
                return (int)ExitCode.Input;
            }

            if (!ConfigHelpers.ValidateKey(key))
            {
                notifier.Error(Text.Text_Invalid_Key);
                return (int)ExitCode.Input;
            }

            uint version;
            // Any exception from parsing the version, of any type, is reported as an invalid
            // version and returns Input.
            try
            {
                version = ConfigHelpers.VersionStringToInteger(versionText);
            }
            catch
            {
                notifier.Error(Text.Text_Invalid_Version);
                return (int)ExitCode.Input;
            }

            using (var connection = Connect(manager, parser, notifier))
            {
                if (connection == null) return (int)ExitCode.Connection;

                // SaveApp returns no result here, so the success message follows whenever it
                // completes. An exception from it ends in RunAsync's catch as Unexpected.
                await Task.Run(() =>
                    connection.SaveApp(filePath,
                        LegacyApplicationSignature,
                        ConfigHelpers.AppUploadHeaderKey,
                        ConfigHelpers.ToKey32(key),
                        version));

                notifier.Info("Application saved to " + filePath);
                return (int)ExitCode.Success;
            }
        }

        private static int RunGetConfig(ConnectionManager manager, ArgumentParser parser, IUserNotifier notifier)
        {
            using (var connection = Connect(manager, parser, notifier))
            {
                if (connection == null) return (int)ExitCode.Connection;

                // The device name comes back through the ref parameter, and the configuration bits
                // are the return value.
                string name = string.Empty;
                var config = connection.GetDeviceConfiguration(ref name);

                var hasExternalFlash = (config & MideVioronics.TinyCLR.Debugger.WireProtocol.Commands.Debugging_Deployment_Status.DeviceConfiguration.CONFIG_ENABLE_EXTERNAL_FLASH) != 0;
                var hasExternalHeap = (config & MideVioronics.TinyCLR.Debugger.WireProtocol.Commands.Debugging_Deployment_Status.DeviceConfiguration.CONFIG_ENABLE_EXTERNAL_HEAP) != 0;
                var hasDebugDisabled = (config & MideVioronics.TinyCLR.Debugger.WireProtocol.Commands.Debugging_Deployment_Status.DeviceConfiguration.CONFIG_DISABLE_DEBUG_INTERFACE) != 0;
                var hasSlowClock = (config & MideVioronics.TinyCLR.Debugger.WireProtocol.Commands.Debugging_Deployment_Status.DeviceConfiguration.CONFIG_ENABLE_SLOW_CLOCK) != 0;
                var hasPinDisabled = (config & MideVioronics.TinyCLR.Debugger.WireProtocol.Commands.Debugging_Deployment_Status.DeviceConfiguration.CONFIG_DISABLE_APP_PIN) != 0;
                var hasUsb = (config & MideVioronics.TinyCLR.Debugger.WireProtocol.Commands.Debugging_Deployment_Status.DeviceConfiguration.CONFIG_DEBUGGING_USB) != 0;
                var hasUart = (config & MideVioronics.TinyCLR.Debugger.WireProtocol.Commands.Debugging_Deployment_Status.DeviceConfiguration.CONFIG_DEBUGGING_UART) != 0;
                // If both debugging bits are set, usb is reported. If neither is set, the mode is
                // none.
                var debugMode = hasUsb ? "usb" : hasUart ? "uart" : "none";

                if (parser.HasAny("json"))
                {
                    Console.WriteLine(new JsonWriter().BeginObject()
                        .KeyValue("name", name ?? string.Empty).Comma()
                        .KeyValue("enableExternalFlash", hasExternalFlash).Comma()
                        .KeyValue("enableExternalHeap", hasExternalHeap).Comma()
                        .KeyValue("disableDebugInterface", hasDebugDisabled).Comma()
                        .KeyValue("enableSlowClock", hasSlowClock).Comma()
                        .KeyValue("disableAppPin", hasPinDisabled).Comma()
                        .KeyValue("debugMode", debugMode)
                        .EndObject().ToString());
                }
                else
                {
                    // The text keys match the set-config option names, so a printed line names the
                    // option that changes it.
                    Console.WriteLine($"name:                    {name}");
                    Console.WriteLine($"enable-external-flash:   {hasExternalFlash}");
                    Console.WriteLine($"enable-external-heap:    {hasExternalHeap}");
                    Console.WriteLine($"disable-debug-interface: {hasDebugDisabled}");
                    Console.WriteLine($"enable-slow-clock:       {hasSlowClock}");
                    Console.WriteLine($"disable-app-pin:         {hasPinDisabled}");
                    Console.WriteLine($"debug-mode:              {debugMode}");
                }

                return (int)ExitCode.Success;
            }
        }

        /// <summary>
        /// Read-modify-write: the current bits and name are fetched first, so every setting not
        /// named on the command line keeps the device's value.
        /// </summary>
        private static int RunSetConfig(ConnectionManager manager, ArgumentParser parser, IUserNotifier notifier)
        {
            using (var connection = Connect(manager, parser, notifier))
            {
                if (connection == null) return (int)ExitCode.Connection;

                string currentName = string.Empty;
                var config = connection.GetDeviceConfiguration(ref currentName);

                // Without --name the current name is kept, so the change-name bit below is not
                // set.
                var name = parser.GetValue("name") ?? currentName;

                // ApplyFlag can only turn bits on. Leaving an option out keeps the bit as it was
                // read, and these options offer no way to clear one.
                ApplyFlag(parser, "enable-external-flash", MideVioronics.TinyCLR.Debugger.WireProtocol.Commands.Debugging_Deployment_Status.DeviceConfiguration.CONFIG_ENABLE_EXTERNAL_FLASH, ref config);
                ApplyFlag(parser, "enable-external-heap", MideVioronics.TinyCLR.Debugger.WireProtocol.Commands.Debugging_Deployment_Status.DeviceConfiguration.CONFIG_ENABLE_EXTERNAL_HEAP, ref config);
                ApplyFlag(parser, "disable-debug-interface", MideVioronics.TinyCLR.Debugger.WireProtocol.Commands.Debugging_Deployment_Status.DeviceConfiguration.CONFIG_DISABLE_DEBUG_INTERFACE, ref config);
                ApplyFlag(parser, "enable-slow-clock", MideVioronics.TinyCLR.Debugger.WireProtocol.Commands.Debugging_Deployment_Status.DeviceConfiguration.CONFIG_ENABLE_SLOW_CLOCK, ref config);
                ApplyFlag(parser, "disable-app-pin", MideVioronics.TinyCLR.Debugger.WireProtocol.Commands.Debugging_Deployment_Status.DeviceConfiguration.CONFIG_DISABLE_APP_PIN, ref config);

                // Both debugging bits are cleared before one is set, so at most one interface is
                // selected and 'none' leaves both cleared. An unknown mode returns Input before
                // anything is written to the device.
                var debugMode = parser.GetValue("debug-mode");
                if (!string.IsNullOrWhiteSpace(debugMode))
                {
                    config &= ~MideVioronics.TinyCLR.Debugger.WireProtocol.Commands.Debugging_Deployment_Status.DeviceConfiguration.CONFIG_DEBUGGING_USB;
                    config &= ~MideVioronics.TinyCLR.Debugger.WireProtocol.Commands.Debugging_Deployment_Status.DeviceConfiguration.CONFIG_DEBUGGING_UART;

                    if (string.Equals(debugMode, "usb", StringComparison.OrdinalIgnoreCase))
                    {
                        config |= MideVioronics.TinyCLR.Debugger.WireProtocol.Commands.Debugging_Deployment_Status.DeviceConfiguration.CONFIG_DEBUGGING_USB;
                    }
                    else if (string.Equals(debugMode, "uart", StringComparison.OrdinalIgnoreCase))
                    {
                        config |= MideVioronics.TinyCLR.Debugger.WireProtocol.Commands.Debugging_Deployment_Status.DeviceConfiguration.CONFIG_DEBUGGING_UART;
                    }
                    else if (!string.Equals(debugMode, "none", StringComparison.OrdinalIgnoreCase))
                    {
                        notifier.Error("Invalid debug mode. Use: none|usb|uart");
                        return (int)ExitCode.Input;
                    }
                }

                // The comparison is ordinal and case-sensitive, so changing 'Board' to 'board'
                // sets the change-name bit.
                if (!string.Equals(name, currentName, StringComparison.Ordinal))
                {
                    config |= MideVioronics.TinyCLR.Debugger.WireProtocol.Commands.Debugging_Deployment_Status.DeviceConfiguration.CONFIG_CHANGE_NAME;
                }

                // The whole updated bitmask and name are written in one call, and a false result
                // maps to Operation.
                if (!connection.SetDeviceConfiguration(config, name))
                {
                    notifier.Error(Text.Text_ApplyConfiguration_Failed);
                    return (int)ExitCode.Operation;
                }

                notifier.Info(Text.Text_ApplyConfiguration_Success);
                return (int)ExitCode.Success;
            }
        }

        /// <summary>
        /// RTC access needs firmware mode. A bootloader connection returns Connection rather than
        /// Operation.
        /// </summary>
        private static int RunGetRtc(ConnectionManager manager, ArgumentParser parser, IUserNotifier notifier)
        {
            using (var connection = Connect(manager, parser, notifier))
            {
                if (connection == null) return (int)ExitCode.Connection;

                if (connection.IsLoader)
                {
                    notifier.Error("RTC commands require firmware mode, not bootloader.");
                    return (int)ExitCode.Connection;
                }

                // On a false result dt is not printed, and the command returns Operation.
                if (!connection.GetRtcDateTime(out var dt))
                {
                    notifier.Error("Failed to read RTC.");
                    return (int)ExitCode.Operation;
                }

                if (parser.HasAny("json"))
                {
                    // The components are written as separate numbers. "iso" holds the same text
                    // that the plain branch prints.
                    Console.WriteLine(new JsonWriter().BeginObject()
                        .KeyValue("year", dt.Year).Comma()
                        .KeyValue("month", dt.Month).Comma()
                        .KeyValue("day", dt.Day).Comma()
                        .KeyValue("hour", dt.Hour).Comma()
                        .KeyValue("minute", dt.Minute).Comma()
                        .KeyValue("second", dt.Second).Comma()
                        .KeyValue("iso", dt.ToString())
                        .EndObject().ToString());
                }
                else
                {
                    Console.WriteLine(dt.ToString());
                }

                return (int)ExitCode.Success;
            }
        }

        /// <summary>
        /// The time is parsed and range-checked before Connect, so invalid input never opens a
        /// port.
        /// </summary>
        private static int RunSetRtc(ConnectionManager manager, ArgumentParser parser, IUserNotifier notifier)
        {
            var time = parser.GetValue("time");
            if (string.IsNullOrWhiteSpace(time))
            {
                notifier.Error("Missing --time. Use --time:YYYY-MM-DDTHH:MM:SS");
                return (int)ExitCode.Input;
            }

            DateTime parsed;
            // Accepted layouts are ISO with a T, a space-separated form, a slash-separated form,
            // and ISO with a trailing zone designator. The invariant culture keeps parsing
            // independent of the machine's locale, and values without a zone are taken as local
            // time.
            if (!DateTime.TryParseExact(
                time,
                new[] { "yyyy-MM-ddTHH:mm:ss", "yyyy-MM-dd HH:mm:ss", "yyyy/MM/dd HH:mm:ss", "yyyy-MM-ddTHH:mm:ssK" },
                CultureInfo.InvariantCulture,
                DateTimeStyles.AssumeLocal,
                out parsed))
            {
                notifier.Error($"Invalid --time value '{time}'. Expected YYYY-MM-DDTHH:MM:SS.");
                return (int)ExitCode.Input;
            }

            // The year range is enforced here. It also keeps the later casts to uint non-negative.
            if (parsed.Year < 2000 || parsed.Year > 2099)
            {
                notifier.Error("Year must be in 2000..2099.");
                return (int)ExitCode.Input;
            }

            using (var connection = Connect(manager, parser, notifier))
            {
                if (connection == null) return (int)ExitCode.Connection;

                if (connection.IsLoader)
                {
                    notifier.Error("RTC commands require firmware mode, not bootloader.");
                    return (int)ExitCode.Connection;
                }

                // Each component is sent as a separate unsigned value. The readback from the
                // device is printed so the stored time can be checked.
                if (!connection.SetRtcDateTime(
                        (uint)parsed.Year, (uint)parsed.Month, (uint)parsed.Day,
                        (uint)parsed.Hour, (uint)parsed.Minute, (uint)parsed.Second,
                        out var readback))
                {
                    notifier.Error("Failed to set RTC.");
                    return (int)ExitCode.Operation;
                }

                notifier.Info($"RTC set. Readback: {readback}");
                return (int)ExitCode.Success;
            }
        }

        /// <summary>
        /// Needs no device. Reads the whole file, decrypts a copy of the header and reports its
        /// fields. Returns Operation when the magic is wrong or when a supplied key fails the CRC
        /// check.
        /// </summary>
        private static int RunTcaInfo(ArgumentParser parser, IUserNotifier notifier)
        {
            var filePath = parser.GetValue("file");
            if (string.IsNullOrWhiteSpace(filePath) || !File.Exists(filePath))
            {
                notifier.Error(Text.Text_Invalid_FilePath);
                return (int)ExitCode.Input;
            }

            var file = File.ReadAllBytes(filePath);
            var headerSize = (int)MideVioronics.Bootloader.Interface.UploadHeader.TotalSize;
            // A file shorter than the header is rejected as Input. A file of exactly header size
            // gives a body size of zero.
            if (file.Length < headerSize)
            {
                notifier.Error("File is smaller than a valid TCA header.");
                return (int)ExitCode.Input;
            }

            // The header is decrypted with the upload header key.
            var headerBuffer = new byte[headerSize];
            // Only a copy is decrypted, so file keeps its original bytes for the size report and
            // for cutting out the body later.
            Array.Copy(file, 0, headerBuffer, 0, headerSize);
            new MideVioronics.Bootloader.Interface.Xtea(ConfigHelpers.AppUploadHeaderKey).Decrypt(headerBuffer, 0, headerSize);

            var header = new MideVioronics.Bootloader.Interface.UploadHeader();
            using (var ms = new System.IO.MemoryStream(headerBuffer))
            using (var reader = new System.IO.BinaryReader(ms))
            {
                // The header fields are read from the decrypted bytes in the order
                // UploadHeader.Deserialize defines.
                header.Deserialize(reader);
            }

            // A wrong magic does not stop the report: it is printed first and turned into
            // Operation at the end.
            var magicValid = header.MagicNumber == LegacyApplicationSignature;
            var bodySize = file.Length - headerSize;
            // A null label means no known target. The JSON output writes null for it and the text
            // output writes an 'unknown' note.
            var targetLabel = ConfigHelpers.DeviceTagToString(header.Address);

            var asJson = parser.HasAny("json");
            // keyStatus and crcOk stay null when no key is given. That drops the key line from the
            // output and leaves the CRC out of the exit code.
            string keyStatus = null;
            bool? crcOk = null;

            // Optional key validation: if --key:XX-XX... is supplied, decrypt the body
            // with it and compare CRC. A mismatch here implies wrong key.
            var keyString = parser.GetValue("key");
            if (!string.IsNullOrWhiteSpace(keyString))
            {
                // A key that is present but badly formed returns Input before any output is
                // printed.
                if (!ConfigHelpers.ValidateKey(keyString))
                {
                    notifier.Error(Text.Text_Invalid_Key);
                    return (int)ExitCode.Input;
                }

                var bodyBuffer = new byte[bodySize];
                // The body starts right after the header and is copied, so decrypting it leaves
                // the file bytes unchanged.
                Array.Copy(file, headerSize, bodyBuffer, 0, bodySize);
                new MideVioronics.Bootloader.Interface.Xtea(ConfigHelpers.ToKey32(keyString)).Decrypt(bodyBuffer, 0, bodySize);
                var computedCrc = MideVioronics.Bootloader.Interface.Crc.CalculuateCrc16(bodyBuffer, 0, bodySize);
                crcOk = computedCrc == header.Crc;
                // keyStatus is "valid" when the computed CRC equals the header's CRC and
                // "mismatch" otherwise.
                keyStatus = crcOk.Value ? "valid" : "mismatch";
            }

            if (asJson)
            {
                // Version goes through IntegerToVersion so that the file and the device report
                // versions in the same form.
                var json = new JsonWriter().BeginObject()
                    .KeyValue("file", filePath).Comma()
                    .KeyValue("fileSize", file.Length).Comma()
                    .KeyValue("bodySize", bodySize).Comma()
                    .KeyValue("magicValid", magicValid).Comma()
                    .KeyValue("magicNumber", "0x" + header.MagicNumber.ToString("X8")).Comma()
                    .KeyValue("version", ConfigHelpers.IntegerToVersion(header.Version)).Comma()
                    .KeyValue("crc", "0x" + header.Crc.ToString("X8")).Comma()
                    .Property("target");
                // The target property is opened without a value and then filled with the label or
                // a JSON null.
                if (targetLabel != null) json.Value(targetLabel); else json.ValueNull();
                // keyStatus, with its leading comma, is added only when a key was checked, so the
                // object stays valid JSON either way.
                if (keyStatus != null) json.Comma().KeyValue("keyStatus", keyStatus);
                Console.WriteLine(json.EndObject().ToString());
            }
            else
            {
                Console.WriteLine($"file:        {filePath}");
                Console.WriteLine($"file size:   {file.Length} bytes");
                Console.WriteLine($"body size:   {bodySize} bytes");
                Console.WriteLine($"magic:       0x{header.MagicNumber:X8} ({(magicValid ? "valid" : "invalid - not a TCA file")})");
                Console.WriteLine($"version:     {ConfigHelpers.IntegerToVersion(header.Version)}");
                Console.WriteLine($"crc:         0x{header.Crc:X8}");
                Console.WriteLine($"target:      {targetLabel ?? "unknown (legacy file or unset)"}");
                if (keyStatus != null) Console.WriteLine($"key check:   {keyStatus}");
            }

            // These checks run after the output, so the report is always printed. When no key was
            // given, the CRC can never fail the command.
            if (!magicValid)         return (int)ExitCode.Operation;
            if (crcOk.HasValue && !crcOk.Value) return (int)ExitCode.Operation;
            return (int)ExitCode.Success;
        }

        /// <summary>
        /// Only --project, or --csproj as a fallback, is required. Configuration defaults to Debug
        /// and device to SC20xxx. Key, version and out are passed on as given, null when absent,
        /// for BuildAndGenerate to handle.
        /// </summary>
        private static int RunBuildTca(ArgumentParser parser, IUserNotifier notifier)
        {
            var projectPath = parser.GetValue("project") ?? parser.GetValue("csproj");
            if (string.IsNullOrWhiteSpace(projectPath))
            {
                notifier.Error("Missing project path. Use --project:path\\to\\app.csproj");
                return (int)ExitCode.Input;
            }

            var result = TinyClrProjectBuilder.BuildAndGenerate(new TinyClrProjectBuilder.BuildRequest
            {
                ProjectPath = projectPath,
                Configuration = parser.GetValue("configuration") ?? "Debug",
                Device = parser.GetValue("device") ?? "SC20xxx",
                Key = parser.GetValue("key"),
                Version = parser.GetValue("version"),
                OutputDirectory = parser.GetValue("out")
            });

            // result.Message is shown either way; only on success do the three output paths
            // follow.
            if (!result.Success)
            {
                notifier.Error(result.Message);
                return (int)ExitCode.Operation;
            }

            notifier.Info(result.Message);
            notifier.Info("TCA: " + result.TcaPath);
            notifier.Info("RAW: " + result.RawPath);
            notifier.Info("KEY: " + result.KeyPath);
            return (int)ExitCode.Success;
        }

        /// <summary>
        /// Only the option's presence counts and its value is ignored. The bit is ORed into config
        /// and never cleared.
        /// </summary>
        private static void ApplyFlag(
            ArgumentParser parser,
            string key,
            MideVioronics.TinyCLR.Debugger.WireProtocol.Commands.Debugging_Deployment_Status.DeviceConfiguration flag,
            ref MideVioronics.TinyCLR.Debugger.WireProtocol.Commands.Debugging_Deployment_Status.DeviceConfiguration config)
        {
            if (parser.HasAny(key))
            {
                config |= flag;
            }
        }

        /// <summary>
        /// Returns null after reporting an error, either when no port is found or when the manager
        /// cannot connect. Callers only map null to Connection.
        /// </summary>
        private static DeviceConnection Connect(ConnectionManager manager, ArgumentParser parser, IUserNotifier notifier)
        {
            var port = parser.GetValue("port");

            if (string.IsNullOrWhiteSpace(port))
            {
                var ports = manager.GetPorts();
                if (ports.Count == 0)
                {
                    notifier.Error("No device ports found.");
                    return null;
                }

                // Without --port the first listed port is used and a warning names it. For
                // example, ports COM5 and COM7 give COM5.
                port = ports[0];
                notifier.Warning($"No port specified. Using: {port}");
            }

            // An explicit --port is not checked against the port list first; the manager's Connect
            // decides whether it works.
            var connection = manager.Connect(port);
            if (connection == null)
            {
                notifier.Error($"Unable to connect to '{port}'.");
            }

            return connection;
        }

        /// <summary>
        /// Prints fixed text only and reads no arguments. The exit code table at the end repeats
        /// the ExitCode values by hand.
        /// </summary>
        public static void PrintHelp()
        {
            Console.WriteLine("TinyCLR Config CLI");
            Console.WriteLine();
            Console.WriteLine("Mode:");
            Console.WriteLine("  TinyCLR-Config.exe                      CLI mode (default)");
            Console.WriteLine("  TinyCLR-Config.exe -g                   Launch GUI");
            Console.WriteLine("  TinyCLR-Config.exe --help               Show help");
            Console.WriteLine("  TinyCLR-Config.exe --version            Show version");
            Console.WriteLine();
            Console.WriteLine("CLI command pattern:");
            Console.WriteLine("  TinyCLR-Config.exe -cmd:<command> [options]");
            Console.WriteLine();
            Console.WriteLine("Commands:");
            Console.WriteLine("  ports                                   [--json]");
            Console.WriteLine("  ping --port:SC20260");
            Console.WriteLine("  device-info --port:SC20260              [--json]   (alias: info)");
            Console.WriteLine("  assemblies --port:SC20260               [--json]");
            Console.WriteLine("  erase-app --port:SC20260 --yes");
            Console.WriteLine("  erase-all --port:SC20260 --yes");
            Console.WriteLine("  deployment-map --port:SC20260           [--json]");
            Console.WriteLine("  reboot --port:SC20260 [--cold]");
            Console.WriteLine("  pause --port:SC20260");
            Console.WriteLine("  resume --port:SC20260");
            Console.WriteLine("  update-firmware --port:SC20260 [--file:path.ghi]");
            Console.WriteLine("  load-app --port:SC20260 --file:path.tca --key:AA-BB-...-FF");
            Console.WriteLine("  save-app --port:SC20260 --out:path.tca --key:AA-BB-...-FF --version:1.0.0.0");
            Console.WriteLine("  get-config --port:SC20260               [--json]");
            Console.WriteLine("  set-config --port:SC20260 [--name:MyDevice] [--enable-external-heap] [--enable-external-flash]");
            Console.WriteLine("             [--disable-debug-interface] [--enable-slow-clock] [--disable-app-pin] [--debug-mode:none|usb|uart]");
            Console.WriteLine("  get-rtc --port:SC20260                  [--json]");
            Console.WriteLine("  set-rtc --port:SC20260 --time:YYYY-MM-DDTHH:MM:SS");
            Console.WriteLine("  tca-info --file:path.tca                [--key:AA-BB-...-FF] [--json]");
            Console.WriteLine("  build-tca --project:path.csproj [--configuration:Debug|Release] [--device:SC20xxx|SC13xxx]");
            Console.WriteLine("            [--key:AA-BB-...-FF] [--version:1.0.0.1] [--out:path.tca|outDir]");
            Console.WriteLine();
            Console.WriteLine("Exit codes:");
            Console.WriteLine("   0  Success");
            Console.WriteLine("  -1  Usage (invalid command, missing required confirmation)");
            Console.WriteLine("  -2  Connection (no port found, cannot open port)");
            Console.WriteLine("  -3  Operation (device-side operation failed)");
            Console.WriteLine("  -4  Input (invalid file, key, or version)");
            Console.WriteLine("  -5  Unexpected (uncaught exception - pass --verbose for stack)");
        }

        public static void PrintVersion()
        {
            var asm = System.Reflection.Assembly.GetExecutingAssembly();
            // Uses the informational version attribute if present, then the assembly version, then
            // 'unknown' when neither can be read.
            var info = asm.GetCustomAttribute<System.Reflection.AssemblyInformationalVersionAttribute>()?.InformationalVersion
                       ?? asm.GetName().Version?.ToString()
                       ?? "unknown";
            Console.WriteLine(info);
        }

        // True if there's a "-help" / "--help" / "-?" style flag in the args.
        private static bool IsBareFlag(string[] args, string name)
        {
            // Works on the raw args, independent of ArgumentParser. Everything after the leading
            // dashes or slashes must equal name, so '--help:x' does not match while '/?' and
            // '---v' do.
            if (args == null) return false;
            foreach (var a in args)
            {
                if (string.IsNullOrWhiteSpace(a)) continue;
                // Words without a leading '-' or '/' are positional and can never count as flags.
                if (a[0] != '-' && a[0] != '/') continue;
                if (string.Equals(a.TrimStart('-', '/'), name, StringComparison.OrdinalIgnoreCase))
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Splits the arguments into named options and positional words. An argument starting with
        /// '-' or '/' is an option, and anything else goes to the remainder list in order.
        /// </summary>
        private sealed class ArgumentParser
        {
            /// <summary>
            /// Keys ignore case, and a repeated option keeps its last value.
            /// </summary>
            private readonly Dictionary<string, string> options = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            private readonly List<string> remainder = new List<string>();

            public ArgumentParser(IEnumerable<string> args)
            {
                foreach (var arg in args ?? Array.Empty<string>())
                {
                    // Null or blank arguments are dropped and count neither as options nor as
                    // positional words.
                    if (string.IsNullOrWhiteSpace(arg)) continue;

                    if (arg.StartsWith("-") || arg.StartsWith("/"))
                    {
                        // Only the first colon splits, so '--file:C:\app.tca' gives key 'file' and
                        // value 'C:\app.tca'. All leading dashes and slashes are trimmed, so
                        // '-port', '--port' and '/port' give the same key.
                        var split = arg.TrimStart('-', '/').Split(new[] { ':' }, 2);
                        var key = split[0];
                        // An option with no colon gets the value "1", so '--port' alone makes
                        // GetValue("port") return "1".
                        var value = split.Length > 1 ? split[1] : "1";
                        options[key] = value;
                    }
                    else
                    {
                        remainder.Add(arg);
                    }
                }
            }

            /// <summary>
            /// True when at least one of the given keys was present, whatever its value.
            /// </summary>
            public bool HasAny(params string[] keys)
            {
                return keys.Any(k => options.ContainsKey(k));
            }

            /// <summary>
            /// Returns null for an absent key, and callers use ?? on that null to apply defaults.
            /// '--out:' gives an empty string rather than null, which ?? does not replace.
            /// </summary>
            public string GetValue(string key)
            {
                return options.TryGetValue(key, out var value) ? value : null;
            }

            /// <summary>
            /// Only the first positional word is ever read, and it serves as the command name when
            /// --cmd is absent.
            /// </summary>
            public string GetRemainderFirst()
            {
                return remainder.Count > 0 ? remainder[0] : null;
            }
        }
    }
}
