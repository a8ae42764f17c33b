using System.Net;
using LibStreamOverlay.PluginInterface;
using LibStreamOverlay.Plugins;
using WebSocketSharp.Server;

namespace ExamplePlugin
{
    /// <summary>
    /// Sends a text to the overlay pages that connect to /example while StreamOverlay is online.
    /// </summary>
    [Plugin(Name = "Example", Description = "Sends a text to the overlay pages that connect to /example.", Version = "1.0")]
    [Author(Name = "StreamOverlay developers")]
    [Info(Name = "Readme", Source = "Readme.md")]
    public class ExamplePlugin : IPlugin
    {
        public const string Path = "/example";

        [Setting(Name = "Text", Description = "The text shown on the overlay pages")]
        public static string Text { get; set; } = "Hello from StreamOverlay";

        [Setting(Name = "Size", Description = "The text's size in pixels")]
        [SettingRange(8, 72)]
        public static int Size { get; set; } = 24;

        [Setting(Name = "Bold", Description = "Whether the text is bold")]
        public static bool Bold { get; set; }

        internal static bool Running { get; private set; }

        /// <summary>
        /// The HTML fragment that the overlay pages show.
        /// </summary>
        internal static string Message
        {
            get { return $"<span style=\"font-size:{Size}px;font-weight:{(Bold ? "bold" : "normal")}\">{WebUtility.HtmlEncode(Text)}</span>"; }
        }

        public bool Enable()
        {
            Plugin.Server.AddWebSocketService<ExampleService>(Path);
            PluginInterface.Log(this, LogLevel.Info, $"Overlay pages connect to {Path}");
            return true;
        }

        public void Disable()
        {
            Plugin.Server.RemoveWebSocketService(Path);
        }

        public void Start()
        {
            Running = true;
            Plugin.Server.WebSocketServices[Path].Sessions.Broadcast(Message);
        }

        public void Stop()
        {
            Running = false;
        }
    }

    /// <summary>
    /// A connection of one overlay page; it gets the text at once while the plugin runs.
    /// </summary>
    public class ExampleService : WebSocketBehavior
    {
        protected override void OnOpen()
        {
            if (ExamplePlugin.Running)
            {
                Send(ExamplePlugin.Message);
            }
        }
    }
}
