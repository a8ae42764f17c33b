/*
 * Hosts the overlay's main window. It builds the shared WebSocket server from stored settings,
 * loads the plugins and applies their saved setting values, and lists each plugin as a row control
 * whose indicator shows whether it is enabled, running or has logged problems. The window is also
 * the plugins' logger, so log calls from any thread land in the newest-first LogEntries list and
 * may tint the log tab or change a plugin's indicator. The online toggle starts or stops enabled
 * plugins, and the settings tab rebuilds the server on a new address and port. Closing the window
 * stops everything and writes the settings back to the configuration file.
 */
using LibStreamOverlay.Plugins;
using LibStreamOverlay.PluginInterface;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using WebSocketSharp;
using WebSocketSharp.Server;
using WpfMessageBox = System.Windows.MessageBox;
using LogLevel = LibStreamOverlay.PluginInterface.LogLevel;

namespace StreamOverlay {
    public partial class MainWindow : Window, ILoggerImp {
        /// <summary>
        /// Whether the user has switched the overlay online; while it is true, a plugin enabled
        /// from its indicator is started at once, and the toggle button flips it.
        /// </summary>
        private bool online = false;

        /// <summary>
        /// Plugins returned by PluginManager, assigned once in LoadPlugins; rows in PluginList are
        /// matched to these by plugin name.
        /// </summary>
        public List<LibStreamOverlay.Plugins.Plugin> Plugins { get; private set; }

        /// <summary>
        /// Newest-first log bound through the window's DataContext; it is static, so there is one
        /// list per process, and each MainWindow constructor replaces it.
        /// </summary>
        public static ObservableCollection<LogEntry> LogEntries { get; private set; }

        public MainWindow() {
            InitializeComponent();

            LogEntries = new ObservableCollection<LogEntry>();
            DataContext = LogEntries;

            // The window is registered as the logger before plugins load, so messages that plugins
            // log while loading or enabling reach LogMessage.
            PluginInterface.LoggerImp = this;

            RestoreSettings();

            // Port is read with .Value, so a stored port that is null throws
            // InvalidOperationException here, outside the try below.
            LibStreamOverlay.Plugins.Plugin.Server = new WebSocketServer(IPAddress.Parse(StreamOverlaySettings.CurrentSettings.Address), StreamOverlaySettings.CurrentSettings.Port.Value);
            // Plugins are loaded, and those saved as enabled are enabled, against the server
            // object before it is started.
            LoadPlugins();

            try {
                // Only an InvalidOperationException is caught, which Start throws around the
                // SocketException of a busy port, so it is logged and the window still opens with
                // every plugin loaded.
                LibStreamOverlay.Plugins.Plugin.Server.Start();
                LogEntries.Insert(0, new LogEntry() { DateTime = DateTime.Now, Plugin = null, Level = LogLevel.Info, Message = $"Websocket server running on {LibStreamOverlay.Plugins.Plugin.Server.Address}:{LibStreamOverlay.Plugins.Plugin.Server.Port}" });
            } catch (InvalidOperationException e) {
                LogMessage(null, LogLevel.Error, $"Failed to launch WebSocket server;\n{e.Message}");
            }
        }

        /// <summary>
        /// Going online loads OnlineIcon.ico and going offline loads Icon.ico, and the same image
        /// is set on both the window and the tray icon.
        /// </summary>
        private void button_Click(object sender, RoutedEventArgs e) {
            online = !online;
            OnlineButton.Content = online ? "Go Offline" : "Go Online";

            BitmapImage icon = new BitmapImage();
            icon.BeginInit();
            icon.UriSource = new Uri($"pack://application:,,,/StreamOverlay;component/Resources/{(online ? "Online" : "")}Icon.ico");
            icon.EndInit();

            Icon = icon;
            TrayIcon.IconSource = icon;

            // Only enabled plugins are started or stopped; disabled ones are left alone.
            foreach (LibStreamOverlay.Plugins.Plugin plugin in Plugins) {
                if (plugin.Enabled) {
                    if (online) plugin.Start(); else plugin.Stop();
                }
            }

            // Rows showing Disabled keep that state. Every other row becomes Online if its plugin
            // is now running, otherwise Enabled, which also clears any warning or error stroke.
            // First throws if no plugin carries the row's name.
            foreach (object obj in PluginList.Items) {
                if (obj is StreamOverlay.Plugin && (obj as Plugin).IndicatorStatus != StreamOverlay.IndicatorStatus.Disabled) {
                    (obj as StreamOverlay.Plugin).IndicatorStatus = Plugins.First(p => p.PluginAttribute.Name == (obj as Plugin).PluginName).Running ? StreamOverlay.IndicatorStatus.Online : StreamOverlay.IndicatorStatus.Enabled;
                }
            }
        }

