/*
 * A view model with a single Title property, stored through the inherited Set helper.
 */
using ReSI.Models;

namespace ReSI.ViewModels
{
    public class ToolViewModel : NotifyModel
    {
        private string _title;
        public string Title
        {
            get { return _title; }
            set
            {
                Set(ref _title, value, true, "Title");
            }
        }
    }
}
