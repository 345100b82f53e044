// Stand-in for Mono.Android's Android.Graphics and Android.Content.Res types as this app calls
// them. Canvas records each path drawn with its paint colour instead of rasterising it;
// BitmapFactory reads a drawable's size from its PNG file next to the app.
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using Android.Content.Res;
using Android.Util;

namespace Android.Content.Res
{
    public class Resources : Java.Lang.Object
    {
        public Resources(DisplayMetrics displayMetrics)
        {
            DisplayMetrics = displayMetrics;
        }

        public DisplayMetrics DisplayMetrics { get; private set; }

        /// <summary>
        /// Looks the id up in the app's generated Resource class, as aapt's table would.
        /// </summary>
        public string GetResourceEntryName(int resid)
        {
            var field = AppDomain.CurrentDomain.GetAssemblies()
                .SelectMany(a => a.GetTypes())
                .Where(t => t.DeclaringType != null && t.DeclaringType.Name == "Resource")
                .SelectMany(t => t.GetFields(BindingFlags.Public | BindingFlags.Static))
                .FirstOrDefault(f => f.IsLiteral && f.FieldType == typeof(int) && (int)f.GetValue(null) == resid);
            if (field == null)
            {
                throw new NotFoundException($"Resource ID #0x{resid:x}");
            }
            return field.Name;
        }

        public class NotFoundException : Exception
        {
            public NotFoundException(string message) : base(message)
            {
            }
        }
    }
}

namespace Android.Graphics
{
    public struct Color
    {
        public Color(int r, int g, int b, int a)
        {
            R = (byte)r;
            G = (byte)g;
            B = (byte)b;
            A = (byte)a;
        }

        public byte R { get; set; }
        public byte G { get; set; }
        public byte B { get; set; }
        public byte A { get; set; }

        public static Color Black { get { return new Color(0, 0, 0, 255); } }
        public static Color Red { get { return new Color(255, 0, 0, 255); } }

        /// <summary>
        /// Takes "#RRGGBB" or "#AARRGGBB".
        /// </summary>
        public static Color ParseColor(string colorString)
        {
            uint argb = Convert.ToUInt32(colorString.TrimStart('#'), 16);
            if (colorString.Length == 7)
            {
                argb |= 0xff000000;
            }
            return new Color((int)(argb >> 16) & 0xff, (int)(argb >> 8) & 0xff, (int)argb & 0xff, (int)(argb >> 24));
        }

        public override string ToString()
        {
            return $"#{A:x2}{R:x2}{G:x2}{B:x2}";
        }
    }

    public class Paint : Java.Lang.Object
    {
        public enum Style { Fill, Stroke, FillAndStroke }
        public enum Join { Miter, Round, Bevel }
        public enum Cap { Butt, Round, Square }

        public Color Color { get; set; }
        public bool AntiAlias { get; set; }
        public float StrokeWidth { get; set; }
        public Join StrokeJoin { get; set; }
        public Cap StrokeCap { get; set; }
        public Style PaintStyle { get; private set; }

        public void SetStyle(Style style)
        {
            PaintStyle = style;
        }
    }

    public class Path : Java.Lang.Object
    {
        public List<(float X, float Y)> Points { get; } = new List<(float X, float Y)>();

        public void MoveTo(float x, float y)
        {
            Points.Clear();
            Points.Add((x, y));
        }

        public void LineTo(float x, float y)
        {
            Points.Add((x, y));
        }
    }

    public class Canvas : Java.Lang.Object
    {
        float mX, mY;

        /// <summary>
        /// Each path drawn, in window pixels, with the colour it was drawn in.
        /// </summary>
        public List<(Color Color, List<(float X, float Y)> Points)> DrawnPaths { get; } = new List<(Color Color, List<(float X, float Y)> Points)>();

        public void Translate(float dx, float dy)
        {
            mX += dx;
            mY += dy;
        }

        public void DrawPath(Path path, Paint paint)
        {
            DrawnPaths.Add((paint.Color, path.Points.Select(p => (p.X + mX, p.Y + mY)).ToList()));
        }
    }

    public class Bitmap : Java.Lang.Object
    {
        public int Width { get; internal set; }
        public int Height { get; internal set; }
    }

    public static class BitmapFactory
    {
        public class Options : Java.Lang.Object
        {
            public bool InJustDecodeBounds { get; set; }
            public int InSampleSize { get; set; }
            public int OutWidth { get; set; }
            public int OutHeight { get; set; }

            public override string ToString()
            {
                return $"InJustDecodeBounds={InJustDecodeBounds}, InSampleSize={InSampleSize}, Out={OutWidth}x{OutHeight}";
            }
        }

        /// <summary>
        /// Reads the size of Resources/drawable/&lt;name&gt;.png next to the app. With
        /// InJustDecodeBounds only the size is filled in and no bitmap is returned; otherwise the
        /// bitmap is reduced by InSampleSize.
        /// </summary>
        public static Task<Bitmap> DecodeResourceAsync(Resources res, int id, Options opts)
        {
            return Task.Run(() =>
            {
                var path = System.IO.Path.Combine(AppContext.BaseDirectory, "Resources", "drawable", res.GetResourceEntryName(id) + ".png");
                var header = new byte[24];
                using (var file = File.OpenRead(path))
                {
                    file.ReadExactly(header, 0, header.Length);
                }
                // A PNG starts with its IHDR chunk, which holds width and height big-endian at
                // bytes 16 and 20.
                int width = BinaryPrimitives.ReadInt32BigEndian(header.AsSpan(16));
                int height = BinaryPrimitives.ReadInt32BigEndian(header.AsSpan(20));
                if (opts != null && opts.InJustDecodeBounds)
                {
                    opts.OutWidth = width;
                    opts.OutHeight = height;
                    return null;
                }
                int sampleSize = Math.Max(1, opts?.InSampleSize ?? 1);
                var bitmap = new Bitmap { Width = width / sampleSize, Height = height / sampleSize };
                if (opts != null)
                {
                    opts.OutWidth = bitmap.Width;
                    opts.OutHeight = bitmap.Height;
                }
                return bitmap;
            });
        }
    }
}
