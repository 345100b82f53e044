/*
 * Casts a video control to an Android view and wraps it as a Xamarin.Forms View.
 */
using Xamarin.Forms;
using Xamarin.Forms.Platform.Android;

namespace obdaro.xamarin.shared
{
	public class FormsVideoControl
	{
		public static View Wrap(object videoControl)
		{
			var control = (Android.Views.View)videoControl;

			return control.ToView();
		}
	}
}
