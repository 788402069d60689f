/*
 * Waits for an expected frame within a timeout and moves the script on when the frame arrives.
 * Prepare subscribes to the frame parser while receivingStarted is false, so incoming frames are
 * only queued. Start then starts the timeout, sets receivingStarted and drains the queue on a new
 * thread. Each drain dequeues frames and tests them with Compare. The first match, guarded by the
 * lock and isFrameReceived, unhooks the timer and the parser and starts the next command. If the
 * timeout elapses first, one last drain runs, and if there is still no match the script is
 * stopped.
 */
using MPProject.CommunicationClassLibrary;
using System;
using System.Collections.Concurrent;
using System.Threading;

namespace Calmelia.CanSnifferModel
{
    public abstract class ReceiveCommand : TimeScriptCommand
    {
        public bool IsFrameReceived
        {
            get
            {
                return this.isFrameReceived;
            }
            protected set
            {
                this.isFrameReceived = value;
                this.NotifyPropertyChange("IsFrameReceived");
            }
        }

        protected bool isFrameReceived;

        protected FrameParser<FrameLLC> frameParser;

        private object synchObject = new object();

        /// <summary>
        /// Holds frames from Prepare onwards. Frames that don't match are dequeued and dropped,
        /// never put back.
        /// </summary>
        private ConcurrentQueue<FrameLLC> bufferedFrames = new ConcurrentQueue<FrameLLC>();

        private bool receivingStarted;

        public ReceiveCommand(FrameParser<FrameLLC> frameParser, ITimeManagerForCommand timeManagerForCommand, int interval, IScriptRunner scriptRunner)
            : base(timeManagerForCommand, interval, scriptRunner)
        {
            this.frameParser = frameParser;
        }

        /// <summary>
        /// Start and OnElapsed also call this with a null frame list, which only drains what is
        /// already queued.
        /// </summary>
        private void OnFramesReceived(object sender, FrameReceivedEventArgs<FrameLLC> e)
        {
            if (e.Frames != null)
            {
                foreach (var frame in e.Frames)
                {
                    this.bufferedFrames.Enqueue(frame);
                }
            }

            // Before Start, frames are only buffered, so a reply that arrives while the previous
            // command is still sending is kept rather than missed.
            if (this.receivingStarted)
            {
                FrameLLC outFrame;

                while (this.bufferedFrames.TryDequeue(out outFrame))
                {
                    if (this.Compare(outFrame))
                    {
                        lock (this.synchObject)
                        {
                            // Checking the flag under the lock lets only one thread advance the
                            // script, even when the parser thread, the drain thread and the
                            // timeout all find frames at once; after a timeout none does.
                            if (!this.isFrameReceived && this.receivingStarted)
                            {
                                this.IsFrameReceived = true;

                                this.timeManager.Elapsed -= this.OnElapsed;
                                this.timeManager.Stop();

                                this.frameParser.FramesReceived -= this.OnFramesReceived;

                                this.scriptRunner.PrepareNextCommand(this);

                                this.scriptRunner.StartNextCommand(this);

                                break;
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Here the interval is a timeout. The last drain catches frames queued just before the
        /// tick, and only when nothing matched does the command finish and stop the whole script.
        /// </summary>
        protected override void OnElapsed(object sender, EventArgs e)
        {
            this.OnFramesReceived(null, new FrameReceivedEventArgs<FrameLLC>(null));

            lock (this.synchObject)
            {
                if (!this.IsFrameReceived)
                {
                    this.receivingStarted = false;
                    this.frameParser.FramesReceived -= this.OnFramesReceived;
                    this.NotifyAction(Events.Finish);

                    scriptRunner.Stop();
                }
            }
        }

        public override void Start()
        {
            base.Start();

            this.receivingStarted = true;

            // Drains frames buffered since Prepare on a separate thread, so Start returns without
            // waiting for Compare or for the next command to start.
            Thread thr = new Thread(new ThreadStart(() =>
            {
                this.OnFramesReceived(null, new FrameReceivedEventArgs<FrameLLC>(null));
            }));
            thr.Start();
        }

        public override void Prepare()
        {
            this.receivingStarted = false;
            this.IsFrameReceived = false;
            // A fresh queue drops frames left over from an earlier run of this command.
            this.bufferedFrames = new ConcurrentQueue<FrameLLC>();

            this.frameParser.FramesReceived += this.OnFramesReceived;

            base.Prepare();
        }

        public override void Stop()
        {
            this.frameParser.FramesReceived -= this.OnFramesReceived;

            base.Stop();
        }

        public override void Pause()
        {
            this.frameParser.FramesReceived -= this.OnFramesReceived;

            base.Pause();
        }

        public override string ToString()
        {
            return "RX ";
        }

        /// <summary>
        /// Compares an argument frame with the one expected by the command.
        /// </summary>
        /// <param name="frame">A frame which is being compared.</param>
        /// <returns>True, if frames are identical.</returns>
        protected abstract bool Compare(FrameLLC frame);
    }
}