        /// <summary>
        /// The server is stopped with the Away close code first. Each plugin's Enabled flag is then
        /// copied into settings before Stop and Disable run, so the saved flag records the state
        /// the user left, not the state after shutdown.
        /// </summary>
        private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e) {
            LibStreamOverlay.Plugins.Plugin.Server.Stop(CloseStatusCode.Away, null);

            foreach (LibStreamOverlay.Plugins.Plugin plugin in Plugins) {
                StreamOverlaySettings.CurrentSettings.GetPlugin(plugin.PluginAttribute.Name).Enabled = plugin.Enabled;
                plugin.Stop();
                plugin.Disable();
            }

            // CurrentSettings is copied into the configuration section and the update-check box is
            // read, then only modified values are written back to the config file.
            StreamOverlaySettings settings = App.Configuration.GetSection("StreamOverlaySettings") as StreamOverlaySettings;
            settings.Store(StreamOverlaySettings.CurrentSettings);
            settings.UpdateCheck = updateCheck.IsChecked.Value;
            App.Configuration.Save(System.Configuration.ConfigurationSaveMode.Modified);
        }

        /// <summary>
        /// Implements ILoggerImp. Dispatcher.Invoke runs the body on the UI thread and blocks the
        /// caller until it finishes, so plugins may log from worker threads. The comparisons treat
        /// lower LogLevel values as more severe: Critical, Error and Warning all pass Level &lt;=
        /// Warning, and only Critical and Error pass Level &lt;= Error.
        /// </summary>
        public void LogMessage(PluginAttribute Plugin, LogLevel Level, string Message) {
            Dispatcher.Invoke(() => {
                LogEntries.Insert(0, new LogEntry() { DateTime = DateTime.Now, Plugin = Plugin, Level = Level, Message = Message });

                // The tint is applied only while the log tab (index 0) is not showing: dark khaki
                // for Warning, tomato for Error, orange-red for Critical. It stays until
                // tabControl_SelectionChanged clears it.
                if (tabControl.SelectedIndex != 0 && Level <= LogLevel.Warning) {
                    Brush brush = null;
                    switch (Level) {
                        case LogLevel.Warning: brush = new SolidColorBrush(Colors.DarkKhaki); break;
                        case LogLevel.Error: brush = new SolidColorBrush(Colors.Tomato); break;
                        case LogLevel.Critical: brush = new SolidColorBrush(Colors.OrangeRed); break;
                    }
                    (tabControl.Items[0] as TabItem).Background = brush;
                }

                // Rows are matched by name, while the plugin is found by reference equality with
                // the attribute passed in. The indicator changes only for a running plugin, and
                // the loop stops at the first matching row.
                if (Plugin != null && Level <= LogLevel.Warning) {
                    foreach (object obj in PluginList.Items) {
                        if ((obj as Plugin).PluginName == Plugin.Name) {
                            LibStreamOverlay.Plugins.Plugin plugin = Plugins.First(p => p.PluginAttribute == Plugin);
                            if (plugin.Running) {
                                // Critical stops the plugin and marks it Offline. Error marks
                                // Online_Errors and Warning marks Online_Warnings, so a Warning
                                // logged after an Error turns the stroke from red back to gold.
                                if (Level == LogLevel.Critical) {
                                    plugin.Stop();
                                    (obj as Plugin).IndicatorStatus = StreamOverlay.IndicatorStatus.Offline;
                                } else {
                                    (obj as Plugin).IndicatorStatus = Level <= LogLevel.Error ? StreamOverlay.IndicatorStatus.Online_Errors : StreamOverlay.IndicatorStatus.Online_Warnings;
                                }
                            }
                            break;
                        }
                    }
                }
            });
        }

        private void tabControl_SelectionChanged(object sender, SelectionChangedEventArgs e) {
            // Viewing the log tab resets its header to light gray, clearing any tint LogMessage
            // applied.
            if (tabControl.SelectedIndex == 0) {
                (tabControl.Items[0] as TabItem).Background = new SolidColorBrush(Colors.LightGray);
            }
        }

        /// <summary>
        /// Minimizing hides the window entirely, leaving only the tray icon to bring it back.
        /// </summary>
        private void Window_StateChanged(object sender, EventArgs e) {
            switch (WindowState) {
                case WindowState.Minimized:
                    Hide();
                    break;
            }
        }

        /// <summary>
        /// Double-clicking the tray icon hides a visible, normal window; otherwise it shows the
        /// window, restores it from minimized and focuses it.
        /// </summary>
        private void TrayIcon_TrayMouseDoubleClick(object sender, RoutedEventArgs e) {
            if (WindowState == WindowState.Normal && IsVisible == true) {
                Hide();
            } else {
                Show();
                WindowState = WindowState.Normal;
                Activate();
            }
        }

