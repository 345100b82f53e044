/*
 * Finds the topmost Android view above a Xamarin.Forms view. It starts from the root of the view's
 * renderer ViewGroup and keeps following RootView until it stops changing.
 */
using Android.Views;
using NLog;
using Xamarin.Forms.Platform.Android;
using View = Xamarin.Forms.View;

[assembly: Xamarin.Forms.Dependency(typeof(obdaro.xamarin.WebRTC.ObdaroUtil))]

namespace obdaro.xamarin.WebRTC
{
	public class ObdaroUtil : IObdaroUtil
	{
		private ILogger _logger = NLog.LogManager.GetLogger("ObdaroUtil");

		public object GetRootNativeView(View view)
		{
			ViewGroup viewGroup = Platform.GetRenderer(view).ViewGroup;
			Android.Views.View nativeView = viewGroup.RootView;

			// When the loop ends, we've found the root-most native view.
			while (nativeView != null)
			{
				_logger.Debug(() => string.Format("native view is {0}", nativeView));

				Android.Views.View parent = nativeView.RootView;

				// RootView returns the view itself once there is nothing higher, so stopping when
				// nothing changes ends the walk at the top.
				if (parent == nativeView) break;

				nativeView = parent;
			}
			return nativeView;
		}
	}
}
