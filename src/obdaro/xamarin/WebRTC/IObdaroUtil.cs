using View = Xamarin.Forms.View;

namespace obdaro.xamarin.WebRTC
{
	public interface IObdaroUtil
	{
		/// <summary>
		/// Returns the root-most native view of the window that shows the given view.
		/// </summary>
		object GetRootNativeView(View view);
	}
}
