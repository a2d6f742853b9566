namespace HkeyTray.Properties
{
    using System.Globalization;
    using System.Resources;

    /// <summary>
    /// The tray's pictures and sounds (Resources.resx); the OSD pictures are read by name.
    /// </summary>
    internal class Resources
    {
        private static ResourceManager resourceMan;

        private static CultureInfo resourceCulture;

        internal static ResourceManager ResourceManager
        {
            get
            {
                if (resourceMan == null)
                {
                    resourceMan = new ResourceManager("HkeyTray.Properties.Resources", typeof(Resources).Assembly);
                }
                return resourceMan;
            }
        }

        internal static System.Drawing.Icon logo_entertainment => (System.Drawing.Icon)ResourceManager.GetObject("logo_entertainment", resourceCulture);

        internal static System.Drawing.Icon logo_performance => (System.Drawing.Icon)ResourceManager.GetObject("logo_performance", resourceCulture);

        internal static System.Drawing.Icon logo_powersaving => (System.Drawing.Icon)ResourceManager.GetObject("logo_powersaving", resourceCulture);

        internal static System.Drawing.Icon logo_quiet => (System.Drawing.Icon)ResourceManager.GetObject("logo_quiet", resourceCulture);

        internal static System.IO.UnmanagedMemoryStream nosound => ResourceManager.GetStream("nosound", resourceCulture);
    }
}
