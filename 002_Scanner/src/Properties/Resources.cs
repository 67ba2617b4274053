using System.Globalization;
using System.Resources;

namespace Scanner.Properties
{
    /// <summary>The program's texts (Resources.resx), as Localization reads them.</summary>
    internal class Resources
    {
        static ResourceManager resourceMan;

        internal static ResourceManager ResourceManager
        {
            get { return resourceMan ?? (resourceMan = new ResourceManager("Scanner.Properties.Resources", typeof(Resources).Assembly)); }
        }

        internal static CultureInfo Culture { get; set; }
    }
}
