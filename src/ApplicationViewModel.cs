/*
 * Drives a Bluetooth firmware updater. OnLoaded reads the configuration off the UI thread and
 * starts repeated BtLib scans, whose results fill a dictionary that DeviceItems filters against
 * the configuration. Choosing a device starts DeviceItemCommandHandlerProc on its own thread,
 * which reads version and battery and settles a FirmwareUpdateStep. User actions on that step go
 * through FirmwareUpdateStepCommandHandler, which runs the native update, tracks it through
 * FirmwareUpdateCallback and confirms the result with FirmwareUpdateRebootProc. These threads
 * share firmwareUpdateStep, CurrentDeviceItem, cancellationUpdateAction and _cts, and
 * OnPropertyChanged raises every change on the UI dispatcher.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.ExceptionServices;
using System.Security;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;

namespace Wonderboom_FW_update
{
    public class ApplicationViewModel : INotifyPropertyChanged
    {
        /// <summary>
        /// Static lock held for the whole firmware extraction and native write. WakeOutAudio only
        /// tries to take it, so it does nothing while a write holds it.
        /// </summary>
        private static readonly object wSync = new object();

        /// <summary>
        /// Token source of the scan that is running now; IsScanning is true while it is non-null.
        /// Only the continuation of the scan that owns it sets it back to null.
        /// </summary>
        private CancellationTokenSource _cts;
        /// <summary>
        /// Starts true. SwitchFilterCommand flips it on every call, whatever its argument.
        /// </summary>
        private bool filterDevices = true;
        /// <summary>
        /// Backing field of FirmwareUpdateStep. DeviceItemCommandHandlerProc writes it directly
        /// without a notification and raises one notification at the end, so the view sees only the
        /// final step.
        /// </summary>
        private FirmwareUpdateStep firmwareUpdateStep;
        private bool isBluetoothEnabled;
        private MainWindowViewType currentView;
        /// <summary>
        /// Keyed by Bluetooth address, so a device reported again replaces its earlier entry.
        /// StartScanner clears it.
        /// </summary>
        private readonly Dictionary<UInt64, DeviceItem> DiscoveredDevices = new Dictionary<ulong, DeviceItem>();
        /// <summary>
        /// Non-null only while a native update thread is being waited on; invoking it terminates
        /// that thread. BackCommandHandler uses it to refuse leaving, and Current_Exit invokes it.
        /// </summary>
        private Action cancellationUpdateAction;
        /// <summary>
        /// Held in a field so the delegate given to native code stays reachable by the garbage
        /// collector while the update thread may call it.
        /// </summary>
        private StorageWriteMultipageProgressCallbackDelegate firmwareUpdateCallback = null;
        /// <summary>
        /// Taken with TryEnter, so a second connect pass that starts while one is running returns
        /// at once instead of waiting.
        /// </summary>
        private readonly object deviceItemCommandHandlerSync = new object();

        /// <summary>
        /// Raises a notification on every set, even when the value does not change.
        /// </summary>
        public MainWindowViewType MainWindowView
        {
            get { return currentView; }
            set
            {
                currentView = value;
                OnPropertyChanged(nameof(MainWindowView));
            }
        }
        /// <summary>
        /// IsLoaded starts true so the missing-assets state is not shown before loading finishes;
        /// OnLoaded sets the real value later.
        /// </summary>
        public ApplicationViewModel()
        {
            Config = new Config();

            DeviceItemCommand = new CommandHandler<DeviceItem>(async (DeviceItem d) =>
            {
                // run it asynchronously to update UI
                await Task.Run(() => DeviceItemCommandHandler(d));
            });
            BackCommand = new CommandHandler<object>(BackCommandHandler);
            FirmwareUpdateStepCommand = new CommandHandler<FirmwareUpdateStep>(FirmwareUpdateStepCommandHandler);
            ScanCommand = new CommandHandler<object>((object o) => OnStartScanning());
            // The ms-settings URI opens the Windows Bluetooth settings page through the shell.
            EnableBluetooth = new CommandHandler<object>((object o) => Process.Start("ms-settings:bluetooth"));
            SwitchFilterCommand = new CommandHandler<bool>(SwitchFilterCommandHandler);
            AboutCommand = new CommandHandler<AboutCommandType>(AboutCommandHandler);
            firmwareUpdateCallback = new StorageWriteMultipageProgressCallbackDelegate(FirmwareUpdateCallback);
            IsLoaded = true;
            // Loading runs on the thread pool, so the constructor returns before Config holds any
            // devices.
            Task.Run(OnLoaded);
        }

        /// <summary>
        /// Open switches the view and the other values open a configured link through the shell.
        /// Any other value does nothing.
        /// </summary>
        private void AboutCommandHandler(AboutCommandType type)
        {
            switch (type)
            {
                case AboutCommandType.Open:
                    this.MainWindowView = MainWindowViewType.AboutView;
                    break;
                case AboutCommandType.Support:
                    Process.Start(Config.SupportLink);
                    break;
                case AboutCommandType.Eula:
                    Process.Start(Config.EulaLink);
                    break;
                case AboutCommandType.Policy:
                    Process.Start(Config.PolicyLink);
                    break;
                case AboutCommandType.FAQ:
                    Process.Start(Config.FAQLink);
                    break;
                default:
                    break;
            }
        }

        /// <summary>
        /// The argument is ignored. DeviceItems is notified too because its contents depend on the
        /// flag.
        /// </summary>
        private void SwitchFilterCommandHandler(bool obj)
        {
            filterDevices = !filterDevices;
            OnPropertyChanged(nameof(UseFilter));
            OnPropertyChanged(nameof(DeviceItems));
        }

        /// <summary>
        /// A request made while a scan runs is ignored. BackCommandHandler calls StartScanner
        /// directly and so restarts a running scan.
        /// </summary>
        private void OnStartScanning()
        {
            if (IsScanning)
                return;

            StartScanner();
        }

        #region Properties

        public string AppTitle => Config.AppTitle;
        public string AppVersion => Config.AppVersion;
        public string Localizer => string.Empty;

        public bool IsLoaded { get; private set; }
        public Config Config { get; }
        /// <summary>
        /// Hidden only when the configuration has no DefaultConfig.
        /// </summary>
        public Visibility IsSingleDeviceConfigVisibility =>
            Config.DefaultConfig == null
            ? Visibility.Hidden
            : Visibility.Visible;

        /// <summary>
        /// Matches on the current item's ProjectName. With no current item the compared name is
        /// null, so only a config whose ProjectName is null matches; otherwise the result falls
        /// back to DefaultConfig.
        /// </summary>
        public Device SingleDeviceConfig =>
            Config.Devices.FirstOrDefault(d => d.DeviceInfo.ProjectName == CurrentDeviceItem?.DeviceInfo?.ProjectName)
            ?? Config.DefaultConfig;

        /// <summary>
        /// Rebuilt on each read. With the filter on, a device is kept only if its address has a
        /// config, and in single-device mode only if that config's ProjectName is in
        /// SupportedDeviceConfigs. With it off, unconfigured audio/video devices are listed too.
        /// </summary>
        public IReadOnlyList<DeviceItem> DeviceItems =>
                DiscoveredDevices.Values
                .Where(d =>
                    {
                        if (!filterDevices)
                            return true;

                        Device config = Config.GetConfig(d.BtDevice.address);

                        if (config == null)
                            return false;

                        return Config.IsMultiDevice || Config.SupportedDeviceConfigs.Contains(config.DeviceInfo.ProjectName);
                    })
                .ToList();

        public DeviceItem CurrentDeviceItem { get; private set; }
        public int UpdateProgress { get; private set; }
        /// <summary>
        /// Reads true before the first Bluetooth check, because isBluetoothEnabled starts false and
        /// IsLoaded starts true.
        /// </summary>
        public bool IsBluetoothDisabled => !isBluetoothEnabled && IsLoaded;
        public bool IsScanning => _cts != null;
        public bool UseFilter => filterDevices;
        public FirmwareUpdateStep FirmwareUpdateStep
        {
            get => firmwareUpdateStep;
            set => SetProperty(nameof(FirmwareUpdateStep), ref firmwareUpdateStep, value);
        }

        public ICommand BackCommand { get; }
        public ICommand FirmwareUpdateStepCommand { get; }
        public ICommand DeviceItemCommand { get; }
        public ICommand ScanCommand { get; }
        public ICommand EnableBluetooth { get; }
        public ICommand SwitchFilterCommand { get; }
        public ICommand AboutCommand { get; }
        #endregion

        #region Methods
        /// <summary>
        /// Raises a notification only when the value differs by Equals.
        /// </summary>
        private void SetProperty<T>(string name, ref T field, T value)
        {
            if (!field.Equals(value))
            {
                field = value;
                OnPropertyChanged(name);
            }
        }

        /// <summary>
        /// Must run on the UI thread. TaskScheduler.FromCurrentSynchronizationContext needs that
        /// thread's context, and Progress captures it so each report updates the dictionary on the
        /// UI thread. The old scan is cancelled first. The new source goes into _cts before the old
        /// continuation runs, so that continuation only disposes its own source.
        /// </summary>
        public void StartScanner()
        {
            StopScanner();

            var cts = new CancellationTokenSource();
            _cts = cts;

            OnPropertyChanged(nameof(IsScanning));

            DiscoveredDevices.Clear();
            OnPropertyChanged(nameof(DeviceItems));

            IProgress<DeviceItem> progress = new Progress<DeviceItem>(
                (DeviceItem device) =>
                {
                    DiscoveredDevices[device.BtDevice.address] = device;
                    OnPropertyChanged(nameof(DeviceItems));
                });
            var token = cts.Token;

            // Each pass runs one full BtLib scan, reports every device and waits ScanTimeout
            // seconds before the next pass, for ScanRepeats passes. With ScanRepeats 3 and
            // ScanTimeout 5 this is scan, 5 s, scan, 5 s, scan. A value of 0 or 1 gives one pass.
            Task.Run(async () =>
            {
                int attempts = 0;

                while (true)
                {
                    token.ThrowIfCancellationRequested();

                    foreach (var item in ScanDevices(Config.TimeoutMultiplier))
                    {
                        token.ThrowIfCancellationRequested();
                        progress.Report(item);
                    }

                    token.ThrowIfCancellationRequested();

                    if (++attempts >= Config.ScanRepeats)
                        break;

                    // The delay takes the token, so stopping during the wait ends the task at once
                    // as cancelled.
                    await Task.Delay(Config.ScanTimeout * 1000, token);
                }

            }, token).ContinueWith(t =>
            {
                // Runs whether the scan finished, failed or was cancelled. Only the scan still in
                // _cts clears it and raises IsScanning, but every scan disposes its own source.
                if (_cts == cts)
                {
                    _cts = null;
                    OnPropertyChanged(nameof(IsScanning));
                }
                cts.Dispose();

            }, TaskScheduler.FromCurrentSynchronizationContext());
        }

        /// <summary>
        /// Only requests cancellation. _cts stays set, and IsScanning stays true, until the scan
        /// task's continuation runs. Exceptions from Cancel are swallowed.
        /// </summary>
        public void StopScanner()
        {
            try
            {
                _cts?.Cancel();
            }
            catch { }
        }

        /// <summary>
        /// A lazy iterator, so each enumeration calls BtLib.ScanDevices again. Masking keeps bits 8
        /// to 15 of the class of device: 0x240404 gives 0x0400 and is listed, while 0x5A020C gives
        /// 0x0200 and is listed only if configured. Unconfigured devices get UnknownDevice and
        /// CommonPath.
        /// </summary>
        [HandleProcessCorruptedStateExceptions, SecurityCritical]
        private IEnumerable<DeviceItem> ScanDevices(byte tm)
        {
            foreach (var btDevice in BtLib.ScanDevices(tm))
            {
                // enumerate only configured devices or audio/video devices
                Device config = Config.GetConfig(btDevice.address);
                if (config != null || (btDevice.ulClassofDevice & 0xFF00u) == 0x0400u)
                {
                    yield return new DeviceItem()
                    {
                        BtDevice = btDevice,
                        DeviceInfo = config?.DeviceInfo ?? Config.UnknownDevice,
                        DataPath = config?.Path ?? Config.CommonPath
                    };
                }
            }
        }

        /// <summary>
        /// The scanner is stopped through the dispatcher because StartScanner state belongs to the
        /// UI thread. A null item still stops the scan.
        /// </summary>
        private void DeviceItemCommandHandler(DeviceItem deviceItem)
        {
            Application.Current.Dispatcher.Invoke(StopScanner);

            if (deviceItem == null)
                return;

            new Thread(DeviceItemCommandHandlerProc).Start(new DeviceItemCommandHandlerProcParams()
            {
                DeviceItem = deviceItem,
                ReloadDevice = false
            });
        }
        /// <summary>
        /// Passed as one object because Thread.Start takes a single argument.
        /// </summary>
        private class DeviceItemCommandHandlerProcParams
        {
            public DeviceItem DeviceItem { get; set; }
            public bool ReloadDevice { get; set; }
        }
        /// <summary>
        /// Runs a fresh scan with timeout multiplier 0 to refresh the connected flag for the same
        /// address. If the device is not found, the old item is kept.
        /// </summary>
        private DeviceItem ReloadDevice(DeviceItem di)
        {
            return ScanDevices(0).FirstOrDefault(d => d.BtDevice.address == di.BtDevice.address) ?? di;
        }
        /// <summary>
        /// Holds deviceItemCommandHandlerSync for the whole pass. A pass started while another runs
        /// returns without touching any state.
        /// </summary>
        [HandleProcessCorruptedStateExceptions, SecurityCritical]
        private void DeviceItemCommandHandlerProc(Object arg)
        {
            if (!Monitor.TryEnter(deviceItemCommandHandlerSync))
            {
                return;
            }

            try
            {
                DeviceItemCommandHandlerProcParams param = (DeviceItemCommandHandlerProcParams)arg;
                DeviceItem deviceItem = param.DeviceItem;
                // The Connecting step and device view are shown before the slow native calls.
                FirmwareUpdateStep = FirmwareUpdateStep.Connecting;
                MainWindowView = MainWindowViewType.DeviceView;

                if (param.ReloadDevice)
                {
                    deviceItem = ReloadDevice(param.DeviceItem);
                }

                CurrentDeviceItem = deviceItem;
                OnPropertyChanged(nameof(CurrentDeviceItem));
                OnPropertyChanged(nameof(SingleDeviceConfig));

                // ReloadDevice can take the length of a scan. If the view changed meanwhile, the
                // pass ends here without a final step, because the return skips the fallback after
                // the finally block.
                if (MainWindowView != MainWindowViewType.DeviceView)
                    return;

                if (deviceItem.BtDevice.connected)
                {
                    // In single-device mode a missing hardware version falls back to
                    // DefaultConfig. GetVersion then runs even if hwv is still empty. In
                    // multi-device mode with no hwv, CurrentVersion keeps its earlier value.
                    string hwv = deviceItem.DeviceInfo?.HwVersion;
                    // lookup version for the custom device
                    if (string.IsNullOrEmpty(hwv) && !Config.IsMultiDevice)
                    {
                        hwv = Config.DefaultConfig?.DeviceInfo?.HwVersion;
                    }

                    if (!string.IsNullOrEmpty(hwv) || !Config.IsMultiDevice)
                    {
                        deviceItem.CurrentVersion = BtLib.GetVersion(hwv, deviceItem.BtDevice.Address);
                    }

                    // Compares with System.Version. Null or unparseable text counts as up to date,
                    // so no update is offered. An undefined part sorts below zero: "1.2" against
                    // "1.2.0" gives false and offers an update, while "1.2.10" against "1.2.9"
                    // gives true.
                    bool isUpToDate(string currentVersion, string latestVersion)
                    {
                        try
                        {
                            var vcurr = new Version(currentVersion);
                            var vnext = new Version(latestVersion);
                            return vcurr >= vnext;
                        }
                        catch
                        {
                            return true;
                        }
                    }

                    // Override device config with the actual version found
                    var config = Config.FindConfigByVersion(deviceItem.CurrentVersion);
                    // The config found by version replaces the address-based one, so Version,
                    // Firmware, HwVersion and CleanNV below come from it.
                    if (config != null)
                    {
                        deviceItem.DeviceInfo = config.DeviceInfo;
                        deviceItem.DataPath = config.Path;
                    }

                    // An empty version gives UnknownVersion. Otherwise single-device mode can stop
                    // at UpToDate, and every other case offers StartUpdate after reading the
                    // battery. The later checks below can still override the result.
                    if (string.IsNullOrEmpty(deviceItem.CurrentVersion))
                    {
                        firmwareUpdateStep = FirmwareUpdateStep.UnknownVersion;
                    }
                    else if (!Config.IsMultiDevice && isUpToDate(deviceItem.CurrentVersion, deviceItem.DeviceInfo.Version))
                    {
                        BtLib.Reload();
                        BtLib.CleanNV(deviceItem.DeviceInfo.HwVersion, deviceItem.BtDevice.Address, deviceItem.DeviceInfo.CleanNV);
                        firmwareUpdateStep = FirmwareUpdateStep.UpToDate;
                    }
                    else
                    {
                        BtLib.Reload();
                        BtLib.CleanNV(deviceItem.DeviceInfo.HwVersion, deviceItem.BtDevice.Address, deviceItem.DeviceInfo.CleanNV);
                        firmwareUpdateStep = FirmwareUpdateStep.StartUpdate;

                        // A device without a battery reports level 100, so the low-battery check
                        // below passes.
                        if (deviceItem.DeviceInfo.NoBattery)
                        {
                            deviceItem.BatteryInfo = new BatteryInfo() { level = 100 };
                        }
                        else
                        {
                            deviceItem.BatteryInfo = BtLib.GetBattery(hwv, deviceItem.BtDevice.Address);
                        }

                        // A level of 19 gives UpdateLowBattery and 20 keeps StartUpdate. This
                        // assignment uses the property and notifies at once.
                        if (deviceItem.BatteryLevel < 20)
                        {
                            FirmwareUpdateStep = FirmwareUpdateStep.UpdateLowBattery;
                        }
                    }

                    // No firmware for that device
                    if (string.IsNullOrEmpty(deviceItem.DeviceInfo.Firmware))
                    {
                        // An empty Firmware overrides StartUpdate and UpdateLowBattery too, but
                        // the name and version checks below still win.
                        firmwareUpdateStep = FirmwareUpdateStep.UpToDate;
                    }

                    // The literal name "Unknown" takes precedence over every other result. An
                    // empty version then restores UnknownVersion over the no-firmware UpToDate.
                    if (deviceItem.DeviceInfo.Name == "Unknown")
                    {
                        firmwareUpdateStep = FirmwareUpdateStep.UnknownDevice;
                    }
                    else if (deviceItem.BtDevice.connected && string.IsNullOrEmpty(deviceItem.CurrentVersion))
                    {
                        firmwareUpdateStep = FirmwareUpdateStep.UnknownVersion;
                    }
                }
                else
                {
                    // A device that is not connected gets Disconnected without any native call.
                    firmwareUpdateStep = FirmwareUpdateStep.Disconnected;
                }

                // All results are published together here, including the step field written above
                // without notification.
                CurrentDeviceItem = deviceItem;
                OnPropertyChanged(nameof(CurrentDeviceItem));
                OnPropertyChanged(nameof(SingleDeviceConfig));
                OnPropertyChanged(nameof(FirmwareUpdateStep));
                return;
            }
            catch (AccessViolationException)
            {
                BtLib.Reload();
            }
            catch (Exception)
            {
            }
            finally
            {
                // Releases the lock on every path, including the early returns.
                Monitor.Exit(deviceItemCommandHandlerSync);
            }

            // Reached only after an exception, because both returns inside the try skip it.
            FirmwareUpdateStep = FirmwareUpdateStep.UnknownVersion;
        }

        /// <summary>
        /// Copies the named embedded resource to a new file in the temp folder and returns its
        /// path. The caller deletes it. A Guid in the name keeps concurrent or leftover files from
        /// colliding.
        /// </summary>
        private static string ExtractFirmware(string firmware)
        {
            using (var source = System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream(firmware))
            {
                var path = Path.Combine(Path.GetTempPath(), $"firmware_{Guid.NewGuid()}.bin");
                using (var dest = File.Create(path))
                {
                    source.CopyTo(dest);
                    return path;
                }
            }
        }
        /// <summary>
        /// The argument is the step shown when the user acted, so each case is the action for that
        /// step.
        /// </summary>
        private async void FirmwareUpdateStepCommandHandler(FirmwareUpdateStep step)
        {
            switch (step)
            {
                case FirmwareUpdateStep.StartUpdate:
                    FirmwareUpdateStep = FirmwareUpdateStep.PrepareUpdate;

                    var di = CurrentDeviceItem;
                    // The battery is read again on the pool before writing, because it may have
                    // drained since the connect pass.
                    di.BatteryInfo = await Task.Run(() => BtLib.GetBattery(CurrentDeviceItem.DeviceInfo.HwVersion, CurrentDeviceItem.BtDevice.Address));

                    if (CurrentDeviceItem.BatteryLevel < 20)
                    {
                        FirmwareUpdateStep = FirmwareUpdateStep.UpdateLowBattery;
                    }
                    else
                    {
                        // Skipped without waiting if wSync is already held.
                        await Task.Run(WakeOutAudio);

                        await Task.Delay(1500);

                        UpdateProgress = 0;
                        await Task.Run(() =>
                        {
                            // Holds wSync until the native thread ends. WaitForSingleObject with
                            // -1 waits without a timeout. cancellationUpdateAction exists only
                            // while a valid handle is being waited on and is cleared before the
                            // handle is closed.
                            lock (wSync)
                            {
                                string fw = null;
                                try
                                {
                                    fw = ExtractFirmware(CurrentDeviceItem.FirmwareSource);

                                    Thread.Sleep(2000);

                                    IntPtr hThread = BtLib.UpdateFirmware(
                                                CurrentDeviceItem.DeviceInfo.HwVersion,
                                                CurrentDeviceItem.BtDevice.Address,
                                                // since the firmware is embedded into the exe as a resource,
                                                // it must be copied as a file
                                                fw,
                                                0,
                                                firmwareUpdateCallback);

                                    if (hThread != IntPtr.Zero)
                                    {
                                        cancellationUpdateAction = () =>
                                        {
                                            BtLib.TerminateThread(hThread);
                                        };
                                    }

                                    BtLib.WaitForSingleObject(hThread, -1);
                                    cancellationUpdateAction = null;
                                    BtLib.CloseHandle(hThread);
                                }
                                catch (AccessViolationException)
                                {
                                    BtLib.Reload();
                                }
                                catch (Exception)
                                {
                                }
                                finally
                                {
                                    // The temp firmware file is removed on every path, and a
                                    // failed delete is ignored.
                                    if (!string.IsNullOrEmpty(fw))
                                    {
                                        if (File.Exists(fw))
                                        {
                                            try
                                            {
                                                File.Delete(fw);
                                            }
                                            catch (Exception)
                                            {
                                            }
                                        }
                                    }
                                }
                            }

                            // The outcome depends on the last progress the callback stored. At 100
                            // the device is polled for reboot. A cancel goes back through the
                            // handler, whose UpdateCancelled case reconnects. Anything else, such
                            // as progress 73, gives UpdateFailed.
                            if (UpdateProgress >= 100)
                            {
                                FirmwareUpdateStep = FirmwareUpdateStep.Reboot;
                                new Thread(FirmwareUpdateRebootProc).Start();
                            }
                            else if (FirmwareUpdateStep == FirmwareUpdateStep.UpdateCancelled)
                            {
                                FirmwareUpdateStepCommandHandler(FirmwareUpdateStep);
                            }
                            else
                            {
                                FirmwareUpdateStep = FirmwareUpdateStep.UpdateFailed;
                            }
                        });
                    }
                    break;
                case FirmwareUpdateStep.PrepareUpdate:
                case FirmwareUpdateStep.ProcessingUpdate:
                    // From now on the callback returns -1. If this update's native thread is still
                    // running 10 s later, it is terminated; a newer update's thread is left alone.
                    FirmwareUpdateStep = FirmwareUpdateStep.UpdateCancelled;
                    var cancelledUpdateAction = cancellationUpdateAction;

                    await Task.Delay(10000).ContinueWith(t =>
                        {
                            if (cancellationUpdateAction == cancelledUpdateAction)
                                cancelledUpdateAction?.Invoke();
                        });
                    break;
                // The step is reset to StartUpdate first, so BackCommandHandler's blocking check
                // passes and the scanner view returns.
                case FirmwareUpdateStep.Disconnected:
                case FirmwareUpdateStep.UpdateDone:
                case FirmwareUpdateStep.UpToDate:
                case FirmwareUpdateStep.UnknownDevice:
                    FirmwareUpdateStep = FirmwareUpdateStep.StartUpdate;
                    BackCommandHandler(null);
                    break;
                // Reconnects on a new thread with ReloadDevice set, so the connected state and
                // version are read fresh.
                case FirmwareUpdateStep.UpdateCancelled:
                case FirmwareUpdateStep.UpdateFailed:
                case FirmwareUpdateStep.UnknownVersion:
                    new Thread(DeviceItemCommandHandlerProc).Start(new DeviceItemCommandHandlerProcParams() { DeviceItem = CurrentDeviceItem, ReloadDevice = true });
                    break;
            }
        }

        /// <summary>
        /// Called from the native update thread. It returns -1 once the step is UpdateCancelled and
        /// 0 otherwise. With no reachable dispatcher it marks the update cancelled and terminates
        /// the native thread 2 s later.
        /// </summary>
        private int FirmwareUpdateCallback(StorageWriteMultipageProgressStep s, int p)
        {
            try
            {
                if(Application.Current?.Dispatcher == null)
                {
                    FirmwareUpdateStep = FirmwareUpdateStep.UpdateCancelled;
                    _ = Task.Delay(2000).ContinueWith(t =>
                    {
                        cancellationUpdateAction?.Invoke();
                    });
                }

                if (FirmwareUpdateStep == FirmwareUpdateStep.UpdateCancelled)
                {
                    return -1;
                }

                // Erase maps to PrepareUpdate, Write to ProcessingUpdate and Apply to Competing.
                // The Write value p is stored and later compared against 100 to decide success.
                switch (s)
                {
                    case StorageWriteMultipageProgressStep.Erase:
                        FirmwareUpdateStep = FirmwareUpdateStep.PrepareUpdate;
                        break;
                    case StorageWriteMultipageProgressStep.Write:
                        FirmwareUpdateStep = FirmwareUpdateStep.ProcessingUpdate;
                        UpdateProgress = p;
                        OnPropertyChanged(nameof(UpdateProgress));
                        break;
                    case StorageWriteMultipageProgressStep.Apply:
                        FirmwareUpdateStep = FirmwareUpdateStep.Competing;
                        break;
                }
                return 0;
            }
            catch (Exception)
            {
                // Any exception here, for example from raising a notification, also makes the
                // callback return -1.
                return -1;
            }
        }

        /// <summary>
        /// Waits 1 s, then makes up to 40 rescans with 500 ms sleeps between them, so it polls for
        /// at least 20 s plus scan time. A reconnected device with an empty version keeps the
        /// polling going. Running out of attempts, losing the dispatcher or an exception gives
        /// UpdateFailed.
        /// </summary>
        [HandleProcessCorruptedStateExceptions, SecurityCritical]
        private void FirmwareUpdateRebootProc()
        {
            try
            {
                Thread.Sleep(1000);
                int timeout = 40;

                for (int i = 0; i < timeout; i++)
                {
                    // Lazy; the scan really runs inside Any below, after the dispatcher check, and
                    // stops at the first match.
                    var devices = ScanDevices(0);

                    if (Application.Current?.Dispatcher == null)
                        break;

                    if (devices.Any(d => d.BtDevice.connected && d.BtDevice.address == CurrentDeviceItem.BtDevice.address))
                    {
                        var newVersion = BtLib.GetVersion(CurrentDeviceItem.DeviceInfo.HwVersion, CurrentDeviceItem.BtDevice.Address);
                        if (!string.IsNullOrEmpty(newVersion))
                        {
                            BtLib.Reload();

                            BtLib.CleanNV(CurrentDeviceItem.DeviceInfo.HwVersion, CurrentDeviceItem.BtDevice.Address, CurrentDeviceItem.DeviceInfo.CleanNV);

                            // In single-device mode an unchanged version means the new firmware
                            // was not applied. In multi-device mode any readable version counts as
                            // done.
                            if (newVersion == CurrentDeviceItem.CurrentVersion && !Config.IsMultiDevice)
                            {
                                FirmwareUpdateStep = FirmwareUpdateStep.UpdateFailed;
                            }
                            else
                            {
                                FirmwareUpdateStep = FirmwareUpdateStep.UpdateDone;
                                CurrentDeviceItem.CurrentVersion = newVersion;
                                OnPropertyChanged(nameof(CurrentDeviceItem));
                            }
                            return;
                        }
                    }
                    Thread.Sleep(500);
                    continue;
                }
            }
            catch (AccessViolationException)
            {
                BtLib.Reload();
            }
            catch (Exception)
            {
            }
            FirmwareUpdateStep = FirmwareUpdateStep.UpdateFailed;
        }

        /// <summary>
        /// Reads the step field directly. During PrepareUpdate, ProcessingUpdate or UpdateCancelled
        /// it does nothing while a native update thread is being waited on. Otherwise it shows the
        /// scanner and restarts scanning, cancelling any running scan.
        /// </summary>
        private void BackCommandHandler(object o)
        {
            switch (firmwareUpdateStep)
            {
                case FirmwareUpdateStep.PrepareUpdate:
                case FirmwareUpdateStep.ProcessingUpdate:
                case FirmwareUpdateStep.UpdateCancelled:
                    if (cancellationUpdateAction != null)
                        return;
                    break;
                default:
                    break;
            }

            MainWindowView = MainWindowViewType.ScannerView;
            StartScanner();
        }

        /// <summary>
        /// Runs on the thread pool. When no device is configured it returns early, which also skips
        /// Bluetooth polling and the exit hook; an exception skips the scan and shows the no-assets
        /// screen.
        /// </summary>
        private void OnLoaded()
        {
            try
            {
                // Must come first, because the localization path comes from the loaded
                // configuration.
                Config.Load();

                Localization.Localization.Load(Config.LocalizationPath);

                // True only when at least one device is configured.
                IsLoaded = Config.Devices.Any();
                OnPropertyChanged(nameof(IsLoaded));

                if (!IsLoaded)
                {
                    return;
                }

                // A null property name tells WPF bindings that every property changed, which
                // refreshes the titles and lists read from Config.
                OnPropertyChanged(null);

                // Runs on the UI thread because StartScanner needs its synchronization context.
                Application.Current.Dispatcher.Invoke(StartScanner);
            }
            catch (Exception)
            {
                // A config or texts that can't be read count as missing assets.
                IsLoaded = false;
                OnPropertyChanged(nameof(IsLoaded));
            }

            // Reached after a load failure too, but not after the early return.
            new Thread(CheckBluetoothEnabled).Start();

            Application.Current.Dispatcher.Invoke(() =>
            {
                // Subscribed on the UI thread, which owns the Application object.
                Application.Current.Exit += Current_Exit;
            } );
        }

        /// <summary>
        /// Terminates any native update thread still running when the application exits.
        /// </summary>
        private void Current_Exit(object sender, ExitEventArgs e)
        {
            cancellationUpdateAction?.Invoke();
        }

        /// <summary>
        /// Each pass runs on a new thread and schedules the next one 8 s after a successful read.
        /// An exception ends the chain because nothing schedules the next pass.
        /// </summary>
        [HandleProcessCorruptedStateExceptions, SecurityCritical]
        private void CheckBluetoothEnabled()
        {
            try
            {
                isBluetoothEnabled = BtLib.IsBluetoothEnabled();
                OnPropertyChanged(nameof(IsBluetoothDisabled));

                Task.Delay(8000).ContinueWith(t =>
                {
                    new Thread(CheckBluetoothEnabled).Start();
                });
            }
            catch (AccessViolationException)
            {
                BtLib.Reload();
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Returns without waking audio if wSync is held, for example by a firmware write in
        /// progress.
        /// </summary>
        private static void WakeOutAudio()
        {
            if (Monitor.TryEnter(wSync))
            {
                try
                {
                    WaveLib.WakeOutAudio();
                }
                finally
                {
                    Monitor.Exit(wSync);
                }
            }
        }
        #endregion

        #region Callbacks
        public event PropertyChangedEventHandler PropertyChanged;
        #endregion

        /// <summary>
        /// Raises the event synchronously on the UI dispatcher, so a background caller waits until
        /// the handlers have run. When there is no application or dispatcher, nothing is raised.
        /// </summary>
        public void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            if (PropertyChanged != null)
            {
                Application.Current?.Dispatcher?.Invoke(() =>
                {
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
                });
            }
        }
    }
}
