/*
 * Tests the OSR connector against a Python device script. One test runs the built program end to
 * end: it types commands on standard input and checks both the program's output and the serial
 * lines the device receives. Another checks that a port which opens but never answers is released
 * and retried until a real device appears. The last calls ProcessCmds directly to check axis
 * filling, resampling and clipping.
 */
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using FunscriptIntegrationService.Connector;
using FunscriptIntegrationService.Connector.Shared;
using Xunit;

namespace FunscriptIntegrationService.Tests
{
    public class OsrTests
    {
        [Fact]
        public void StartConnectsLoadsGalleryAndRunsTypedCommandsUntilQuit()
        {
            var folder = Helpers.Folder(("scene.funscript", "0:0 300:100 600:0"), ("game/other.funscript", "0:0 100:100"));
            // COMPort points at the link the device script creates inside the folder, and
            // multi-axis is off.
            File.WriteAllText(Path.Combine(folder, "config.json"),
                $"{{\"ConnectionMethod\": \"OSR\", \"OSRConfiguration\": {{\"COMPort\": \"{folder}/osr\", \"EnableMultiAxis\": false}}}}");
            var device = new Lines();
            var output = new Lines();
            using var osr = Helpers.OsrDevice(folder, device);
            // config.json is given relative to the working directory, which is the temporary
            // folder.
            var program = Helpers.Start("dotnet", $"\"{typeof(Program).Assembly.Location}\" config.json", folder, output);

            // Commands are typed only after the device is found.
            output.WaitFor("Device Found [OSR Stand-in]");
            program.StandardInput.WriteLine("list");
            program.StandardInput.WriteLine("play scene");
            program.StandardInput.WriteLine("stop other");
            // Going by the expected output, "play scene" prints the usage line, "stop other"
            // prints Nothing was stopped, and "play scene 1" prints nothing but drives the device.
            program.StandardInput.WriteLine("play scene 1");
            // L0 is the Linear channel, and 9999 is the top of its 0000 to 9999 range; homing uses
            // 0000 and 4999.
            device.WaitFor(lines => lines.Any(line => line.StartsWith("L09999I")));
            program.StandardInput.WriteLine("quit");
            Assert.True(program.WaitForExit(10000));
            osr.Kill();

            Assert.Equal(0, program.ExitCode);
            var usage = output.All.First(line => line.StartsWith("Commands:"));
            // An exact match, so any extra or reordered line fails the test.
            Assert.Equal(new[] { "Connecting...", "Device Found [OSR Stand-in]", "default/scene", "game/other", usage, "Nothing was stopped" }, output.All);
            // Homed on connect: Linear and Vibrate to 0, the other axes to the middle, over 500 ms.
            Assert.Equal(new[] { "L00000I500", "V00000I500", "R24999I500", "R14999I500", "A14999I500", "L14999I500", "L24999I500", "R04999I500" }, device.All.Skip(1).Take(8));
        }

