/*
 * Runs the script engine end to end. StandardScriptCommandFactory turns script lines into
 * commands, and StandardScriptRunner runs them under one of three time managers. Sends go through
 * FrameLLCSender over a serial port to a sniffer object that records every frame it gets. Bench
 * builds and tears down that chain, and Incoming builds frames as the sniffer reports bus traffic,
 * so that receive commands can match them. Timing asserts use Wait.Until and short sleeps with
 * wide bounds, and the last tests exercise the timers and TestSendRunner on their own.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using Calmelia.CanSnifferModel;
using MPProject.CommunicationClassLibrary;
using Xunit;

namespace Calmelia.CanSnifferModel.Tests
{
    public class ScriptTests
    {
        /// <summary>
        /// A script bench joined as a caller joins it, over the sniffer stand-in.
        /// </summary>
        private class Bench : Link
        {
            /// <summary>
            /// The cyclic timer that the factory gets for loop-send commands; TestSendRunner also
            /// runs from its Elapsed event.
            /// </summary>
            public MMTimerManager Cyclic = new MMTimerManager();
            public StandardScriptRunner Runner = new StandardScriptRunner();
            public ITimeManagerForCommand TimeManager;
            public StandardScriptCommandFactory Factory;

            public Bench(string port, string timeManager = "thread")
                : base(port, SnifferDeviceTypes.SOLROVEL965, new byte[] { 1 })
            {
                // Any name other than "mm" or "micro", including the default "thread", gives a
                // RunningThreadTimeManager.
                TimeManager = timeManager == "mm" ? new ScriptTimeManagerWithMMTimer()
                    : timeManager == "micro" ? new ScriptTimeManagerWithMicroTimer()
                    : (ITimeManagerForCommand)new RunningThreadTimeManager();
                // ';' starts a comment, so the parser ignores the rest of the line after it.
                Factory = new StandardScriptCommandFactory(TimeManager, Cyclic, Sender, Parser, Runner, ';');
            }

            public void Start(string script, bool loop = false)
            {
                // Loop is set before the commands are loaded and started. LoadCommands and Start
                // return false on failure, which the asserts turn into a test failure.
                Runner.Loop = loop;
                Assert.True(Runner.LoadCommands(Factory.CreateCommands(script)));
                Assert.True(Runner.Start());
            }

            /// <summary>
            /// The first header byte of each frame the sniffer got, in order.
            /// </summary>
            public List<byte> Headers
            {
                // Byte 2 is the first header byte, and headers are stored low byte first, so
                // header 123 shows as 0x23 and header 200 as 0x00.
                get { return Sniffer.Received.Select(x => x.Bytes[2]).ToList(); }
            }

            public override void Dispose()
            {
                // The runner stops before the timers and the factory it uses are disposed, and the
                // port is closed last, in base.Dispose.
                Runner.Stop();
                Cyclic.Dispose();
                Factory.Dispose();
                (TimeManager as IDisposable)?.Dispose();
                base.Dispose();
            }
        }

        /// <summary>
        /// Marks the frame as incoming by setting the top bit of the last header byte, at index 1 +
        /// header length. The checksum in the final byte is then computed again, since the old one
        /// no longer matches.
        /// </summary>
        private static byte[] Incoming(byte[] header, params byte[] data)
        {
            var frame = new FrameCanData(data, header).DataToBeSent;
            frame[1 + header.Length] |= 0x80;
            frame[frame.Length - 1] = FrameLLC.CountCheckSum(frame, 0, frame.Length - 2);
            return frame;
        }

        [Fact]
        public void ScriptTextTurnsIntoCommands()
        {
            using (var bench = new Bench("COM58"))
            {
                // The prefix picks the command type. ">" sends once, "n>" caps the sends at n, and
                // ">>" sends cyclically. A "-" in front of ">" or ">>" caps them at one send. "<"
                // waits for a header, or for a header and data when data follows.
                var commands = bench.Factory.CreateCommands(
                    "> 100: 123 01 02      ; send after 100 ms\n" +
                    "2> 50: 7ff aa\n" +
                    "< 500: 456\n" +
                    ">> 20: 18da30f1 11 22\n" +
                    "-> 10: 1 01\n" +
                    "->> 15: 2 02\n" +
                    "3>> 25: 3 03\n" +
                    "< 40: 5 01\n" +
                    "hello\n" +
                    "\n" +
                    "; only a comment\n" +
                    ">\n").ToList();

                // A line with no command becomes an EmptyCommand. Only "hello" counts as unparsed
                // text; a blank line, a comment and a bare ">" do not.
                Assert.Equal(new[] { typeof(SendingCommand), typeof(LimitedHitSendingCommand), typeof(ReceiveHeaderCommand), typeof(LoopSendingCommand),
                    typeof(LimitedHitSendingCommand), typeof(LimitedHitLoopSendingCommand), typeof(LimitedHitLoopSendingCommand), typeof(ReceiveHeaderAndDataCommand),
                    typeof(EmptyCommand), typeof(EmptyCommand), typeof(EmptyCommand), typeof(EmptyCommand) }, commands.Select(x => x.GetType()));
                var send = (SendingCommand)commands[0];
                Assert.Equal(100, send.Interval);
                Assert.Equal(new byte[] { 0x23, 0x01 }, send.FrameCanData.Header);
                Assert.Equal(new byte[] { 1, 2 }, send.FrameCanData.Data);
                // UserEntry keeps the whole line, comment included.
                Assert.Equal("> 100: 123 01 02      ; send after 100 ms", ((ScriptCommand)commands[0]).UserEntry);
                Assert.Equal(new[] { 50, 500, 10, 40 }, new[] { 1, 2, 4, 7 }.Select(i => ((TimeScriptCommand)commands[i]).Interval));
                Assert.Equal(new uint[] { 2, 1 }, new[] { 1, 4 }.Select(i => ((LimitedHitSendingCommand)commands[i]).MaxNumberOfHits));
                Assert.Equal(new uint[] { 1, 3 }, new[] { 5, 6 }.Select(i => ((LimitedHitLoopSendingCommand)commands[i]).MaxNumberOfHits));
                var loop = ((LoopSendingCommand)commands[3]).SendRunner;
                // The cyclic runner keeps its header and data as text and its interval as a float.
                Assert.Equal(new object[] { "18da30f1", "1122", 20f, true }, new object[] { loop.Header, loop.Data, loop.TimeInterval, loop.Loop });
                Assert.Equal(new[] { 15f, 25f }, new[] { 5, 6 }.Select(i => ((LoopSendingCommand)commands[i]).SendRunner.TimeInterval));
                // Receive headers are parsed like send headers, so 456 gives 0x56, 0x04.
                Assert.Equal(new byte[] { 0x56, 0x04 }, ((ReceiveHeaderCommand)commands[2]).Header);
                Assert.Equal(new byte[] { 1 }, ((ReceiveHeaderAndDataCommand)commands[7]).Data);
                Assert.Equal(new[] { true, false, false, false }, commands.Skip(8).Select(x => ((EmptyCommand)x).HasUnparsedText));
            }
        }

        [Theory]
        [InlineData("COM51", "thread")]
        [InlineData("COM52", "mm")]
        [InlineData("COM53", "micro")]
        public void ScriptRunsOnTheBus(string port, string timeManager)
        {
            using (var bench = new Bench(port, timeManager))
            {
                var stopwatch = Stopwatch.StartNew();
                // The comment and blank lines take no time. After the first send, the script waits
                // up to 3 s for header 456 and then sends 124 after 40 ms.
                bench.Start("> 60: 123 01 02\n; a comment\n\n< 3000: 456\n> 40: 124 03");

                Assert.True(Wait.Until(() => bench.Sniffer.Received.Count == 1));
                Assert.True(stopwatch.ElapsedMilliseconds >= 50);
                Thread.Sleep(20);
                // Nothing else goes out while the receive command is waiting.
                Assert.Single(bench.Sniffer.Received);
                // Any data matches here, because this receive line names only a header.
                bench.Sniffer.Write(Incoming(new byte[] { 0x56, 0x04 }, 9));
                Assert.True(Wait.Until(() => bench.Sniffer.Received.Count == 2));
                Assert.True(Wait.Until(() => bench.Runner.State == CommandStates.None));

                var received = bench.Sniffer.Received;
                Assert.Equal(new FrameCanData(new byte[] { 1, 2 }, new byte[] { 0x23, 0x01 }).DataToBeSent, received[0].Bytes);
                Assert.Equal(new FrameCanData(new byte[] { 3 }, new byte[] { 0x24, 0x01 }).DataToBeSent, received[1].Bytes);
                // The second send comes at least the 20 ms sleep plus its 40 ms interval after the
                // first.
                Assert.True(received[1].Time - received[0].Time >= 60);
            }
        }

        [Theory]
        [InlineData("COM71", "thread")]
        [InlineData("COM72", "mm")]
        [InlineData("COM73", "micro")]
        public void PauseHoldsTheScriptAndStartRunsItAgainFromTheFirstCommand(string port, string timeManager)
        {
            using (var bench = new Bench(port, timeManager))
            {
                var stateChanges = 0;
                // Counts only changes of State; the assert after Pause expects two of them.
                bench.Runner.PropertyChanged += (sender, e) => stateChanges += e.PropertyName == "State" ? 1 : 0;
                bench.Start("> 20: 123\n> 150: 124\n> 20: 125");
                Assert.True(Wait.Until(() => bench.Headers.Count == 1));

                // Pausing mid-script holds the 150 ms wait, so 300 ms later header 124 has still
                // not gone out.
                bench.Runner.Pause();
                Assert.Equal(new object[] { CommandStates.Pausing, 2 }, new object[] { bench.Runner.State, stateChanges });
                Thread.Sleep(300);
                Assert.Equal(new byte[] { 0x23 }, bench.Headers);
                // Start after Pause begins again at the first command, so 123 is sent a second
                // time before 124 and 125.
                Assert.True(bench.Runner.Start());
                Assert.True(Wait.Until(() => bench.Runner.State == CommandStates.None));
                Assert.True(Wait.Until(() => bench.Headers.Count >= 4));
                Thread.Sleep(50);
                Assert.Equal(new byte[] { 0x23, 0x23, 0x24, 0x25 }, bench.Headers);

                bench.Runner.Pause();
                // Pausing a finished script leaves its state at None.
                Assert.Equal(CommandStates.None, bench.Runner.State);
                Assert.True(bench.Runner.Start());
                Assert.True(Wait.Until(() => bench.Headers.Count >= 5));
                bench.Runner.Pause();
                // Stop after Pause also ends in None.
                bench.Runner.Stop();
                Assert.Equal(CommandStates.None, bench.Runner.State);
            }
        }

        [Fact]
        public void ReceiveNeedsHeaderAndDataOfAnIncomingFrameAndStopsTheScriptWithoutOne()
        {
            using (var bench = new Bench("COM54"))
            {
                // Each receive line needs header 456 and data 99 in a frame marked as incoming.
                // The second receive gets nothing within 300 ms, so the script stops before it
                // sends 125.
                bench.Start("< 3000: 456 99\n> 10: 124\n< 300: 456 99\n> 10: 125");
                // The data 0x98 is wrong, so this frame does not match.
                bench.Sniffer.Write(Incoming(new byte[] { 0x56, 0x04 }, 0x98));
                // This frame has the right header and data but no incoming bit, so it does not
                // match either.
                bench.Sniffer.Write(new FrameCanData(new byte[] { 0x99 }, new byte[] { 0x56, 0x04 }).DataToBeSent);
                Thread.Sleep(100);
                Assert.Empty(bench.Sniffer.Received);
                bench.Sniffer.Write(Incoming(new byte[] { 0x56, 0x04 }, 0x99));

                Assert.True(Wait.Until(() => bench.Runner.State == CommandStates.None));
                Thread.Sleep(50);
                Assert.Equal(new byte[] { 0x24 }, bench.Headers);
            }
        }

        [Fact]
        public void LoopedScriptRepeatsAndLimitedCommandsStopSending()
        {
            using (var bench = new Bench("COM55"))
            {
                // With Loop set, the script starts over at its end. "2>" sends in the first two
                // passes only, "->" in the first pass only and ">" in every pass, which gives 123
                // 124 125, then 123 124, then 124.
                bench.Start("2> 10: 123 01\n\n> 10: 124 02\n-> 10: 125 03", loop: true);

                Assert.True(Wait.Until(() => bench.Headers.Count(x => x == 0x24) >= 5));
                bench.Runner.Stop();

                var headers = bench.Headers;
                Assert.Equal(2, headers.Count(x => x == 0x23));
                Assert.Equal(1, headers.Count(x => x == 0x25));
                Assert.Equal(new byte[] { 0x23, 0x24, 0x25, 0x23, 0x24, 0x24 }, headers.Take(6));
            }
        }

        [Fact]
        public void LoopSendGoesOutEveryIntervalUntilTheScriptStops()
        {
            using (var bench = new Bench("COM56"))
            {
                // Header 200 is stored as 0x00, 0x02, so the cyclic frames are counted by their
                // first header byte of 0x00.
                bench.Start(">> 20: 200 01\n> 300: 124 02");

                Assert.True(Wait.Until(() => bench.Headers.Contains(0x24)));
                // The cyclic send ends with the script, so the count taken 30 ms later must not
                // grow.
                Assert.True(Wait.Until(() => bench.Runner.State == CommandStates.None));
                Thread.Sleep(30);
                int loopFrames = bench.Headers.Count(x => x == 0x00);
                Thread.Sleep(100);

                // About 300 ms at 20 ms per frame gives about 15 frames, checked within 5 to 17.
                Assert.InRange(loopFrames, 5, 17);
                Assert.Equal(loopFrames, bench.Headers.Count(x => x == 0x00));
            }
        }

        [Fact]
        public void SecondOfTwoEqualCyclicLinesSends()
        {
            using (var bench = new Bench("COM59"))
            {
                // The first line never starts its cyclic send; the second is equal to it.
                bench.Start("0>> 20: 200 01\n>> 20: 200 01\n> 300: 124 02");

                Assert.True(Wait.Until(() => bench.Headers.Contains(0x24)));
                Assert.Contains((byte)0x00, bench.Headers);
            }
        }

        [Fact]
        public void MicroTimerManagerKeepsTheIntervalItIsGiven()
        {
            // The micro timer fires once and then disables itself, and it keeps the interval it
            // was given.
            var timeManager = new ScriptTimeManagerWithMicroTimer();
            var elapsed = new ManualResetEventSlim();
            timeManager.Elapsed += (sender, e) => elapsed.Set();
            timeManager.Interval = 200;
            var stopwatch = Stopwatch.StartNew();

            timeManager.Start();

            Assert.Equal(200, timeManager.Interval);
            Assert.True(elapsed.Wait(5000));
            Assert.InRange(stopwatch.ElapsedMilliseconds, 190, 2000);
            Assert.False(timeManager.IsEnabled);
        }

        [Fact]
        public void MMTimerManagerTicksEveryMillisecondUntilDisposed()
        {
            var times = new ConcurrentQueue<long>();
            var manager = new MMTimerManager();
            // MMTimerManager starts ticking when it is created, with no Start call. Each tick
            // passes e.Time one higher than the last.
            manager.Elapsed += (sender, e) => times.Enqueue(e.Time);

            Thread.Sleep(200);
            // Once Dispose has run and 20 ms have passed, the count must stay fixed.
            manager.Dispose();
            Thread.Sleep(20);
            int count = times.Count;
            Thread.Sleep(50);

            // 200 ms at one tick per ms gives about 200 ticks, checked within a wide range.
            Assert.InRange(count, 50, 260);
            Assert.Equal(count, times.Count);
            // The ticks are consecutive numbers, with none missed and none repeated.
            Assert.Equal(Enumerable.Range((int)times.First(), count).Select(x => (long)x), times);
        }

        [Fact]
        public void MMTimerManagerThatNobodyHoldsStopsTicking()
        {
            var times = new ConcurrentQueue<long>();
            // The timer is created in a method that cannot be inlined, so no local in this test
            // keeps it reachable.
            StartAndForget(times);
            Assert.True(Wait.Until(() => times.Count > 10));

            // Collecting and finalizing the unreferenced timer stops its ticks.
            GC.Collect();
            GC.WaitForPendingFinalizers();
            Thread.Sleep(20);
            int count = times.Count;
            Thread.Sleep(50);

            Assert.Equal(count, times.Count);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void StartAndForget(ConcurrentQueue<long> times)
        {
            new MMTimerManager().Elapsed += (sender, e) => times.Enqueue(e.Time);
        }

        [Fact]
        public void TestSendRunnerSendsItsPacketsAndStops()
        {
            using (var bench = new Bench("COM57"))
            {
                var packets = new ConcurrentQueue<List<FrameLLC>>();
                bench.Sender.FramesSent += (sender, e) => packets.Enqueue(e.Frames.ToList());
                // Asks for nine frames, in packets of three with four data bytes each, on every 10
                // ms of the cyclic timer. LimitedTransfer stops the runner after
                // TransferFixedNumber frames.
                var runner = new TestSendRunner(bench.Sender)
                {
                    NumberOfFramesPerPacket = 3, DataSize = 4, TimeInterval = 10, LimitedTransfer = true, TransferFixedNumber = 9
                };
                bench.Cyclic.Elapsed += runner.Run;

                // Setting IsRunning starts the sending on the next tick, and the runner clears it
                // itself when done.
                runner.IsRunning = true;

                Assert.True(Wait.Until(() => !runner.IsRunning));
                Assert.True(Wait.Until(() => bench.Sniffer.Received.Count == 9));
                Thread.Sleep(50);
                Assert.Equal(9, bench.Sniffer.Received.Count);
                Assert.Equal(new[] { 3, 3, 3 }, packets.Select(x => x.Count));
                // SendingNumber counts packets, not frames.
                Assert.Equal(3, runner.SendingNumber);
                // Byte 1 of each frame equals the DataSize of 4, and the first header byte counts
                // up from 0 to 8 across all packets.
                Assert.All(bench.Sniffer.Received, x => Assert.Equal(0x04, x.Bytes[1]));
                Assert.Equal(Enumerable.Range(0, 9).Select(x => (byte)x), bench.Headers);
            }
        }
    }
}
