/*
 * Holds the connection history and filters its default WPF collection view by a text filter and an
 * optional start and end date. Setting SelectedStartDateTime, SelectedEndDateTime or Filter stores
 * the value and then installs a fresh predicate on the view, and the view re-evaluates every
 * entry. The predicate combines ContainsString, a case-insensitive substring match over the
 * entry's fields, with IsBetweenDates, a lenient range test on the entry's start and end times.
 * Saving writes to CSV through HistoryCsv, either what the view currently shows or a list the
 * caller passes in.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows.Data;
using ReSI.CSV;
using ReSI.Models;

namespace ReSI.ViewModels
{
    internal class HistoryViewModel : NotifyModel
    {
        #region Private

        /// <summary>
        /// Null or empty means no text filtering.
        /// </summary>
        private string _filter;
        /// <summary>
        /// Either bound may be null, and IsBetweenDates treats a null bound as open.
        /// </summary>
        private DateTime? _selectedEndDateTime;
        private DateTime? _selectedStartDateTime;
    
        #endregion

        #region Public
      
        /// <summary>
        /// The collection behind the default view; removing an entry here also removes its row from
        /// the view.
        /// </summary>
        public ObservableCollection<HistoryEntry> HistoryEntries { get; set; }

        public DateTime? SelectedStartDateTime
        {
            get { return _selectedStartDateTime; }
            set
            {
                Set(ref _selectedStartDateTime, value);
                // Called after Set so the predicate reads the new value; it runs even when the
                // value did not change.
                FilterView();
            }
        }

        public DateTime? SelectedEndDateTime
        {
            get { return _selectedEndDateTime; }
            set
            {
                Set(ref _selectedEndDateTime, value);
                FilterView();
            }
        }

        public string Filter
        {
            get { return _filter; }
            set
            {
                Set(ref _filter, value);
                FilterView();
            }
        }
 
        #endregion
  
        #region Methods

        #region Public

        /// <summary>
        /// Saves to file.
        /// </summary>
        /// <param name="fileName">Name of the file.</param>
        internal void SaveToFile(string fileName)
        {
            // Exports only the entries that pass the current filter, in the view's current order,
            // because it reads the default view rather than HistoryEntries.
            HistoryCsv.WriteHistoryEntries(CollectionViewSource.GetDefaultView(HistoryEntries).Cast<HistoryEntry>().ToList(), fileName);
        }

        /// <summary>
        /// Saves the selection to file.
        /// </summary>
        /// <param name="fileName">Name of the file.</param>
        /// <param name="list">The list.</param>
        internal void SaveSelectionToFile(string fileName, List<HistoryEntry> list)
        {
            // Writes the given list as it is, without applying the filter.
            HistoryCsv.WriteHistoryEntries(list, fileName);
        }

        /// <summary>
        /// Removes the selection.
        /// </summary>
        /// <param name="list">The list.</param>
        internal void RemoveSelection(List<HistoryEntry> list)
        {
            // Go over list and remove entries
            list.ForEach(entry => HistoryEntries.Remove(entry));
        }

        #endregion

        #region Private

        /// <summary>
        /// Filters the view.
        /// </summary>
        private void FilterView()
        {
            // Assigning Filter replaces the previous predicate and makes the view refresh, so each
            // setter call re-filters the whole collection.
            CollectionViewSource.GetDefaultView(HistoryEntries).Filter = e =>
                                                                         {
                                                                             try
                                                                             {
                                                                                 HistoryEntry entry = e as HistoryEntry;

                                                                                 // No history entry -> don't filter
                                                                                 if (entry == null)
                                                                                 {
                                                                                     return true;
                                                                                 }

                                                                                 // Filter everything at once
                                                                                 if (entry.StartTime == null &&
                                                                                     entry.EndTime == null)
                                                                                 {
                                                                                     // An entry with neither a start nor an end time
                                                                                     // cannot be tested against dates, so only the text
                                                                                     // filter decides; with an empty filter the entry is
                                                                                     // shown.
                                                                                     return ContainsString(entry);
                                                                                 }
                                                                                 if (!SelectedStartDateTime.HasValue &&
                                                                                     !SelectedEndDateTime.HasValue &&
                                                                                     string.IsNullOrEmpty(Filter))
                                                                                 {
                                                                                     // No criteria are set, so every entry is shown.
                                                                                     return true;
                                                                                 }
                                                                                 if ((SelectedStartDateTime.HasValue ||
                                                                                      SelectedEndDateTime.HasValue) &&
                                                                                     !string.IsNullOrEmpty(Filter))
                                                                                 {
                                                                                     // With a date bound and text both set, an entry must
                                                                                     // pass both tests; for example, Filter "adm" plus a
                                                                                     // start date shows only entries that match "adm" in
                                                                                     // some field and lie at or after that start.
                                                                                     return IsBetweenDates(entry) &&
                                                                                            ContainsString(entry);
                                                                                 }
                                                                                 if (!SelectedStartDateTime.HasValue &&
                                                                                     !SelectedEndDateTime.HasValue &&
                                                                                     !string.IsNullOrEmpty(Filter))
                                                                                 {
                                                                                     return ContainsString(entry);
                                                                                 }
                                                                                 if ((SelectedStartDateTime.HasValue ||
                                                                                      SelectedEndDateTime.HasValue) &&
                                                                                     string.IsNullOrEmpty(Filter))
                                                                                 {
                                                                                     // Only dates are set, so the date test alone
                                                                                     // decides.
                                                                                     return IsBetweenDates(entry);
                                                                                 }

                                                                                 // Default return
                                                                                 return false;
                                                                             }
                                                                             catch (Exception ex)
                                                                             { 
                                                                                 Logging.Error(ex, true); 
                                                                                 // An exception in the predicate is logged and hides
                                                                                 // that entry instead of breaking the view's refresh.
                                                                                 return false;
                                                                             }
                                                                         };
        }

        /// <summary>
        /// Determines whether [contains string] [the specified entry].
        /// </summary>
        /// <param name="entry">The entry.</param>
        /// <returns>
        ///   <c>true</c> if [contains string] [the specified entry]; otherwise, <c>false</c>.
        /// </returns>
        private bool ContainsString(HistoryEntry entry)
        {
            // No text filter: nothing is filtered out
            if (string.IsNullOrEmpty(Filter))
            {
                return true;
            }

            // Where
            if (!string.IsNullOrEmpty(entry.Where) && entry.Where.ToLower().Contains(Filter.ToLower()))
            {
                // Where, Who and Why are compared in lower case against the lower-cased filter, so
                // "Adm" matches "admin"; the first field that matches ends the search.
                return true;
            }

            // Who
            if (!string.IsNullOrEmpty(entry.Who) && entry.Who.ToLower().Contains(Filter.ToLower()))
            {
                return true;
            }

            // Why
            if (!string.IsNullOrEmpty(entry.Why) && entry.Why.ToLower().Contains(Filter.ToLower()))
            {
                return true;
            }

            // Duration
            if (entry.Duration.HasValue && entry.Duration.Value.ToString().Contains(Filter.ToLower()))
            {
                // Duration, StartTime and EndTime are compared through their ToString text, so for
                // the times the current culture's date and time format decides what a typed filter
                // can match; the Duration text is not lower-cased.
                return true;
            }

            // Start time
            if (entry.StartTime.HasValue && entry.StartTime.Value.ToString().ToLower().Contains(Filter.ToLower()))
            {
                return true;
            }

            // End time
            if (entry.EndTime.HasValue && entry.EndTime.Value.ToString().ToLower().Contains(Filter.ToLower()))
            {
                return true;
            }

            // Default return
            return false;
        }

        /// <summary>
        /// Determines whether [is between dates] [the specified entry].
        /// </summary>
        /// <param name="entry">The entry.</param>
        /// <returns>
        ///   <c>true</c> if [is between dates] [the specified entry]; otherwise, <c>false</c>.
        /// </returns>
        private bool IsBetweenDates(HistoryEntry entry)
        {
            // Wenn Starttime und Endtime da sind oder nur eines von beiden
            // Start -> immer wahr, solange Endtime nicht ueberschritten
            // End -> immer wahr solange Starttime nicht unterschritten
            // ausnahmeregelung wenn Start in der nacht und deshalb + - 12h in der nach-
            // bar zeitzone versackt. es aber trozdem so dargestellt werden soll, als wuerde
            // es dazuzaehlen.

            if (SelectedStartDateTime.HasValue && !SelectedEndDateTime.HasValue)
            {
                // Start bound only: the entry passes if its start or end is at or after the bound,
                // or if either falls on the bound's calendar day. An entry ending at 09:00
                // therefore still passes a 10:00 bound on the same day.
                if (entry.StartTime != null && entry.StartTime.Value.Ticks >= SelectedStartDateTime.Value.Ticks)
                    return true;

                if (entry.EndTime != null && entry.EndTime.Value.Ticks >= SelectedStartDateTime.Value.Ticks)
                    return true;

                if (entry.StartTime != null && entry.StartTime.Value.Date == SelectedStartDateTime.Value.Date)
                    return true;

                if (entry.EndTime != null && entry.EndTime.Value.Date == SelectedStartDateTime.Value.Date)
                    return true;
            }

            if (!SelectedStartDateTime.HasValue && SelectedEndDateTime.HasValue)
            {
                // End bound only: the mirror case, passing any entry that starts or ends at or
                // before the bound, or that touches the bound's day.
                if (entry.EndTime != null && entry.EndTime.Value.Ticks <= SelectedEndDateTime.Value.Ticks)
                    return true;

                if (entry.StartTime != null && entry.StartTime.Value.Ticks <= SelectedEndDateTime.Value.Ticks)
                    return true;

                if (entry.StartTime != null && entry.StartTime.Value.Date == SelectedEndDateTime.Value.Date)
                    return true;

                if (entry.EndTime != null && entry.EndTime.Value.Date == SelectedEndDateTime.Value.Date)
                    return true;
            }

            if (SelectedStartDateTime.HasValue && SelectedEndDateTime.HasValue)
            {
                // Both bounds: an entry with only an end time passes when that end lies inside the
                // range, inclusive at both ends.
                if (entry.StartTime == null)
                    if (entry.EndTime != null && (entry.EndTime.Value.Ticks <= SelectedEndDateTime.Value.Ticks &&
                           entry.EndTime.Value.Ticks >= SelectedStartDateTime.Value.Ticks))
                        return true;

                // In the same way, an entry with only a start time passes when its start lies
                // inside the range.
                if (entry.EndTime == null)
                    if (entry.StartTime != null && (entry.StartTime.Value.Ticks >= SelectedStartDateTime.Value.Ticks &&
                           entry.StartTime.Value.Ticks <= SelectedEndDateTime.Value.Ticks))
                        return true;

                // When both bounds are on the same day, any entry that starts or ends on that day
                // passes, whatever clock times were chosen.
                if (SelectedStartDateTime.Value.Date == SelectedEndDateTime.Value.Date)
                {
                    if ((entry.StartTime != null && entry.StartTime.Value.Date == SelectedEndDateTime.Value.Date) ||
                        (entry.EndTime != null && entry.EndTime.Value.Date == SelectedEndDateTime.Value.Date))
                        return true;
                }

                // Otherwise the entry passes if either its start or its end falls inside the
                // inclusive range.
                if (entry.StartTime != null && (entry.StartTime.Value.Ticks >= SelectedStartDateTime.Value.Ticks &&
                    entry.StartTime.Value.Ticks <= SelectedEndDateTime.Value.Ticks))
                    return true;

                if (entry.EndTime != null && (entry.EndTime.Value.Ticks >= SelectedStartDateTime.Value.Ticks &&
                    entry.EndTime.Value.Ticks <= SelectedEndDateTime.Value.Ticks))
                    return true;
            }

            // Also reached when neither bound is set, a case FilterView never sends here.
            return false;
        }
        #endregion

        #endregion
    }
}