        [Fact]
        public async Task PortThatDoesNotAnswerOrOpenIsClosedAndTriedAgainEveryThreeSeconds()
        {
            var folder = Helpers.Folder();
            // Folder with no files returns a path that is not yet on disk.
            Directory.CreateDirectory(folder);
            var configuration = new Configuration { OSRConfiguration = new OSRConfiguration { COMPort = Path.Combine(folder, "osr") } };
            var connector = ConnectorFactory.GetInstance().GetConnector(ConnectionMethod.OSR);
            var status = new Lines();
            // Subscribed before Connect so every status message arrives in order.
            connector.StatusChange += (sender, message) => status.WriteLine(message);
            await connector.Initialize(configuration);
            // A device that never answers: a pseudo-terminal that nobody reads.
            var terminal = new Lines();
            // The script prints the terminal's name once the osr link exists. Because it closes
            // its own end of the terminal, nobody reads what the connector writes.
            var silent = Helpers.Start("python3", "-c \"import os,pty,time; m,s=pty.openpty(); os.symlink(os.ttyname(s),'osr'); print(os.ttyname(s),flush=True); os.close(s); time.sleep(60)\"", folder, terminal);
            terminal.WaitFor(lines => lines.Length == 1);

            // Connect must give up on the silent port within 10 seconds.
            await Task.Run(connector.Connect).WaitAsync(System.TimeSpan.FromSeconds(10));
            // Counts this process's open descriptors under the Linux /proc path that still point
            // at the terminal. A count of 0 means the connector closed the port after getting no
            // answer.
            var held = Directory.GetFiles("/proc/self/fd").Count(fd => new FileInfo(fd).LinkTarget == terminal.All[0]);
            // Killing the script closes the terminal, so the next attempt fails to open and yields
            // the fourth status, an error.
            silent.Kill();
            status.WaitFor(lines => lines.Length == 4);
            // The device script recreates the osr link, and a later retry finds it.
            using var osr = Helpers.OsrDevice(folder, new Lines());
            status.WaitFor("Device Found [OSR Stand-in]");
            osr.Kill();

            Assert.Equal(0, held);
            Assert.Equal(new[] { "Connecting...", $"Error: No answer from {folder}/osr", "Connecting..." }, status.All.Take(3));
            Assert.StartsWith("Error: ", status.All[3]);
            Assert.Equal(new[] { "Connecting...", "Device Found [OSR Stand-in]" }, status.All.TakeLast(2));
            Assert.True(connector.IsReady);
        }

        [Fact]
        public async Task ProcessCmdsParksMissingAndDisabledAxesAndResamplesLongTracks()
        {
            var connector = ConnectorFactory.GetInstance().GetConnector(ConnectionMethod.OSR);
            // Multi-axis is off, so only Linear should keep its track.
            await connector.Initialize(new Configuration { OSRConfiguration = new OSRConfiguration { EnableMultiAxis = false } });
            // Linear values 0, 100, 0 at 300, 600 and 900 ms; Pitch copies them.
            var linear = new[] { 0, 100, 0 }.Select((value, i) => Command.GetCommandMillis(CommandType.Linear, 300 * (i + 1), value)).ToList();
            var commands = new System.Collections.Generic.Dictionary<CommandType, System.Collections.Generic.List<Command>>
            {
                [CommandType.Linear] = linear,
                [CommandType.Pitch] = linear.Select(command => Command.GetCommandMillis(CommandType.Pitch, command.Millis, command.Value)).ToList(),
            };

            var processed = connector.ProcessCmds(commands);

            // Nine axes come back although only two were given. Pitch is parked at 50 like the
            // missing Roll, and Vibrate is set to 0.
            Assert.Equal(9, processed.Count);
            Assert.Equal(50, processed[CommandType.Pitch].Single().Value);
            Assert.Equal(0, processed[CommandType.Vibrate].Single().Value);
            Assert.Equal(50, processed[CommandType.Roll].Single().Value);
            // The first command, then a sample every 3 ms from 300 up to 900, passing 100 at 600.
            var resampled = processed[CommandType.Linear];
            Assert.Equal(new[] { 300, 300, 303 }, resampled.Take(3).Select(command => command.Millis));
            Assert.Equal(897, resampled.Last().Millis);
            Assert.Equal(100, resampled.Single(command => command.Millis == 600).Value);
            // The curve overshoots past an uneven peak, up to 136, and is held within 0 to 100.
            var peak = new[] { (0, 0), (100, 90), (110, 100), (1000, 0) }.Select(point => Command.GetCommandMillis(CommandType.Linear, point.Item1, point.Item2)).ToList();
            var limited = connector.ProcessCmds(new System.Collections.Generic.Dictionary<CommandType, System.Collections.Generic.List<Command>> { [CommandType.Linear] = peak });
            // The overshoot is held to the range, so the maximum lands exactly on 100.
            Assert.Equal(100, limited[CommandType.Linear].Max(command => command.Value));
        }
    }
}
