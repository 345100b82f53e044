using System.Collections.Generic;
using System.Linq;
using Xamarin.Forms;

namespace obdaro.xamarin.shared
{
	/// <summary>
	/// Places video controls in a Xamarin.Forms AbsoluteLayout. The remote videos share the width
	/// of the layout side by side, and the local preview sits in the bottom-right quarter over
	/// them.
	/// </summary>
	public class FormsLayoutManager
	{
		private readonly AbsoluteLayout mLayout;
		private View mLocalVideoControl;
		private readonly Dictionary<string, View> mRemoteVideoControls = new Dictionary<string, View>();

		public FormsLayoutManager(AbsoluteLayout layout)
		{
			mLayout = layout;
		}

		public void SetLocalVideoControl(View localVideoControl)
		{
			UnsetLocalVideoControl();
			mLocalVideoControl = localVideoControl;
			AbsoluteLayout.SetLayoutFlags(localVideoControl, AbsoluteLayoutFlags.All);
			AbsoluteLayout.SetLayoutBounds(localVideoControl, new Rectangle(1, 1, 0.25, 0.25));
			mLayout.Children.Add(localVideoControl);
		}

		public void UnsetLocalVideoControl()
		{
			if (mLocalVideoControl != null)
			{
				mLayout.Children.Remove(mLocalVideoControl);
				mLocalVideoControl = null;
			}
		}

		/// <summary>
		/// A second control for the same peer replaces the first.
		/// </summary>
		public void AddRemoteVideoControl(string peerId, View remoteVideoControl)
		{
			RemoveRemoteVideoControl(peerId);
			mRemoteVideoControls[peerId] = remoteVideoControl;
			AbsoluteLayout.SetLayoutFlags(remoteVideoControl, AbsoluteLayoutFlags.All);
			// Inserted first, so the local preview stays drawn over the remote videos.
			mLayout.Children.Insert(0, remoteVideoControl);
			LayoutRemoteVideoControls();
		}

		public void RemoveRemoteVideoControl(string peerId)
		{
			View remoteVideoControl;
			if (mRemoteVideoControls.TryGetValue(peerId, out remoteVideoControl))
			{
				mRemoteVideoControls.Remove(peerId);
				mLayout.Children.Remove(remoteVideoControl);
				LayoutRemoteVideoControls();
			}
		}

		public object[] GetRemoteVideoControls()
		{
			return mRemoteVideoControls.Values.ToArray<object>();
		}

		public void RemoveRemoteVideoControls()
		{
			foreach (var peerId in mRemoteVideoControls.Keys.ToList())
			{
				RemoveRemoteVideoControl(peerId);
			}
		}

		/// <summary>
		/// With n remote videos each gets 1/n of the width; a proportional X of i/(n-1) puts the
		/// i-th one in its own column.
		/// </summary>
		private void LayoutRemoteVideoControls()
		{
			var controls = mRemoteVideoControls.Values.ToList();
			for (var i = 0; i < controls.Count; i++)
			{
				double x = controls.Count == 1 ? 0 : (double)i / (controls.Count - 1);
				AbsoluteLayout.SetLayoutBounds(controls[i], new Rectangle(x, 0, 1.0 / controls.Count, 1));
			}
		}
	}
}
