using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Xml;
using Calmelia.CanSnifferModel;
using DFU_Example;
using MPProject.CommunicationClassLibrary;
using StandIns;
using Xunit;

namespace Calmelia.CanSnifferModel.Tests
{
    public class DeviceServiceTests
    {
        private class ScriptLink : Link
        {
            /// <summary>
            /// Link gets a fixed one-byte version, so only the port and the device type vary
            /// between tests.
            /// </summary>
            public ScriptLink(string port, SnifferDeviceTypes type)
                : base(port, type, new byte[] { 1 })
            {
            }

            /// <summary>
            /// Replaced on each ConfigurationReceived, and null until the first one arrives.
            /// </summary>
            public ConfigurationReceivedEventArgs Configuration;

            /// <summary>
            /// A requester of three scripts, wired as a caller wires it.
            /// </summary>
            public SnifferSendingScriptRequester Requester(int timeout)
            {
                var requester = new SnifferSendingScriptRequester(Sender, 3, timeout);
                // Without this subscription the requester would receive none of the frames the
                // parser builds from the device's replies.
                Parser.FramesReceived += requester.GetFrames;
                requester.ConfigurationReceived += (sender, e) => Configuration = e;
                return requester;
            }
        }

        /// <summary>
        /// The caller's script module: it sends its frames and finds them valid when the device
        /// reports the same frames, or always when Valid is set.
        /// </summary>
        private class Scriptable : ISnifferSciptableWithValidation
        {
            public bool Valid;
            /// <summary>
            /// Counts calls to SendConfigurationFrame; with Sender left null a call counts but
            /// sends nothing.
            /// </summary>
            public int Sent;
            /// <summary>
            /// Counts calls to Validate, so a test can tell which scripts the validator checked.
            /// </summary>
            public int Validated;
            public IFrameLLCSender Sender;
            public FrameLLC[] Frames = new FrameLLC[0];
            public bool Script { get; set; }
            public byte ScriptNumber { get; set; }
            public bool IsEnabled { get; set; }
            /// <summary>
            /// The setter drops its value.
            /// </summary>
            public byte MaxScriptNumber { set { } }
            public void SendConfigurationFrame() { Sent++; Sender?.Send(Frames); }
            public bool Validate(IEnumerable<FrameLLC> frames)
            {
                Validated++;
                // Valid returns true before any comparison. Otherwise the bytes of all frames are
                // joined and compared, so the way they are split into frames does not matter.
                return Valid || frames.SelectMany(x => x.DataToBeSent).SequenceEqual(Frames.SelectMany(x => x.DataToBeSent));
            }
        }

