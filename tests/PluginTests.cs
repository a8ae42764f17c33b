/*
 * Tests cover plugin loading, the enabled and running state kept by Plugin, setting discovery,
 * logging and the WebSocket output of the example plugin. CountingPlugin answers Enable as it is
 * told and counts its starts and stops, and RecordingLogger keeps only the last message it gets.
 * Plugin.Server, PluginInterface.LoggerImp and the attribute table are static and shared by every
 * test, which is why parallel test runs are turned off for the whole assembly.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using LibStreamOverlay.PluginInterface;
using LibStreamOverlay.Plugins;
using WebSocketSharp.Server;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace StreamOverlay.Tests
{
    public class PluginTests
    {
        [Plugin(Name = "Counting")]
        public class CountingPlugin : IPlugin
        {
            [Setting(Name = "Text")]
            public static string Text { get; set; }

            /// <summary>
            /// ProtectedSettingAttribute derives from SettingAttribute, so Plugin's search for
            /// [Setting] finds this property too.
            /// </summary>
            [ProtectedSetting(Name = "Password")]
            public static string Password { get; set; }

            /// <summary>
            /// This is an instance property, so Plugin's search over public static properties skips
            /// it despite its attribute, and the settings test relies on that.
            /// </summary>
            [Setting(Name = "Instance")]
            public string Instance { get; set; }

            public bool EnableAnswer = true;
            public int Starts, Stops;

            public bool Enable() { return this.EnableAnswer; }
            public void Disable() { }
            public void Start() { this.Starts++; }
            public void Stop() { this.Stops++; }
            /// <summary>
            /// Plugin picks this as the setting callback by its parameter types alone, so the bool
            /// return type plays no part.
            /// </summary>
            public bool Changed(PropertyInfo property, object value) { return true; }
            /// <summary>
            /// This passes the raw object and not its Plugin wrapper, so the lookup only finds an
            /// attribute after a Plugin was built around this very instance.
            /// </summary>
            public void Log(string message) { PluginInterface.Log(this, LogLevel.Warning, message); }
        }

        private class RecordingLogger : ILoggerImp
        {
            public PluginAttribute Plugin;
            public string Message;

            public void LogMessage(PluginAttribute Plugin, LogLevel Level, string Message)
            {
                this.Plugin = Plugin;
                this.Message = Message;
            }
        }

        [Fact]
        public async Task ExamplePluginServesItsTextWhileRunning()
        {
            Plugin plugin = PluginManager.GetPlugins().Single(p => p.PluginAttribute.Name == "Example");
            Assert.Contains("Example plugin", plugin.GetResource(plugin.InfoPages.Single()));

            // Port 0 lets the system choose a free port, and the listener is stopped at once so
            // that the WebSocket server can bind that port.
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            Plugin.Server = new WebSocketServer(IPAddress.Loopback, port);
            Plugin.Server.Start();
            try
            {
                Uri uri = new Uri($"ws://127.0.0.1:{port}/example");
                Assert.True(plugin.Enable());
                using (ClientWebSocket client = new ClientWebSocket())
                {
                    // The client connects before Start, while Running is still false, so OnOpen
                    // sends nothing and the one message received must come from the broadcast in
                    // Start.
                    await client.ConnectAsync(uri, CancellationToken.None);
                    plugin.Start();
                    byte[] buffer = new byte[1024];
                    // The wait is bounded to 10 seconds, so a missing broadcast fails the test
                    // instead of hanging it.
                    CancellationTokenSource timeout = new CancellationTokenSource(TimeSpan.FromSeconds(10));
                    WebSocketReceiveResult result = await client.ReceiveAsync(new ArraySegment<byte>(buffer), timeout.Token);
                    Assert.Contains("Hello from StreamOverlay", Encoding.UTF8.GetString(buffer, 0, result.Count));
                }

                // Disable stops the plugin first, and then ExamplePlugin.Disable removes the
                // /example service, so a new connection to that path is expected to be refused.
                plugin.Disable();
                Assert.False(plugin.Running);
                Assert.DoesNotContain("/example", Plugin.Server.WebSocketServices.Paths);
                using (ClientWebSocket client = new ClientWebSocket())
                {
                    await Assert.ThrowsAsync<WebSocketException>(() => client.ConnectAsync(uri, CancellationToken.None));
                }
            }
            finally
            {
                // The shared server is stopped even when an assertion failed, which frees the
                // port.
                Plugin.Server.Stop();
            }
        }

        [Fact]
        public void RefusedPluginStaysDisabledAndDisableStopsARunningOne()
        {
            CountingPlugin refusing = new CountingPlugin { EnableAnswer = false };
            Plugin plugin = new Plugin(refusing);
            // Enable stores the plugin's false answer in Enabled, and Start checks Enabled, so the
            // wrapped Start is never reached.
            Assert.False(plugin.Enable());
            plugin.Start();
            Assert.False(plugin.Enabled);
            Assert.False(plugin.Running);
            Assert.Equal(0, refusing.Starts);

            CountingPlugin running = new CountingPlugin();
            plugin = new Plugin(running);
            Assert.True(plugin.Enable());
            plugin.Start();
            // The second call is ignored because Running is already true, so Starts stays at 1.
            plugin.Start();
            Assert.Equal(1, running.Starts);
            // Disable runs Stop before it disables the plugin, so exactly one Stop reaches the
            // plugin.
            plugin.Disable();
            Assert.Equal(1, running.Stops);
            Assert.False(plugin.Running);
            Assert.False(plugin.Enabled);
        }

        [Fact]
        public void SettingsAreTheStaticSettingPropertiesWithTheirCallback()
        {
            Plugin plugin = new Plugin(new CountingPlugin());
            // The names are sorted because GetProperties returns properties in no guaranteed
            // order.
            Assert.Equal(new[] { "Password", "Text" }, plugin.Settings.Select(p => p.Name).OrderBy(n => n));
            Assert.Equal("Changed", plugin.SettingCallback.Name);
        }

        [Fact]
        public void LogCarriesThePluginsOwnAttributeAndMissingPageIsNull()
        {
            CountingPlugin counting = new CountingPlugin();
            Plugin plugin = new Plugin(counting);
            RecordingLogger logger = new RecordingLogger();
            PluginInterface.LoggerImp = logger;
            counting.Log("careful");
            // This is the same instance because Plugin's constructor stored it in the table under
            // counting, and Log looks it up by that key.
            Assert.Same(plugin.PluginAttribute, logger.Plugin);
            Assert.Equal("careful", logger.Message);

            // GetResource answers null when no resource name equals Missing.md or ends with
            // .Missing.md.
            Assert.Null(plugin.GetResource(new InfoAttribute { Name = "Missing", Source = "Missing.md" }));
        }
    }
}
