/*
 * Holds one log record with its time, level, message and originating plugin attribute, and can
 * raise change notifications for it.
 */
using System;
using System.ComponentModel;
using System.Windows;
using LibStreamOverlay.PluginInterface;

namespace StreamOverlay
{
    public class LogEntry : INotifyPropertyChanged
    {
        public DateTime DateTime { get; set; }
        public PluginAttribute Plugin { get; set; }
        public LogLevel Level { get; set; }
        public string Message { get; set; }

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// The notification is posted asynchronously to the application dispatcher, so handlers run
        /// on the UI thread even when raised elsewhere.
        /// </summary>
        protected virtual void OnPropertyChanged(string propertyName)
        {
            Application.Current.Dispatcher.BeginInvoke(new Action(() => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName))));
        }
    }
}
