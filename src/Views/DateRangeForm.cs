using System;
using System.Windows.Forms;

namespace AutoSync.Views
{
    /// <summary>
    /// Picks a range of whole days. Both dates start as today and are readable without showing
    /// the form; the callers add the time of day themselves (ToDate means up to 23:59:59).
    /// </summary>
    public partial class DateRangeForm : Form
    {
        public DateTime FromDate
        {
            get { return this.fromDateTimePicker.Value.Date; }
        }

        public DateTime ToDate
        {
            get { return this.toDateTimePicker.Value.Date; }
        }

        public DateRangeForm()
        {
            InitializeComponent();
            this.fromDateTimePicker.Value = DateTime.Today;
            this.toDateTimePicker.Value = DateTime.Today;
        }
    }
}
