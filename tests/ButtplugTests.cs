using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using ButtplugServerStandIn;
using FunscriptIntegrationService.Connector;
using FunscriptIntegrationService.Connector.Shared;
using FunscriptIntegrationService.Players;
using FunscriptIntegrationService.Players.Gallery;
using Xunit;

namespace FunscriptIntegrationService.Tests
{
    public class ButtplugTests : IDisposable
    {
        /// <summary>
        /// xUnit creates a new instance for every test, so each test gets its own port and its own
        /// server.
        /// </summary>
        private readonly int _port = Helpers.FreePort();
        /// <summary>
        /// The server writes each command here as its type followed by its JSON fields, and the
        /// assertions read those fields back out.
        /// </summary>
        private readonly Lines _server = new Lines();
        private readonly ButtplugServer _serverStandIn;
        private GalleryPlayer _galleryPlayer;

        public ButtplugTests()
        {
            _serverStandIn = new ButtplugServer(_port, "Sim Stroker", _server);
        }

        public void Dispose()
        {
            _galleryPlayer?.Stop();
            _serverStandIn.Stop();
        }

        /// <summary>
        /// Only the method and URL are set; every other setting keeps the defaults from
        /// Configuration.cs, so interpolation stays off unless a test turns it on.
        /// </summary>
        private Configuration Configuration(int port) => new Configuration
        {
            ConnectionMethod = ConnectionMethod.Buttplug,
            ButtplugConfiguration = new ButtplugConfiguration { ButtplugUrl = $"ws://127.0.0.1:{port}" },
        };

        private async Task<(Connector.Connector connector, Lines status)> Connect(Configuration configuration)
        {
            var connector = ConnectorFactory.GetInstance().GetConnector(configuration.ConnectionMethod);
            var status = new Lines();
            connector.StatusChange += (sender, message) => status.WriteLine(message);
            await connector.Initialize(configuration);
            await connector.Connect();
            return (connector, status);
        }

        /// <summary>Connects, loads scripts/scene.funscript with the given actions and returns the gallery player.</summary>
        private async Task<Connector.Connector> Player(string actions, Configuration configuration = null)
        {
            configuration ??= Configuration(_port);
            var (connector, status) = await Connect(configuration);
            // The wait for the device comes first because FunscriptPlayer.SendCommand throws when
            // the connector has no device.
            status.WaitFor("Device Found [Sim Stroker]");
            _galleryPlayer = new GalleryPlayer(new FunscriptPlayer(connector, configuration));
            // Actions are written as time:position pairs, with times in milliseconds. The helper
            // returns only after the server has logged one VibrateCmd, so every start count the
            // tests take comes after that command.
            GalleryRepository.GetInstance().LoadScripts(System.IO.Path.Combine(Helpers.Folder(("scene.funscript", actions)), "scripts"));
            _server.WaitFor(lines => lines.Count(line => line.StartsWith("VibrateCmd")) == 1);
            return connector;
        }

        /// <summary>
        /// Counts only the LinearCmd lines logged after the first skip lines. Passing the log
        /// length noted before playback therefore counts just that playback.
        /// </summary>
        private int Linear(int skip = 0) => _server.All.Skip(skip).Count(line => line.StartsWith("LinearCmd"));

        [Fact]
        public async Task ConnectionScansAdoptsKnownDevicesRescansOnRemovalAndReportsALostServer()
        {
            var (_, status) = await Connect(Configuration(_port));
            status.WaitFor("Device Found [Sim Stroker]");
            // A second client that connects after the scan gets the known device straight from
            // RequestDeviceList, so its status has no Scanning line.
            var (_, second) = await Connect(Configuration(_port));
            // The removal makes the first connector report it, scan again and find the device
            // again, which are its fifth to seventh messages.
            await _serverStandIn.Remove();
            status.WaitFor(lines => lines.Length == 7);
            // Stopping the server adds two more messages, "Connecting..." and one starting with
            // "Error: ".
            _serverStandIn.Stop();
            status.WaitFor(lines => lines.Length == 9);

            Assert.Equal(new[] { "Connecting...", "Connected", "Scanning For Devices", "Device Found [Sim Stroker]",
                "Remove Device Sim Stroker", "Scanning For Devices", "Device Found [Sim Stroker]", "Connecting..." }, status.All.Take(8));
            Assert.StartsWith("Error: ", status.All[8]);
            Assert.Equal(new[] { "Connecting...", "Connected", "Device Found [Sim Stroker]" }, second.All.Take(3));
        }

        [Fact]
        public async Task NoDeviceFoundAndRefusedServer()
        {
            var port = Helpers.FreePort();
            var none = new ButtplugServer(port, "none", new Lines());
            var (_, status) = await Connect(Configuration(port));
            status.WaitFor("No device found");
            none.Stop();
            // No server listens on a new free port, so the connection is refused: the connector
            // reports an error and IsReady stays false.
            var (refused, error) = await Connect(Configuration(Helpers.FreePort()));

            Assert.Equal(new[] { "Connecting...", "Connected", "Scanning For Devices", "No device found" }, status.All.Take(4));
            Assert.Equal("Connecting...", error.All[0]);
            Assert.StartsWith("Error: ", error.All[1]);
            Assert.False(refused.IsReady);
        }

