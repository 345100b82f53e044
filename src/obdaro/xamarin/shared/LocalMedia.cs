/*
 * Gets the device's local camera and microphone, or a screen capture of a given Android view,
 * through IceLink's UserMedia, and keeps the stream for later pause, resume and stop. Start loads
 * the native codec libraries once per instance and builds the media request. On success it stores
 * the stream and, for camera capture with a Xamarin.Forms AbsoluteLayout container, creates a
 * FormsLayoutManager that shows the local preview. Stop clears the layout manager and then the
 * stream. Pause and Resume do nothing until a stream is held.
 */
using Android.OS;
using Android.Views;
using FM.IceLink.WebRTC;
using NLog;
using System;
using System.Linq;
using System.Text;
using Layout = Xamarin.Forms.Layout;
using XF = Xamarin.Forms;

namespace obdaro.xamarin.shared
{
    internal class LocalMedia
    {
        public LocalMediaStream LocalMediaStream { get; private set; }
        public FormsLayoutManager LayoutManager { get; private set; }
        /// <summary>
        /// The default camera request is 640x480 at 15 frames per second; screen capture replaces
        /// the width and height with the caller's values.
        /// </summary>
        private int VideoWidth = 640, VideoHeight = 480, VideoFrameRate = 15;
        private Logger _logger = LogManager.GetLogger("LocalMedia");
        private bool Audio, Video, LocalScreenCapture;
        private bool _isNativeInitialized;
        /// <summary>
        /// This constructor leaves all three capture flags false, so Start asks for neither audio
        /// nor video and installs null capture providers for both.
        /// </summary>
        public LocalMedia()
        {
        }
        public LocalMedia(bool doesProvideLocalVideo = false, bool doesProvideLocalAudio = false, bool doesProvideLocalScreenCapture = false)
        {
            Video = doesProvideLocalVideo;
            Audio = doesProvideLocalAudio;
            LocalScreenCapture = doesProvideLocalScreenCapture;
        }
        /// <summary>
        /// videoContainer must be an Xamarin.Forms AbsoluteLayout for camera capture but an Android
        /// View for screen capture, and the casts below throw if the other kind is passed.
        /// localScreenWidth and localScreenHeight are used only for screen capture.
        /// </summary>
        public void Start(object videoContainer, Action successCallback = null, Action<string> errorCallback = null, int localScreenWidth = -1, int localScreenHeight = -1)
        {
            InitializeNativeLibrary();
            var mediaArgs = new GetMediaArgs(this.Audio, this.Video)
            {
                VideoWidth = VideoWidth,
                VideoHeight = VideoHeight,
                VideoFrameRate = VideoFrameRate,
                DefaultVideoPreviewScale = LayoutScale.Contain,
                DefaultVideoScale = LayoutScale.Contain
            };
            // Runs after UserMedia obtains the stream; the stream is stored first because
            // DisplayAllDeviceNames reads it.
            mediaArgs.OnSuccess = delegate (GetMediaSuccessArgs e)
            {
                this.LocalMediaStream = e.LocalStream;
                DisplayAllDeviceNames();
                // Screen capture gets no layout manager, so Stop has no controls to clear for it.
                if (videoContainer != null && !LocalScreenCapture)
                {
                    var localVideoControl = e.LocalVideoControl;
                    LayoutManager = new FormsLayoutManager((XF.AbsoluteLayout)videoContainer);
                    if (localVideoControl != null)
                    {
                        LayoutManager.SetLocalVideoControl(FormsVideoControl.Wrap(localVideoControl));
                    }
                }
                successCallback?.Invoke();
            };
            mediaArgs.OnFailure = delegate (GetMediaFailureArgs e)
            {
                string errorMessage = $"{this.GetType().Name}:Start: Could not get media. {e.Exception.Message}";
                errorCallback?.Invoke(errorMessage);
            };

            // Screen capture sets its own capture provider and size. Without a container it
            // reports an error and returns before GetMedia, so neither OnSuccess nor OnFailure
            // runs.
            if (LocalScreenCapture)
            {
                if (videoContainer != null)
                {
                    var localContainerView = (View)videoContainer;
                    mediaArgs.VideoCaptureProvider = new AndroidScreenCaptureProvider(localContainerView);
                    mediaArgs.VideoWidth = localScreenWidth;
                    mediaArgs.VideoHeight = localScreenHeight;
                    _logger.Debug(() => $"MediaArgs: Width={mediaArgs.VideoWidth}, Height={mediaArgs.VideoHeight}");
                }
                else
                {
                    errorCallback?.Invoke($"The application window is not provided. Screen sharing can't start.");
                    return;
                }
            }
            else
            {
                // A kind that was not requested gets a null capture provider in place of the
                // default device capture.
                if (!Video)
                    mediaArgs.VideoCaptureProvider = new NullVideoCaptureProvider();
                if (!Audio)
                    mediaArgs.AudioCaptureProvider = new NullAudioCaptureProvider();
            }
            // GetMedia completes asynchronously, and its outcome arrives through the OnSuccess or
            // OnFailure handlers set above.
            UserMedia.GetMedia(mediaArgs);
        }
        public void Stop(Action<string> callback)
        {
            // A layout manager exists only after Start succeeded with camera capture and a
            // container.
            if (LayoutManager != null)
            {
                //Clear local video control.
                LayoutManager.UnsetLocalVideoControl();

                //Remove remote video controls.
                object[] remoteVideoControls = LayoutManager.GetRemoteVideoControls();
                if (remoteVideoControls != null && remoteVideoControls.Count() > 0)
                    LayoutManager.RemoveRemoteVideoControls();
                LayoutManager = null;
            }

            //Stop local media stream.
            if (LocalMediaStream != null)
            {
                LocalMediaStream.Stop();
                LocalMediaStream = null;
            }
            // The callback is always invoked, with null, and must not be null.
            callback(null);
        }

