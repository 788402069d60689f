/*
 * Downloads the device's script configurations one script number at a time. Send writes a request
 * frame for each number and blocks until the derived class's frame handler signals that the answer
 * has been queued, or until the timeout expires. The handler is subscribed to incoming frames from
 * outside and collects only while Send has downloadMode set. When the loop ends, the collected
 * frame lists are raised through ConfigurationReceived together with a success flag.
 */
using System;
using System.Linq;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading;

using MPProject.CommunicationClassLibrary;

namespace Calmelia.CanSnifferModel
{
    public class ConfigurationReceivedEventArgs : EventArgs
    {
        public List<List<FrameLLC>> FrameList { get; private set; }
        public bool Success { get; private set; }

        public ConfigurationReceivedEventArgs(IEnumerable<List<FrameLLC>> frameList, bool success)
        {
            // The outer sequence is copied, so later changes to it do not affect the event
            // argument. The inner lists are still shared.
            FrameList = frameList.ToList();
            Success = success;
        }
    }

    public abstract class SnifferScriptRequester : IFrameGetable<FrameLLC>
    {
        #region private variables

        private IFrameLLCSender frameLLCSender;

        private int maxScriptNumber;
        /// <summary>
        /// Send replaces this queue at the start of every download, so answers queued during an
        /// earlier download are dropped.
        /// </summary>
        protected ConcurrentQueue<List<FrameLLC>> frameQueue = new ConcurrentQueue<List<FrameLLC>>();
        /// <summary>
        /// Created unsignalled. The derived GetFrames sets it once per completed answer, which
        /// releases one WaitOne in Send.
        /// </summary>
        protected AutoResetEvent autoResetEvent;
        
        private object synchObject = new object();
        private int timeout;

        #endregion private variables

        #region events

        public event EventHandler<ConfigurationReceivedEventArgs> ConfigurationReceived;

        #endregion events

        #region public properties

        public CommandTypes ScriptType { get; private set; }

        #endregion public properties

        #region protected properties

        protected bool downloadMode = false;

        #endregion protected properties

        #region public medthods

        public SnifferScriptRequester(IFrameLLCSender frameLLCSender, CommandTypes scriptType, int maxScriptNumber, int timeout)
        {
            autoResetEvent = new AutoResetEvent(false);
            this.timeout = timeout;

            this.frameLLCSender = frameLLCSender;
            ScriptType = scriptType;
            this.maxScriptNumber = maxScriptNumber;
        }        

        /// <summary>
        /// Returns false at once when a download is already in progress. Otherwise it blocks for up
        /// to maxScriptNumber × timeout milliseconds: with 8 scripts and a 500 ms timeout, that is
        /// up to 4 seconds.
        /// </summary>
        public bool Send()
        {
            // Taking the lock here without waiting tells at once whether a download runs, even
            // for two callers that come together.
            if (downloadMode == false && Monitor.TryEnter(synchObject))
            {
                bool success = true;

                List<List<FrameLLC>> list;
                try
                {
                    downloadMode = true;
                    frameQueue = new ConcurrentQueue<List<FrameLLC>>();
                    // An answer that came after the last download timed out left the event set.
                    autoResetEvent.Reset();

                    // Script numbers from 0 to maxScriptNumber − 1 are requested in order and sent
                    // as bytes. The first number with no answer within the timeout ends the loop
                    // and makes the result false, but the answers gathered before it are kept.
                    for (int n = 0; n < maxScriptNumber; n++)
                    {
                        frameLLCSender.Send(new FrameScriptConfiguration(ScriptType, (byte)n));
                        if (!(success = autoResetEvent.WaitOne(timeout)))
                            break;
                    }

                    // Clearing the flag stops later incoming frames from being collected. The
                    // queue is then copied in arrival order.
                    downloadMode = false;
                    list = frameQueue.ToList();
                }
                finally
                {
                    Monitor.Exit(synchObject);
                }
                // Raised outside the lock, and raised on failure as well, carrying whatever lists
                // arrived.
                FireConfigurationReceived(list, success);

                return success;
            }

            return false;
        }

        /// <summary>
        /// Sends a configuration with empty data and both flags false for every script number,
        /// without waiting for replies.
        /// </summary>
        public void Reset()
        {
            for (int n = 0; n < maxScriptNumber; n++)
                frameLLCSender.Send(new FrameScriptConfiguration(new byte[0], ScriptType, (byte)n, false, false));
        }
       
        public abstract void GetFrames(object sender, FrameReceivedEventArgs<FrameLLC> e);

        #endregion public methods

        #region protected methods
        protected void FireConfigurationReceived(List<List<FrameLLC>> frames, bool success)
        {
            EventHandler<ConfigurationReceivedEventArgs> handler = ConfigurationReceived;
            if (handler != null)
                handler(this, new ConfigurationReceivedEventArgs(frames, success));
        }

        #endregion protected methods
    }

    public class SnifferSendingScriptRequester : SnifferScriptRequester
    {
        #region private variables

        /// <summary>
        /// Holds the last configuration frame seen until its answer completes. It is kept in a
        /// field so that a configuration and its answer can arrive in different batches.
        /// </summary>
        FrameScriptConfiguration frameIntervalScriptConfiguration = null;

        #endregion private variables

        public SnifferSendingScriptRequester(IFrameLLCSender frameLLCSender, int maxScriptNumber, int timeout)
            : base(frameLLCSender, CommandTypes.IntervalSending, maxScriptNumber, timeout)
        {
        }

        #region public methods

        /// <summary>
        /// While a download runs, groups incoming frames into one list per script. Example: a
        /// configuration with ScriptSetting true in one batch and a CAN frame marked
        /// ConfigurationResponse in the next give the list [configuration, CAN frame]. A
        /// configuration with ScriptSetting false is queued alone at once. CAN frames that arrive
        /// before any configuration, or are not marked as a response, are ignored.
        /// </summary>
        public override void GetFrames(object sender, FrameReceivedEventArgs<FrameLLC> e)
        {
            if (downloadMode)
            {
                foreach (FrameLLC frame in e.Frames)
                {
                    var received = frame as FrameCanData;

                    var configuration = frame as FrameScriptConfiguration;
                    if (configuration != null)
                        frameIntervalScriptConfiguration = configuration;

                    if (frameIntervalScriptConfiguration != null)
                    {
                        List<FrameLLC> answer;

                        if ((received != null && received.ConfigurationResponse) ||
                                (!frameIntervalScriptConfiguration.ScriptSetting))
                        {
                            answer = new List<FrameLLC>() { frameIntervalScriptConfiguration };

                            if (received != null)
                                answer.Add(received);

                            frameQueue.Enqueue(answer);

                            frameIntervalScriptConfiguration = null;
                            received = null;
                            // Signals Send that this script number has been answered. The pending
                            // configuration was cleared above so that the next group starts fresh.
                            autoResetEvent.Set();
                        }
                    }
                }
            }
        }

        #endregion public methods
    }
}