        [Fact]
        public async Task PlayOnceSendsInterpolatedLinearAndConvertedVibrateCommandsInOrder()
        {
            var configuration = Configuration(_port);
            configuration.ButtplugConfiguration.InterpolateSlowMovement = true;
            configuration.ButtplugConfiguration.InterpolateSpeedLimit = 100;
            // With a speed limit of 100, the move to 50 over 1000 ms (50 per second) is below the
            // limit and gets split. The next move of 50 in 300 ms (about 166 per second) is sent
            // whole.
            await Player("0:0 1000:50 1300:100", configuration);
            var start = _server.All.Length;

            _galleryPlayer.Play("scene", 1.0);
            // Eleven LinearCmds are the ten interpolated steps and the final 1. The extra 400 ms
            // give the VibrateCmds, which play on their own axis, time to be logged too.
            _server.WaitFor(lines => Linear(start) == 11);
            Thread.Sleep(400);

            // The slow move (50 per second) gets a point every 100 ms; the fast one does not.
            Assert.Equal(new[] { 0.05, 0.1, 0.15, 0.2, 0.25, 0.3, 0.35, 0.4, 0.45, 0.5, 1 }, _server.Values("LinearCmd", "Position", start));
            // Speed conversion: the first command against itself, then 50 in 300 ms = 166 / 2.
            Assert.Equal(new[] { 0, 0.83 }, _server.Values("VibrateCmd", "Speed", start));
        }

        [Fact]
        public async Task LoopRepeatsTheScriptBesideTheShorterFillerAxes()
        {
            await Player("0:0 300:100 600:0 900:50");
            var start = _server.All.Length;

            _galleryPlayer.PlayLoop("default", "scene", 1.0);
            _server.WaitFor(lines => Linear(start) == 9);

            Assert.Equal(new[] { 1, 0, 0.5, 1, 0, 0.5, 1, 0, 0.5 }, _server.Values("LinearCmd", "Position", start));
        }

        [Fact]
        public async Task SpeedChangesOnlyForThePlayingScriptAndANewSpeed()
        {
            await Player("0:0 500:100 1000:0 1500:50");
            var start = _server.All.Length;
            _galleryPlayer.PlayLoop("scene", 1.0);
            // Neither a speed change for a name that is not playing nor a change to the current
            // speed may alter the timing; the first two durations checked below test this.
            _galleryPlayer.ChangeSpeed("other", 2.0);
            _galleryPlayer.ChangeSpeed("scene", 1.0);
            _server.WaitFor(lines => Linear(start) == 2);
            var faster = _server.All.Length;

            _galleryPlayer.ChangeSpeed("scene", 2.0);
            _server.WaitFor(lines => Linear(faster) == 4);
            // Back to speed 1 while a pass built at speed 2 is half sent.
            _server.WaitFor(lines => _server.Values("LinearCmd", "Position", faster).Skip(4).Contains(0));
            var slower = _server.All.Length;
            _galleryPlayer.ChangeSpeed("scene", 1.0);
            _server.WaitFor(lines => Linear(slower) == 4);

            // Each command is sent with the time left until it is due: 500 ms apart, then 250.
            Assert.All(_server.Values("LinearCmd", "Duration", start).Take(2), duration => Assert.InRange(duration, 350, 510));
            // The first command after the change is due between the two timings.
            Assert.All(_server.Values("LinearCmd", "Duration", faster).Skip(1).Take(3), duration => Assert.InRange(duration, 1, 260));
            // The pass after the next wrap keeps the written timing.
            Assert.All(_server.Values("LinearCmd", "Duration", slower).Skip(1), duration => Assert.InRange(duration, 350, 510));
        }

        [Fact]
        public async Task StopEndsPlaybackAndHomesOnlyForThePlayingName()
        {
            await Player("0:0 300:100 600:0 900:50");
            var start = _server.All.Length;
            _galleryPlayer.PlayLoop("scene", 1.0);

            // A stop for a name that is not playing returns false and must leave playback running,
            // as the two LinearCmds that still arrive show.
            Assert.False(_galleryPlayer.Stop("other"));
            _server.WaitFor(lines => Linear(start) == 2);
            Assert.True(_galleryPlayer.Stop("scene"));
            Thread.Sleep(700);

            // The final 0 lasting 500 ms is the move sent on Stop. After the 700 ms wait, no
            // further script command has followed it.
            Assert.Equal(new[] { 1.0, 0, 0 }, _server.Values("LinearCmd", "Position", start));
            Assert.Equal(500, _server.Values("LinearCmd", "Duration", start).Last());
        }

        [Fact]
        public async Task RangeLimitsFromSettingsAndAtRunTimeScaleTheValuesSent()
        {
            var configuration = Configuration(_port);
            configuration.RangeLimits.Linear = new CommandRangeLimit { LowerLimit = 20, UpperLimit = 80 };
            var connector = await Player("0:0 300:100 600:0 900:50", configuration);
            var start = _server.All.Length;

            _galleryPlayer.Play("scene", 1.0);
            _server.WaitFor(lines => Linear(start) == 3);
            // A run-time range is narrowed by the configured one: 0..50 within 20%..80% is 10..40.
            connector.DeviceLimitsUpdate(CommandType.Linear, new CommandRangeLimit { LowerLimit = 0, UpperLimit = 50 });
            _galleryPlayer.Play("scene", 1.0);
            _server.WaitFor(lines => Linear(start) == 6);

            // First pass with 20..80: 100, 0 and 50 become 0.8, 0.2 and 0.5. Second pass with
            // 10..40: 100 becomes 0.4, 0 becomes 0.1, and 50 becomes 0.25.
            Assert.Equal(new[] { 0.8, 0.2, 0.5, 0.4, 0.1, 0.25 }, _server.Values("LinearCmd", "Position", start));
        }
    }
}
