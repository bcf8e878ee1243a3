/*
 * Abstract base for display devices that are driven by writing a StaticDataStruct into a
 * shared-memory object. Brightness, dash, page and status each change the in-memory StaticData and
 * then write the whole struct. When SharedMemory is null, the ?. calls skip the write and leave
 * only local state changed. Subclasses supply connect, search and serial-number logic. Dash lookup
 * uses CallerFilePath so that the calling file's name serves as the device type key in the
 * settings.
 */
using SimDataStruct;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using RaceDirector.Classes;
using static RaceDirector.Classes.MemoryMappedFileManager;

namespace RaceDirector.Hardware
{
    public abstract class DisplayDevice : IDeviceComponent
    {
        internal SharedMemoryObject<StaticDataStruct> SharedMemory;
        protected readonly string DisplayPlugin = AppDomain.CurrentDomain.BaseDirectory + "\\Settings\\Plugin\\VELDENIX.DDU10.display.exe";
        internal StaticDataStruct StaticData = new StaticDataStruct();
        private byte _brightness;
        protected bool _isConnected;

        public IEnumerable<DashMetadata> Dashes { get; set; }
        
        /// <summary>
        /// The type of the parent device that owns this display.
        /// Used to save settings to the device's own settings entry.
        /// </summary>
        public Type ParentDeviceType { get; set; }

        /// <summary>
        /// The setter ignores a value equal to the current one, so nothing is written or saved
        /// again. SetBrightness updates _brightness directly, so calling it first makes a later set
        /// of the same value do nothing.
        /// </summary>
        public byte Brightness
        {
            get => _brightness;
            set
            {
                if (value == _brightness) return;
                _brightness = value;
                SetBrightness(value);

                // Save brightness to device settings
                SaveBrightnessToSettings(value);
            }
        }

        /// <summary>
        /// Saves only when ParentDeviceType is a key in EnabledDevices; errors are logged, not
        /// thrown. The logged percentage truncates: 255 gives 100 and 128 gives 50.
        /// </summary>
        private void SaveBrightnessToSettings(byte brightness)
        {
            try
            {
                if (ParentDeviceType == null)
                {
                    return;
                }

                if (SettingsManager.ActiveSettings?.EnabledDevices
                        .TryGetValue(ParentDeviceType, out var deviceProperties) ?? false)
                {
                    deviceProperties.DisplayBrightness = brightness;
                    Logging.Info($"{ParentDeviceType.Name}: Saved brightness {brightness} ({(int)(brightness/2.55)}%) to settings");
                    SettingsManager.Save();
                }

            }
            catch (Exception ex)
            {
                Logging.Error($"{GetType().Name}: Failed to save brightness to settings: {ex.Message}");
            }
        }
        public int Page { get; set; }
        public int MaxPage { get; set; } = 0;
        

        protected bool IsConnected
        {
            get => _isConnected;
            set => _isConnected = value;
        }

        public string ConnectedSerialNumber => GetConnectedSerialNumber();

        /// <summary>
        /// Runs on the thread pool and returns at once. The status from before the call is captured
        /// first and restored about 5 seconds after the Identify status is written.
        /// </summary>
        public void Identify()
        {
            Task.Run(() => {
                DeviceStatus previousState = StaticData.deviceStatus;
                SetDeviceState(DeviceStatus.Identify);
                Task.Delay(5000).ContinueWith(_ => SetDeviceState(previousState));
            });
        }
        
        /// <summary>
        /// Writes to shared memory but, unlike the Brightness setter, does not save to settings.
        /// </summary>
        public void SetBrightness(byte brightness)
        {
            _brightness = brightness;
            StaticData.brightness = _brightness;
            SharedMemory?.Write(StaticData);  
        }
        
        /// <summary>
        /// For example, dashPath "A" with dash name "Race Dash" gives
        /// "&lt;base&gt;Settings\Dash\A\Race_Dash.json". The display index goes back to 0, but the
        /// Page property is left as it is.
        /// </summary>
        public void SetDash(string dashPath, DashMetadata activeDash)
        {
            // Build absolute path from relative path
            var absolutePath = AppDomain.CurrentDomain.BaseDirectory + @"Settings\Dash\" 
                               + dashPath + "\\" + activeDash.Name.Replace(" ", "_") + ".json";
            
            Logging.Info($"DisplayDevice: Setting dash - path='{dashPath}', dash='{activeDash.Name}', full='{absolutePath}'");

            StaticData.usedDash = absolutePath;
            StaticData.dashDisplayIndex = 0;
            if (SharedMemory != null)
            {
                SharedMemory.Write(StaticData);
                Logging.Info($"DisplayDevice: Written dash to MMF - '{StaticData.usedDash}'");
            }
        }

        public void CanBeUsed(string device)
        {
        }

        public abstract Task<bool> Initialise(string type);
        public abstract Task<bool> Connect();
        public abstract Task Disconnect();
        public abstract Task<List<DisplayDevice>> SearchForAvailableDevices();
        public abstract Task<string> GetMatchingLcdSerial(uint ledVid, uint ledPid);
        public abstract string GetConnectedSerialNumber();

