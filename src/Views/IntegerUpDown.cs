using System;
using System.Windows.Forms;

namespace AutoSync.Views
{
    /// <summary>
    /// A NumericUpDown that holds whole numbers only: a typed or pasted fraction is rounded, so
    /// the value read back is the value shown.
    /// </summary>
    public class IntegerUpDown : NumericUpDown
    {
        protected override void OnValueChanged(EventArgs e)
        {
            var rounded = Math.Round(this.Value, MidpointRounding.AwayFromZero);
            if (rounded != this.Value)
            {
                // Setting Value raises ValueChanged again, now with the whole number.
                this.Value = rounded;
                return;
            }
            base.OnValueChanged(e);
        }
    }
}
