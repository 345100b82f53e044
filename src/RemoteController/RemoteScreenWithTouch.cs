using Xamarin.Forms;

namespace RemoteController
{
    /// <summary>
    /// The remote screen: the drawing overlay covers the whole page. Its renderer sends every
    /// touch on the page to the desktop.
    /// </summary>
    public class RemoteScreenWithTouch : ContentPage
    {
        readonly ImageWithTouch mImageWithTouch = new ImageWithTouch();

        public RemoteScreenWithTouch()
        {
            Content = mImageWithTouch;
        }

        protected override void OnSizeAllocated(double width, double height)
        {
            base.OnSizeAllocated(width, height);

            // The overlay lies over the desktop image, so its laid-out bounds are the image's
            // rectangle and a stroke drawn back lands under the finger.
            mImageWithTouch.LayoutSize = mImageWithTouch.Bounds.Size;
            mImageWithTouch.DesktopScreenImageRect = mImageWithTouch.Bounds;
        }
    }
}
