/*
 * Starts and stops the application. On startup it creates the per-user data folder, opens the
 * database there, loads preferences, then applies their theme, tracer flag, language, license and
 * optional MQTT connection. On exit it saves state and releases these in turn. The static Prefs,
 * Database and Mqtt are shared app-wide, and Database is only set once OnStartup has run.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Threading;
using ModernWpf;
using FieldbusAnalyzer.Infrastructure;
using FieldbusAnalyzer.Infrastructure.Database;
using FieldbusAnalyzer.App.Localization;
using FieldbusAnalyzer.App.ViewModels;
using FieldbusAnalyzer.Infrastructure.License;
using FieldbusAnalyzer.Infrastructure.Mqtt;
using FieldbusAnalyzer.Core.Common;

namespace FieldbusAnalyzer.App
{
    public partial class App : Application
    {
        public static AppPreferences Prefs { get; private set; } = new AppPreferences();
        public static AppDatabase Database { get; private set; } = null!;
        public static MqttBridge Mqtt { get; } = new();
        
        internal static ViewModels.ModbusViewModel? ModbusVm { get; set; }

        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);

            var dataDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "FieldbusAnalyzer");
            // CreateDirectory does nothing when the folder exists, and it must run before the
            // database file inside it is opened.
            Directory.CreateDirectory(dataDir);

            Database = new AppDatabase(Path.Combine(dataDir, "fieldbus.db"));

            Prefs = AppPreferences.Load();

            // Any value other than Light or Dark gives null, which makes ModernWpf follow the
            // system theme.
            ThemeManager.Current.ApplicationTheme = Prefs.Theme switch
            {
                "Light" => ApplicationTheme.Light,
                "Dark" => ApplicationTheme.Dark,
                _ => null
            };

            ProtocolTracer.Enabled = Prefs.TracerEnabled;

            Loc.SetLanguage(Prefs.Language);

            // With no stored key, the license flags keep their current values.
            if (!string.IsNullOrWhiteSpace(Prefs.LicenseKey))
            {
                var info = LicenseValidator.Validate(Prefs.LicenseKey);
                LicenseLimits.IsPro = info.Valid;
                LicenseLimits.CustomerId = info.CustomerId;
            }

            // MQTT is a Pro feature; the bridge publishes each successful reading once connected.
            if (Prefs.MqttEnabled && LicenseLimits.MqttAllowed)
                _ = Mqtt.ConnectAsync(Prefs.MqttHost, Prefs.MqttPort);
        }

        protected override void OnExit(ExitEventArgs e)
        {
            // Modbus state is flushed before the database is disposed. The MQTT disconnect blocks
            // so that it finishes before the process ends.
            ModbusVm?.ForceSave();
            ModbusVm?.StopRecordingOnExit();
            Mqtt.DisconnectAsync().GetAwaiter().GetResult();
            Database?.Dispose();
            Prefs.Save();
            base.OnExit(e);
        }
    }
}
