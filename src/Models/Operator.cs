using System.Collections.ObjectModel;

namespace ReSI.Models
{
    /// <summary>
    /// A role that reads the site list of a service box and starts site sessions there.
    /// </summary>
    public class Operator : Role
    {
        public Operator()
        {
            RememberedFbzList = new ObservableCollection<RememberedFbz>();
            RememberedFbzList.CollectionChanged += UpdateListEvents<RememberedFbz>;
        }

        /// <summary>
        /// The start options (record, share, full access) remembered per site.
        /// </summary>
        public ObservableCollection<RememberedFbz> RememberedFbzList { get; set; }

        public override string Type
        {
            get { return "Operator"; }
        }
    }
}
