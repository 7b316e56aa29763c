/*
 * Plays one per-axis command set against the wall clock. _commands keeps the original times, while
 * _playback holds the times actually used after speed scaling and CmdSpeedUpdate rebasing. Each
 * axis polls GetNextCommand, which skips every command whose time has passed and returns the next
 * one due, wrapping when looping. The Peek methods read around the per-axis index that
 * GetNextCommand advances.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace FunscriptIntegrationService.Connector.Shared
{
    public class Script
    {
        /// <summary>
        /// Set when a non-looping axis runs out; Restart refuses once it is set.
        /// </summary>
        private bool completed;

        private Dictionary<CommandType, List<Command>> _commands;
        private Dictionary<CommandType, List<Command>> _playback;
        private Dictionary<CommandType, int> _commandIndex;
        private double _playbackSpeed;
        /// <summary>
        /// Per axis, so that each axis loops at its own length.
        /// </summary>
        private Dictionary<CommandType, DateTime> _playbackStartTime;
        private bool _loop;

        public Script(Dictionary<CommandType, List<Command>> commands, double playbackSpeed)
        {
            _playbackStartTime = new Dictionary<CommandType, DateTime>();
            // Both start as shallow copies sharing the caller's lists; the methods below clone any
            // command before changing it, so those lists stay untouched.
            _commands = new Dictionary<CommandType, List<Command>>(commands);
            _playback = new Dictionary<CommandType, List<Command>>(commands);
            _commandIndex = new Dictionary<CommandType, int>();
            var now = DateTime.Now;
            foreach (var key in commands.Keys)
            {
                _commandIndex[key] = 0;
                _playbackStartTime[key] = now;
            }
            _playbackSpeed = playbackSpeed;
            ProcessPlaybackCommands();
        }

        private void ProcessPlaybackCommands()
        {
            //If the script is playing at normal speed there is nothing to process.
            if (_playbackSpeed == 1.0)
                return;

            foreach (CommandType type in Enum.GetValues(typeof(CommandType)))
            {
                if (_commands.ContainsKey(type))
                {
                    ProcessPlaybackCommands(type);
                }
            }
        }

        private void ProcessPlaybackCommands(CommandType type)
        {
            List<Command> speedCommands = new List<Command>();
            foreach (var command in _commands[type])
            {
                var modCommand = command.Clone();
                // Only Millis is scaled, so at speed 2 a command at 3000 moves to 1500;
                // DeltaMillis is recomputed in GetNextCommand.
                modCommand.Millis = (int)(modCommand.Millis / _playbackSpeed);
                speedCommands.Add(modCommand);
            }

            _playback[type] = speedCommands;
        }

        public void CmdSpeedUpdate(double speed)
        {
            if (speed == _playbackSpeed)
            {
                return;
            }


            // Only commands still ahead are retimed, by the speed ratio from now: going from 1 to
            // 2 at 1000 ms, a command at 3000 moves to 1000 + 2000 / 2 = 2000. Past commands keep
            // their times.
            var speedUpdate = speed / _playbackSpeed;
            _playbackSpeed = speed;

            Dictionary<CommandType, List<Command>> newPlayback = new Dictionary<CommandType, List<Command>>();

            foreach (var key in _playback.Keys)
            {
                var millisFromStart = (int)DateTime.Now.Subtract(_playbackStartTime[key]).TotalMilliseconds;
                var commands = _playback[key];
                var newCommands = new List<Command>();

                for (var i = 0; i < commands.Count; i++)
                {
                    if (commands[i].Millis <= millisFromStart)
                    {
                        newCommands.Add(commands[i]);
                    }
                    else
                    {
                        var sendCommand = commands[i].Clone();
                        sendCommand.Millis = millisFromStart + (int)((sendCommand.Millis - millisFromStart) / speedUpdate);
                        newCommands.Add(sendCommand);
                    }
                }

                newPlayback[key] = newCommands;
            }

            _playback = newPlayback;
        }

        public bool GetNextCommand(CommandType type, out Command command)
        {
            // The type must be a key of the commands given to the constructor, or the lookups
            // throw.
            var millisFromStart = (int)DateTime.Now.Subtract(_playbackStartTime[type]).TotalMilliseconds;
            int index;

            do
            {
                index = _commandIndex[type]++;

                if (index >= _playback[type].Count)
                {
                    if (_loop)
                    {
                        // The index stays one past the command returned, as for any other.
                        index = 0;
                        _commandIndex[type] = 1;
                        // The last time is read before ProcessPlaybackCommands rebuilds this axis
                        // from the original times at the current speed; the axis's start and the
                        // time already read move forward by it, so the next pass counts from the
                        // end of this one.
                        var lastIndexLong = _playback[type].Last().Millis;
                        ProcessPlaybackCommands(type);
                        _playbackStartTime[type] = _playbackStartTime[type].AddMilliseconds(lastIndexLong);
                        millisFromStart -= lastIndexLong;
                    }
                    else
                    {
                        // Completion is reported as true with a null command, so callers must test
                        // the command rather than the return value.
                        completed = true;
                        command = null;
                        return true;
                    }
                }

                command = _playback[type][index].Clone();

            } while (command.Millis <= millisFromStart);

            // DeltaMillis becomes the wait until the command is due: 1200 ms into playback, a
            // command at 1500 gets 300.
            command.DeltaMillis = command.Millis - millisFromStart;
            command.Sent = _playbackStartTime[type].AddMilliseconds(millisFromStart);
            return true;
        }

        public Command PeekNextCommand(CommandType type)
        {
            // Expects the index to be inside the list; once an axis has run out, this throws.
            var index = _commandIndex[type];
            return _playback[type][index];
        }

        /// <summary>
        /// GetNextCommand leaves the index one past the command it returned, so index - 1 is that
        /// command and index - 2 is the one before it.
        /// </summary>
        public Command PeekCurrentCommand(CommandType type)
        {
            var index = _commandIndex[type] - 1;
            if (index < 0) return null;
            return _playback[type][index];
        }

        public Command PeekPreviousCommand(CommandType type)
        {
            var index = _commandIndex[type] - 2;
            if (index < 0) return null;
            return _playback[type][index];
        }

        public Command PeekLastCommand(CommandType type)
        {
            return _playback[type].LastOrDefault();
        }

        public void SetLooping(bool loop)
        {
            _loop = loop;
        }

        /// <summary>
        /// Returns false once playback has completed; otherwise it resets the start time and every
        /// axis index, leaving the current timings in _playback.
        /// </summary>
        public bool Restart()
        {
            if (completed)
            {
                return false;
            }

            var now = DateTime.Now;
            foreach (var key in _playback.Keys)
            {
                _playbackStartTime[key] = now;
                _commandIndex[key] = 0;
            }

            return true;
        }
    }
}
