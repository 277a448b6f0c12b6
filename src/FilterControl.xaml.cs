/*
 * Keeps a date range in two date pickers and reports each accepted change to the attached email
 * list, together with the range it replaces. The default range runs from 30 days ago to the last
 * millisecond of today. The preset buttons, the Clear button and a double click all go through
 * daysClick. daysClick sets both pickers with pauseHandlers raised, so the change events in
 * between report nothing, and then reports once. oldFrom and oldTo always hold the last range
 * reported.
 */
using System.Net.Http;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Newtonsoft.Json;

namespace SylaTra
{
    public partial class FilterControl : UserControl
    {
        /// <summary>
        /// Lower bound last passed to emaillist, sent as the old value on the next report.
        /// </summary>
        DateTime? oldFrom;
        DateTime? oldTo;
        /// <summary>
        /// True only inside daysClick, while both pickers are being reassigned.
        /// </summary>
        bool pauseHandlers;

        /// <summary>
        /// Must be set before any date change is reported, because DatumChanged calls it without a
        /// check.
        /// </summary>
        public EmailListControl emaillist { get; set; }

        public FilterControl()
        {
            InitializeComponent();

            Util.InDebugMode();

            _dpFrom.DisplayDate = DateTime.Today.AddDays(-30);
            _dpTo.DisplayDate = DateTime.Today.AddDays(1).AddMilliseconds(-1);

            _dpFrom.SelectedDate = _dpFrom.DisplayDate;
            _dpTo.SelectedDate = _dpTo.DisplayDate;

            // Captured before the handlers are attached, so the initial assignments above are not
            // reported.
            oldFrom = _dpFrom.SelectedDate;
            oldTo = _dpTo.SelectedDate;
            _dpFrom.SelectedDateChanged += DatumChanged;
            _dpTo.SelectedDateChanged += DatumChanged;
        }

        void DatumChanged(object sender, SelectionChangedEventArgs e)
        {
            // A cleared or unreadable date leaves no range to report; oldFrom and oldTo stay.
            if (_dpFrom.SelectedDate == null || _dpTo.SelectedDate == null)
                return;
            long fromUnix = Util.date2Unix(_dpFrom.SelectedDate.Value);
            long toUnix = Util.date2Unix(_dpTo.SelectedDate.Value);
            // An inverted range is dropped without updating oldFrom and oldTo, so the next valid
            // change is reported against the last valid range.
            if (fromUnix > toUnix)
                return;

            if (pauseHandlers)
                return;

            emaillist.DateRangeChanged(oldFrom, _dpFrom.SelectedDate, oldTo, _dpTo.SelectedDate);
            oldFrom = _dpFrom.SelectedDate;
            oldTo = _dpTo.SelectedDate;
        }

        protected void days1_Click(object sender, RoutedEventArgs e)
        {
            daysClick(-1);
        }

        protected void days7_Click(object sender, RoutedEventArgs e)
        {
            daysClick(-7);
        }

        protected void days30_Click(object sender, RoutedEventArgs e)
        {
            daysClick(-30);
        }

        protected void ClearClick(object sender, RoutedEventArgs e)
        {
            MyDoubleClick(null, null);
        }

        /// <summary>
        /// For days -7, From becomes today minus 7 days and To becomes tomorrow minus 1 ms, which
        /// is the end of today.
        /// </summary>
        void daysClick(int days)
        {
            pauseHandlers = true;
            _dpFrom.DisplayDate = DateTime.Today.AddDays(days);
            _dpTo.DisplayDate = DateTime.Today.AddDays(1).AddMilliseconds(-1);

            _dpFrom.SelectedDate = _dpFrom.DisplayDate;
            _dpTo.SelectedDate = _dpTo.DisplayDate;
            pauseHandlers = false;
            // One report after both bounds are final; the sender and args are not read.
            DatumChanged(null, null);
        }

        /// <summary>
        /// Also wired to the whole control's double click in the XAML; ClearClick passes nulls
        /// because neither argument is used.
        /// </summary>
        protected void MyDoubleClick(object sender, MouseButtonEventArgs e)
        {
            fromTextbox.Text = toTextbox.Text = subjectTextbox.Text = bodyTextbox.Text = string.Empty;
            daysClick(-30);
        }
    }
}