        [Fact]
        public void DevicesScriptsAreReadBackReconciledAndReset()
        {
            using (var link = new ScriptLink("COM61", SnifferDeviceTypes.SOLROVEL965))
            {
                var requester = link.Requester(2000);
                var header = new byte[] { 0x23, 0x01 };
                var scriptables = new[] {
                    new FrameLLC[] { new FrameIntervalScriptConfiguration(0, true, true, 250), new FrameCanData(new byte[] { 0x11 }, header) },
                    new FrameLLC[] { new FrameIntervalScriptConfiguration(1, true, false, 100), new FrameCanData(new byte[] { 0x22 }, header) },
                    new FrameLLC[] { new FrameResponseScriptConfiguration(2, true, true, true, false, false, true), new FrameCanData(new byte[] { 0x33 }, header) } }
                    .Select((frames, n) => new Scriptable { ScriptNumber = (byte)n, Sender = link.Sender, Frames = frames }).ToArray();
                // Before the download only script 0's frames are sent as they are. Script 2's
                // setting goes out with a data frame of 0x44 instead of 0x33, and script 1 is not
                // sent at all.
                link.Sender.Send(scriptables[0].Frames);
                link.Sender.Send(new[] { scriptables[2].Frames[0], new FrameCanData(new byte[] { 0x44 }, header) });

                Assert.True(requester.Send());
                var lists = link.Configuration.FrameList;
                // Script 1 comes back as a lone setting, with no data frame.
                Assert.Equal(new[] { 2, 1, 2 }, lists.Select(x => x.Count));
                Assert.Equal(new byte[] { 0, 1, 2 }, lists.Select(x => ((FrameScriptConfiguration)x[0]).ScriptNumber));
                Assert.Equal(250u, Assert.IsType<FrameIntervalScriptConfiguration>(lists[0][0]).Interval);
                Assert.False(((FrameScriptConfiguration)lists[1][0]).ScriptSetting);
                Assert.True(Assert.IsType<FrameResponseScriptConfiguration>(lists[2][0]).DataMask);
                Assert.Equal(new byte[] { 0x44 }, Assert.IsType<FrameCanData>(lists[2][1]).Data);
                Assert.True(((FrameCanData)lists[0][1]).ConfigurationResponse);

                new SnifferScriptConsistencyValidator(link.Sender).Validate(lists, scriptables);
                // Script 0 matches and is left alone. Script 1 lacks its data frame and script 2
                // carries 0x44, so both are resent once.
                Assert.Equal(new[] { 0, 1, 1 }, scriptables.Select(x => x.Sent));
                Assert.True(requester.Send());
                new SnifferScriptConsistencyValidator(link.Sender).Validate(link.Configuration.FrameList, scriptables);
                Assert.Equal(new[] { 0, 1, 1 }, scriptables.Select(x => x.Sent));
                // After the resends the second download matches everywhere: Sent stays 0, 1, 1,
                // and each script is validated once per round, two in all.
                Assert.Equal(new[] { 2, 2, 2 }, scriptables.Select(x => x.Validated));

                requester.Reset();
                Assert.True(requester.Send());
                // After Reset each script is expected to come back as a lone interval setting with
                // ScriptSetting false.
                Assert.Equal(new byte[] { 0, 1, 2 }, link.Configuration.FrameList.Select(x => Assert.IsType<FrameIntervalScriptConfiguration>(Assert.Single(x)).ScriptNumber));
                Assert.All(link.Configuration.FrameList, x => Assert.False(((FrameScriptConfiguration)x[0]).ScriptSetting));
                // The six latest frames sent are expected to be, for scripts 0 to 2, one built
                // with empty data and two false flags, then one built from the command type and
                // number alone.
                Assert.Equal(Enumerable.Range(0, 3).Select(n => new FrameScriptConfiguration(new byte[0], CommandTypes.IntervalSending, (byte)n, false, false).DataToBeSent)
                    .Concat(Enumerable.Range(0, 3).Select(n => new FrameScriptConfiguration(CommandTypes.IntervalSending, (byte)n).DataToBeSent)), link.Received.Skip(link.Received.Count - 6));
            }
        }

        [Fact]
        public async Task SettingsAreGroupedWithTheirResponseAndSilenceEndsTheDownload()
        {
            using (var link = new ScriptLink("COM62", SnifferDeviceTypes.None))
            {
                var requester = link.Requester(300);

                // Send blocks until the download ends, so it runs on a task while the test answers
                // on the device side. The request is awaited first, as Received.Count becoming 1.
                var download = Task.Run(() => requester.Send());
                Assert.True(Wait.Until(() => link.Received.Count == 1));
                link.Sniffer.Write(Bytes.WithCheckSum(0x63, 0x02, 0x10, 0x01, 0x77, 0x66));
                link.Sniffer.Write(Bytes.WithCheckSum(0x63, 0x44, 0x01, 0x03, 0xE8, 0x03, 0x00, 0x00));
                System.Threading.Thread.Sleep(50);
                // The 50 ms pause splits the setting from the later data frame. The frame written
                // first is expected to appear nowhere in the result.
                link.Sniffer.Write(Bytes.WithCheckSum(0x63, 0x02, 0x23, 0x01, 0x55, 0x44));

                // No further frames arrive, so the download ends without success, yet the single
                // group of setting and data frame gathered so far is still reported. By then the
                // model is expected to have sent exactly two frames.
                Assert.False(await download);
                Assert.False(link.Configuration.Success);
                var group = Assert.Single(link.Configuration.FrameList);
                Assert.Equal(1000u, Assert.IsType<FrameIntervalScriptConfiguration>(group[0]).Interval);
                Assert.Equal(new byte[] { 0x55, 0x44 }, Assert.IsType<FrameCanData>(group[1]).Data);
                Assert.Equal(2, group.Count);
                Assert.Equal(2, link.Received.Count);
            }
        }

