/*
 * Checks the static Logging class through its two events, and the ObjectChanged chain from a role
 * up to the main view model. The handlers are added in the constructor and removed in Dispose,
 * which also resets the log level to Info. This is needed because the events and the level are
 * process-wide and shared with the other AppState tests.
 */
using System;
using System.Collections.Generic;
using ReSI.Models;
using ReSI.ViewModels;
using Xunit;

namespace ReSI.Tests
{
    /// <summary>
    /// Logging as MainWindow and the log pane listen to it, and the change propagation that
    /// MainWindow's auto-save (viewModel.ObjectChanged) rests on.
    /// </summary>
    [Collection("AppState")]
    public class FoundationTests : TempAppFolder
    {
        private readonly List<Logging.LoggingEventArgs> _entries = new List<Logging.LoggingEventArgs>();
        private readonly List<Logging.LoggingEventArgs> _errors = new List<Logging.LoggingEventArgs>();

        public FoundationTests()
        {
            Logging.EntryAdded += OnEntry;
            Logging.ErrorOccured += OnError;
        }

        public override void Dispose()
        {
            Logging.EntryAdded -= OnEntry;
            Logging.ErrorOccured -= OnError;
            Logging.SetLogLevel("Info");
            base.Dispose();
        }

        private void OnEntry(object sender, Logging.LoggingEventArgs e)
        {
            _entries.Add(e);
        }

        private void OnError(object sender, Logging.LoggingEventArgs e)
        {
            _errors.Add(e);
        }

        [Fact]
        public void Logging_LevelFiltersEntriesAndErrorsAlsoReachErrorOccured()
        {
            // Level names match without regard to case, and at Error both Debug and Info entries
            // are dropped.
            Logging.SetLogLevel("error");
            Logging.Debug("hidden {0}", 1);
            Logging.Info("hidden");
            // The two flags show the entry in the GUI and make it blocking, and the same entry
            // object reaches both events.
            Logging.Error("shown", true, close: true);
            Assert.Single(_entries);
            Assert.Equal(LoggingSeverity.Error, _entries[0].Severity);
            Assert.True(_entries[0].ShowGui && _entries[0].IsBlocking);
            Assert.Same(_entries[0], Assert.Single(_errors));

            Logging.SetLogLevel("Debug");
            // A message without arguments is kept as it stands, braces included, rather than read
            // as a format string.
            Logging.Debug("Cleared-XML: <a x=\"{y}\"/>");
            Logging.Debug("{0} of {1}", 3, 5);
            Logging.Info("status");
            Assert.Equal(new[] { "Cleared-XML: <a x=\"{y}\"/>", "3 of 5", "status" }, new[] { _entries[1].Message, _entries[2].Message, _entries[3].Message });
            // Debug entries stay out of the GUI, while Info entries are shown.
            Assert.False(_entries[1].ShowGui);
            Assert.True(_entries[3].ShowGui);
            Assert.Single(_errors);
        }

        [Fact]
        public void ObjectChanged_ReachesTheViewModelFromItsRolesUntilTheyAreRemoved()
        {
            var viewModel = new MainWindowViewModel();
            var maintainer = new Maintainer { Name = "Alice" };
            int changes = 0;
            viewModel.ObjectChanged += (sender, args) => changes++;

            viewModel.Maintainers.Add(maintainer);
            Assert.Equal(1, changes);
            maintainer.Name = "Bob";
            Assert.Equal(2, changes);
            // Setting the same value raises no change.
            maintainer.Name = "Bob";
            Assert.Equal(2, changes);
            maintainer.Loginname = "bob";
            Assert.Equal(3, changes);

            // Removing the role raises one last change and detaches it, so later edits no longer
            // reach the view model.
            viewModel.Maintainers.Remove(maintainer);
            Assert.Equal(4, changes);
            maintainer.Name = "Carol";
            Assert.Equal(4, changes);
        }
    }
}