        protected void SetDeviceState(DeviceStatus status)
        {
            StaticData.deviceStatus = status;
            SharedMemory?.Write(StaticData);
        }

        /// <summary>
        /// CallerFilePath fills deviceType with the calling source file's path, so a caller in
        /// "XDevice.cs" loads dashes for "XDevice".
        /// </summary>
        public static IEnumerable<DashMetadata> LoadDashes(string path,
            [CallerFilePath] string deviceType = "")
        {
            var deviceTypeName = Path.GetFileNameWithoutExtension(deviceType);
            Logging.Info($"DisplayDevice: Loading dashes - path='{path}', deviceType='{deviceTypeName}'");
            var result = DashManager.LoadDashes(path, deviceTypeName);
            Logging.Info($"DisplayDevice: Loaded {result.Count} dashes for '{deviceTypeName}'");
            return result;
        }

        /// <summary>
        /// Matches a settings key whose type Name equals the caller's file name, so the file name
        /// and the class name must agree. Dashes must already be set, since FirstOrDefault is
        /// called on it. When the entry is missing, the default KeyValuePair has a null Key.
        /// </summary>
        internal DashMetadata GetSelectedDash([CallerFilePath] string deviceType = "")
        {
            var deviceTypeName = Path.GetFileNameWithoutExtension(deviceType);
            Logging.Info($"DisplayDevice: Getting selected dash for deviceType '{deviceTypeName}'");
            
            var deviceEntry = SettingsManager.ActiveSettings.EnabledDevices
                .FirstOrDefault(x => x.Key.Name == deviceTypeName);
            
            if (deviceEntry.Key != null && !string.IsNullOrEmpty(deviceEntry.Value.SelectedDash))
            {
                Logging.Info($"DisplayDevice: Found saved dash '{deviceEntry.Value.SelectedDash}' for device '{deviceTypeName}'");
                var selectedDash = Dashes.FirstOrDefault(x => x.Name == deviceEntry.Value.SelectedDash);
                if (selectedDash != null)
                {
                    Logging.Info($"DisplayDevice: Returning saved dash '{selectedDash.Name}'");
                    return selectedDash;
                }
                else
                {
                    Logging.Info($"DisplayDevice: Saved dash '{deviceEntry.Value.SelectedDash}' not found, using first available");
                }
            }
            else
            {
                Logging.Info($"DisplayDevice: No saved dash found for device '{deviceTypeName}', using first available");
            }
            
            var firstDash = Dashes.FirstOrDefault();
            Logging.Info($"DisplayDevice: Returning first available dash '{firstDash?.Name ?? "NULL"}'");
            return firstDash;
        }

        /// <summary>
        /// Wraps around: with MaxPage 2, the page goes 0→1→2→0, and DecrementPage goes 0→2. With
        /// MaxPage 0, the page stays 0.
        /// </summary>
        public void IncrementPage()
        {
            Page = Page == MaxPage ? 0 : Page + 1;
            StaticData.dashDisplayIndex = Page;
            SharedMemory?.Write(StaticData);
        }

        public void DecrementPage()
        {
            Page = Page == 0 ? MaxPage : Page - 1;
            StaticData.dashDisplayIndex = Page;
            SharedMemory?.Write(StaticData);
        }
        
        /// <summary>
        /// VoCoreDevice instances are judged by their plugin process rather than the stored flag.
        /// Any change is written back to IsConnected, with a warning logged only when the device
        /// goes from connected to disconnected.
        /// </summary>
        Task<bool> IDeviceComponent.IsConnected()
        {
            // For VoCore devices, check if the plugin process is still running
            if (this is Displays.VoCoreDevice vocore)
            {
                var isConnected = CheckVoCoreConnection(vocore);
                
                // Update the base IsConnected property if status changed
                if (IsConnected != isConnected)
                {
                    IsConnected = isConnected;
                    if (!isConnected)
                    {
                        Logging.Warn($"DisplayDevice (VoCore): Hardware disconnection detected - process not responding");
                    }
                }
                
                return Task.FromResult(isConnected);
            }

            return Task.FromResult(IsConnected);
        }

        /// <summary>
        /// Check if VoCore plugin process is still alive and responding
        /// </summary>
        private bool CheckVoCoreConnection(Displays.VoCoreDevice vocore)
        {
            try
            {
                // Use reflection to access private _displayPlugin field
                var pluginField = typeof(Displays.VoCoreDevice).GetField("_displayPlugin",
                    System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
                
                if (pluginField != null)
                {
                    var process = pluginField.GetValue(vocore) as System.Diagnostics.Process;
                    
                    // If process is null or has exited, device is disconnected
                    if (process == null || process.HasExited)
                    {
                        return false;
                    }
                    
                    // Process is alive - device is connected
                    return true;
                }
                
                // Fallback: check IsConnected property
                return IsConnected;
            }
            catch (Exception ex)
            {
                Logging.Error($"DisplayDevice: Error checking VoCore connection: {ex.Message}");
                return IsConnected; // Fallback to last known state
            }
        }
    }
}
