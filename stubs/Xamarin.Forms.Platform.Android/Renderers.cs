// Stand-in for Xamarin.Forms.Platform.Android's activity, renderers and extensions as this app
// calls them: LoadApplication builds the renderer tree of the main page through Forms' Registrar,
// lays it out at the display size and starts the app; each renderer is an Android view group whose
// bounds follow its element's.
using System;
using System.ComponentModel;
using System.Linq;
using Android.App;
using Android.OS;
using Xamarin.Forms.Internals;
using AColor = Android.Graphics.Color;
using AView = Android.Views.View;
using AViewGroup = Android.Views.ViewGroup;
using MotionEvent = Android.Views.MotionEvent;

namespace Xamarin.Forms.Platform.Android
{
    public class FormsAppCompatActivity : Activity
    {
        public static int TabLayoutResource { get; set; }
        public static int ToolbarResource { get; set; }

        protected void LoadApplication(Application application)
        {
            Application.Current = application;
            var page = application.MainPage;
            Window.DecorView.AddView(Platform.CreateRenderer(page).View);

            var metrics = Resources.DisplayMetrics;
            page.Layout(new Rectangle(0, 0, metrics.WidthPixels / metrics.Density, metrics.HeightPixels / metrics.Density));
            application.SendStart();
        }
    }

    public interface IVisualElementRenderer : IRegisterable
    {
        VisualElement Element { get; }
        AViewGroup ViewGroup { get; }
        AView View { get; }
        void SetElement(VisualElement element);
    }

    public static class Platform
    {
        static readonly BindableProperty RendererProperty = BindableProperty.CreateAttached("Renderer", typeof(IVisualElementRenderer), typeof(Platform), null);

        public static IVisualElementRenderer GetRenderer(VisualElement bindable)
        {
            return (IVisualElementRenderer)bindable.GetValue(RendererProperty);
        }

        public static void SetRenderer(VisualElement bindable, IVisualElementRenderer value)
        {
            bindable.SetValue(RendererProperty, value);
        }

        /// <summary>
        /// The renderer registered for the element's type, else a plain page or view renderer.
        /// </summary>
        public static IVisualElementRenderer CreateRenderer(VisualElement element)
        {
            var renderer = Registrar.Registered.GetHandlerForObject<IVisualElementRenderer>(element)
                ?? (element is Page ? new PageRenderer() : (IVisualElementRenderer)new DefaultRenderer());
            renderer.SetElement(element);
            return renderer;
        }
    }

    public class ElementChangedEventArgs<TElement> : EventArgs where TElement : Element
    {
        public ElementChangedEventArgs(TElement oldElement, TElement newElement)
        {
            OldElement = oldElement;
            NewElement = newElement;
        }

        public TElement OldElement { get; private set; }
        public TElement NewElement { get; private set; }
    }

    public abstract class VisualElementRenderer<TElement> : AViewGroup, IVisualElementRenderer, AView.IOnTouchListener where TElement : VisualElement
    {
        protected VisualElementRenderer() : base(Forms.Context)
        {
            SetOnTouchListener(this);
        }

        public TElement Element { get; private set; }

        VisualElement IVisualElementRenderer.Element
        {
            get { return Element; }
        }

        public AViewGroup ViewGroup
        {
            get { return this; }
        }

        public AView View
        {
            get { return this; }
        }

        /// <summary>
        /// Takes the element, and makes the renderers of its child elements (a page's content, a
        /// layout's children) its child views.
        /// </summary>
        public void SetElement(VisualElement element)
        {
            var oldElement = Element;
            if (oldElement != null)
            {
                oldElement.PropertyChanged -= OnPropertyChanged;
            }
            Element = (TElement)element;
            Platform.SetRenderer(element, this);
            element.IsPlatformEnabled = true;
            // Children are turned into renderers only here, once; the real packager also gives a
            // renderer to children added to the element later.
            foreach (var child in element.LogicalChildren.OfType<VisualElement>())
            {
                AddView(Platform.CreateRenderer(child).View);
            }
            element.PropertyChanged += OnPropertyChanged;
            OnElementChanged(new ElementChangedEventArgs<TElement>(oldElement, Element));
        }

        void OnPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == VisualElement.XProperty.PropertyName || e.PropertyName == VisualElement.YProperty.PropertyName
                || e.PropertyName == VisualElement.WidthProperty.PropertyName || e.PropertyName == VisualElement.HeightProperty.PropertyName)
            {
                // The native bounds follow the element's, in pixels.
                var density = Resources.DisplayMetrics.Density;
                var bounds = Element.Bounds;
                Layout((int)(bounds.X * density), (int)(bounds.Y * density), (int)(bounds.Right * density), (int)(bounds.Bottom * density));
            }
            OnElementPropertyChanged(sender, e);
        }

        protected virtual void OnElementChanged(ElementChangedEventArgs<TElement> e)
        {
        }

        protected virtual void OnElementPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
        }

        public virtual bool OnTouch(AView v, MotionEvent e)
        {
            return false;
        }
    }

    /// <summary>
    /// This stub has no Control or SetNativeControl, unlike the real ViewRenderer, which hosts the
    /// native control it creates.
    /// </summary>
    public abstract class ViewRenderer<TView, TNativeView> : VisualElementRenderer<TView> where TView : View where TNativeView : AView
    {
    }

    public class PageRenderer : VisualElementRenderer<Page>
    {
    }

    class DefaultRenderer : VisualElementRenderer<VisualElement>
    {
    }

    /// <summary>
    /// A Forms view that stands for a native view, as ToView makes it.
    /// </summary>
    public class NativeViewWrapper : View
    {
        public NativeViewWrapper(AView nativeView)
        {
            NativeView = nativeView;
        }

        public AView NativeView { get; private set; }
    }

    public static class Extensions
    {
        public static AColor ToAndroid(this Color self)
        {
            return new AColor((int)(self.R * 255), (int)(self.G * 255), (int)(self.B * 255), (int)(self.A * 255));
        }

        public static View ToView(this AView view)
        {
            return new NativeViewWrapper(view);
        }
    }
}
