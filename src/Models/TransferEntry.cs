/*
 * Represents one entry in a transfer listing and tracks its local download state. Assigning a
 * downloader wires its progress, completion and error events to IsDownloading and IsDownloaded, so
 * those flags follow the downloader without further calls.
 */
using ReSI.Helpers;
using ReSI.SSH;
using System;
using System.Linq;

namespace ReSI.Models
{
  class TransferEntry : NotifyModel
  {
    private string _id;
    public string ID
    {
      get { return _id; }
      set { Set(ref _id, value, true); }
    }

    private string _filename;
    public string Filename
    {
      get { return _filename; }
      set { Set(ref _filename, value, true); }
    }

    public string UseableFilename
    {
      // Keeps the text after the last '/', e.g. "logs/run/a.txt" gives "a.txt"; a name without '/'
      // is returned whole, one ending in '/' gives an empty string, and a null Filename throws.
      get { return Filename.Split('/').Last(); }
    }

    private string _state;
    public string State
    {
      get { return _state; }
      set { Set(ref _state, value, true); }
    }

    private ulong _size;
    public ulong Size
    {
      get { return _size; }
      set { Set(ref _size, value, true); }
    }

    private DateTime _date;
    public DateTime Date
    {
      get { return _date; }
      set { Set(ref _date, value, true); }
    }

    private string _operation;
    public string Operation
    {
      get { return _operation; }
      set { Set(ref _operation, value, true); }
    }

    private bool _isDownloading;
    public bool IsDownloading
    {
      get { return _isDownloading; }
      set { Set(ref _isDownloading, value, true); }
    }

    private bool _isDownloaded;
    public bool IsDownloaded
    {
      get { return _isDownloaded; }
      set { Set(ref _isDownloaded, value, true); }
    }

    private SshDownloader _downloader;
    public SshDownloader Downloader
    {
      get { return _downloader; }
      set
      {
        Set(ref _downloader, value, true);

        // A null downloader is stored but gets no handlers.
        if(_downloader == null)
          return;
        
        _downloader.ProgressChanged += delegate(object sender, SshDownloader.DownloadEventArgs args)
          {
            IsDownloading = true;
          };

        _downloader.Completed += delegate(object sender, SshDownloader.DownloadEventArgs args)
          {
            IsDownloading = false;
            IsDownloaded = true;
          };

        // On error both flags are cleared, so an entry that had finished earlier no longer shows
        // as downloaded.
        _downloader.ExceptionOccured += delegate(object o, SshDownloader.DownloadEventArgs args)
          {
            IsDownloaded = false;
            IsDownloading = false;
            Logging.Error(args.Exception, true);
          };

      }
    }
  }
}
