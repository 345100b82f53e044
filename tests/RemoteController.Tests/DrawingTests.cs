/*
 * Drives touches through the launched activity and checks the overlay on the main page. Points are
 * kept as fractions of the desktop image rectangle and clamped to its edges. The renderer draws
 * them back as pixel paths in each stroke's colour and is marked dirty when the layout size
 * changes. CustomImageLoader decodes a drawable at a reduced size and gives null for sources that
 * carry nothing to load.
 */
using System.Linq;
using System.Threading.Tasks;
using Android;
using Android.Views;
using RemoteController.Droid;
using Xamarin.Forms;
using Xamarin.Forms.Platform.Android;
using Xunit;
using static RemoteController.Tests.Helpers;
using AColor = Android.Graphics.Color;

namespace RemoteController.Tests
{
    /// <summary>
    /// Drawing over the desktop image, and scaled drawables. The launched phone is 1080x1920 pixels at
    /// density 3, so the page and its overlay are 360x640.
    /// </summary>
    public class DrawingTests
    {
        /// <summary>
        /// The overlay is the main page's content; the casts fail if the page tree changes shape.
        /// </summary>
        static ImageWithTouch Overlay()
        {
            return (ImageWithTouch)((ContentPage)Application.Current.MainPage).Content;
        }

        [Fact]
        public void Strokes_AreKeptRelativeToTheImage_AndDrawnBackInTheirOwnColour()
        {
            var (activity, _) = LaunchApp();
            var overlay = Overlay();
            // Right after launch the image rectangle fills the whole page, so the fractions below
            // are fractions of the page.
            Assert.Equal(new Rectangle(0, 0, 360, 640), overlay.DesktopScreenImageRect);
            Assert.Equal(new Size(360, 640), overlay.LayoutSize);

            DeviceHost.Touch(activity, MotionEventActions.Down, 270, 960);
            DeviceHost.Touch(activity, MotionEventActions.Move, 540, 480);
            DeviceHost.Touch(activity, MotionEventActions.Up, 810, 1440);
            // Pixels are divided by density 3 and then by the page size: 270,960 px is 90,320 dp,
            // and 90/360 = 0.25, 320/640 = 0.5.
            Assert.Equal(new[] { new Point(0.25, 0.5), new Point(0.5, 0.25), new Point(0.75, 0.75) }, overlay.LineTrack);

            // The new colour applies to the stroke begun next; the finished stroke stays black.
            overlay.CurrentLineColor = Color.Red;
            DeviceHost.Touch(activity, MotionEventActions.Down, 0, 0);
            DeviceHost.Touch(activity, MotionEventActions.Move, 540, 960);
            var paths = DeviceHost.Draw(activity).DrawnPaths;

            Assert.Equal(2, paths.Count);
            Assert.Equal(AColor.Black, paths[0].Color);
            // Fractions go back to pixels: 0.25 × 360 × 3 = 270 and 0.5 × 640 × 3 = 960.
            Assert.Equal(new[] { (270f, 960f), (540f, 480f), (810f, 1440f) }, paths[0].Points);
            // The stroke in progress, drawn once it has two points, in the new colour.
            Assert.Equal(AColor.Red, paths[1].Color);
            Assert.Equal(new[] { (0f, 0f), (540f, 960f) }, paths[1].Points);

            var renderer = (ImageWithTouchRenderer)Platform.GetRenderer(overlay);
            // Clean after the draw; setting a new LayoutSize marks the renderer for redrawing.
            Assert.False(renderer.IsDirty);
            overlay.LayoutSize = new Size(100, 100);
            Assert.True(renderer.IsDirty);
        }

        [Fact]
        public void TouchOutsideTheImage_IsClampedToItsEdge()
        {
            var (activity, _) = LaunchApp();
            var overlay = Overlay();
            // The rectangle is in dp: it starts at 30,40 and is 100 wide and 50 high.
            overlay.DesktopScreenImageRect = new Rectangle(30, 40, 100, 50);

            DeviceHost.Touch(activity, MotionEventActions.Down, 10, 10);
            DeviceHost.Touch(activity, MotionEventActions.Move, 240, 195);
            DeviceHost.Touch(activity, MotionEventActions.Up, 900, 900);

            // 10,10 px is 3.3,3.3 dp, above and left of the rectangle, so it clamps to 0,0;
            // 240,195 px is 80,65 dp, which gives (80−30)/100 = 0.5 and (65−40)/50 = 0.5; 900,900
            // px is 300,300 dp, past the far edge, so it clamps to 1,1.
            Assert.Equal(new[] { new Point(0, 0), new Point(0.5, 0.5), new Point(1, 1) }, overlay.LineTrack);
        }

        [Fact]
        public async Task LoadImageAsync_DecodesTheDrawableWithAPowerOfTwoSampleSize()
        {
            LaunchApp();
            var loader = new CustomImageLoader();
            var icon = new FileImageSource { File = "icon.png" };

            // The icon is 72x72: no reduction when it fits, else halved until it does (36, 18).
            var full = await loader.LoadImageAsync(icon, 100, 72);
            Assert.Equal((72, 72), (full.Width, full.Height));
            var reduced = await loader.LoadImageAsync(icon, 10, 10);
            // A 10x10 request gives 18x18, a quarter of each side, which is a sample size of 4.
            Assert.Equal((18, 18), (reduced.Width, reduced.Height));

            // A file source with no file, and a stream source with no stream, both give null
            // rather than throwing.
            Assert.Null(await loader.LoadImageAsync(new FileImageSource(), 10, 10));
            Assert.Null(await loader.LoadImageAsync(new StreamImageSource(), 10, 10));
        }
    }
}
