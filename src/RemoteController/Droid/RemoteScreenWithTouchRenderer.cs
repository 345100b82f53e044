/*
 * Forwards each Down, Move and Up touch on a RemoteScreenWithTouch page to App.Instance.SendAction
 * as a semicolon-separated "Draw;<action>;x;y" command, using raw view-relative pixel coordinates,
 * then lets normal dispatch continue.
 */
using System;

using Xamarin.Forms;
using Xamarin.Forms.Platform.Android;

using Android.Views;

[assembly: ExportRenderer(typeof(RemoteController.RemoteScreenWithTouch), typeof(RemoteController.Droid.RemoteScreenWithTouchRenderer))]

namespace RemoteController.Droid
{
    public class RemoteScreenWithTouchRenderer : PageRenderer
    {
        public override bool DispatchTouchEvent(MotionEvent e)
        {
            float x = e.GetX();
            float y = e.GetY();

            switch (e.Action)
            {
                case MotionEventActions.Down:
                    App.Instance.SendAction("Draw;Down;" + x + ";" + y);
                    break;
                case MotionEventActions.Move:
                    App.Instance.SendAction("Draw;Move;" + x + ";" + y);
                    break;
                case MotionEventActions.Up:
                    App.Instance.SendAction("Draw;Up;" + x + ";" + y);
                    break;
                // Cancel, and any other action, sends nothing.
                case MotionEventActions.Cancel:
                    break;
            }

            // Calling the base keeps child views receiving the same event after it is forwarded.
            return base.DispatchTouchEvent(e);
        }
    }
}
