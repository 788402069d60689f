/*
 * Writes frames to an ICommunication connection and reports them through events. Each send raises
 * PreviewFramesSent before writing and FramesSent only after the connection accepts the bytes.
 * Silent and the connection state decide CanSend.
 */
using MPProject.CommunicationClassLibrary;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;

namespace Calmelia.CanSnifferModel
{
	public class FrameLLCSender : IFrameLLCSender, INotifyPropertyChanged
	{
		private ICommunication communication;
		private bool silent = false;
		private bool isConnected;

		public FrameLLCSender(ICommunication communication)
		{
			this.communication = communication;
			// Any property change on the connection raises CanSend and IsConnected again, so
			// bindings refresh.
			this.communication.PropertyChanged += (sender, e) =>
			{
				NotifyPropertyChange("CanSend");
				NotifyPropertyChange("IsConnected");
			};
		}

		public bool Send(FrameLLC frameLLC)
		{
			// Returns false without raising events when disconnected or silent.
			if (!CanSend)
			{
				return false;
			}
			FireEvent(PreviewFramesSent, frameLLC);
			if (communication.Send(frameLLC.DataToBeSent, (UInt32)frameLLC.DataToBeSent.Length))
			{
				FireEvent(FramesSent, frameLLC);
				return true;
			}
			return false;
		}

		public bool Send(IEnumerable<FrameLLC> frames)
		{
			// Like the single frame, a batch is refused without events when disconnected or silent.
			if (!CanSend)
			{
				return false;
			}
			FireEvent(PreviewFramesSent, frames);
			// The DataToBeSent of all frames is joined into one buffer and written with a single
			// call, so FramesSent reports the whole batch or nothing.
			List<byte> byteList = new List<byte>();
			foreach (var item in frames)
			{
				byteList.AddRange(item.DataToBeSent);
			}
			byte[] byteArray = byteList.ToArray();

			if (communication.Send(byteArray, (UInt32)byteArray.Length))
			{
				FireEvent(FramesSent, frames);
				return true;
			}
			return false;
		}

		/// <summary>
		/// Wraps one frame in a one-element batch so both overloads raise the same event type.
		/// </summary>
		protected void FireEvent(FrameReceivedEventHandler<FrameLLC> handler, FrameLLC frame)
		{
			if (handler != null)
			{
				handler(this, new FrameReceivedEventArgs<FrameLLC>(new[] { frame }));
			}
		}

		protected void FireEvent(FrameReceivedEventHandler<FrameLLC> handler, IEnumerable<FrameLLC> frames)
		{
			if (handler != null)
			{
				handler(this, new FrameReceivedEventArgs<FrameLLC>(frames));
			}
		}

		public event FrameReceivedEventHandler<FrameLLC> PreviewFramesSent = delegate { };

		public event FrameReceivedEventHandler<FrameLLC> FramesSent = delegate { };

		public bool CanSend
		{
			get { return communication.IsConnected && !silent; }
		}

		public bool IsConnected
		{
			get { return communication.IsConnected; }
		}

		public bool Silent
		{
			get
			{
				return silent;
			}
			set
			{
				silent = value;
				NotifyPropertyChange("Silent");
				// CanSend depends on Silent, so both changes are announced.
				NotifyPropertyChange("CanSend");
			}
		}

		public event PropertyChangedEventHandler PropertyChanged;
		protected void NotifyPropertyChange(string propertyName)
		{
			if (PropertyChanged != null)
				PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
		}
	}
}
