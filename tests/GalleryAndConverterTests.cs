/*
 * Checks two routes from script files to device commands: the gallery repository reading
 * funscripts from a scripts folder and its subfolders and grouping them by game and name, and the
 * vibrate converters deriving a Vibrate track from a Linear one.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using FunscriptIntegrationService.Connector;
using FunscriptIntegrationService.Connector.Shared;
using FunscriptIntegrationService.Connector.Shared.Processor.Converter.Vibrate;
using FunscriptIntegrationService.Players.Gallery;
using Xunit;

namespace FunscriptIntegrationService.Tests
{
    public class GalleryAndConverterTests
    {
        [Fact]
        public void LoadListsRootAndSubfolderScriptsAndMergesFilesByAxisSuffix()
        {
            // Root files belong to game "default". Going by the assertions, the two root files
            // differ only in case but form one scene, with the .pitch suffix filling its Pitch
            // axis.
            var folder = Helpers.Folder(("Scene.funscript", "0:10 500:90"), ("scene.pitch.funscript", "0:0 250:40"), ("GameA/other.funscript", "0:0 100:100"));
            var repository = GalleryRepository.GetInstance();

            repository.LoadScripts(Path.Combine(folder, "scripts"));
            var scene = repository.Get("default", "SCENE");

            Assert.Contains("default/scene", repository.GetNames());
            Assert.Contains("gamea/other", repository.GetNames());
            Assert.NotNull(repository.Get("GameA", "other"));
            Assert.Null(repository.Get("nogame", "other"));
            // Six axes appear although only Linear and Pitch files exist. The Roll check below
            // shows that an axis without a file holds the middle value 50.
            Assert.Equal(new[] { CommandType.Linear, CommandType.Pitch, CommandType.Roll, CommandType.Twist, CommandType.Surge, CommandType.Sway }, scene.Keys);
            var linear = scene[CommandType.Linear].Single();
            // The action at 0 gives no command of its own: the single command sits at 500, with a
            // delta of 500 from it.
            Assert.Equal((500, 500, 90), (linear.Millis, linear.DeltaMillis, linear.Value));
            Assert.Equal(40, scene[CommandType.Pitch].Single().Value);
            Assert.Equal(50, scene[CommandType.Roll].Single().Value);
        }

        [Theory]
        [InlineData(VibrateConversionMethod.Speed, 0, 100, 50)]
        [InlineData(VibrateConversionMethod.Position, 0, 80, 40)]
        [InlineData(VibrateConversionMethod.PositionAndSpeed, 0, 80, 20)]
        public void ConverterDerivesTheVibrateTrackFromTheLinearOne(VibrateConversionMethod method, int first, int second, int third)
        {
            // The expected values fit these points as follows. Position gives 100 minus the linear
            // value (20 → 80, 60 → 40). Speed gives 100 for the 80-step move and 50 for the
            // 40-step move over the same 400 ms. PositionAndSpeed gives their product (80 × 1 =
            // 80, 40 × 0.5 = 20). The first command is 0 for every method.
            var linear = new List<Command> { Command.GetCommand(CommandType.Linear, 300, 100), Command.GetCommand(CommandType.Linear, 700, 20), Command.GetCommand(CommandType.Linear, 1100, 60) };

            var vibrate = VibrateCommandConverterFactory.GetInstance().GetConverter(method)
                .ProcessCmds(new Dictionary<CommandType, List<Command>> { [CommandType.Linear] = linear })[CommandType.Vibrate];

            Assert.Equal(new[] { first, second, third }, vibrate.Select(command => (int)command.Value));
            Assert.Equal(new[] { 300, 700, 1100 }, vibrate.Select(command => command.Millis));
        }
    }
}
