/*
 * Base class for the file-transfer sides of a session. An incoming binary message becomes an
 * incoming FILE SessionTicket. The subclass stores it through StoreReceivedFile and gets back a
 * tag, and that tag is passed to the caller's callback. Outgoing files are read whole and
 * synchronously through PCLStorage. Subclasses get the settable server addresses and transfer
 * constants in protected fields, plus helpers that check per-peer completion flags and format
 * session ids for logs.
 */
using System;
using System.Collections.Generic;
using System.Text;
using NLog;
using PCLStorage;
using obdaro.Protocol;

namespace obdaro.xamarin.shared
{
	public abstract class CommonObdaRo
	{
		protected string mWebSyncServerUrl;
		protected string mIceLinkServerAddress;

		protected const string ICE_LINK_RELAY_PASSWORD = "<ICE_LINK_RELAY_PASSWORD>";
		protected const int ChunkSizeToSend = 16000;
		protected const int IntervalBetweenChunks = 5;

		protected NLog.ILogger _logger;

		public string WebSyncServerUrl
		{
			set { mWebSyncServerUrl = value; }
		}

		public string IceLinkServerAddress
		{
			set { mIceLinkServerAddress = value; }
		}

		public CommonObdaRo()
		{
			// GetType() gives the runtime subclass, so log entries carry the concrete class name,
			// not CommonObdaRo.
			_logger = NLog.LogManager.GetLogger(GetType().Name);
		}

		// abstract function for UI to implement
		protected abstract string StoreReceivedFile(SessionTicket si, byte[] receivedBytes);

		protected void OnBinaryMessageReceived(string sender, string recipient, byte[] binaryData, Action<string, string> binaryMessageCallback)
		{
			// Without a callback the data is not stored at all, because this check runs before
			// StoreReceivedFile.
			if (binaryMessageCallback == null)
			{
				_logger.Error("No binaryMessageCallback do nothing");
				return;
			}

			_logger.Info(() => string.Format("Receive a file from {0}->{1}, size={2}", sender, recipient, binaryData.Length));

			// The ticket describes the receiving side, so the recipient is Local and the sender is
			// Remote. Its Id is empty.
			var si = SessionTicket.Builder().Id("")
						.Dir(SessionDirection.INCOMING)
						.Type(SessionType.FILE)
						/* reverse*/
						.Local(recipient)
						.Remote(sender)
						.FileName("abc.jpg")
						.Build();

			// The callback receives the sender together with whatever tag the subclass returned
			// for the stored bytes.
			var tag = StoreReceivedFile(si, binaryData);
			if (binaryMessageCallback != null)
			{
				binaryMessageCallback(sender, tag);
			}
		}



		protected byte[] ReadBinaryFile(string path, Action<string> errorCallback)
		{
			// Result blocks the calling thread until the task finishes. A fault in the task
			// surfaces as an AggregateException here.
			var fileTask = FileSystem.Current.GetFileFromPathAsync(path);
			// Block
			var file = fileTask.Result;
			if (file == null)
			{
				_logger.Error(() => "no file exists in " + path);
				return null;
			}
			_logger.Info(() => "File exists in " + file.Name);

			var openTask = file.OpenAsync(FileAccess.Read);

			using (var openedStream = openTask.Result)
			{
				_logger.Info(() => string.Format("{0} length is {1}", path, openedStream.Length));

				// Stream length is a long, but a byte array is sized by an int, so longer files
				// are reported through errorCallback and yield null.
				if (openedStream.Length > int.MaxValue)
				{
					errorCallback(string.Format("File size exceeds ${0}", int.MaxValue));
					return null;
				}

				// stream/buffer will auto-close after done reading, so just return the buffer
				byte[] buffer = new byte[openedStream.Length];
				int readCount = 0, read;
				// Read may return fewer bytes than asked, so the loop continues until the buffer
				// is full or Read returns 0. If the stream ends early, the unread tail stays zero
				// and the buffer is still returned at full length.
				while (readCount < buffer.Length && (read = openedStream.Read(buffer, readCount, buffer.Length - readCount)) > 0)
				{
					readCount += read;
				}

				_logger.Info(() => string.Format("reads {0} bytes", readCount));

				return buffer;
			}
		}

		// true if all completed
		protected bool VerifyFileTransferCompleteToAll(Dictionary<string, bool> fileTransferComplete)
		{
			// Verify that file transfer to all participants is complete
			bool fileTransferCompleteToAll = true;
			// An empty dictionary yields true. For example, {a: true, b: false} yields false.
			foreach (var peerName in fileTransferComplete.Keys)
			{
				if (!fileTransferComplete[peerName])
				{
					fileTransferCompleteToAll = false;
				}
			}
			return fileTransferCompleteToAll;
		}

		protected string SId(string sessionId)
		{
			return "[" + sessionId + "]";
		}

		protected string SId(SessionTicket st)
		{
			return "[" + st.Id + "]";
		}


		protected void Log(String sessionId, String message)
		{
			// The lambda defers building the string until Info logging is actually enabled. For
			// example, "abc" and "hi" give "[abc]: hi", and an empty id gives just "hi".
			_logger.Info(() => {
				var sb = new StringBuilder();
				if (!string.IsNullOrEmpty(sessionId))
				{
					sb.Append("[" + sessionId + "]: ");
				}
				sb.Append(message);
				return sb.ToString();
			});
		}
	}
}