        [Fact]
        public void ValidatorReconcilesTheDevicesScriptsWithTheCallers()
        {
            using (var link = new ScriptLink("COM63", SnifferDeviceTypes.None))
            {
                var reported = new List<List<FrameLLC>> {
                    new List<FrameLLC> { new FrameIntervalScriptConfiguration(0, true, true, 100) },
                    new List<FrameLLC> { new FrameIntervalScriptConfiguration(1, false, true, 0) },
                    new List<FrameLLC> { new FrameIntervalScriptConfiguration(2, true, false, 50) },
                    new List<FrameLLC> { new FrameIntervalScriptConfiguration(3, false, false, 0) },
                    new List<FrameLLC>(), null };
                // Script 0 and script 5 pass any validation. Script 2 has no frames of its own, so
                // it matches only a device list with no bytes.
                var scriptables = new[] { new Scriptable { ScriptNumber = 0, Valid = true }, new Scriptable { ScriptNumber = 2 }, new Scriptable { ScriptNumber = 5, Valid = true } };

                new SnifferScriptConsistencyValidator(link.Sender).Validate(reported, scriptables);

                // Script 5's report is null, so it is resent without being validated. Script 2
                // fails against the device's setting and is resent, while script 0 passes and is
                // not.
                Assert.Equal(new[] { 1, 1, 0 }, scriptables.Select(x => x.Validated));
                Assert.Equal(new[] { 0, 1, 1 }, scriptables.Select(x => x.Sent));
                Assert.True(Wait.Until(() => link.Received.Count == 1));
                System.Threading.Thread.Sleep(50);
                // Every Scriptable has a null Sender, so the one frame on the link comes from the
                // validator itself, for script 1, which has no Scriptable. The pause lets any
                // further frame arrive before Single is checked.
                Assert.Equal(new FrameScriptConfiguration(new byte[0], CommandTypes.IntervalSending, 1, false, false).DataToBeSent, Assert.Single(link.Received));
            }
        }

        [Fact]
        public void MultiFrameMessageIsAnswered()
        {
            using (var link = new ScriptLink("COM64", SnifferDeviceTypes.None))
            {
                var manager = new MultiFrameManager(link.Sender);
                manager.MultiFrameSettings.IsEnabled = true;
                // Wired to the parser, the manager sees frames decoded from the device side.
                link.Parser.FramesReceived += manager.GetFrames;

                link.Sniffer.Write(Bytes.WithCheckSum(0x43, 0x88, 0xF1, 0x30, 0xDA, 0x98, 0x10, 0x14, 0, 0, 0, 0, 0, 0));

                Assert.True(Wait.Until(() => link.Received.Count == 1));
                // A single reply is expected: data 0x30, 0, 0 under the header shown.
                Assert.Equal(new FrameCanData(new byte[] { 0x30, 0, 0 }, new byte[] { 0xF1, 0x30, 0xDA, 0x18 }).DataToBeSent, link.Received[0]);
            }
        }

        [Fact]
        public void MultiFrameAnswerRules()
        {
            using (var link = new ScriptLink("COM65", SnifferDeviceTypes.None))
            {
                // Data is hex text, so "30 08 0a" gives the reply bytes 0x30, 0x08, 0x0A.
                var settings = new MultiFrameSettings { IsEnabled = true, MultiFrameMode = MultiFrameModes.SwitchBytes, Data = "30 08 0a" };
                var manager = new MultiFrameManager(link.Sender, settings);
                // Frames are handed straight to GetFrames with no sender, bypassing the parser.
                Action<FrameLLC> give = frame => manager.GetFrames(null, new FrameReceivedEventArgs<FrameLLC>(new[] { frame }));
                byte[] header = { 0xF1, 0x30, 0xDA, 0x18 };

                give(new FrameCanData(new byte[] { 0x10, 1, 2, 3, 4, 5, 6, 7 }, header));
                give(new FrameCanData(new byte[] { 0x10, 1, 2, 3, 4, 5, 6 }, header));
                give(new FrameCanData(new byte[] { 0x21, 1, 2, 3, 4, 5, 6, 7 }, header));
                give(new FrameCanAcknowledge(CANSpeed.KBPS500, new byte[] { 1, 2, 3, 4 }, SnifferDeviceTypes.PCICAN));
                // After this the manager must answer nothing, even to a frame like the first.
                settings.IsEnabled = false;
                give(new FrameCanData(new byte[] { 0x10, 1, 2, 3, 4, 5, 6, 7 }, header));

                Assert.True(Wait.Until(() => link.Received.Count == 1));
                System.Threading.Thread.Sleep(50);
                // Of the five frames given, only one is expected to draw a reply. Its header is
                // the received one with the first two bytes switched: F1 30 DA 18 becomes 30 F1 DA
                // 18.
                Assert.Equal(new FrameCanData(new byte[] { 0x30, 0x08, 0x0A }, new byte[] { 0x30, 0xF1, 0xDA, 0x18 }).DataToBeSent, Assert.Single(link.Received));
            }
        }

