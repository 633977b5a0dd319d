/*
 * Pairs a display label with a time span for a combo box.
 */
using System;

namespace FennoNo.SmartJobManager.Windows.Control
{
    public class TimespanComboBoxItem
    {
        public string Header { get; set; }
        public TimeSpan Time { get; set; }
    }
}
