/*
 * Pairs a display name with the FileExchangeLoader that carries one transfer's state and progress.
 */
namespace ReSI.Models
{
  class FileExchangeUpDownload : NotifyModel
  {
    private string _name;
    public string Name
    {
      get { return _name; }
      set { Set(ref _name, value, true); }
    }

    private FileExchangeLoader _loader;
    public FileExchangeLoader Loader
    {
      get { return _loader; }
      set { Set(ref _loader, value, true); }
    }
  }
}
