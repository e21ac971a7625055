using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Reflection;
using ReSI.CSV;
using ReSI.Models;
using ReSI.ViewModels;
using Xunit;

namespace ReSI.Tests
{
    /// <summary>
    /// Connection history as MainWindow and the history window use it: MainWindowViewModel keeps
    /// ReSI-History.csv in step with HistoryEntries, HistoryViewModel saves and removes entries.
    /// The filter is installed on WPF's default collection view, which Mono does not have, so
    /// its rules are tested through the two predicates the filter calls.
    /// </summary>
    [Collection("AppState")]
    public class HistoryTests : TempAppFolder
    {
        private static readonly DateTime Monday = new DateTime(2024, 3, 4, 9, 0, 0);

        #region Helpers

        private static HistoryEntry Entry(string who, DateTime? start, DateTime? end)
        {
            return new HistoryEntry { Who = who, Why = "Maintenance", Where = "Plant North host (SSH)", StartTime = start, EndTime = end };
        }

        private static HistoryViewModel Filtered(string filter, DateTime? from, DateTime? to)
        {
            // The backing fields, because the setters also install the filter on the WPF view.
            var viewModel = new HistoryViewModel();
            SetField(viewModel, "_filter", filter);
            SetField(viewModel, "_selectedStartDateTime", from);
            SetField(viewModel, "_selectedEndDateTime", to);
            return viewModel;
        }

        private static void SetField(HistoryViewModel viewModel, string name, object value)
        {
            typeof(HistoryViewModel).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).SetValue(viewModel, value);
        }

        private static bool Matches(HistoryViewModel viewModel, string predicate, HistoryEntry entry)
        {
            return (bool) typeof(HistoryViewModel).GetMethod(predicate, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(viewModel, new object[] { entry });
        }

        #endregion

        #region Jobs

        [Fact]
        public void Record_EntryIsInTheCsvAfterTheModelRestarts()
        {
            new MainWindowViewModel().HistoryEntries.Add(Entry("alice", Monday, Monday.AddMinutes(90)));

            var entry = Assert.Single(new MainWindowViewModel().HistoryEntries);

            Assert.Equal("alice", entry.Who);
            Assert.Equal("Maintenance", entry.Why);
            Assert.Equal("Plant North host (SSH)", entry.Where);
            Assert.Equal(Monday, entry.StartTime);
            Assert.Equal(TimeSpan.FromMinutes(90), entry.Duration);
        }

        [Fact]
        public void SaveSelected_WritesOnlyThoseEntriesToTheChosenFile()
        {
            var file = Path.Combine(Root, "export.csv");
            var viewModel = new HistoryViewModel { HistoryEntries = new ObservableCollection<HistoryEntry>() };
            viewModel.HistoryEntries.Add(Entry("alice", Monday, Monday.AddHours(1)));
            viewModel.HistoryEntries.Add(Entry("bob", Monday, null));

            viewModel.SaveSelectionToFile(file, viewModel.HistoryEntries.Skip(1).ToList());

            var lines = File.ReadAllLines(file);
            Assert.Equal(2, lines.Length);
            Assert.StartsWith("Who,", lines[0]);
            Assert.StartsWith("bob,", lines[1]);
        }

        [Fact]
        public void RemoveSelected_TheFileFollows()
        {
            var main = new MainWindowViewModel();
            var viewModel = new HistoryViewModel { HistoryEntries = main.HistoryEntries };
            main.HistoryEntries.Add(Entry("alice", Monday, Monday.AddHours(1)));
            main.HistoryEntries.Add(Entry("bob", Monday, Monday.AddHours(2)));

            viewModel.RemoveSelection(main.HistoryEntries.Take(1).ToList());
            Assert.Equal("bob", Assert.Single(HistoryCsv.ReadHistoryEntries()).Who);

            viewModel.RemoveSelection(main.HistoryEntries.ToList());
            Assert.Empty(HistoryCsv.ReadHistoryEntries());
        }

        #endregion

        #region Rules

        [Fact]
        public void Csv_EmptyHistoryKeepsItsHeader()
        {
            var file = Path.Combine(Root, "empty.csv");

            HistoryCsv.WriteHistoryEntries(new List<HistoryEntry>(), file);

            Assert.Equal(new[] { "Who,Why,Where,StartTime,EndTime,Duration" }, File.ReadAllLines(file));
        }

        [Fact]
        public void Filter_TextSearchesWhoWhyWhereAndTimes()
        {
            var entry = Entry("Alice", Monday, Monday.AddHours(1));

            Assert.True(Matches(Filtered("alice", null, null), "ContainsString", entry));
            Assert.True(Matches(Filtered("mainten", null, null), "ContainsString", entry));
            Assert.True(Matches(Filtered("ssh", null, null), "ContainsString", entry));
            Assert.True(Matches(Filtered("10:00", null, null), "ContainsString", entry));
            Assert.True(Matches(Filtered("01:00:00", null, null), "ContainsString", entry));
            Assert.False(Matches(Filtered("bob", null, null), "ContainsString", entry));
            // An entry without times, after only a date was picked
            Assert.True(Matches(Filtered(null, Monday, null), "ContainsString", Entry("alice", null, null)));
        }

        [Fact]
        public void Filter_OpenDateEnds()
        {
            var entry = Entry("alice", Monday, Monday.AddHours(1));
            var unfinished = Entry("bob", Monday, null);

            // Only a start: anything that ends after it; only an end: anything that starts before it.
            Assert.True(Matches(Filtered(null, Monday.AddMinutes(30), null), "IsBetweenDates", entry));
            Assert.False(Matches(Filtered(null, Monday.AddDays(1), null), "IsBetweenDates", entry));
            Assert.True(Matches(Filtered(null, null, Monday.AddMinutes(30)), "IsBetweenDates", entry));
            Assert.False(Matches(Filtered(null, null, Monday.AddDays(-1)), "IsBetweenDates", entry));
            // An end picked on the day of the session still shows it, whatever the hour.
            Assert.True(Matches(Filtered(null, null, Monday.Date), "IsBetweenDates", entry));
            // With both ends, an entry missing one time is placed by the other.
            Assert.True(Matches(Filtered(null, Monday.AddDays(-1), Monday.AddDays(1)), "IsBetweenDates", unfinished));
        }

        #endregion
    }
}
