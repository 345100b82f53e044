// Stand-in for Mono.Android's Java.Lang binding: the base object of Android types and
// System.loadLibrary.
namespace Java.Lang
{
    public class Object
    {
    }

    public static class JavaSystem
    {
        /// <summary>
        /// The native libraries the app asks for (the codecs) are themselves stand-ins in this
        /// build, so there is nothing to load.
        /// </summary>
        public static void LoadLibrary(string libName)
        {
        }
    }
}