        private static string DfuFile(byte[] image, string signature = "UFD", bool crcMatches = true)
        {
            string file = Path.GetTempFileName();
            var bytes = image.ToList();
            // After the image come an eight-byte block, a three-character signature, a length byte
            // of 16 (8 + 3 + 1 + 4), and then four checksum bytes.
            bytes.AddRange(new byte[] { 0x00, 0x02, 0x11, 0xDF, 0x83, 0x04, 0x1A, 0x01 });
            bytes.AddRange(Encoding.ASCII.GetBytes(signature));
            bytes.Add(16);
            // The checksum is the bitwise complement of the CRC-32 of every byte so far, in the
            // machine's byte order. A five-byte image gives a file of 5 + 16 = 21 bytes.
            bytes.AddRange(BitConverter.GetBytes(~System.IO.Hashing.Crc32.HashToUInt32(bytes.ToArray())));
            if (!crcMatches)
                bytes[0] ^= 0x01;
            File.WriteAllBytes(file, bytes.ToArray());
            return file;
        }

        [Fact]
        public void FirmwareIsFlashedIntoTheChosenDevice()
        {
            var dfu = new DfuStandIn(new DfuStandIn.Device { DevicePath = "dfu-1", SerialNumber = "A1", Vid = 0x0483, Pid = 0xDF11 },
                new DfuStandIn.Device { DevicePath = "dfu-2", SerialNumber = "B2", Vid = 0x1234, Pid = 0x0001 });
            var manager = new BootLoaderManager(dfu, dfu);
            var percentages = new List<float>();
            // The list is locked because the handler may run on a thread other than the test's.
            manager.PropertyChanged += (sender, e) => { if (e.PropertyName == "Percentage") lock (percentages) percentages.Add(manager.Percentage); };
            byte[] image = { 1, 2, 3, 4, 5 };
            manager.FileName = DfuFile(image);

            manager.ScanDevices();
            manager.BootProgram(manager.DFUDevices.Single().DevicePath);
            // A second BootProgram is issued straight after the first, and Loading is expected to
            // be true after both.
            manager.BootProgram("dfu-1");

            Assert.Equal("A1", manager.DFUDevices.Single().SerialNumber);
            Assert.True(manager.Loading);
            Assert.True(Wait.Until(() => !manager.Loading));
            Assert.True(manager.Success);
            Assert.False(manager.LoadError);
            Assert.Equal("Done", manager.CurrentState);
            // The five-byte image is expected to report four steps, and the device is expected to
            // hold only those five bytes, without the sixteen appended after them.
            Assert.Equal(new[] { 25f, 50f, 75f, 100f }, percentages);
            Assert.Equal(image, dfu.GetImage("dfu-1"));
            File.Delete(manager.FileName);
        }

