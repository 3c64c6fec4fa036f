namespace PelleRio.Properties
{
    using System.Drawing;
    using System.Resources;

    /// <summary>
    /// Strongly-typed access to the images in Resources.resx.
    /// </summary>
    internal class Resources
    {
        private static ResourceManager resourceMan;

        internal static ResourceManager ResourceManager
        {
            get
            {
                if (resourceMan == null)
                {
                    resourceMan = new ResourceManager("PelleRio.Properties.Resources", typeof(Resources).Assembly);
                }
                return resourceMan;
            }
        }

        internal static Bitmap connection_off
        {
            get { return (Bitmap)ResourceManager.GetObject("connection_off"); }
        }

        internal static Bitmap connection_on
        {
            get { return (Bitmap)ResourceManager.GetObject("connection_on"); }
        }

        internal static Bitmap connection_wait
        {
            get { return (Bitmap)ResourceManager.GetObject("connection_wait"); }
        }
    }
}
