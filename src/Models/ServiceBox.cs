using System.Collections.ObjectModel;
using ReSI.SSH;

namespace ReSI.Models
{
    /// <summary>
    /// An operator's view of one rendezvous server: its sites, as SshOperatorShell reads them
    /// from the "storage" document.
    /// </summary>
    public class ServiceBox : NotifyModel
    {
        private ApiVersion _storageApiVersion;

        public ServiceBox()
        {
            Fbzs = new ObservableCollection<FBZ>();
        }

        public ObservableCollection<FBZ> Fbzs { get; private set; }

        public ApiVersion StorageApiVersion
        {
            get { return _storageApiVersion; }
            set { Set(ref _storageApiVersion, value); }
        }
    }
}