        [Fact]
        public void UnknownDevicesAndFilesEndInLoadError()
        {
            var dfu = new DfuStandIn(new DfuStandIn.Device { DevicePath = "dfu-1", Vid = 0x0483, Pid = 0xDF11 });
            var manager = new BootLoaderManager(dfu, dfu);
            string good = DfuFile(new byte[] { 1 }), bad = DfuFile(new byte[] { 1 }, "XYZ"), broken = DfuFile(new byte[] { 2 }, crcMatches: false);
            manager.FileName = good;
            manager.BootProgram("dfu-1");
            // A good load comes first, so every later error has to come from its own attempt.
            Assert.True(Wait.Until(() => !manager.Loading && manager.Success));

            // Each attempt has one fault: an unknown device path, a wrong signature, a missing
            // file, or a broken checksum.
            foreach (var attempt in new[] { new[] { good, "dfu-9" }, new[] { bad, "dfu-1" }, new[] { good + ".missing", "dfu-1" }, new[] { broken, "dfu-1" } })
            {
                manager.FileName = attempt[0];
                manager.BootProgram(attempt[1]);
                Assert.True(Wait.Until(() => !manager.Loading));
                Assert.True(manager.LoadError);
                Assert.False(manager.Success);
            }
            // dfu-1 still holds { 1 } from the good load, so none of the failing attempts wrote to
            // it; the broken file's image would have been { 3 }.
            Assert.Equal(new byte[] { 1 }, dfu.GetImage("dfu-1"));
            File.Delete(good);
            File.Delete(bad);
            File.Delete(broken);
        }

#pragma warning disable CS0612
        /// <summary>
        /// CS0612 flags the obsolete members these tests still use.
        /// </summary>
        [Fact]
        public void SettingsAreWrittenAndReadBack()
        {
            var settings = new CommunicationSettings(CANSpeed.KBPS250) { TimeStamp = true, SentReturning = true, BlueTooth = true };
            var tracker = new ConfigurationChangeTracker();
            var loaded = new CommunicationSettings();
            // The tracker watches the settings being loaded, so reading them is expected to count
            // as an unsaved change.
            loaded.PropertyChanged += tracker.OnConfigurationChanged;
            var written = Xml.Write(new CommunicationSettingsWithXml(settings).WriteXml);

            new CommunicationSettingsWithXml(loaded).ReadXml(written);

            Assert.Equal(new object[] { CANSpeed.KBPS250, true, true, true }, new object[] { loaded.CANSpeed, loaded.TimeStamp, loaded.SentReturning, loaded.BlueTooth });
            Assert.True(tracker.UnsavedChanges);
            // A save clears the mark, and the next read is expected to set it again.
            tracker.OnConfigurationSaved(this, EventArgs.Empty);
            Assert.False(tracker.UnsavedChanges);
            var document = new XmlDocument();
            document.LoadXml("<Parameters><CommunicationSettings CANSpeed=\"fast\" SentReturning=\"yes\" /></Parameters>");
            new CommunicationSettingsWithXml(loaded).ReadXml(document.DocumentElement);
            // The unreadable CANSpeed "fast" is expected to keep KBPS250, while "yes" reads as
            // true. TimeStamp and BlueTooth are missing from the node and are expected to become
            // false.
            Assert.Equal(new object[] { CANSpeed.KBPS250, false, true, false }, new object[] { loaded.CANSpeed, loaded.TimeStamp, loaded.SentReturning, loaded.BlueTooth });
            Assert.True(tracker.UnsavedChanges);
        }
#pragma warning restore CS0612

        [Fact]
        public void TextAndFirstLineAreWrittenAndReadBack()
        {
            // The middle lines are blank or only spaces, and the test expects them to be dropped.
            var saver = new TextXMlSaver("Notes") { Text = "> 10: 123\r\n   \r\n\r\n< 20: 456" };
            var written = Xml.Write(saver.WriteXml);
            var loaded = new TextXMlSaver("Notes") { Text = "before" };
            string file = Path.GetTempFileName();

            loaded.ReadXml(written);
            FirstLineStringWriter.WriteFile(file, "COM7");

            // The loaded text replaces "before", and line breaks are compared without their
            // carriage returns.
            Assert.Equal("> 10: 123\n< 20: 456", loaded.Text.Replace("\r", ""));
            Assert.True(FirstLineStringWriter.ReadFile(file, out string line));
            Assert.Equal("COM7", line);
            File.WriteAllText(file, "");
            // An empty file and a missing file both give false.
            Assert.False(FirstLineStringWriter.ReadFile(file, out line));
            Assert.False(FirstLineStringWriter.ReadFile(file + ".missing", out line));
            File.Delete(file);
        }
    }
}
