/*
 * Groups the widgets of one Auto Shooter row: its index, a name label, a value label, a value text
 * box and a track bar. The constructor sets them all once, and every one stays publicly settable.
 */
using System.Windows.Forms;

namespace TortaNex.AutoShooter
{
    /// <summary>
    /// Simple class to store an AutoShooter Item 
    /// </summary>
    public class AutoShooterItem
    {
        public int Index { get; set; }
        public Label Label { get; set; }
        public Label ValueLabel { get; set; }
        public TextBox ValueTextBox { get; set; }
        public TrackBar TrackBar { get; set; }

        public AutoShooterItem(int index, Label label, Label valueLabel, TextBox valueTextBox, TrackBar trackBar)
        {
            Index = index;
            Label = label;
            ValueLabel = valueLabel;
            ValueTextBox = valueTextBox;
            TrackBar = trackBar;
        }
    }
}
