/*
 * Drives the frame processing stages one at a time: software filters edited through text, a flag
 * wrapper and two save formats, the header and data comparers, the direction and kind filters, the
 * synchronizer, the counters, paged storage with its RAM safer, and the display manager. The
 * abstract bases get their collections from small nested subclasses, and each subclass owns a list
 * and hands it to its base through a protected field. The Pass helper wires a stage's output event
 * and feeds it frames in one call. Storage, the synchronizer and the display deliver later, so
 * those tests poll with Wait.Until or wait on a blocking collection.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Calmelia.CanSnifferModel;
using MPProject.CommunicationClassLibrary;
using Xunit;

namespace Calmelia.CanSnifferModel.Tests
{
    public class FrameFlowTests
    {
        /// <summary>
        /// The caller's manager: it owns the list of filters.
        /// </summary>
        private class FiltersManager : SoftwareFiltersManager
        {
            private readonly List<Filter> list = new List<Filter>();

            public FiltersManager()
                : base(new SophisticatedHeaderComparerFactory(ConstValues.DigitMask, ConstValues.ChainOfDigitMasks, ConstValues.BinaryFormat, ConstValues.LongHeaderFormat))
            {
                // Giving this list to the base's filters field makes Filters read it, so each
                // override below keeps the list in step with the base.
                filters = list;
            }

            public override void Add(Filter filter)
            {
                base.Add(filter);
                list.Add(filter);
            }

            public override bool Remove(Filter filter)
            {
                // The && stops early: when the base refuses the filter, the list is left as it was
                // and false comes back.
                return base.Remove(filter) && list.Remove(filter);
            }

            public override void Clear()
            {
                base.Clear();
                list.Clear();
            }
        }

        /// <summary>
        /// The caller's storage: it owns the list of pages.
        /// </summary>
        private class PageStorage : Storage<FrameLLC>
        {
            /// <summary>
            /// This list is null until InitializePages creates it. The other overrides use it, so
            /// the base must call InitializePages before any page is added.
            /// </summary>
            private List<Page<FrameLLC>> list;

            public PageStorage(int framesPerPage) : base(framesPerPage)
            {
            }

            protected override void AddPage(Page<FrameLLC> page) { list.Add(page); }
            protected override void ClearPages() { list.Clear(); }
            /// <summary>
            /// One list serves both as the base's pages and as this list, so every add, clear and
            /// remove shows in Pages.
            /// </summary>
            protected override void InitializePages() { pages = list = new List<Page<FrameLLC>>(); }
            protected override bool RemovePage(Page<FrameLLC> page) { return list.Remove(page); }
        }

        /// <summary>
        /// The caller's display buffer; it notes what the background task asks of it.
        /// </summary>
        private class Display : DisplayManager<FrameLLC>
        {
            private List<FrameLLC> data;
            public ConcurrentQueue<string> Calls = new ConcurrentQueue<string>();

            public override IEnumerable<FrameLLC> Data { get { return data; } }

            protected override void AddFrames(List<object> values) { data.AddRange(values.Cast<FrameLLC>()); }
            protected override void ClearData() { data.Clear(); Calls.Enqueue("clear"); }
            /// <summary>
            /// Records the headers held when a batch ends, so the test can see which frames were in
            /// by then.
            /// </summary>
            protected override void EndBatch() { Calls.Enqueue("end " + Headers(data)); }
            protected override void BatchUpdate() { Calls.Enqueue("batch"); }
            protected override void InitializeData() { data = new List<FrameLLC>(); }
        }

        private static FrameCanData Can(int header, FrameSources source = FrameSources.In)
        {
            // Headers above 0x7FF take four bytes and the others take two. BitConverter writes the
            // machine's byte order, so on little-endian hardware 0x123 becomes 23 01.
            byte[] bytes = header > 0x7FF ? BitConverter.GetBytes(header) : BitConverter.GetBytes((ushort)header);
            // An incoming frame gets the top bit of its last header byte set, so 23 01 becomes 23
            // 81. The printed headers in these tests show that the frame keeps its header without
            // that bit.
            if (source == FrameSources.In)
                bytes[bytes.Length - 1] |= 0x80;
            return new FrameCanData(0, new byte[] { 1 }, bytes);
        }

        private static string Headers(IEnumerable<FrameLLC> frames)
        {
            // CAN headers print highest byte first with leading zeros trimmed, so 23 01 prints as
            // 123. Any other frame prints its type name, and a header of all zeros would print as
            // an empty string.
            return string.Join(" ", frames.Select(x => x is FrameCanData ? StringConversion.ByteArrayToString(((FrameCanData)x).Header.Reverse().ToArray()).TrimStart('0') : x.GetType().Name));
        }

        private static string Pass(IFrameGetable<FrameLLC> stage, IFrameDeliverable<FrameLLC> output, params FrameLLC[] frames)
        {
            // Returns the last batch the output raised during the call, or null if none came. Each
            // call adds a handler that stays attached, but each earlier handler writes only its
            // own call's variable.
            string passed = null;
            output.FramesReceived += (sender, e) => passed = Headers(e.Frames);
            stage.GetFrames(null, new FrameReceivedEventArgs<FrameLLC>(frames));
            return passed;
        }

        /// <summary>
        /// All seven frames are incoming. 0x18DA30F1 and 0x12B0 exceed 0x7FF, so they get four-byte
        /// headers.
        /// </summary>
        private static readonly FrameLLC[] Traffic = { Can(0x123), Can(0x7FF), Can(0x18DA30F1), Can(0x12A), Can(0x12B0), Can(0x124), new FrameConfiguration() };

        [Fact]
        public void FilterTextKeepsOrDropsFrames()
        {
            var manager = new FiltersManager();
            var converter = new TextToSoftwareFiltersManagerConverter(manager);
            var mode = new SoftwareFiltersManagerWithBoolFilterType(manager);

            // Lines end in \r\n or \n. Text before a ';' is the filter and the rest is its
            // comment. A line starting with ';' gives a filter that is not used, so 7FF is left
            // unfiltered.
            converter.Update("123;engine\r\n;7FF\n18da?\n12%\n0000000100100011b\nl12%\n");
            mode.Update();

            Assert.Equal(FilterTypes.RejectSelected, manager.FilterType);
            Assert.Equal("7ff 12b0 FrameConfiguration", Pass(manager, manager, Traffic));
            // Setting FilterType takes effect at once, without another Update, and now only the
            // matching frames pass.
            mode.FilterType = false;
            Assert.Equal(FilterTypes.AllowSelected, manager.FilterType);
            Assert.Equal("123 18da30f1 12a 124", Pass(manager, manager, Traffic));
            // UpdateText writes the filters back with every line ended by \r\n, including the
            // lines that ended in a lone \n.
            converter.UpdateText();
            Assert.Equal("123;engine\r\n;7FF\r\n18da?\r\n12%\r\n0000000100100011b\r\nl12%\r\n", converter.Text);
        }

        [Fact]
        public void EditingFiltersRebuildsTheirComparers()
        {
            var manager = new FiltersManager();
            var converter = new TextToSoftwareFiltersManagerConverter(manager);
            var mode = new SoftwareFiltersManagerWithBoolFilterType(manager) { FilterType = false };
            converter.Update("123\n7FF\n12B0");
            mode.Update();

            // Changing a filter's form is enough to rebuild its comparer: 124 now passes instead
            // of 123.
            manager.Filters.First().FilterForm = "124";
            Assert.Equal("7ff 12b0 124", Pass(manager, manager, Traffic));
            // Update replaces the whole list, which leaves two filters, and only 7FF is used.
            converter.Update(";123\n7FF");
            Assert.Equal("7ff", Pass(manager, manager, Traffic));
            Assert.Equal(2, manager.Filters.Count());

            // With no filter in use the type becomes None, even though FilterType is false, and
            // every frame passes.
            converter.Update(";123\n;7FF");
            mode.Update();
            Assert.Equal(FilterTypes.None, manager.FilterType);
            Assert.Equal(Headers(Traffic), Pass(manager, manager, Traffic));
        }

        [Fact]
        public void ComparersReadHeadersByTheirRules()
        {
            // The arguments are the same markers ConstValues supplies above, in the same order.
            var factory = new SophisticatedHeaderComparerFactory("%", "?", 'b', 'l');
            // Outgoing headers are used so that the compared bytes have no direction bit.
            Func<string, int, bool> matches = (filter, header) => factory.CreateComparer(filter).Compare(Can(header, FrameSources.Out).Header);

            // A form starting with 8 matches 0x812, which has a four-byte header, but not 0x012. A
            // form starting with 7 matches the two-byte 0x712 but not 0x1712.
            Assert.True(matches("8%%", 0x812) && !matches("8%%", 0x7812 & 0x7FF));
            Assert.True(matches("7%%", 0x712) && !matches("7%%", 0x1712));
            // Spaces in a form are skipped, so 1 2% matches 0x12F.
            Assert.True(matches("1 2%", 0x12F) && !matches("12%", 0x13F));
            Assert.True(matches("?ff", 0x7FF) && matches("l?30f1", 0x18DA30F1) && !matches("?30f1", 0x30F1 & 0x7FF));
            // Binary forms end in b, and leading zero digits count: 001?b matches 0x1FF and 1?b
            // does not, while 1?b matches 0x7FF.
            Assert.True(matches("001?b", 0x1FF) && matches("1?b", 0x7FF) && !matches("1?b", 0x1FF));
            Assert.True(matches("L18DA30F1", 0x18DA30F1) && !matches("18DA30F1", 0x18DA30F2));
            // The expression is matched against the data written as hex digits, here 01ff02.
            Assert.True(new SophisticatedDataComparer(new System.Text.RegularExpressions.Regex("^01ff"), NumberSystems.Hexadecimal).Compare(new byte[] { 1, 0xFF, 2 }));
        }

        [Fact]
        public void FiltersAreSavedAndReadBack()
        {
            var manager = new FiltersManager();
            new TextToSoftwareFiltersManagerConverter(manager).Update("123;engine\n;7FF;off");
            string file = Path.GetTempFileName();
            // The XML is taken from the same manager before the file is saved.
            var settings = Xml.Write(new SoftwareFiltersXmlSaver(manager).WriteXml);

            new SoftwareFiltersSaving(manager).Save(file);
            var fromText = new FiltersManager();
            new SoftwareFiltersSaving(fromText).Load(file);
            var fromXml = new FiltersManager();
            new SoftwareFiltersXmlSaver(fromXml).ReadXml(settings);

            // The file keeps only each filter's form, so comments come back empty and no filter is
            // used. The XML keeps both the comment and the use flag.
            Assert.Equal(new[] { "123::False", "7FF::False" }, fromText.Filters.Select(x => x.FilterForm + ":" + x.Comment + ":" + x.IsUsed));
            Assert.Equal(new[] { "123:engine:True", "7FF:off:False" }, fromXml.Filters.Select(x => x.FilterForm + ":" + x.Comment + ":" + x.IsUsed));
            File.Delete(file);
        }

        [Fact]
        public void FramesPassOnByDirectionAndKind()
        {
            // The third frame's header 25 81 has the direction bit, so that frame is incoming.
            var frames = new FrameLLC[] { Can(0x123), Can(0x124, FrameSources.Out), new FrameCanData(0, new byte[0], new byte[] { 0x25, 0x81 }, 0, true),
                new FrameCanAcknowledge(CANSpeed.KBPS500, new byte[] { 1, 2, 3, 4 }, SnifferDeviceTypes.PCICAN) };
            var source = new SourceFilter(ConstValues.SourceDecoratingProperty);
            var onlyCan = new OnlyCanDataFrameFilter();
            var synchronizer = new FrameSynchronizer<FrameLLC>();
            var handedOn = new BlockingCollection<string>();
            synchronizer.FramesReceived += (sender, e) => handedOn.Add(Headers(e.Frames));
            int testThread = Environment.CurrentManagedThreadId;
            int handingThread = 0;
            synchronizer.FramesReceived += (sender, e) => handingThread = Environment.CurrentManagedThreadId;

            // The source filter first passes every frame, the acknowledge included. Set to Out, it
            // keeps only 124.
            Assert.Equal("123 124 125 FrameCanAcknowledge", Pass(source, source, frames));
            source.FrameSource = FrameSources.Out;
            Assert.Equal("124", Pass(source, source, frames));
            // The acknowledge and the third frame are both dropped here.
            Assert.Equal("123 124", Pass(onlyCan, onlyCan, frames));
            // Each frame goes in by its own call. The synchronizer passes them on in order from
            // another thread, and each TryTake waits up to five seconds and gives null on a
            // timeout.
            for (int i = 0; i < 3; i++)
                synchronizer.GetFrames(null, new FrameReceivedEventArgs<FrameLLC>(new[] { frames[i] }));

            Assert.Equal(new[] { "123", "124", "125" }, Enumerable.Range(0, 3).Select(x => handedOn.TryTake(out string s, 5000) ? s : null));
            Assert.NotEqual(testThread, handingThread);
        }

        [Fact]
        public void CountersGiveFramesPerSecondAndCountTheirDirection()
        {
            var stamped = new TimeFramesCounter("T");
            // The ushort cast wraps the stamps past 65535: x = 1 gives 66000 - 65536 = 464, so the
            // counter has to read stamps across the wrap.
            stamped.GetFrames(null, new FrameReceivedEventArgs<FrameLLC>(Enumerable.Range(0, 12).Select(x => (FrameLLC)new FrameCanData(0x20, new byte[0], new byte[] { 1, 0 }, (ushort)(65000 + x * 1000)))));
            var timed = new TimeFramesCounter("T");
            // These frames carry their time in the T property, 50 ms apart, and the counter gives
            // 20, which is 1000 / 50 frames per second.
            timed.GetFrames(null, new FrameReceivedEventArgs<FrameLLC>(Enumerable.Range(0, 26).Select(x =>
            {
                var frame = new FrameCanDataDecorator(Can(0x123));
                frame.AdditionalProperties.TryAdd("T", TimeSpan.FromMilliseconds(x * 50));
                return (FrameLLC)frame;
            })));
            // Only decorated incoming frames pass and are counted. The outgoing 124 and the
            // undecorated 125 are not.
            var counter = new SourceFramesCounter(FrameSources.In, 100);
            string passed = null;
            counter.FramesReceived += (sender, e) => passed = Headers(e.Frames);

            counter.GetFrames(null, new FrameReceivedEventArgs<FrameLLC>(new FrameLLC[] { new FrameCanDataDecorator(Can(0x123)), new FrameCanDataDecorator(Can(0x124, FrameSources.Out)),
                Can(0x125), new FrameCanDataDecorator(Can(0x126)) }));

            Assert.Equal(10, stamped.Counter);
            Assert.Equal(20, timed.Counter);
            Assert.Equal("123 126", passed);
            // The count reads 2 and then falls back to 0 within a second, so it does not stay.
            Assert.True(Wait.Until(() => counter.Counter == 2, 1000));
            Assert.True(Wait.Until(() => counter.Counter == 0, 1000));
            stamped.Clear();
            // Clear also drops the last frame the counter kept.
            Assert.Null(stamped.lastFrame);
        }

        [Fact]
        public void StorageFillsPagesAndHoldsFramesWhileStopped()
        {
            // With three frames per page, the seven frames fill pages of 3, 3 and 1.
            var storage = new PageStorage(3);
            var last = new ConcurrentQueue<string>();
            var all = new ConcurrentQueue<FrameLLC>();
            storage.FramesReceived += (sender, e) => last.Enqueue(Headers(e.Frames));
            storage.NewFramesReceived += (sender, e) => { foreach (var frame in e.Frames) all.Enqueue(frame); };
            var events = new ConcurrentQueue<string>();
            storage.Cleared += (sender, e) => events.Enqueue("cleared");
            storage.PageGot += (sender, e) => events.Enqueue("page");

            storage.GetFrames(null, new FrameReceivedEventArgs<FrameLLC>(Traffic));
            Assert.True(Wait.Until(() => all.Count == 7));
            // While stopped, the storage holds the new frame: 50 ms later it still has not been
            // passed on. StartTransfer then releases it.
            storage.StopTransfer();
            storage.GetFrames(null, new FrameReceivedEventArgs<FrameLLC>(new[] { Can(0x100) }));
            Thread.Sleep(50);
            Assert.Equal(7, all.Count);
            storage.StartTransfer();
            Assert.True(Wait.Until(() => all.Count == 8));

            Assert.Equal(new[] { 3, 3, 2 }, storage.Pages.Select(x => x.Data.Count));
            Assert.Equal(2, storage.CurrentPageIndex);
            // FramesNumber reads 0 for the page that is not full yet, even though that page holds
            // two frames.
            Assert.Equal(new[] { 3, 3, 0 }, storage.Pages.Select(x => x.FramesNumber));
            Assert.Equal("FrameConfiguration 100", Headers(storage.CurrentPage.Data));
            last.Clear();
            // Page indexes start at zero, and false comes back when there is no such page. The
            // expected list holds page 1's frames and then the current page's.
            Assert.True(storage.GetSelectedPage(1));
            Assert.False(storage.GetSelectedPage(5));
            Assert.Equal(new[] { "12a 12b0 124", "FrameConfiguration 100" }, last);
            // Removing the current page empties it rather than dropping it, so three pages remain.
            // A page the storage never held is not removed.
            Assert.True(storage.Remove(storage.CurrentPage));
            Assert.Empty(storage.CurrentPage.Data);
            Assert.Equal(new[] { 3, 3, 0 }, storage.Pages.Select(x => x.Data.Count));
            Assert.False(storage.Remove(new Page<FrameLLC>()));
            // Clear leaves a single page. The events show two PageGot before the one Cleared.
            storage.Clear();
            Assert.Single(storage.Pages);
            Assert.Equal(new[] { "page", "page", "cleared" }, events);

            // Frames held while stopped are gone with a Clear.
            storage.StopTransfer();
            storage.GetFrames(null, new FrameReceivedEventArgs<FrameLLC>(new[] { Can(0x101) }));
            Thread.Sleep(50);
            storage.Clear();
            storage.StartTransfer();
            storage.GetFrames(null, new FrameReceivedEventArgs<FrameLLC>(new[] { Can(0x102) }));
            // The check uses >= so it does not depend on whether 0x101 was counted, but the page
            // itself must hold only 102.
            Assert.True(Wait.Until(() => all.Count >= 9));
            Thread.Sleep(20);
            Assert.Equal("102", Headers(storage.CurrentPage.Data));
        }

        [Fact]
        public void RamSaferDropsTheOldestPagePastItsLimit()
        {
            var storage = new PageStorage(2);
            // The safer is not kept in a variable; it acts on the storage it is given. With two
            // frames per page the nine frames fill five pages, and only the last two remain.
            new StorageRamSafer<FrameLLC>(storage, 1, (int)250e6);
            int filed = 0;
            storage.NewFramesReceived += (sender, e) => Interlocked.Add(ref filed, e.Frames.Count());

            storage.GetFrames(null, new FrameReceivedEventArgs<FrameLLC>(Enumerable.Range(0x100, 9).Select(x => (FrameLLC)Can(x))));

            Assert.True(Wait.Until(() => Volatile.Read(ref filed) == 9));
            Assert.Equal(new[] { "106 107", "108" }, storage.Pages.Select(x => Headers(x.Data)));
        }

        [Fact]
        public void DisplayGetsFramesAndCommandsInTheirOrder()
        {
            using (var display = new Display())
            {
                var events = new ConcurrentQueue<string>();
                display.Cleared += (sender, e) => events.Enqueue("cleared");
                display.UpdateStopped += (sender, e) => events.Enqueue("stopped");
                display.UpdateStarted += (sender, e) => events.Enqueue("started");
                display.Reseted += (sender, e) => events.Enqueue("reset");
                Action<int> give = header => display.GetFrames(null, new FrameReceivedEventArgs<FrameLLC>(new FrameLLC[] { Can(header) }));

                give(0x101);
                give(0x102);
                display.Clear();
                give(0x103);
                display.StopUpdate();
                give(0x104);
                display.StartUpdate();
                display.Reset();
                give(0x105);

                // The display works on a background task, so the test waits until all four events
                // have come and only one frame is left.
                Assert.True(Wait.Until(() => events.Count == 4 && display.Data.Count() == 1));
                Assert.Equal(new[] { "cleared", "stopped", "started", "reset" }, events);
                // The calls are Clear's clear, then a batch, then its end holding 103 and the 104
                // given while stopped, then the clear from Reset. 105 arrives after that last
                // clear.
                Assert.Equal(new[] { "clear", "batch", "end 103 104", "clear" }, display.Calls);
                Assert.Equal("105", Headers(display.Data));
            }
        }
    }
}
