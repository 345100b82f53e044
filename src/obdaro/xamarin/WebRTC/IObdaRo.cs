/*
 * Declares the calls and events the app uses for signalling, chat, media and conferences.
 * Properties set the server addresses and the session. Start and Stop pairs begin and end
 * signalling, local media and conferences. Results come back through callbacks or through the
 * three events. App.OnStart relies on an order: it sets both server addresses, then calls
 * StartSignalling, then sets SessionId, then calls StartDataChannelConference.
 */
using System;
using System.Collections.Generic;
using obdaro.Protocol;
using obdaro.xamarin.Messaging;
using Xamarin.Forms;

namespace obdaro.xamarin.WebRTC
{
	/// <summary>
	/// Signalling, chat, media, calls and file transfer over WebSync and IceLink.
	/// </summary>
	public interface IObdaRo
	{
		event EventHandler<string> ConferenceLinkDown;
		event EventHandler<ChatMessage> NewMessageArrived;
		event EventHandler<SessionStateChanged> SessionEnded;

		/// <summary>
		/// Write-only. App.OnStart assigns this and IceLinkServerAddress before it calls
		/// StartSignalling.
		/// </summary>
		string WebSyncServerUrl { set; }
		string IceLinkServerAddress { set; }
		/// <summary>
		/// App.OnStart sets this to the desktop's session id before StartDataChannelConference, so
		/// the conference joins that session.
		/// </summary>
		string SessionId { get; set; }
		bool IsConnected { get; }

		/// <summary>
		/// App's callback treats a null argument as a successful sign-in and logs any other value
		/// as the error text.
		/// </summary>
		void StartSignalling(Action<string> callback);
		void StopSignalling(Action<string> callback);
		void Subscribe(string username, Action<string, bool> updateusercallback, Action<string, bool> chatwindowcallback,
			Action<string, string, string, long, bool> logMessagecallback, Action<string> sessionCallback, Action<string> errcallback, Action<string, string> binaryMessageCallback);
		void SendMessage(ChatMessage sm, Action<string> successCallback, Action<string> errorCallback);
		void SendFileMessage(string recipient, string filePathName, Action successCallback, Action<string> errorCallback);
		/// <summary>
		/// App.SendAction passes action strings such as "Draw;Down;x;y" through here to the
		/// desktop.
		/// </summary>
		void Send(string message);
		void ReceiveMessage(ChatMessage chat);
		void SendSessionMessage(SessionTicket si, Action<string> successCallback, Action<string> errorCallback);

		void StartLocalMedia(object videoContainer, Action<string> callback);
		void StartLocalMedia(object videoContainer, SessionTicket sessionTicket, bool doesProvideVideo, bool doesProvideAudio, bool doesProvideLocalScreenCapture, Action successCallback, Action<string> errorCallback);
		void StopLocalMedia(Action<string> callback);
		void PauseLocalMedia();
		void ResumeLocalMedia();
		void UseNextVideoDevice();

		void StartDataChannelConference(string username, Action<string> callback);
		void StartAudioVideoConference(SessionTicket st, Action<string> callback);
		void StopConference(Action<string> callback);
		Size GetRemoteVideoSize(string remoteName);
		List<Size> GetAllRemoteVideoSize();

		/// <summary>
		/// Every callback after the ticket defaults to null, so callers may leave out the ones they
		/// don't need.
		/// </summary>
		void StartSCTPStreamConference1(SessionTicket si, Action completeCallback = null, Action<string> errorCallback = null, Action<string> duringOperationCallback = null, Action<string> fileReceivedCallback = null);
		void StartSCTPStreamConference2(SessionTicket si, Action completeCallback = null, Action<string> errorCallback = null, Action<string> duringOperationCallback = null, Action<string> fileReceivedCallback = null);
		void StartReliableDataChannelConference(SessionTicket si, Action successCallback = null, Action<string> errorCallback = null, Action<SessionTicket, int, int> duringSendingCallback = null, Action<string> fileReceivedCallback = null);
		void StartReliableDataChannelConference2(SessionTicket si, Action completeCallback = null, Action<string> errorCallback = null, Action<SessionTicket, int, int> duringOperationCallback = null, Action<string> fileReceivedCallback = null);
	}
}
