// Stand-in for the device side of Xamarin.Essentials: the served package's netstandard build has no
// display, so this is a plain 1920x1080 landscape screen at density 1.
namespace Xamarin.Essentials
{
    /// <summary>
    /// Size of the screen in pixels and its density.
    /// </summary>
    public struct DisplayInfo
    {
        public DisplayInfo(double width, double height, double density)
        {
            Width = width;
            Height = height;
            Density = density;
        }

        public double Width { get; }
        public double Height { get; }
        public double Density { get; }
    }

    /// <summary>
    /// The device's main display.
    /// </summary>
    public static class DeviceDisplay
    {
        public static DisplayInfo MainDisplayInfo => new DisplayInfo(1920, 1080, 1);
    }
}
