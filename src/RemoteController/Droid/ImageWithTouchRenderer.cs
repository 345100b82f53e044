/*
 * Android renderer that lets the user draw freehand strokes over an ImageWithTouch. Touch
 * positions are converted from pixels to values between 0 and 1 relative to the element's
 * DesktopScreenImageRect and collected into the current stroke. On release, the stroke is stored
 * as a LineTrack and handed to the element through SetLineTrack. OnDraw maps every stored point
 * back to pixels, so strokes follow that rectangle when it changes. Finished strokes live in
 * mLineTrackList, the stroke in progress in mLineTrack, and one shared Paint is recolored before
 * each path is drawn.
 */
using System;
using System.ComponentModel;
using System.Collections.Generic;
using System.Linq;

using Android.Graphics;
using Android.Util;
using Android.Views;

using Xamarin.Forms;
using Xamarin.Forms.Platform.Android;

using Color = Android.Graphics.Color;
using Point = Xamarin.Forms.Point;
using View = Android.Views.View;

[assembly: ExportRenderer(typeof(RemoteController.ImageWithTouch), typeof(RemoteController.Droid.ImageWithTouchRenderer))]

namespace RemoteController.Droid
{
    public class ImageWithTouchRenderer : ViewRenderer<ImageWithTouch, View>, View.IOnTouchListener
    {
        protected Color mCurrentLineColor;
        protected float mPenWidth;

        /// <summary>
        /// Completed strokes, drawn in order of completion; this class never removes entries.
        /// </summary>
        protected List<LineTrack> mLineTrackList = new List<LineTrack>();
        /// <summary>
        /// Points of the stroke being drawn, in normalized 0 to 1 coordinates.
        /// </summary>
        protected List<Point> mLineTrack = new List<Point>();
        protected Android.Graphics.Path mBorderPath;

        protected Paint mDrawPaint;

        protected override void OnElementChanged(ElementChangedEventArgs<ImageWithTouch> e)
        {
            base.OnElementChanged(e);

            // Setup runs only on first attach; SetWillNotDraw(false) is needed for OnDraw to be
            // called on this view group.
            if (e.OldElement == null)
            {
                SetWillNotDraw(false);

                mCurrentLineColor = Android.Graphics.Color.Black;
                mPenWidth = 5;
                // Makes the whole overlay half transparent, and the background color has zero
                // alpha, so the image underneath stays visible.
                Alpha = 0.5f;
                SetBackgroundColor(Android.Graphics.Color.ParseColor("#00ffffff"));

                mDrawPaint = new Paint
                {
                    Color = mCurrentLineColor,
                    AntiAlias = true,
                    StrokeWidth = mPenWidth
                };
                mDrawPaint.SetStyle(Paint.Style.Stroke);
                mDrawPaint.StrokeJoin = Paint.Join.Round;
                mDrawPaint.StrokeCap = Paint.Cap.Round;
            }
        }

        protected override void OnElementPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            base.OnElementPropertyChanged(sender, e);

            if (e.PropertyName == ImageWithTouch.CurrentLineColorProperty.PropertyName)
            {
                // Only affects strokes started after this; finished LineTracks keep their own
                // copied color.
                mCurrentLineColor = Element.CurrentLineColor.ToAndroid();
                return;
            }

            if (e.PropertyName == ImageWithTouch.LayoutSizeProperty.PropertyName)
            {
                Invalidate();
                return;
            }
        }

        protected override void OnSizeChanged(int w, int h, int oldw, int oldh)
        {
            base.OnSizeChanged(w, h, oldw, oldh);
        }

