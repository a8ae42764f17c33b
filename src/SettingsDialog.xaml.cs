/*
 * Builds a settings window at runtime from reflected properties and their setting attributes, then
 * reads the entered values back. Setting Title clears the list and adds a header, so it must be
 * set before AddSetting is called for each property. AddSetting picks a control kind from the
 * property's type and tags each control with its PropertyInfo. That tag is what getControl,
 * GetSetting and Window_Loaded use to find a control by setting name. Links between settings are
 * wired only when the window loads, and OK or Cancel raise their event before the window closes.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Reflection;
using LibStreamOverlay.PluginInterface;
using System.Linq;
using System.Windows.Controls.Primitives;
using System.Windows.Media;

namespace StreamOverlay
{
    /// <summary>
    /// Interaction logic for SettingsDialog.xaml
    /// </summary>
    public partial class SettingsDialog : Window
    {

        /// <inheritdoc />
        new public string Title
        {
            get { return base.Title; }
            set
            {
                base.Title = value;

                // Clearing here removes any settings already added, so Title must be set before
                // the AddSetting calls; the header label it adds is skipped by the Label checks in
                // getControl and Window_Loaded.
                this.SettingsList.Items.Clear();
                this.SettingsList.Items.Add(new Label
                {
                    Content = value,
                    Foreground = new SolidColorBrush(Colors.Gray),
                    FontSize = 16,
                    Margin = new Thickness(
                       -5,
                       -10,
                       -5,
                       10
                    ),
                    HorizontalContentAlignment = HorizontalAlignment.Center
                });
            }
        }

        /// <summary>
        /// Members are named after CLR type names so AddSetting can map a property type to a
        /// control kind by parsing PropertyType.Name; several names share one value, e.g. Int32 and
        /// Double both parse to Number (3).
        /// </summary>
        private enum PropertyTypes
        {
            Unknown = -1,
            Function = 0, Action = 0,
            Text = 1, String = 1, Char = 1,
            Boolean = 2,
            Number = 3, Single = 3, Double = 3, Byte = 3, Uint8 = 3, UInt16 = 3, UInt32 = 3, UInt64 = 3, SByte = 3, Int8 = 3, Int16 = 3, Int32 = 3, Int64 = 3
        }

        /// <summary>
        /// Adds new setting to the dialog based on the given property information
        /// </summary>
        /// <param name="property">Property to get setting from</param>
        /// <param name="setting">Setting to add</param>
        public void AddSetting(PropertyInfo property, SettingAttribute setting)
        {
            // Enums are handled before the name lookup, since an enum's own type name would not
            // generally match any member below.
            if (property.PropertyType.IsEnum)
            {
                var settingText = new Label
                {
                    Content = setting.Name + ":",
                    ToolTip = setting.Description,
                    Margin = new Thickness
                    {
                        Left = -5,
                        Bottom = -3,
                        Top = -2
                    }
                };
                this.SettingsList.Items.Add(settingText);

                // The Tag holds the PropertyInfo, as on every setting control, so the control can
                // later be found by setting name.
                var comboBox = new ComboBox { Tag = property };
                // Reads the current value through the property's getter so the matching item can
                // be preselected.
                object val = property.GetMethod.Invoke(property, null);
                var names = property.PropertyType.GetEnumNames();
                var values = property.PropertyType.GetEnumValues();

                // GetEnumNames and GetEnumValues return their entries in the same order, so index
                // i pairs a name with its value; each item keeps that value in Tag for GetSetting
                // and the link checks.
                for(int i = 0; i < names.Length; i++)
                {
                    string name = names[i];
                    object value = values.GetValue(i);

                    var item = new ComboBoxItem
                    {
                        Content = name,
                        Tag = value
                    };
                    comboBox.Items.Add(item);

                    // When no value equals the current one, nothing is selected and GetSetting
                    // falls back to the property's value.
                    if (val.Equals(value))
                        comboBox.SelectedItem = item;
                }

                this.SettingsList.Items.Add(comboBox);
                return;
            }

            PropertyTypes typeId;
            // Matching uses the short type name, case-sensitive: System.Int32 gives Int32, which
            // parses to Number; a name matching no member, such as a generic delegate's, fails and
            // reaches the default branch as Unknown.
            if(!Enum.TryParse(property.PropertyType.Name, out typeId))
                typeId = PropertyTypes.Unknown;

            switch (typeId)
            {
                case PropertyTypes.Function:
                    Button functionButton = new Button
                    {
                        Content = setting.Name,
                        Margin = new Thickness
                        {
                            Bottom = 8
                        },
                        ToolTip = setting.Description,
                        Tag = property
                    };
                    this.SettingsList.Items.Add(functionButton);
                    // The getter is called on each click, so whichever Action it returns at that
                    // moment is the one run.
                    functionButton.Click += delegate (object _, RoutedEventArgs __)
                    {
                        (property.GetMethod.Invoke(property, null) as Action).Invoke();
                    };
                    break;
                case PropertyTypes.Text:
                    var settingText = new Label
                    {
                        Content = setting.Name + ":",
                        ToolTip = setting.Description,
                        Margin = new Thickness
                        {
                            Left = -5,
                            Bottom = -3,
                            Top = -2
                        }
                    };
                    this.SettingsList.Items.Add(settingText);

                    Control settingTextBox;
                    // An exact type comparison: only an attribute whose runtime type is
                    // ProtectedSettingAttribute itself gets the masked box, while a type derived
                    // from it gets a plain TextBox.
                    if(setting.GetType() == typeof(ProtectedSettingAttribute))
                    {
                        settingTextBox = new PasswordBox
                        {
                            Margin = new Thickness
                            {
                                Bottom = 8
                            },
                            Password = property.GetMethod.Invoke(property, null) as string,
                            PasswordChar = '*',
                            ToolTip = setting.Description,
                            HorizontalAlignment = HorizontalAlignment.Stretch,
                            Tag = property
                        };
                    }
                    else
                    {
                        // A null current value leaves the box empty through the null-conditional
                        // ToString.
                        settingTextBox = new TextBox
                        {
                            Margin = new Thickness
                            {
                                Bottom = 8
                            },
                            Text = property.GetMethod.Invoke(property, null)?.ToString(),
                            ToolTip = setting.Description,
                            HorizontalAlignment = HorizontalAlignment.Stretch,
                            Tag = property
                        };
                        // A char setting accepts one character; GetSetting turns an empty box into
                        // the null character.
                        if (property.PropertyType == typeof(char))
                            (settingTextBox as TextBox).MaxLength = 1;
                    }
                    this.SettingsList.Items.Add(settingTextBox);
                    break;
                case PropertyTypes.Boolean:
                    // The unboxing cast requires the getter to return a non-null bool.
                    var settingBool = new CheckBox
                    {
                        IsChecked = (bool)property.GetMethod.Invoke(property, null),
                        Content = setting.Name,
                        Margin = new Thickness
                        {
                            Bottom = 8
                        },
                        Tag = property,
                        ToolTip = setting.Description
                    };
                    this.SettingsList.Items.Add(settingBool);
                    break;
                case PropertyTypes.Number:
                    var settingLabel = new Label
                    {
                        Content = setting.Name + ":",
                        ToolTip = setting.Description,
                        Margin = new Thickness
                        {
                            Left = -5,
                            Bottom = -3,
                            Top = -2
                        }
                    };
                    this.SettingsList.Items.Add(settingLabel);

                    var settingSlider = new Slider
                    {
                        Margin = new Thickness
                        {
                            Bottom = 8,
                        },
                        ToolTip = setting.Description,
                        AutoToolTipPlacement = AutoToolTipPlacement.BottomRight,
                        AutoToolTipPrecision = 0,
                        Tag = property
                    };

                    // dynamic lets any numeric type be assigned to the double-valued slider
                    // without a per-type cast.
                    dynamic currentValue = property.GetMethod.Invoke(property, null);
                    settingSlider.Value = currentValue;

                    // Integer types snap to whole steps, so the slider holds no fraction that
                    // GetSetting would have to convert; float and double move freely.
                    if(property.PropertyType != typeof(float) && property.PropertyType != typeof(double))
                    {
                        settingSlider.IsSnapToTickEnabled = true;
                        settingSlider.TickFrequency = 1;
                        settingSlider.TickPlacement = TickPlacement.None;
                    }

                    // A SettingRangeAttribute sets the limits; without one the slider spans the
                    // full range of the value's type, e.g. 0 to 255 for a Byte.
                    var range = property.GetCustomAttribute<SettingRangeAttribute>();
                    if(range != null)
                    {
                        dynamic min = range.MinValue;
                        settingSlider.Minimum = min;
                        dynamic max = range.MaxValue;
                        settingSlider.Maximum = max;
                    }
                    else
                    {
                        // The type comes from the boxed current value, and both limits are read by
                        // reflection since the numeric types share no member for them.
                        dynamic pType = currentValue.GetType();
                        dynamic min = pType.InvokeMember("MinValue", BindingFlags.GetField, null, currentValue, null);
                        dynamic max = pType.InvokeMember("MaxValue", BindingFlags.GetField, null, currentValue, null);
                        settingSlider.Minimum = min;
                        settingSlider.Maximum = max;
                    }

                    //Change precision based on range
                    // Steps scale with the range: for 0 to 200, LargeChange is 20 and SmallChange
                    // is 2. Each bound is divided before subtracting, since the range of a double
                    // itself overflows to Infinity.
                    settingSlider.LargeChange = settingSlider.Maximum / 10 - settingSlider.Minimum / 10;
                    settingSlider.SmallChange = settingSlider.Maximum / 100 - settingSlider.Minimum / 100;

                    this.SettingsList.Items.Add(settingSlider);
                    break;
                default:
                    // Inserting at index 0 keeps the newest log entry first; no control is added,
                    // so this setting is absent from the dialog and GetSetting returns null for
                    // it.
                    MainWindow.LogEntries.Insert(0, new LogEntry
                    {
                        DateTime = DateTime.Now,
                        Level = LogLevel.Error,
                        Plugin = null,
                        Message = $"Unknown setting type encountered; {property.PropertyType}"
                    });
                    break;
            }
        }

        /// <summary>
        /// Finds a setting's control by the Name of the SettingAttribute on the PropertyInfo in its
        /// Tag; labels and non-controls are skipped, the first match wins when names repeat, and an
        /// unknown name gives null.
        /// </summary>
        private Control getControl(string name)
        {
            foreach (var content in SettingsList.Items)
            {
                if (content is Label) continue;
                var cont = content as Control;
                if (cont == null) continue;

                // Every non-label control added by AddSetting carries a PropertyInfo tag, which
                // this lookup relies on.
                if ((cont.Tag as PropertyInfo).GetCustomAttribute<SettingAttribute>().Name != name) continue;

                return cont;
            }
            return null;
        }

        /// <summary>
        /// Returns the entered value boxed by control kind: string or char, the password, the enum
        /// value (the current one while nothing is selected), the slider's value as the property's
        /// own type, or a nullable bool. An unknown name gives null.
        /// </summary>
        public object GetSetting(string name)
        {
            var cont = getControl(name);

            if (cont is TextBox)
            {
                // An empty field for a char setting gives the null character.
                if ((cont.Tag as PropertyInfo).PropertyType == typeof(char))
                    return (cont as TextBox).Text.FirstOrDefault();
                return (cont as TextBox).Text;
            }

            if (cont is PasswordBox)
                return (cont as PasswordBox).Password;
            if (cont is ComboBox)
                return ((cont as ComboBox).SelectedItem as ComboBoxItem)?.Tag ?? (cont.Tag as PropertyInfo).GetMethod.Invoke(cont.Tag, null);
            // Convert.ChangeType turns the slider's double into the property's type: a snapped
            // value of 42.0 for an Int32 setting comes back as the boxed int 42.
            if (cont is Slider)
                return Convert.ChangeType((cont as Slider).Value, (cont.Tag as PropertyInfo).PropertyType);
            if (cont is CheckBox)
                return (cont as CheckBox).IsChecked;

            // A Button for an Action setting matches none of the kinds above and also ends here,
            // as does an unknown name.
            return null;
        }

        /// <summary>
        /// Raised by the OK and Cancel buttons before the dialog closes, so a handler can still
        /// read values through GetSetting.
        /// </summary>
        public event RoutedEventHandler OkClicked;
        public event RoutedEventHandler CancelClicked;

        public SettingsDialog()
        {
            InitializeComponent();
        }

        private void OkButton_Click(object sender, RoutedEventArgs e)
        {
            if(this.OkClicked != null)
                this.OkClicked(this, e);

            this.Close();
        }

        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            if(this.CancelClicked != null)
                this.CancelClicked(this, e);

            this.Close();
        }

        /// <summary>
        /// Runs once the window loads and wires each control's LinkedSettingAttribute entries so it
        /// is enabled only while the named setting holds a given state; settings added after
        /// loading get no link wiring.
        /// </summary>
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            //Add links
            foreach(var content in SettingsList.Items)
            {
                if (content is Label) continue;
                var cont = content as Control;
                if (cont == null) continue;

                // A control with several links gets one handler per link, and each handler sets
                // IsEnabled outright, so the state follows whichever linked setting changed last
                // rather than all of them together; at load the last link in the list decides.
                var links = (cont.Tag as PropertyInfo).GetCustomAttributes<LinkedSettingAttribute>();
                if (links == null || links.Count() == 0) continue;

                var setting = (cont.Tag as PropertyInfo).GetCustomAttribute<SettingAttribute>();

                foreach(var link in links)
                {
                    // Only TextBox and CheckBox targets, and ComboBox targets with an Enum link
                    // value, are wired; a link to any other control or an unknown name is ignored.
                    var toCheck = getControl(link.Name);
                    if(toCheck is TextBox)
                    {
                        (toCheck as TextBox).TextChanged += delegate (object s, TextChangedEventArgs _)
                        {
                            // A text link enables the control while the text is non-empty, and
                            // with a string value only while the text equals it exactly, e.g.
                            // value "abc" enables it for abc and disables it for abcd.
                            cont.IsEnabled = !string.IsNullOrEmpty((toCheck as TextBox).Text);
                            if (link.Value is string)
                                cont.IsEnabled &= ((toCheck as TextBox).Text == (link.Value as string));
                        };
                        // Applies the same rule now, since TextChanged fires only on later edits.
                        cont.IsEnabled = !string.IsNullOrEmpty((toCheck as TextBox).Text);
                        if (link.Value is string)
                            cont.IsEnabled &= ((toCheck as TextBox).Text == (link.Value as string));
                    }else if(toCheck is CheckBox)
                    {
                        (toCheck as CheckBox).Checked += delegate (object s, RoutedEventArgs _)
                        {
                            // With a bool value the control is enabled when the check state equals
                            // it; without one, checking enables and unchecking disables.
                            if (link.Value is bool)
                                cont.IsEnabled = (toCheck as CheckBox).IsChecked == (bool)link.Value;
                            else
                                cont.IsEnabled = true;
                        };
                        (toCheck as CheckBox).Unchecked += delegate (object s, RoutedEventArgs _)
                        {
                            if (link.Value is bool)
                                cont.IsEnabled = (toCheck as CheckBox).IsChecked == (bool)link.Value;
                            else
                                cont.IsEnabled = false;
                        };
                        // Sets the starting state the same way; IsChecked is nullable, so
                        // comparing with true treats an indeterminate box as unchecked.
                        if (link.Value is bool)
                            cont.IsEnabled = (toCheck as CheckBox).IsChecked == (bool)link.Value;
                        else
                            cont.IsEnabled = (toCheck as CheckBox).IsChecked == true;
                    } else if(toCheck is ComboBox && link.Value is Enum)
                    {
                        // An enum link enables the control only while the selected item's Tag
                        // equals the link value, and nothing selected disables it; Equals on boxed
                        // enums compares both type and value.
                        if ((toCheck as ComboBox).SelectedItem != null)
                            cont.IsEnabled = ((toCheck as ComboBox).SelectedItem as ComboBoxItem).Tag.Equals(link.Value);
                        else
                            cont.IsEnabled = false;

                        (toCheck as ComboBox).SelectionChanged += delegate (object _, SelectionChangedEventArgs __)
                        {
                            if((toCheck as ComboBox).SelectedItem != null)
                                cont.IsEnabled = ((toCheck as ComboBox).SelectedItem as ComboBoxItem).Tag.Equals(link.Value);
                            else
                                cont.IsEnabled = false;
                        };
                    }
                }

            }
        }
    }
}
