using System.Windows;
using System.Windows.Controls;
using ReSI.ViewModels;

namespace ReSI
{
    /// <summary>
    /// Picks the style of a docked item's LayoutItem, which gives the item its title and the
    /// ContentId the saved layout keeps, by the item's view model: the connection list, the log
    /// pane or a connection's document.
    /// </summary>
    public class DockingStyleSelector : StyleSelector
    {
        public Style ConnectionListStyle { get; set; }
        public Style LoggingStyle { get; set; }
        public Style ConnectionStyle { get; set; }

        public override Style SelectStyle(object item, DependencyObject container)
        {
            if (item is MainWindowViewModel)
                return ConnectionListStyle;
            if (item is LoggingViewModel)
                return LoggingStyle;
            return ConnectionStyle;
        }
    }
}