        protected override void OnDraw(Canvas canvas)
        {
            base.OnDraw(canvas);

            if (mBorderPath != null)
            {
                mDrawPaint.Color = Android.Graphics.Color.Red;
                canvas.DrawPath(mBorderPath, mDrawPaint);
            }

            for (int i = 0; i < mLineTrackList.Count; i++)
            {
                var track = mLineTrackList[i].TrackPoints;
                mDrawPaint.Color = mLineTrackList[i].Color;

                Android.Graphics.Path path = new Android.Graphics.Path();
                for (int j = 0; j < track.Count(); j++)
                {
                    // Inverse of CorrectTrackPos: scale the 0 to 1 value by the rectangle size,
                    // add its origin, then multiply by display density to get pixels.
                    var x = track[j].X * Element.DesktopScreenImageRect.Width + Element.DesktopScreenImageRect.X;
                    var y = track[j].Y * Element.DesktopScreenImageRect.Height + Element.DesktopScreenImageRect.Y;

                    x *= Resources.DisplayMetrics.Density;
                    y *= Resources.DisplayMetrics.Density;

                    if (j == 0)
                    {
                        path.MoveTo((float)x, (float)y);
                    }
                    else
                    {
                        path.LineTo((float)x, (float)y);
                    }
                }
                canvas.DrawPath(path, mDrawPaint);
            }

            // The stroke in progress is drawn only once it has at least two points, that is, one
            // visible segment.
            if (mLineTrack.Count > 1)
            {
                mDrawPaint.Color = mCurrentLineColor;

                Android.Graphics.Path path = new Android.Graphics.Path();
                for (int i = 0; i < mLineTrack.Count; i++)
                {
                    var x = mLineTrack[i].X * Element.DesktopScreenImageRect.Width + Element.DesktopScreenImageRect.X;
                    var y = mLineTrack[i].Y * Element.DesktopScreenImageRect.Height + Element.DesktopScreenImageRect.Y;

                    x *= Resources.DisplayMetrics.Density;
                    y *= Resources.DisplayMetrics.Density;

                    if (i == 0)
                    {
                        path.MoveTo((float)x, (float)y);
                    }
                    else
                    {
                        path.LineTo((float)x, (float)y);
                    }
                }
                canvas.DrawPath(path, mDrawPaint);
            }
        }

        protected Point CorrectTrackPos(Point pos)
        {
            // Converts pixels to density-independent units; e.g. density 2 turns touch (300, 200)
            // into (150, 100), and with a rectangle at (50, 0) sized 200x400 the result is (0.5,
            // 0.25).
            pos.X = pos.X / Resources.DisplayMetrics.Density;
            pos.Y = pos.Y / Resources.DisplayMetrics.Density;

            double x = (pos.X - Element.DesktopScreenImageRect.X) / Element.DesktopScreenImageRect.Width;
            double y = (pos.Y - Element.DesktopScreenImageRect.Y) / Element.DesktopScreenImageRect.Height;

            // Touches outside the rectangle are clamped to its edge, and values are rounded to
            // three decimals.
            x = x > 0 ? x : 0;
            x = x < 1 ? x : 1;
            y = y > 0 ? y : 0;
            y = y < 1 ? y : 1;

            return new Point(Math.Round(x, 3), Math.Round(y, 3));
        }

        public override bool OnTouchEvent(MotionEvent e)
        {
            Point pos = new Point(e.GetX(), e.GetY());

            switch (e.Action)
            {
                case MotionEventActions.Down:
                    // Down always starts a new list, discarding any points left from a stroke that
                    // never received Up.
                    mLineTrack = new List<Point>();

                    mLineTrack.Add(CorrectTrackPos(pos));
                    break;
                case MotionEventActions.Move:
                    mLineTrack.Add(CorrectTrackPos(pos));
                    break;
                case MotionEventActions.Up:
                    mLineTrack.Add(CorrectTrackPos(pos));
                    // LineTrack copies the points into an array, so clearing mLineTrack afterwards
                    // leaves the stored stroke intact.
                    mLineTrackList.Add(new LineTrack(mCurrentLineColor, mPenWidth, mLineTrack));
                    Element.SetLineTrack(mLineTrack);
                    mLineTrack.Clear();
                    break;
                default:
                    // Other actions such as Cancel are not consumed and trigger no redraw.
                    return false;
            }

            Invalidate();
            return true;
        }

        public override bool OnInterceptTouchEvent(MotionEvent evt)
        {
            // Claims every touch for this view so child views never receive it and OnTouchEvent
            // handles the gesture.
            return true;
        }

        /// <summary>
        /// Snapshot of one finished stroke: its color, pen width and normalized points, exposed
        /// only through getters.
        /// </summary>
        public class LineTrack
        {
            protected Android.Graphics.Color mColor;
            protected float mWidth;
            protected Point[] mTrackPoints;

            public Android.Graphics.Color Color
            {
                get { return mColor; }
            }

            public float PenWidth
            {
                get { return mWidth; }
            }

            public Point[] TrackPoints
            {
                get { return mTrackPoints; }
            }

            public LineTrack(Android.Graphics.Color color, float width, List<Point> track)
            {
                mColor = new Android.Graphics.Color(color.R, color.G, color.B, color.A);

                mWidth = width;

                mTrackPoints = track.ToArray();
            }
        }
    }
}
