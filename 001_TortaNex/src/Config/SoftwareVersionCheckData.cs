namespace TortaNex.Config
{
    /// <summary>
    /// An installed product's version against the minimum this program needs.
    /// </summary>
    public class SoftwareVersionCheckData
    {
        public string Product { get; set; } = "";

        public string MinimumVersion { get; set; } = "";

        public string CurrentVersion { get; set; } = "";
    }
}
