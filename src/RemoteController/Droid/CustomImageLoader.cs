/*
 * Loads a drawable resource named by a FileImageSource as a Bitmap, subsampled toward a requested
 * size. The file name is mapped to a resource ID by reflection. A first decode reads only the
 * image bounds, a power-of-two sample size is computed from them, and a second decode with the
 * same options object produces the reduced bitmap.
 */
using System;
using System.Threading.Tasks;
using System.Threading;
using Android.Graphics;
using Xamarin.Forms;

namespace RemoteController.Droid
{
	public class CustomImageLoader
	{
		public async Task<Bitmap> LoadImageAsync(ImageSource imagesource, double reqWidth, double reqHeight, CancellationToken cancelationToken = default(CancellationToken))
        {
            Bitmap resizedBitmap = null;
            // Any other kind of source, or a file source without a name, skips loading and the
            // method returns null.
            if (imagesource is FileImageSource && ((FileImageSource)imagesource).File != null)
            {
                var fileName = ((FileImageSource)imagesource).File;
                int resID = GetImageResourceID(fileName);
                BitmapFactory.Options options = await GetBitmapOptionsOfImage(resID);

                dorvoria.GLogger.Info(this, "LoadImageAsync", String.Format("option={0}", options));

                resizedBitmap = await LoadScaledDownBitmapForDisplayAsync(resID, options, reqWidth, reqHeight);
            }

            return resizedBitmap;
        }

        async Task<BitmapFactory.Options> GetBitmapOptionsOfImage(int resID)
        {
            // With InJustDecodeBounds set, the decode fills OutWidth and OutHeight without
            // allocating pixels; the later decode relies on these fields.
            BitmapFactory.Options options = new BitmapFactory.Options { InJustDecodeBounds = true };

            await BitmapFactory.DecodeResourceAsync(Forms.Context.Resources, resID, options);

            int height = options.OutHeight;
            int width = options.OutWidth;

            dorvoria.GLogger.Info(this, "GetBitmapOptionsOfImage", String.Format("orignal size=({0}, {1})", width, height));

            return options;
        }

        async Task<Bitmap> LoadScaledDownBitmapForDisplayAsync(
            int resID, 
            BitmapFactory.Options options, 
            double reqWidth, 
            double reqHeight)
        {
            options.InSampleSize = CalculateInSampleSize(options, reqWidth, reqHeight);

            dorvoria.GLogger.Info(this, "LoadScaledDownBitmapForDisplayAsync", String.Format("calculated in sample size={0}", options.InSampleSize));

            // Must be cleared, or the second decode would again return only bounds and no bitmap.
            options.InJustDecodeBounds = false;
            return await BitmapFactory.DecodeResourceAsync(Forms.Context.Resources, resID, options);
        }

        int GetImageResourceID(string fileName)
        {
            // Removes every ".png" and ".jpg" occurrence so the name matches a Resource.Drawable
            // field; a name with no such field makes GetField return null and the lookup throws.
            fileName = fileName.Replace(".png", "").Replace(".jpg", "");
            return (int)typeof (Resource.Drawable).GetField (fileName).GetValue(null);
        }

        int CalculateInSampleSize(
            BitmapFactory.Options options,
            double reqWidth, double reqHeight)
        {
            float height = options.OutHeight;
            float width = options.OutWidth;

            double scale = 1;

            if (height > reqHeight || width > reqWidth)
            {
                int halfHeight = (int)(height / 2);
                int halfWidth = (int)(width / 2);

                // Doubles the scale until both half-dimensions divided by it fit the request; e.g.
                // 2000x1000 with a 300x300 request has halves 1000x500, scale 2 gives 500x250
                // (still too wide), scale 4 gives 250x125, so 4 is returned.
                while ((halfHeight / scale) > reqHeight || (halfWidth / scale) > reqWidth)
                {
                    scale *= 2;
                }
            }

            return (int)scale;
        }
	}
}