        public void Pause()
        {
            this.LocalMediaStream?.PauseVideo();
            this.LocalMediaStream?.PauseAudio();
        }
        public void Resume()
        {
            this.LocalMediaStream?.ResumeVideo();
            this.LocalMediaStream?.ResumeAudio();
        }
        public void LogLocalMediaStreamDetail()
        {
            if (this.LocalMediaStream == null) return;
            var lms = this.LocalMediaStream;
            _logger.Debug(() => "Acquired local media stream: ");

            //Log video capture info.
            _logger.Debug(() => $"Video: {lms.VideoCaptureProvider.GetType().Name}, " +
                        $"{lms.VideoWidth}x{lms.VideoHeight}");
            _logger.Debug(() => $"Video Device: {JoinNonEmptyStrings(lms.VideoCaptureProvider.GetDeviceNames())}");

            //Log audio capture info.
            _logger.Debug(() => $"Audio: {lms.AudioCaptureProvider.GetType().Name}, " +
                     $"{JoinNonEmptyStrings(lms.AudioTargetPeerIds)}");
            _logger.Debug(() => $"Audio Device: {JoinNonEmptyStrings(lms.AudioCaptureProvider.GetDeviceNames())}");
        }
        /// <summary>
        /// Skips null and empty entries and joins the rest with a comma and a space; for example,
        /// {"a", "", "b"} gives "a, b", and a null array gives an empty string.
        /// </summary>
        private string JoinNonEmptyStrings(string[] strings)
        {
            if (strings == null) return string.Empty;
            var sb = new StringBuilder();
            foreach (string str in strings)
            {
                if (!string.IsNullOrEmpty(str))
                {
                    if (sb.Length == 0)
                    {
                        sb.Append(str);
                    }
                    else
                    {
                        sb.Append(", ");
                        sb.Append(str);
                    }
                }
            }
            return sb.ToString();
        }
        private void DisplayAllDeviceNames()
        {
            var allVideoDeviceNames = this.LocalMediaStream.GetVideoDeviceNames();
            for (var i = 0; i < allVideoDeviceNames.Length; i++)
            {
                _logger.Debug(() => $"Video device Index={i}, Name={allVideoDeviceNames[i]}");
            }
            var allAudioDeviceNames = this.LocalMediaStream.GetAudioDeviceNames();
            for (var i = 0; i < allAudioDeviceNames.Length; i++)
            {
                _logger.Debug(() => $"Audio device Index={i}, Name={allAudioDeviceNames[i]}");
            }
        }

        /// <summary>
        /// The flag is per instance, so each new LocalMedia loads the libraries again on its first
        /// Start.
        /// </summary>
        private void InitializeNativeLibrary()
        {
            if (_isNativeInitialized)
            {
                return;
            }

            // The audio processing libraries load only when the CPU ABI names neither x86 nor
            // arm64, while opus and vpx load on every ABI.
            if (!(Android.OS.Build.CpuAbi.ToLower().Contains("x86") || Android.OS.Build.CpuAbi.ToLower().Contains("arm64")))
            {
                //Seems like arm64 will crash when loading audio processing library.
                Java.Lang.JavaSystem.LoadLibrary("audioprocessing");
                Java.Lang.JavaSystem.LoadLibrary("audioprocessingJNI");
            }

            Java.Lang.JavaSystem.LoadLibrary("opus");
            Java.Lang.JavaSystem.LoadLibrary("opusJNI");

            Java.Lang.JavaSystem.LoadLibrary("vpx");
            Java.Lang.JavaSystem.LoadLibrary("vpxJNI");

            _isNativeInitialized = true;
        }
        /// <summary>
        /// Gets the Android ViewGroup behind a Xamarin.Forms view from the view's platform
        /// renderer, so the view must already have a renderer.
        /// </summary>
        public static ViewGroup GetNativeView(XF.View view)
        {
            var renderer = Xamarin.Forms.Platform.Android.Platform.GetRenderer(view);
            return renderer.ViewGroup;
        }
    }
}
