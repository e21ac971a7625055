/*
 * Wraps one L2tpConnection for binding and raises change notifications through NotifyModel.Set for
 * it and for a Filter string, which this class stores but does not apply.
 */
using ReSI.L2TP;
using ReSI.Models;

namespace ReSI.ViewModels
{
    public class L2tpConnectionViewModel : NotifyModel
    {
        private L2tpConnection _l2tpConnection;
        private string _filter;

        public L2tpConnection L2tpConnection
        {
            get { return _l2tpConnection; }
            set { Set(ref _l2tpConnection, value); }
        }

        public string Filter
        {
            get { return _filter; }
            set { Set(ref _filter, value); }
        }

        public L2tpConnectionViewModel(L2tpConnection l2tpConnection)
        {
            // Create view model
            L2tpConnection = l2tpConnection;
        }
    }
}
