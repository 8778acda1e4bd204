/*
 * Loads a drawable from the app's own package by resource name and returns its bytes; App writes
 * them to the static fallback image file at every start.
 */
using System.IO;
using Sollato.MultiPlatform.Droid.Services;
using Sollato.MultiPlatform.PlayerCore.Interfaces;
using Xamarin.Forms;
using Application = Android.App.Application;

[assembly: Dependency(typeof(StaticFallbackService))]

namespace Sollato.MultiPlatform.Droid.Services
{
    /// <summary>
    /// Reads the bundled static fallback image from the app's drawable resources.
    /// </summary>
    public class StaticFallbackService : IStaticFallbackService
    {
        public byte[] DrawableResourceToByteArray(string fileName)
        {
            var context = Application.Context;
            // GetIdentifier takes the bare resource name, without an extension. It gives 0 when no
            // resource matches, and OpenRawResource then throws.
            var resourceId = context.Resources.GetIdentifier(fileName, "drawable", context.PackageName);
            using (var stream = context.Resources.OpenRawResource(resourceId))
            using (var memoryStream = new MemoryStream())
            {
                stream.CopyTo(memoryStream);
                return memoryStream.ToArray();
            }
        }
    }
}
