namespace Scanner.Properties
{
    /// <summary>The namespace of the program's texts (Resources.resx), which Localization reads by name.</summary>
    internal class Resources
    {
    }
}
