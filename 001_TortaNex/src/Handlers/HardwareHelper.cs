namespace TortaNex.Handlers
{
    // Issue D (#5) writes this class.
    public class HardwareHelper
    {
        public int SimID { get; set; }
    }
}
