/*
 * Turns script text into a list of commands, one per line. Each line is cut at the comment sign
 * and matched against an ordered table of operators. The text after the operator is loaded as a
 * CAN frame with an optional T time value. The operator picks the command: receive, single send,
 * send a limited number of times, or cyclic send through a StandardSendRunner hooked to the shared
 * cyclic timer. Each command's interval is the difference between its time value and the previous
 * command's. Lines without a valid operator or frame become EmptyCommand entries, so command
 * positions follow script lines. When the script runner reports that it stopped (State None), the
 * runners from the last parse are unhooked and disposed.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using MPProject.CommunicationClassLibrary;

namespace Calmelia.CanSnifferModel
{
    public class StandardScriptCommandFactory : IScriptCommandFactory, IDisposable
    {
        /// <summary>
        /// Each call rebuilds sendRunners, so only the runners from the latest parse are released
        /// when the script stops.
        /// </summary>
        public IEnumerable<IScriptCommand> CreateCommands(string text)
        {

            TimeLoaderDecorator frameLoader = new TimeLoaderDecorator(new BasicFrameLoader(
                new string[] { "\t", " " },
                new string[] { "\t", " " },
                ConstValues.LongHeaderFormat),
                                                     ConstValues.TimeDecoratingProperty, ':');

            List<IScriptCommand> commands = new List<IScriptCommand>();

            this.sendRunners = new List<StandardSendRunner>();

            StringReader sr = new StringReader(text);
            String str;
            // Time values are absolute positions in the script, and only differences between
            // consecutive commands are used. The starting value of 100 ticks is far below a
            // millisecond, so a first command without a time value gets an interval of 0 ms.
            TimeSpan currentFrameTimeStamp = TimeSpan.FromTicks(100);

            TimeSpan prevFrameTimeStamp = TimeSpan.FromTicks(0);
            Match commandMatch;
            CommandTypes commandType;
            uint commandLimitedHitsNumber;

            while ((str = sr.ReadLine()) != null)
            {
                ScriptCommand command = null;
                String cmdSource = str;

                // Everything from the first comment sign on is dropped, so an operator inside a
                // comment is never matched.
                str = new string(str.TakeWhile(x => x != this.commentSign).ToArray());

                commandMatch = null;
                commandType = CommandTypes.None;
                commandLimitedHitsNumber = 0;

                // The table is tested in order and the first match wins. Order matters because the
                // patterns are unanchored, so ">" matches any line that contains ">>" or "->".
                foreach (KeyValuePair<CommandTypes, Regex> kv in StandardScriptCommandFactory.commandSyntax)
                {
                    commandMatch = kv.Value.Match(str);

                    if (commandMatch.Success)
                    {
                        commandType = kv.Key;

                        break;
                    }
                }

                if (commandType != CommandTypes.None)
                {
                    switch (commandType)
                    {
                        case CommandTypes.LimitedLoopSend:
                            // The match ends in ">>", so trimming two characters leaves the count.
                            // For example, "12 >>" leaves "12 ", which TryParse accepts because
                            // trailing spaces are allowed. A count that does not parse, such as
                            // one beyond the UInt32 range, falls back to one hit.
                            if (!UInt32.TryParse(commandMatch.Value.Substring(0, commandMatch.Value.Length - 2), out commandLimitedHitsNumber))
                            {
                                commandLimitedHitsNumber = 1;

                                Debug.Assert(false);
                            }
                            break;

                        case CommandTypes.LimitedSend:
                            // Works like the loop form with a single ">" trimmed, so "5>" gives 5
                            // hits.
                            if (!UInt32.TryParse(commandMatch.Value.Substring(0, commandMatch.Value.Length - 1), out commandLimitedHitsNumber))
                            {
                                commandLimitedHitsNumber = 1;

                                Debug.Assert(false);
                            }
                            break;

                        case CommandTypes.LimitedSendOnce:
                        case CommandTypes.LimitedLoopSendOnce:
                            // "->" and "->>" are shorthand for exactly one hit.
                            commandLimitedHitsNumber = 1;
                            break;
                    }

                    // Only the text after the operator goes to the frame loader, so anything
                    // before the operator is ignored.
                    str = str.Substring(commandMatch.Index + commandMatch.Length);

                    if (frameLoader.CreateFrame(str) is FrameCanDataDecorator frameCanData)
                    {
                        // A line without a T value keeps the previous time, so its interval comes
                        // out as 0 ms.
                        if (frameCanData.AdditionalProperties.TryGetValue(ConstValues.TimeDecoratingProperty, out object time) && time is TimeSpan)
                        {
                            currentFrameTimeStamp = (TimeSpan)time;
                        }

                        switch (commandType)
                        {
                            case CommandTypes.Receive:
                                // A receive line without data bytes matches on the header alone;
                                // otherwise header and data must both match.
                                if (frameCanData.Data == null || frameCanData.Data.Length == 0)
                                {
                                    // For a receive, the interval is how long to wait for the
                                    // frame. With a previous time of 1.5 s and this line's T at
                                    // 2.25 s, the command waits 750 ms.
                                    command = new ReceiveHeaderCommand(frameCanData.Header, this.frameParser,
                                        this.timeManagerForCommand, (int)(currentFrameTimeStamp - prevFrameTimeStamp).TotalMilliseconds, this.scriptRunner);
                                    commands.Add(command);
                                }
                                else
                                {
                                    command = new ReceiveHeaderAndDataCommand(frameCanData.Header, frameCanData.Data, this.frameParser,
                                        this.timeManagerForCommand, (int)(currentFrameTimeStamp - prevFrameTimeStamp).TotalMilliseconds, this.scriptRunner);
                                    commands.Add(command);
                                }
                                // Every created command advances the previous time, so intervals
                                // chain from one command to the next.
                                prevFrameTimeStamp = currentFrameTimeStamp;
                                break;

                            case CommandTypes.Send:
                                // The decorated frame is copied into a plain FrameCanData, so the
                                // extra time property is not carried into the command.
                                command = new SendingCommand(this.frameLLCSender,
                                    new FrameCanData(frameCanData.Data, frameCanData.Header, false),
                                    this.timeManagerForCommand, (int)(currentFrameTimeStamp - prevFrameTimeStamp).TotalMilliseconds, this.scriptRunner);
                                commands.Add(command);
                                prevFrameTimeStamp = currentFrameTimeStamp;
                                break;

                            case CommandTypes.LimitedSend:
                            case CommandTypes.LimitedSendOnce:
                                command = new LimitedHitSendingCommand(commandLimitedHitsNumber,
                                    this.frameLLCSender, new FrameCanData(frameCanData.Data, frameCanData.Header, false),
                                    this.timeManagerForCommand, (int)(currentFrameTimeStamp - prevFrameTimeStamp).TotalMilliseconds, this.scriptRunner);
                                commands.Add(command);
                                prevFrameTimeStamp = currentFrameTimeStamp;
                                break;

                            case CommandTypes.LoopSend:
                            case CommandTypes.LimitedLoopSend:
                            case CommandTypes.LimitedLoopSendOnce:
                                // Cyclic frames are kept as hex text, with the header in reversed
                                // byte order, and the interval becomes the runner's period.
                                StandardSendRunner sendRunner = new StandardSendRunner(this.frameLLCSender)
                                {
                                    Data = StringConversion.ByteArrayToString(frameCanData.Data, 16),
                                    Header = StringConversion.ByteArrayToString(frameCanData.Header.Reverse().ToArray(), 16),
                                    Loop = true,
                                    TimeInterval = (int)(currentFrameTimeStamp - prevFrameTimeStamp).TotalMilliseconds
                                };

                                // Runners are deduplicated on data, header and interval. Only the
                                // first such runner is hooked to the cyclic timer and tracked, and
                                // a new equal one is disposed, its command taking the first.
                                StandardSendRunner equalSendRunner = this.sendRunners.Find(x => (x.Data == sendRunner.Data) && (x.Header == sendRunner.Header)
                                    && (x.TimeInterval == sendRunner.TimeInterval));
                                if (equalSendRunner == null)
                                {
                                    this.sendRunners.Add(sendRunner);
                                    this.timeManagerForCyclicSending.Elapsed += sendRunner.Run;
                                }
                                else
                                {
                                    sendRunner.Dispose();
                                    sendRunner = equalSendRunner;
                                }

                                // LoopSend runs until stopped. The limited kinds carry the hit
                                // count parsed above, which is one for the "->>" form.
                                if (commandType == CommandTypes.LoopSend)
                                    command = new LoopSendingCommand(sendRunner, this.scriptRunner);
                                else
                                    command = new LimitedHitLoopSendingCommand(commandLimitedHitsNumber, sendRunner, this.scriptRunner);
                                commands.Add(command);

                                prevFrameTimeStamp = currentFrameTimeStamp;
                                break;
                        }
                    }
                    else
                    {
                        // Frame text that cannot be loaded still yields a placeholder; the flag
                        // tells it whether any text remained after the operator.
                        command = new EmptyCommand(this.scriptRunner, str != string.Empty);
                        commands.Add(command);
                    }
                }
                else
                {
                    // Lines without any operator, including blank and comment-only lines, also
                    // become placeholders, which keeps one command per script line.
                    command = new EmptyCommand(this.scriptRunner, str != string.Empty);
                    commands.Add(command);
                }

                if (command != null)
                {
                    // The raw line, comment included, is kept for display.
                    command.UserEntry = cmdSource;
                }

                Debug.WriteLine(String.Format("cmdSource: {0}\ncmdSyntax: {1}\ncurrentFrameTimeStamp: {2} - prevFrameTimeStamp: {3} = {4}",
                    cmdSource, commandType,
                    currentFrameTimeStamp.Milliseconds, prevFrameTimeStamp.Milliseconds, (currentFrameTimeStamp - prevFrameTimeStamp).Milliseconds));
            }


            return commands;
        }

        /// <summary>
        /// Order defines priority. Counted forms come before plain ones, and "-&gt;&gt;" comes
        /// before both "-&gt;" and "&gt;&gt;", since it contains each of them. For example,
        /// "3&gt;&gt;" must reach LimitedLoopSend before "&gt;&gt;" or "&gt;" claims it.
        /// </summary>
        private static List<KeyValuePair<CommandTypes, Regex>> commandSyntax = new List<KeyValuePair<CommandTypes, Regex>>
                                                                              {
            new KeyValuePair<CommandTypes, Regex>(CommandTypes.LimitedLoopSend, new Regex("\\d+\\u0020*>>")),
                                                                                  new KeyValuePair<CommandTypes, Regex>(CommandTypes.LimitedLoopSendOnce, new Regex("->>")),
                                                                                  new KeyValuePair<CommandTypes, Regex>(CommandTypes.LimitedSendOnce, new Regex("->")),
                                                                                  new KeyValuePair<CommandTypes, Regex>(CommandTypes.LoopSend, new Regex(">>")),
                                                                                  new KeyValuePair<CommandTypes, Regex>(CommandTypes.LimitedSend, new Regex("\\d+\\u0020*>")),
                                                                                  new KeyValuePair<CommandTypes, Regex>(CommandTypes.Send, new Regex(">")),
                                                                                  new KeyValuePair<CommandTypes, Regex>(CommandTypes.Receive, new Regex("<"))
                                                                              };

        public enum CommandTypes
        {
            /// <summary>
            /// Marks a line where no operator matched.
            /// </summary>
            None,
            Send,
            LimitedSend,
            LimitedSendOnce,
            LoopSend,
            LimitedLoopSend,
            LimitedLoopSendOnce,
            Receive,
        }

        #region IDisposable members

        public void Dispose()
        {
            this.Dispose(true);
        }

        protected virtual void Dispose(bool disposing)
        {
            if (this.disposed)
            {
                return;
            }

            // Detaches from the script runner, so stop notifications no longer reach a disposed
            // factory, and unhooks and disposes the runners of the last parse.
            if (disposing)
            {
                // free other state (managed objects).
                this.scriptRunner.PropertyChanged -= this.OnScriptStopped;
                foreach (SendRunner sr in this.sendRunners)
                {
                    this.timeManagerForCyclicSending.Elapsed -= sr.Run;
                    sr.Dispose();
                }
            }

            this.disposed = true;
        }

        #endregion IDisposable members

        public StandardScriptCommandFactory(ITimeManagerForCommand timeManager, ITimeManagable timeManagerForCyclicSending,
            IFrameLLCSender frameLLCSender, FrameParser<FrameLLC> frameParser, IScriptRunner scriptRunner, char commentSign)
        {
            this.frameLLCSender = frameLLCSender;
            this.frameParser = frameParser;
            this.timeManagerForCommand = timeManager;
            this.timeManagerForCyclicSending = timeManagerForCyclicSending;
            this.scriptRunner = scriptRunner;
            this.commentSign = commentSign;

            // This subscription keeps the runner calling the factory until Dispose removes the
            // handler.
            this.scriptRunner.PropertyChanged += this.OnScriptStopped;
        }

        /// <summary>
        /// Only a State change to None (stopped) releases runners; other property changes and other states
        /// are ignored.
        /// </summary>
        private void OnScriptStopped(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            if (e.PropertyName == "State")
            {
                if ((sender is IScriptRunner) && ((sender as IScriptRunner).State == CommandStates.None))
                {
                    foreach (SendRunner sr in this.sendRunners)
                    {
                        // Unhooking before disposing keeps the cyclic timer from calling a
                        // disposed runner.
                        this.timeManagerForCyclicSending.Elapsed -= sr.Run;

                        sr.Dispose();
                    }
                }
            }
        }


        private IFrameLLCSender frameLLCSender;
        private ITimeManagerForCommand timeManagerForCommand;
        private ITimeManagable timeManagerForCyclicSending;
        private IScriptRunner scriptRunner;
        private FrameParser<FrameLLC> frameParser;

        private char commentSign;

        /// <summary>
        /// Runners from the most recent CreateCommands call, each hooked once to the cyclic timer.
        /// </summary>
        private List<StandardSendRunner> sendRunners = new List<StandardSendRunner>();

        private bool disposed;
    }
}