        /// <summary>
        /// For each plugin, stored settings are parsed into its setting properties, and it is
        /// enabled if its stored entry says so. A row control is then added with handlers for
        /// About, the indicator and Settings, and each handler captures that iteration's plug, conf
        /// and pluginDisplay.
        /// </summary>
        private void LoadPlugins() {
            Plugins = PluginManager.GetPlugins();

            foreach (LibStreamOverlay.Plugins.Plugin plug in Plugins) {
                // The Settings dialog handler below writes back into this same conf entry, so
                // edits are saved under the plugin's name.
                StreamOverlaySettings.PluginDataCollection conf = StreamOverlaySettings.CurrentSettings.GetPlugin(plug.PluginAttribute.Name);
                
                foreach (PropertyInfo pinfo in plug.Settings) {
                    // Settings are stored as strings keyed by property name; a property with no
                    // stored entry keeps its current value.
                    StreamOverlaySettings.PluginSetting setting = conf[pinfo.Name];
                    if (setting != null) {
                        object value = null;
                        // Enums are parsed from the stored text, and other types are chosen by CLR
                        // type name and parsed with the current culture. A type not listed leaves
                        // value null, which is still passed to the setter. A string that fails to
                        // parse throws out of LoadPlugins.
                        if (pinfo.PropertyType.IsEnum) {
                            value = Enum.Parse(pinfo.PropertyType, setting.Value);
                        } else {
                            switch (pinfo.PropertyType.Name) {
                                case "String": value = setting.Value; break;
                                case "Boolean": value = bool.Parse(setting.Value); break;
                                case "Single": value = float.Parse(setting.Value); break;
                                case "Double": value = double.Parse(setting.Value); break;
                                case "Char": value = char.Parse(setting.Value); break;
                                case "Int16": value = Int16.Parse(setting.Value); break;
                                case "Int32": value = Int32.Parse(setting.Value); break;
                                case "Int64": value = Int64.Parse(setting.Value); break;
                                case "Byte": value = Byte.Parse(setting.Value); break;
                                case "SByte": value = SByte.Parse(setting.Value); break;
                                case "UInt16": value = UInt16.Parse(setting.Value); break;
                                case "UInt32": value = UInt32.Parse(setting.Value); break;
                                case "UInt64": value = UInt64.Parse(setting.Value); break;
                            }
                        }
                        pinfo.SetMethod.Invoke(pinfo, new object[] { value });
                    }
                }

                // Enabling happens after the settings are applied, so the plugin is enabled with
                // its stored values already set.
                if (conf.Enabled) {
                    plug.Enable();
                }

                // The row starts as Enabled or Disabled according to plug.Enabled after the Enable
                // call; the Settings button is active only when the plugin declares settings.
                Plugin pluginDisplay = new Plugin() {
                    PluginName = plug.PluginAttribute.Name,
                    PluginDescription = plug.PluginAttribute.Description,
                    IndicatorStatus = plug.Enabled ? StreamOverlay.IndicatorStatus.Enabled : StreamOverlay.IndicatorStatus.Disabled,
                    HasSettings = plug.Settings.Length != 0
                };
                pluginDisplay.AboutClicked += delegate (object a, RoutedEventArgs __) {
                    AboutDialog dialog = new AboutDialog(plug);
                    dialog.Show();
                };
                // Clicking the indicator toggles the plugin. If Enable returns false, the row
                // shows Offline (red) for 250 ms and then returns to Disabled.
                pluginDisplay.IndicatorClicked += delegate (object a, RoutedEventArgs __) {
                    bool rollback = false;
                    if (!plug.Enabled) {
                        rollback = plug.Enable() == false;
                    } else {
                        plug.Disable();
                    }

                    if (!rollback) {
                        // After a successful toggle the plugin is started if the overlay is
                        // online. The row then shows Online when the plugin is running, otherwise
                        // Enabled or Disabled.
                        if (online) plug.Start();
                        pluginDisplay.IndicatorStatus = plug.Running ? IndicatorStatus.Online : (plug.Enabled ? IndicatorStatus.Enabled : IndicatorStatus.Disabled);
                    } else {
                        pluginDisplay.IndicatorStatus = StreamOverlay.IndicatorStatus.Offline;

                        // System.Timers.Timer raises Elapsed on a pool thread, so the status
                        // change is marshalled through Dispatcher.Invoke. The timer stops itself
                        // after the first tick, which makes it one-shot.
                        System.Timers.Timer timer = new System.Timers.Timer(250);
                        timer.Elapsed += delegate (object _, System.Timers.ElapsedEventArgs ___) {
                            Dispatcher.Invoke(delegate () {
                                pluginDisplay.IndicatorStatus = StreamOverlay.IndicatorStatus.Disabled;
                            });

                            timer.Stop();
                        };
                        timer.Start();
                    }
                };
                // Opens a settings dialog with one field per setting property, each keyed by its
                // SettingAttribute name.
                pluginDisplay.SettingsClicked += delegate (object a, RoutedEventArgs __) {
                    SettingsDialog settings = new SettingsDialog() { Title = plug.PluginAttribute.Name + " Settings" } ;
                    foreach (PropertyInfo pinfo in plug.Settings) {
                        settings.AddSetting(pinfo, pinfo.GetCustomAttribute<SettingAttribute>());
                    }
                    settings.OkClicked += delegate (object _, RoutedEventArgs ___) {
                        // On OK, each writable setting is written to the plugin. If the plugin has
                        // a SettingCallback that returns false, the value stays applied but is not
                        // saved to conf. Otherwise it is saved as value.ToString(), or as null
                        // when the dialog returned null.
                        foreach (PropertyInfo pinfo in plug.Settings) {
                            if (pinfo.SetMethod != null) {
                                object value = settings.GetSetting(pinfo.GetCustomAttribute<SettingAttribute>().Name);
                                pinfo.SetMethod.Invoke(pinfo, new object[] { value });
                                if (plug.SettingCallback != null) {
                                    object result = plug.SettingCallback.Invoke(plug.Object, new object[] { pinfo, value });
                                    if (result is bool && !(bool)result) continue;
                                }
                                if (value == null) {
                                    conf[pinfo.Name] = new StreamOverlaySettings.PluginSetting() { Name = pinfo.Name, Value = null };
                                } else {
                                    conf[pinfo.Name] = new StreamOverlaySettings.PluginSetting() { Name = pinfo.Name, Value = value.ToString() };
                                }
                            }
                        }
                    };
                    settings.Show();
                };

                PluginList.Items.Add(pluginDisplay);
            }
        }

