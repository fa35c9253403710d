namespace BrisalioControls.Properties
{
    /// <summary>Strongly typed access to Resources.resx (blank placeholder images).</summary>
    internal class Resources
    {
        private static System.Resources.ResourceManager resourceMan;

        internal static System.Resources.ResourceManager ResourceManager
        {
            get
            {
                if (resourceMan == null)
                    resourceMan = new System.Resources.ResourceManager("BrisalioControls.Properties.Resources", typeof(Resources).Assembly);
                return resourceMan;
            }
        }

        internal static System.Drawing.Bitmap open { get { return (System.Drawing.Bitmap)ResourceManager.GetObject("open"); } }

        internal static System.Drawing.Bitmap close16 { get { return (System.Drawing.Bitmap)ResourceManager.GetObject("close16"); } }
    }
}
