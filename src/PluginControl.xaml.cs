/*
 * A user control for one plugin row in the main window's list. The name label carries the
 * description as its tooltip, HasSettings switches the Settings button on or off, and
 * IndicatorStatus recolours a status shape. Clicks on the indicator, Settings and About buttons
 * are re-raised as IndicatorClicked, SettingsClicked and AboutClicked for the main window to
 * handle, since the control holds no reference to the plugin itself.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace StreamOverlay {
    /// <summary>
    /// Interaction logic for PluginControl.xaml
    /// </summary>
    public partial class Plugin : UserControl {
        /// <summary>
        /// Backing field for IndicatorStatus, starting at Disabled.
        /// </summary>
        private IndicatorStatus _status = IndicatorStatus.Disabled;

        #region Properties
        public event RoutedEventHandler AboutClicked;
        public event RoutedEventHandler SettingsClicked;
        public event RoutedEventHandler IndicatorClicked;

        public string PluginName { get { return (string)NameTag.Content; } set { NameTag.Content = value; } }
        public string PluginDescription { get { return (string)NameTag.ToolTip; } set { NameTag.ToolTip = value; } }
        public bool HasSettings { get { return Settings.IsEnabled; } set { Settings.IsEnabled = value; } }

        /// <summary>
        /// Setting the status builds new fill and stroke brushes and sets the tooltip. All three
        /// Online states share a yellow-green fill and differ only in stroke: green, gold for
        /// warnings, red for errors. Offline uses a red fill. The value is stored after the visuals
        /// change, and no change notification is raised.
        /// </summary>
        public IndicatorStatus IndicatorStatus {
            get {
                return _status;
            } set {
                switch (value) {
                    case IndicatorStatus.Disabled:
                        PluginIndicator.ToolTip = "Disabled";
                        Indicator.Fill = new SolidColorBrush(Colors.LightGray);
                        Indicator.Stroke = new SolidColorBrush(Colors.Gray);
                        break;
                    case IndicatorStatus.Enabled:
                        PluginIndicator.ToolTip = "Enabled";
                        Indicator.Fill = new SolidColorBrush(Colors.Green);
                        Indicator.Stroke = new SolidColorBrush(Colors.DarkGreen);
                        break;
                    case IndicatorStatus.Offline:
                        PluginIndicator.ToolTip = "Offline";
                        Indicator.Fill = new SolidColorBrush(Colors.Red);
                        Indicator.Stroke = new SolidColorBrush(Colors.DarkRed);
                        break;
                    case IndicatorStatus.Online:
                        PluginIndicator.ToolTip = "Online";
                        Indicator.Fill = new SolidColorBrush(Colors.GreenYellow);
                        Indicator.Stroke = new SolidColorBrush(Colors.Green);
                        break;
                    case IndicatorStatus.Online_Warnings:
                        PluginIndicator.ToolTip = "Online with warnings, check the log";
                        Indicator.Fill = new SolidColorBrush(Colors.GreenYellow);
                        Indicator.Stroke = new SolidColorBrush(Colors.Gold);
                        break;
                    case IndicatorStatus.Online_Errors:
                        PluginIndicator.ToolTip = "Online with errors, check the log";
                        Indicator.Fill = new SolidColorBrush(Colors.GreenYellow);
                        Indicator.Stroke = new SolidColorBrush(Colors.Red);
                        break;
                }
                _status = value;
            }
        }
        #endregion

        public Plugin() {
            InitializeComponent();
        }

        /// <summary>
        /// Each handler forwards the original sender and arguments; with no subscriber nothing
        /// happens.
        /// </summary>
        private void Plugin_Click(object sender, RoutedEventArgs e) {
            IndicatorClicked?.Invoke(sender, e);
        }

        private void Settings_Click(object sender, RoutedEventArgs e) {
            SettingsClicked?.Invoke(sender, e);
        }

        private void About_Click(object sender, RoutedEventArgs e) {
            AboutClicked?.Invoke(sender, e);
        }
    }

    /// <summary>
    /// Display states for a plugin row. MainWindow decides which state applies, and this control
    /// only maps each state to colours and a tooltip.
    /// </summary>
    public enum IndicatorStatus {
        Disabled, Enabled, Offline, Online, Online_Warnings, Online_Errors
    }
}
