/*
 * Builds an in-memory gallery of funscript files and hands out copies of it. LoadScripts reads the
 * root folder into a default entry and each direct subfolder into an entry named after that
 * folder, using GalleryFromFolder for both. GalleryFromFolder parses each file and takes the axis
 * from the file name suffix. It merges files sharing a base name into one script and adds neutral
 * commands for any missing Pitch, Roll, Twist, Surge or Sway. GetNames and Get only see what the
 * last LoadScripts call stored.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using FunscriptIntegrationService.Connector.Shared;
using FunscriptIntegrationService.Funscript;

namespace FunscriptIntegrationService.Players.Gallery
{
    public class GalleryRepository
    {
        private static GalleryRepository _instance;

        /// <summary>
        /// Game key, then lowercased script base name, then axis. Entries are only replaced, never
        /// removed, so a reload keeps games whose folders are gone.
        /// </summary>
        private Dictionary<string, Dictionary<string, Dictionary<CommandType, List<Command>>>> _gameScripts =
            new Dictionary<string, Dictionary<string, Dictionary<CommandType, List<Command>>>>();

        /// <summary>
        /// A non-empty argument to LoadScripts replaces this value for later calls as well.
        /// </summary>
        private string _scriptDirectory = "scripts";
        private string _defaultKey = "default";

        private GalleryRepository() { }
        
        public static GalleryRepository GetInstance()
        {
            if (_instance == null)
            {
                _instance = new GalleryRepository();
            }

            return _instance;
        }

        public void LoadScripts(string directory)
        {
            if (!string.IsNullOrEmpty(directory))
            {
                _scriptDirectory = directory;
            }

            // A missing folder leaves every loaded gallery as it was.
            if (!Directory.Exists(_scriptDirectory))
            {
                return;
            }

            // The root is stored first, so a subfolder named default then overwrites it.
            _gameScripts[_defaultKey] = GalleryFromFolder(_scriptDirectory);
            foreach (var subFolder in Directory.EnumerateDirectories(_scriptDirectory))
            {
                // Whichever slash comes last ends the path, so both separators work; scripts/GameA
                // gives gamea.
                var gameName = subFolder.Substring(Math.Max(subFolder.LastIndexOf('\\') + 1, subFolder.LastIndexOf('/') + 1)).ToLowerInvariant();
                _gameScripts[gameName] = GalleryFromFolder(subFolder);
            }
        }

        private Dictionary<string, Dictionary<CommandType, List<Command>>> GalleryFromFolder(string directory)
        {
            if (!Directory.Exists(directory))
            {
                return null;
            }

            var scripts = Directory.GetFiles(directory, "*.funscript")
                                .Select(x => new FileInfo(x))
                                .Where(x => x.Length > 0);

            Dictionary<string, Dictionary<CommandType, List<Command>>> gallery = new Dictionary<string, Dictionary<CommandType, List<Command>>>();
            foreach (var script in scripts)
            {
                FunScriptFile scriptData;

                // Files that can't be read or don't deserialize into FunScriptFile, for instance
                // one with a pos outside 0 to 255, are skipped silently.
                try
                {
                    string scriptContent = File.ReadAllText(script.FullName);
                    scriptData = System.Text.Json.JsonSerializer.Deserialize<FunScriptFile>(scriptContent);
                }
                catch
                {
                    continue;
                }

                CommandType type = CommandType.Linear;
                string fileName = script.Name.ToLowerInvariant();
                string scriptName = fileName;

                // scene.roll.funscript gives Roll and base name scene; each subtracted length is
                // the length of the matched suffix.
                if (fileName.EndsWith(".roll.funscript"))
                {
                    type = CommandType.Roll;
                    scriptName = fileName.Substring(0, fileName.Length - 15);
                }
                else if (fileName.EndsWith(".pitch.funscript"))
                {
                    type = CommandType.Pitch;
                    scriptName = fileName.Substring(0, fileName.Length - 16);
                }
                else if (fileName.EndsWith(".sway.funscript"))
                {
                    type = CommandType.Sway;
                    scriptName = fileName.Substring(0, fileName.Length - 15);
                }
                else if (fileName.EndsWith(".surge.funscript"))
                {
                    type = CommandType.Surge;
                    scriptName = fileName.Substring(0, fileName.Length - 16);
                }
                else if (fileName.EndsWith(".twist.funscript"))
                {
                    type = CommandType.Twist;
                    scriptName = fileName.Substring(0, fileName.Length - 16);
                }
                else if (fileName.EndsWith(".suction.funscript"))
                {
                    type = CommandType.Suction;
                    scriptName = fileName.Substring(0, fileName.Length - 18);
                }
                else if (fileName.EndsWith(".valve.funscript"))
                {
                    type = CommandType.Valve;
                    scriptName = fileName.Substring(0, fileName.Length - 16);
                }
                else if (fileName.EndsWith(".vibrate.funscript"))
                {
                    type = CommandType.Vibrate;
                    scriptName = fileName.Substring(0, fileName.Length - 18);
                }
                else
                {
                    // Files without a known axis suffix drive the Linear axis and are named by the
                    // file name without its extension.
                    scriptName = fileName.Replace(script.Extension, "");
                }

                List<Command> commands = new List<Command>();
                // prev holds the previous action's at, so DeltaMillis is the gap since that action
                // while Millis stays the absolute time.
                long prev = 0;

                foreach (var action in scriptData.actions)
                {
                    var command = Command.GetCommand(type, Convert.ToUInt32(action.at), Convert.ToUInt32(prev), action.pos);
                    // An action at time zero yields no command but still sets prev; actions at 0
                    // pos 10 and 500 pos 90 give one command with Millis 500, DeltaMillis 500 and
                    // Value 90.
                    if (action.at != 0)
                    {
                        commands.Add(command);
                    }
                    prev = action.at;
                }

                // Files with one base name, such as scene.funscript and scene.pitch.funscript,
                // merge by axis; a second file for the same axis replaces the first.
                var collection = gallery.GetValueOrDefault(scriptName, new Dictionary<CommandType, List<Command>>());
                collection[type] = commands;
                gallery[scriptName] = collection;
            }

            foreach (var script in gallery.Values)
            {
                // A script missing one of these axes gets a single command moving it to 50 over
                // 500 ms; Linear, Vibrate, Suction and Valve are never filled in.
                foreach (var type in new CommandType[] { CommandType.Pitch, CommandType.Roll, CommandType.Twist, CommandType.Surge, CommandType.Sway })
                {
                    if (!script.ContainsKey(type))
                    {
                        List<Command> boilerplateCommands = new List<Command>();
                        boilerplateCommands.Add(Command.GetCommandMillis(type, 500, 50));
                        script[type] = boilerplateCommands;
                    }
                }
            }

            return gallery;
        }

        public List<string> GetNames()
        {
            List<string> fileList = new List<string>();

            foreach (var (game, scripts) in _gameScripts) 
            {
                fileList.AddRange(scripts.Keys.Select(scriptName => $"{game}/{scriptName}"));
            }


            return fileList;
        }

        public Dictionary<CommandType, List<Command>> Get(string game, string name)
        {
            // Lookups are lowercased to match the stored keys; an unknown game falls back to the
            // default gallery.
            var gameScripts = _gameScripts.GetValueOrDefault(game.ToLowerInvariant());

            if (gameScripts == null)
            {
                gameScripts = _gameScripts.GetValueOrDefault(_defaultKey);
            }

            if (gameScripts != null)
            {
                var scriptCollection = gameScripts.GetValueOrDefault(name.ToLowerInvariant());
                if (scriptCollection != null)
                {
                    // Every command is cloned, so changes made to the returned commands don't
                    // reach the stored gallery.
                    scriptCollection = scriptCollection.ToDictionary(
                            g => g.Key,
                            g => g.Value.ConvertAll(cmd => cmd.Clone()));
                    return scriptCollection;
                }
            }

            return null;
        }
    }
}
