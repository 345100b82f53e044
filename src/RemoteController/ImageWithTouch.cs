using System.Collections.Generic;
using Xamarin.Forms;

namespace RemoteController
{
    /// <summary>
    /// A transparent overlay over the desktop image on which the finger draws strokes.
    /// </summary>
    public class ImageWithTouch : View
    {
        public static readonly BindableProperty CurrentLineColorProperty =
            BindableProperty.Create(nameof(CurrentLineColor), typeof(Color), typeof(ImageWithTouch), Color.Black);

        public static readonly BindableProperty LayoutSizeProperty =
            BindableProperty.Create(nameof(LayoutSize), typeof(Size), typeof(ImageWithTouch), Size.Zero);

        /// <summary>
        /// The colour of the next stroke; strokes already drawn keep theirs.
        /// </summary>
        public Color CurrentLineColor
        {
            get { return (Color)GetValue(CurrentLineColorProperty); }
            set { SetValue(CurrentLineColorProperty, value); }
        }

        public Size LayoutSize
        {
            get { return (Size)GetValue(LayoutSizeProperty); }
            set { SetValue(LayoutSizeProperty, value); }
        }

        /// <summary>
        /// Where the desktop image lies, in Forms units. Strokes are kept as 0..1 positions of it.
        /// </summary>
        public Rectangle DesktopScreenImageRect { get; set; }

        /// <summary>
        /// The last finished stroke.
        /// </summary>
        public List<Point> LineTrack { get; private set; } = new List<Point>();

        public void SetLineTrack(List<Point> lineTrack)
        {
            // The renderer clears its list right after this call, so a copy is kept.
            LineTrack = new List<Point>(lineTrack);
        }
    }
}