        /// <summary>
        /// Copies the stored update-check flag, address and port into the settings tab's controls;
        /// the reset button calls it to discard unsaved edits.
        /// </summary>
        private void RestoreSettings() {
            updateCheck.IsChecked = StreamOverlaySettings.CurrentSettings.UpdateCheck;
            interfaceChoice.Text = StreamOverlaySettings.CurrentSettings.Address.ToString();
            portBox.Text = StreamOverlaySettings.CurrentSettings.Port.Value.ToString();
        }

        /// <summary>
        /// Both the address and the port text must parse, otherwise a message box appears and
        /// nothing changes. On success every plugin is disabled and the server is replaced, and
        /// only the plugins that were enabled are re-enabled, and only if the new server starts.
        /// The new address and port are stored in CurrentSettings even when Start fails, so they
        /// are saved on close.
        /// </summary>
        private void ApplySettings() {
            IPAddress ipAddress = null;
            int port = 0;
            if (IPAddress.TryParse(interfaceChoice.Text, out ipAddress) && int.TryParse(portBox.Text, out port)) {
                // Collected before Disable runs so the set of enabled plugins survives the
                // restart.
                List<IPlugin> enabledPlugins = new List<IPlugin>();
                foreach (LibStreamOverlay.Plugins.Plugin plugin in Plugins) {
                    if (plugin.Enabled) enabledPlugins.Add(plugin);
                    plugin.Disable();
                }

                // Restart the server with different settings
                LibStreamOverlay.Plugins.Plugin.Server.Stop();
                LibStreamOverlay.Plugins.Plugin.Server = new WebSocketServer(ipAddress, port);

                try {
                    LibStreamOverlay.Plugins.Plugin.Server.Start();
                    foreach (IPlugin plugin in enabledPlugins) {
                        plugin.Enable();
                    }
                    LogEntries.Insert(0, new LogEntry() { DateTime = DateTime.Now, Plugin = null, Level = LogLevel.Info, Message = $"Websocket server running on {LibStreamOverlay.Plugins.Plugin.Server.Address}:{LibStreamOverlay.Plugins.Plugin.Server.Port}" });
                } catch (InvalidOperationException e) {
                    LogMessage(null, LogLevel.Error, $"Failed to launch WebSocket server;\n{e.Message}");
                }

                StreamOverlaySettings.CurrentSettings.Address = ipAddress.ToString();
                StreamOverlaySettings.CurrentSettings.Port = port;
            } else {
                WpfMessageBox.Show("Settings failed to apply.");
            }
        }

        private void saveButton_Click(object sender, RoutedEventArgs e) {
            ApplySettings();
        }

        private void resetButton_Click(object sender, RoutedEventArgs e) {
            RestoreSettings();
        }
    }
}
