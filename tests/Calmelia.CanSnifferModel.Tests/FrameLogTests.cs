/*
 * Checks the round trip between text frame logs and CAN frames. A stacked loader turns lines such
 * as "0.5:>123 01 02" into frames that carry a time and a direction. FrameLLCSaver writes frames
 * and pages back out through stacked string parsers. The decorating modules add running numbers,
 * time gaps and per-header statistics. The helpers build decorated frames by hand: they set the
 * time property and the top bit of the last header byte, which the asserts read as
 * FrameSources.In. Each test uses its own temp file or its own module instances.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Calmelia.CanSnifferModel;
using MPProject.CommunicationClassLibrary;
using Xunit;

namespace Calmelia.CanSnifferModel.Tests
{
    public class FrameLogTests
    {
        /// <summary>
        /// Stacks the loaders the way a log line is read: BasicFrameLoader takes header and data
        /// with tab or space as separators, SourceFrameLoader reads the in or out sign, and
        /// TimeLoaderDecorator takes the time written before the ':'.
        /// </summary>
        private static IFrameLoader LogLoader()
        {
            return new TimeLoaderDecorator(new SourceFrameLoader(new BasicFrameLoader(new[] { "\t", " " }, new[] { "\t", " " }, ConstValues.LongHeaderFormat),
                ConstValues.SourceDecoratingProperty, ConstValues.InSourceSign, ConstValues.OutSourceSign), ConstValues.TimeDecoratingProperty, ':');
        }

        /// <summary>
        /// Writes the text to a temp file and collects each FramesReceived batch as its own list,
        /// so the test can check how the frames were split into batches as well as the frames
        /// themselves.
        /// </summary>
        private static List<List<FrameLLC>> Load(string text, int batch = 100)
        {
            string file = Path.GetTempFileName();
            File.WriteAllText(file, text);
            var loader = new FramesFileLoader(LogLoader(), batch);
            var batches = new List<List<FrameLLC>>();
            loader.FramesReceived += (sender, e) => batches.Add(e.Frames.ToList());
            Assert.True(loader.Load(file));
            File.Delete(file);
            return batches;
        }

        /// <summary>
        /// Builds a frame as if it had been loaded. For FrameSources.In, the top bit of the last
        /// header byte is set on a copy, so the caller's array is untouched. The time is given in
        /// ms and stored as ticks, so 1234.56 ms becomes 12345600 ticks.
        /// </summary>
        private static FrameCanDataDecorator Frame(byte[] header, byte[] data, double milliseconds, FrameSources source = FrameSources.In)
        {
            var received = (byte[])header.Clone();
            if (source == FrameSources.In)
                received[received.Length - 1] |= 0x80;
            var frame = new FrameCanDataDecorator(new FrameCanData(0, data, received));
            frame.AdditionalProperties.TryAdd(ConstValues.TimeDecoratingProperty, TimeSpan.FromTicks((long)(milliseconds * 10000)));
            return frame;
        }

        /// <summary>
        /// Builds a frame that carries a device time stamp. The header is used as given, so the
        /// caller sets the direction bit itself.
        /// </summary>
        private static FrameCanDataDecorator Stamped(ushort timeStamp, params byte[] header)
        {
            return new FrameCanDataDecorator(new FrameCanData(0x21, new byte[] { 1 }, header, timeStamp));
        }

        /// <summary>
        /// Returns null when the property is absent, so an assert can check that a module left a
        /// property unset.
        /// </summary>
        private static object Property(FrameLLC frame, string name)
        {
            object value;
            return ((FrameCanDataDecorator)frame).AdditionalProperties.TryGetValue(name, out value) ? value : null;
        }

        [Fact]
        public void LogLoadsInBatchesOfFrames()
        {
            // Times are gaps from the previous line and add up: 0.5, then 0.5+1.5=2.0, then
            // 2.0+2.25=4.25. The comma in "2,25" is read as a decimal point, and the "bad" line
            // gives no frame, so a batch size of 2 gives batches of 2 and 1.
            var batches = Load("0.5:>123 01 02\n1.5:<7ff aa\nbad\n2,25:>18da30f1 11 22 33\n", 2);

            Assert.Equal(new[] { 2, 1 }, batches.Select(x => x.Count));
            var frames = batches.SelectMany(x => x).Cast<FrameCanDataDecorator>().ToList();
            // Header bytes are stored low byte first, so they are reversed to print header 123 as
            // "0123".
            Assert.Equal(new[] { "0123", "07ff", "18da30f1" }, frames.Select(x => StringConversion.ByteArrayToString(x.Header.Reverse().ToArray())));
            Assert.Equal(new[] { "0102", "aa", "112233" }, frames.Select(x => StringConversion.ByteArrayToString(x.Data)));
            Assert.Equal(new[] { FrameSources.In, FrameSources.Out, FrameSources.In }, frames.Select(x => x.FrameSource));
            Assert.Equal(new[] { 0.5, 2.0, 4.25 }, frames.Select(x => ((TimeSpan)Property(x, "T")).TotalMilliseconds));
        }

        [Fact]
        public void LoaderRulesForSignsTimesAndDividers()
        {
            var loader = LogLoader();

            var noTime = loader.CreateFrame(">123 01");
            var badTime = loader.CreateFrame("x:<123 01");
            var both = loader.CreateFrame("1:<>123 01");
            var headerOnly = loader.CreateFrame("1:l7ff");

            // A line without a time gives no frame at all, while an unreadable time drops only the
            // time decoration and keeps a plain FrameCanData.
            Assert.Null(noTime);
            Assert.IsNotType<FrameCanDataDecorator>(badTime);
            Assert.Equal(FrameSources.Out, ((FrameCanData)badTime).FrameSource);
            // With both signs present, the frame is read as Out.
            Assert.Equal(FrameSources.Out, ((FrameCanData)both).FrameSource);
            // A line with only a header gives a header padded to four bytes, low byte first, and
            // empty data.
            Assert.Equal(new byte[] { 0xFF, 0x07, 0, 0 }, ((FrameCanData)headerOnly).Header);
            Assert.Empty(((FrameCanData)headerOnly).Data);
            // A line of nothing but separators gives null.
            Assert.Null(new BasicFrameLoader(new[] { " " }, new[] { " " }, 'l').CreateFrame("   "));
        }

        [Fact]
        public void SavedFramesCarryTimeAndDirectionAndLoadBack()
        {
            // The FrameConfiguration gets no line in the saved file, so only the two CAN frames
            // are written.
            var frames = new List<FrameLLC> { Frame(new byte[] { 0x23, 0x01 }, new byte[] { 1, 2 }, 1234.56),
                Frame(new byte[] { 0xF1, 0x30, 0xDA, 0x18 }, new byte[] { 0xAA }, 1235, FrameSources.Out),
                new FrameConfiguration() };
            string file = Path.GetTempFileName();
            // The source decorator writes ">" for In and "<" for Out. The time parser puts the
            // time in front of that with one decimal, so 1234.56 becomes "1234.6".
            var parser = new FrameLLCWithTimeParser(new FrameStringParserSourceDecorator(new StandardFrameLLCStringParser(), ">", "<"), "T");
            var saver = new FrameLLCSaver(parser);

            Assert.True(saver.Save(file, frames));

            Assert.Equal(new[] { "1234.6 : >0123\t01 02", "1235.0 : <18da30f1\taa" }, File.ReadAllLines(file));
            // Loading the saved text gives back the same headers, data and directions; the times
            // are not compared.
            var loaded = Load(File.ReadAllText(file)).Single().Cast<FrameCanData>().ToList();
            Assert.Equal(new[] { "0123:0102:In", "18da30f1:aa:Out" }, loaded.Select(x =>
                StringConversion.ByteArrayToString(x.Header.Reverse().ToArray()) + ":" + StringConversion.ByteArrayToString(x.Data) + ":" + x.FrameSource));
            File.Delete(file);
        }

        [Fact]
        public void TimePrecisionsAppendingAndUnwritablePaths()
        {
            var frame = Frame(new byte[] { 0x23, 0x01 }, new byte[] { 1 }, 1234.56);
            var lines = new List<string>();
            // Enum.GetValues returns the precisions in order of value, and the expected list below
            // follows that order.
            foreach (TimePrecisions precision in Enum.GetValues(typeof(TimePrecisions)))
            {
                new FrameLLCWithTimeParser(new StandardFrameLLCStringParser(), "T", precision).TryParse(frame, out string line);
                lines.Add(line);
            }
            string file = Path.GetTempFileName();
            var saver = new FrameLLCSaver(new StandardFrameLLCStringParser());

            // Each precision rounds 1234.56 differently: to one decimal, to whole ms, to tens and
            // to hundreds.
            Assert.Equal(new[] { "1234.6 : 0123\t01", "1235 : 0123\t01", "1230 : 0123\t01", "1200 : 0123\t01" }, lines);
            Assert.True(saver.Save(file, new FrameLLC[] { frame }));
            // With append set, the second Save adds to the file instead of replacing it, which
            // gives two lines.
            Assert.True(saver.Save(file, new FrameLLC[] { frame }, true));
            Assert.Equal(2, File.ReadAllLines(file).Length);
            // A path below an existing file cannot be created, and Save reports this by returning
            // false rather than throwing.
            Assert.False(saver.Save(Path.Combine(file, "no", "such.txt"), new FrameLLC[] { frame }));
            File.Delete(file);
        }

        [Fact]
        public void DecoratorParserPicksThePrefixByProperty()
        {
            var ids = new FrameCanDataDecoratingManagement();
            ids.AddDecoratingModules(new FrameIDDecoratingModule(ConstValues.IDDecoratingProperty));
            var decorated = new List<FrameLLC>();
            ids.FramesReceived += (sender, e) => decorated.AddRange(e.Frames);
            // Three frames pass through the management, which numbers them 0, 1 and 2 in the ID
            // property. Each frame's data is its index and its header is 01 00.
            ids.GetFrames(null, new FrameReceivedEventArgs<FrameLLC>(Enumerable.Range(0, 3).Select(x => (FrameLLC)new FrameCanData(new byte[] { (byte)x }, new byte[] { 1, 0 }))));
            // Each Distinguisher pairs a property value with a prefix. ID 2 has no pair, so
            // TryParse fails for that frame and its line is null.
            var parser = new FrameCanDecoratorParser(new StandardFrameLLCStringParser(), new[] {
                new FrameCanDecoratorParser.Distinguisher(ConstValues.IDDecoratingProperty, "first ", 0L),
                new FrameCanDecoratorParser.Distinguisher(ConstValues.IDDecoratingProperty, "second ", 1L) });

            var lines = decorated.Select(x => parser.TryParse(x, out string line) ? line : null).ToList();

            Assert.Equal(new[] { "first 0001\t00", "second 0001\t01", null }, lines);
        }

        [Fact]
        public void PagesAreSavedWithTheirTimeGaps()
        {
            var first = new Page<FrameLLC>();
            first.Data.AddRange(new[] { Frame(new byte[] { 1, 0 }, new byte[] { 1 }, 1), Frame(new byte[] { 2, 0 }, new byte[] { 2 }, 3) });
            var second = new Page<FrameLLC>();
            second.Data.Add(Frame(new byte[] { 3, 0 }, new byte[] { 3 }, 6.5));
            string file = Path.GetTempFileName();
            // The file starts with "old", which the save replaces.
            File.WriteAllText(file, "old\n");

            // The frames carry only "T", yet the saved "DT" values are the gaps from the previous
            // frame, even across the page break. The first frame gets 0.0, then 1→3 gives 2.0 and
            // 3→6.5 gives 3.5.
            bool saved = new FrameLLCSaver(new FrameLLCWithTimeParser(new StandardFrameLLCStringParser(), "DT")).Save(file, new[] { first, second });

            Assert.True(saved);
            Assert.Equal(new[] { "0.0 : 0001\t01", "2.0 : 0002\t02", "3.5 : 0003\t03" }, File.ReadAllLines(file));
            File.Delete(file);
        }

        [Fact]
        public void ModulesGiveNumbersTimesAndGaps()
        {
            var management = new FrameCanDataDecoratingManagement();
            var id = new FrameIDDecoratingModule("ID");
            var gap = new DifferenceTimeDecoratingModule("T", "DT");
            var sameHeader = new DifferenceTimeFromPreviousFrameWithTheSameHeaderAndHeaderNumberDecoratorModule("T", "DTSH", "FN");
            var extremes = new MaxAdnMinDifferenceTimeWithTheSameHeaderDecoratorModule("DTSH", "MaxDTSH", "MinDTSH");
            // The order of the modules matters: the gap modules read "T", and extremes reads the
            // "DTSH" that sameHeader writes just before it.
            foreach (IFrameCanDataDecoratingModule module in new IFrameCanDataDecoratingModule[] { id, gap, sameHeader, extremes })
                management.AddDecoratingModules(module);
            var frames = new List<FrameLLC>();
            management.FramesReceived += (sender, e) => frames.AddRange(e.Frames);
            byte[] a = { 0x23, 0x01 }, b = { 0x24, 0x01 };

            // The T values in ms are 1, 2, 4, 10 and 12, for headers a, b, a, a, a, with a
            // FrameConfiguration in the middle.
            management.GetFrames(null, new FrameReceivedEventArgs<FrameLLC>(new FrameLLC[] {
                Frame(a, new byte[0], 1), Frame(b, new byte[0], 2), Frame(a, new byte[0], 4), new FrameConfiguration(), Frame(a, new byte[0], 10), Frame(a, new byte[0], 12) }));

            // The configuration frame passes through in place and undecorated, and the running
            // number skips it, so it is removed before the per-frame checks.
            Assert.IsType<FrameConfiguration>(frames[3]);
            frames.RemoveAt(3);
            Assert.Equal(new object[] { 0L, 1L, 2L, 3L, 4L }, frames.Select(x => Property(x, "ID")));
            // DT is the gap to the previous CAN frame of any header: 0, then 2-1, 4-2, 10-4 and
            // 12-10.
            Assert.Equal(new[] { 0.0, 1, 2, 6, 2 }, frames.Select(x => ((TimeSpan)Property(x, "DT")).TotalMilliseconds));
            // DTSH is the gap to the previous frame with the same header, and it is 0 for the
            // first frame of each header. So b gets 0, and a gets 4-1=3, 10-4=6 and 12-10=2. FN
            // counts the frames seen for each header.
            Assert.Equal(new[] { 0.0, 0, 3, 6, 2 }, frames.Select(x => ((TimeSpan)Property(x, "DTSH")).TotalMilliseconds));
            Assert.Equal(new object[] { 1, 1, 2, 3, 4 }, frames.Select(x => Property(x, "FN")));
            // The extremes start at MinValue and MaxValue and move only once a header has a real
            // gap, so b keeps both. For a, the maximum runs 3, 6, 6 and the minimum runs 3, 3, 2.
            Assert.Equal(new[] { TimeSpan.MinValue, TimeSpan.MinValue, TimeSpan.FromMilliseconds(3), TimeSpan.FromMilliseconds(6), TimeSpan.FromMilliseconds(6) }, frames.Select(x => (TimeSpan)Property(x, "MaxDTSH")));
            Assert.Equal(new[] { TimeSpan.MaxValue, TimeSpan.MaxValue, TimeSpan.FromMilliseconds(3), TimeSpan.FromMilliseconds(3), TimeSpan.FromMilliseconds(2) }, frames.Select(x => (TimeSpan)Property(x, "MinDTSH")));

            // Clear resets every module, so the next frame counts as the first again: ID 0, zero
            // gaps, FN 1 and the maximum back at MinValue.
            id.Clear();
            gap.Clear();
            sameHeader.Clear();
            extremes.Clear();
            frames.Clear();
            management.GetFrames(null, new FrameReceivedEventArgs<FrameLLC>(new FrameLLC[] { Frame(a, new byte[0], 20) }));
            Assert.Equal(new object[] { 0L, TimeSpan.Zero, TimeSpan.Zero, 1, TimeSpan.MinValue }, new[] { "ID", "DT", "DTSH", "FN", "MaxDTSH" }.Select(x => Property(frames[0], x)));
        }

        [Fact]
        public void DeviceTimeStampsWinOverTheLoadedTime()
        {
            var gap = new DifferenceTimeDecoratingModule("T", "DT");
            var sameHeader = new DifferenceTimeFromPreviousFrameWithTheSameHeaderAndHeaderNumberDecoratorModule("T", "DTSH", "FN");
            // These frames carry a device time stamp. Header 23 81 differs from 23 01 in the
            // direction bit, so the last frame counts as a new header.
            var frames = new[] { Stamped(65530, 0x23, 0x81), Stamped(5, 0x24, 0x81), Stamped(20, 0x23, 0x81), Stamped(30, 0x23, 0x01) };
            // This loaded time is ignored, because the frame also has a time stamp.
            frames[2].AdditionalProperties.TryAdd("T", TimeSpan.FromSeconds(9));

            foreach (var frame in frames)
            {
                gap.Decorate(frame);
                sameHeader.Decorate(frame);
            }

            // Stamps count in 0.1 ms and wrap at 65536. 65530→5 is 65536-65530+5=11 units, or 1.1
            // ms. 5→20 is 1.5 ms, despite the 9 s "T" on that frame. 20→30 is 1.0 ms.
            Assert.Equal(new[] { 0, 1.1, 1.5, 1.0 }, frames.Select(x => ((TimeSpan)Property(x, "DT")).TotalMilliseconds));
            // Frames 0 and 2 share a header, so 65530→20 is 26 units, or 2.6 ms.
            Assert.Equal(new[] { 0, 0, 2.6, 0 }, frames.Select(x => ((TimeSpan)Property(x, "DTSH")).TotalMilliseconds));
            Assert.Equal(new object[] { 1, 1, 2, 1 }, frames.Select(x => Property(x, "FN")));
        }

        [Fact]
        public void GapIsLeftOutWhenTheRunningNumberJumps()
        {
            var gap = new DifferenceTimeDecoratingModule("T", "ID", "DT", 2);
            var frames = new[] { 0L, 1L, 5L, 6L }.Select((number, i) =>
            {
                var frame = Frame(new byte[] { 1, 0 }, new byte[0], i * 10);
                frame.AdditionalProperties.TryAdd("ID", number);
                return frame;
            }).ToList();

            frames.ForEach(gap.Decorate);

            // The numbers jump from 1 to 5, so the third frame gets no DT. The fourth frame is
            // still measured from the third frame's time, 30-20 = 10 ms.
            Assert.Equal(new object[] { TimeSpan.Zero, TimeSpan.FromMilliseconds(10), null, TimeSpan.FromMilliseconds(10) }, frames.Select(x => Property(x, "DT")));
        }

        [Fact]
        public void WallClockTimeStartsAtTheFirstFrame()
        {
            // This module stamps the wall-clock time since the first frame it decorated.
            var time = new FrameTimeDecoratingModule("T");
            var frames = Enumerable.Range(0, 3).Select(x => Frame(new byte[] { 1, 0 }, new byte[0], 0)).ToList();
            // The properties are emptied so that the module's own stamp is the only time on each
            // frame.
            frames.ForEach(x => x.AdditionalProperties.Clear());

            time.Decorate(frames[0]);
            System.Threading.Thread.Sleep(30);
            time.Decorate(frames[1]);
            // Clear restarts the clock, so the next frame is at zero again.
            time.Clear();
            time.Decorate(frames[2]);

            Assert.Equal(TimeSpan.Zero, Property(frames[0], "T"));
            Assert.InRange(((TimeSpan)Property(frames[1], "T")).TotalMilliseconds, 25, 2000);
            Assert.Equal(TimeSpan.Zero, Property(frames[2], "T"));
        }
    }
}
