/*
 * The start: reads the settings, connects the configured connector, loads the gallery and then
 * carries out typed commands, one a line, until quit or the end of input.
 */
using System;
using System.Globalization;
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading.Tasks;
using FunscriptIntegrationService.Connector;
using FunscriptIntegrationService.Connector.Shared;
using FunscriptIntegrationService.Players;
using FunscriptIntegrationService.Players.Gallery;

namespace FunscriptIntegrationService
{
    public class Program
    {
        /// <summary>
        /// Printed after any line that Run rejects or whose number fails to parse. Square brackets
        /// mark words that may be left out.
        /// </summary>
        const string Usage = "Commands: list | load [folder] | play [game] <name> <speed> | loop [game] <name> <speed> | speed <name> <speed> | stop [name] | limits [axis] <lower> <upper> | quit";

        public static async Task Main(string[] args)
        {
            var options = new JsonSerializerOptions();
            options.Converters.Add(new JsonStringEnumConverter());
            // The settings path is the first argument, or config.json if none is given. The enum
            // converter lets the connection and conversion methods be written as names.
            var configuration = JsonSerializer.Deserialize<Configuration>(File.ReadAllText(args.Length > 0 ? args[0] : "config.json"), options);

            var connector = ConnectorFactory.GetInstance().GetConnector(configuration.ConnectionMethod);
            // Subscribing before Initialize and Connect lets the status messages sent while
            // connecting reach the console as well.
            connector.StatusChange += (sender, message) => Console.WriteLine(message);
            await connector.Initialize(configuration);
            await connector.Connect();

            var galleryPlayer = new GalleryPlayer(new FunscriptPlayer(connector, configuration));
            string line;
            // The loop stops at the end of input, where ReadLine gives null, or at a line that is
            // only "quit", with spaces around it allowed. "quit now" is not a stop: it goes to Run
            // and prints the usage.
            while ((line = Console.ReadLine()) != null && line.Trim() != "quit")
            {
                var words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                try
                {
                    // An empty line never reaches Run and gets the usage. A FormatException from a
                    // bad number is swallowed here, so the program prints the usage and keeps
                    // reading instead of ending.
                    if (words.Length > 0 && Run(words, connector, galleryPlayer)) continue;
                }
                catch (FormatException)
                {
                }
                Console.WriteLine(Usage);
            }
        }

        /// <summary>
        /// The invariant culture makes the decimal separator a dot on every machine, so "1.5"
        /// always means one and a half.
        /// </summary>
        private static double Number(string word)
        {
            return double.Parse(word, CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// int.Parse accepts only whole numbers, so "limits 20.5 80" throws a FormatException,
        /// which Main turns into the usage text.
        /// </summary>
        private static CommandRangeLimit Limit(string lower, string upper)
        {
            return new CommandRangeLimit { LowerLimit = int.Parse(lower), UpperLimit = int.Parse(upper) };
        }

        /// <summary>
        /// The case is chosen by the first word together with the word count. Anything that matches
        /// no case returns false, so Main prints the usage. With four words the second word is the
        /// game: "loop default scene 1" calls PlayLoop("default", "scene", 1).
        /// </summary>
        private static bool Run(string[] words, Connector.Connector connector, GalleryPlayer galleryPlayer)
        {
            var count = words.Length;

            switch (words[0])
            {
                case "list" when count == 1:
                    GalleryRepository.GetInstance().GetNames().ForEach(Console.WriteLine);
                    return true;
                case "load" when count <= 2:
                    GalleryRepository.GetInstance().LoadScripts(count == 2 ? words[1] : null);
                    return true;
                case "play" when count == 3:
                    galleryPlayer.Play(words[1], Number(words[2]));
                    return true;
                case "play" when count == 4:
                    galleryPlayer.Play(words[1], words[2], Number(words[3]));
                    return true;
                case "loop" when count == 3:
                    galleryPlayer.PlayLoop(words[1], Number(words[2]));
                    return true;
                case "loop" when count == 4:
                    galleryPlayer.PlayLoop(words[1], words[2], Number(words[3]));
                    return true;
                case "speed" when count == 3:
                    galleryPlayer.ChangeSpeed(words[1], Number(words[2]));
                    return true;
                case "stop" when count <= 2:
                    // A false answer from Stop, whether the stop is bare or named, prints a notice
                    // instead of the usage.
                    if (!galleryPlayer.Stop(count == 2 ? words[1] : null))
                    {
                        Console.WriteLine("Nothing was stopped");
                    }
                    return true;
                case "limits" when count == 3:
                    // Three words, as in "limits 20 80", call the overload that takes no axis.
                    connector.DeviceLimitsUpdate(Limit(words[1], words[2]));
                    return true;
                // The axis word is matched without regard to case, so "linear" works. As with any
                // Enum.TryParse, a number such as 3, for Twist, is also accepted. A word that
                // names no axis fails this guard and falls to default.
                case "limits" when count == 4 && Enum.TryParse(words[1], true, out CommandType axis):
                    connector.DeviceLimitsUpdate(axis, Limit(words[2], words[3]));
                    return true;
                default:
                    return false;
            }
        }
    }
}
