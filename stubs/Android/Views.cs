// Stand-in for Mono.Android's Android.Views types as this app calls them: views laid out in
// pixels, touch dispatch from a view group to the child under the finger, drawing into a Canvas,
// and the window of an activity.
using System;
using System.Collections.Generic;
using Android.Content;
using Android.Content.Res;
using Android.Graphics;
using Android.Util;

namespace Android.Views
{
    public class View : Java.Lang.Object
    {
        IOnTouchListener mTouchListener;
        bool mWillNotDraw;

        public View(Context context)
        {
            Context = context;
        }

        public interface IOnTouchListener
        {
            bool OnTouch(View v, MotionEvent e);
        }

        public Context Context { get; private set; }
        public Resources Resources { get { return Context.Resources; } }
        public ViewGroup Parent { get; internal set; }
        public int Left { get; private set; }
        public int Top { get; private set; }
        public int Right { get; private set; }
        public int Bottom { get; private set; }
        public int Width { get { return Right - Left; } }
        public int Height { get { return Bottom - Top; } }
        public float Alpha { get; set; } = 1;
        public Color BackgroundColor { get; private set; }

        /// <summary>
        /// True once Invalidate asked for a redraw, until the view is drawn.
        /// </summary>
        public bool IsDirty { get; private set; }

        public View RootView
        {
            get
            {
                View view = this;
                while (view.Parent != null)
                {
                    view = view.Parent;
                }
                return view;
            }
        }

        /// <summary>
        /// Places the view in its parent, in pixels.
        /// </summary>
        public void Layout(int l, int t, int r, int b)
        {
            int oldWidth = Width, oldHeight = Height;
            bool changed = l != Left || t != Top || r != Right || b != Bottom;
            Left = l;
            Top = t;
            Right = r;
            Bottom = b;
            if (oldWidth != Width || oldHeight != Height)
            {
                OnSizeChanged(Width, Height, oldWidth, oldHeight);
            }
            OnLayout(changed, l, t, r, b);
        }

        protected virtual void OnSizeChanged(int w, int h, int oldw, int oldh)
        {
        }

        protected virtual void OnLayout(bool changed, int left, int top, int right, int bottom)
        {
        }

        public void SetWillNotDraw(bool willNotDraw)
        {
            mWillNotDraw = willNotDraw;
        }

        public void SetBackgroundColor(Color color)
        {
            BackgroundColor = color;
        }

        public void Invalidate()
        {
            // Here this only sets the flag. Android would schedule a redraw, but this stub draws
            // nothing until the host calls DeviceHost.Draw.
            IsDirty = true;
        }

        public void Draw(Canvas canvas)
        {
            // Unlike Android, this stub never paints the background colour or applies Alpha, so
            // only what OnDraw draws reaches the canvas.
            IsDirty = false;
            if (!mWillNotDraw)
            {
                OnDraw(canvas);
            }
            DispatchDraw(canvas);
        }

        protected virtual void OnDraw(Canvas canvas)
        {
        }

        protected virtual void DispatchDraw(Canvas canvas)
        {
        }

        public void SetOnTouchListener(IOnTouchListener l)
        {
            mTouchListener = l;
        }

        /// <summary>
        /// The touch listener sees the event first; if it doesn't take it, OnTouchEvent does.
        /// </summary>
        public virtual bool DispatchTouchEvent(MotionEvent e)
        {
            if (mTouchListener != null && mTouchListener.OnTouch(this, e))
            {
                return true;
            }
            return OnTouchEvent(e);
        }

        public virtual bool OnTouchEvent(MotionEvent e)
        {
            return false;
        }
    }

    public class ViewGroup : View
    {
        readonly List<View> mChildren = new List<View>();

        public ViewGroup(Context context) : base(context)
        {
            // Like Android's view groups, it draws only its children unless told otherwise.
            SetWillNotDraw(true);
        }

        public int ChildCount
        {
            get { return mChildren.Count; }
        }

        public View GetChildAt(int index)
        {
            return mChildren[index];
        }

        public void AddView(View child)
        {
            mChildren.Add(child);
            child.Parent = this;
        }

        public void RemoveView(View child)
        {
            if (mChildren.Remove(child))
            {
                child.Parent = null;
            }
        }

        public virtual bool OnInterceptTouchEvent(MotionEvent ev)
        {
            return false;
        }

        /// <summary>
        /// Unless intercepted, the event goes to the topmost child under it, in that child's
        /// coordinates; if no child takes it, the group handles it as a view.
        /// </summary>
        public override bool DispatchTouchEvent(MotionEvent e)
        {
            if (!OnInterceptTouchEvent(e))
            {
                // Each event is hit-tested on its own here. Android instead sends the Move and Up
                // that follow a Down to the child that took the Down, even outside its bounds.
                for (int i = mChildren.Count - 1; i >= 0; i--)
                {
                    var child = mChildren[i];
                    if (e.GetX() < child.Left || e.GetX() >= child.Right || e.GetY() < child.Top || e.GetY() >= child.Bottom)
                    {
                        continue;
                    }
                    e.OffsetLocation(-child.Left, -child.Top);
                    bool handled = child.DispatchTouchEvent(e);
                    e.OffsetLocation(child.Left, child.Top);
                    if (handled)
                    {
                        return true;
                    }
                }
            }
            return base.DispatchTouchEvent(e);
        }

        protected override void DispatchDraw(Canvas canvas)
        {
            foreach (var child in mChildren)
            {
                // Unlike Android, which clips children to their bounds by default, this stub does
                // not clip, so points outside a child are still recorded.
                canvas.Translate(child.Left, child.Top);
                child.Draw(canvas);
                canvas.Translate(-child.Left, -child.Top);
            }
        }
    }

    public enum MotionEventActions
    {
        Down = 0,
        Up = 1,
        Move = 2,
        Cancel = 3
    }

    public sealed class MotionEvent : Java.Lang.Object
    {
        float mX, mY;

        public MotionEventActions Action { get; private set; }

        public static MotionEvent Obtain(MotionEventActions action, float x, float y)
        {
            return new MotionEvent { Action = action, mX = x, mY = y };
        }

        public float GetX()
        {
            return mX;
        }

        public float GetY()
        {
            return mY;
        }

        public void OffsetLocation(float deltaX, float deltaY)
        {
            mX += deltaX;
            mY += deltaY;
        }
    }

    [Flags]
    public enum WindowManagerFlags
    {
        KeepScreenOn = 0x80,
        Fullscreen = 0x400
    }

    public class Window : Java.Lang.Object
    {
        public Window(Context context)
        {
            DecorView = new ViewGroup(context);
            DecorView.Layout(0, 0, context.Resources.DisplayMetrics.WidthPixels, context.Resources.DisplayMetrics.HeightPixels);
        }

        /// <summary>
        /// The root view of the window, as large as the display.
        /// </summary>
        public ViewGroup DecorView { get; private set; }

        public WindowManagerFlags Flags { get; private set; }

        public void AddFlags(WindowManagerFlags flags)
        {
            Flags |= flags;
        }
    }
}
