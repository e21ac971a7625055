using ReSI.SSH;
using System;

namespace ReSI.Models
{
  /// <summary>
  /// One recording of a site as the rendezvous server lists it ("list xml &lt;FBZ-ID&gt;"); the
  /// recordings browser updates the same instance in place on every refresh.
  /// </summary>
  class Recording : NotifyModel
  {
    private string _id;
    public string ID
    {
      get { return _id; }
      set { Set(ref _id, value, true); }
    }

    private string _name;
    public string Name
    {
      get { return _name; }
      set { Set(ref _name, value, true); }
    }

    /// <summary>
    /// "incomplete", "cooking" (being converted to video) or "cooked" (video available).
    /// </summary>
    private string _state;
    public string State
    {
      get { return _state; }
      set { Set(ref _state, value, true); }
    }

    private DateTime _startTime;
    public DateTime StartTime
    {
      get { return _startTime; }
      set { Set(ref _startTime, value, true); }
    }

    private DateTime _endTime;
    public DateTime EndTime
    {
      get { return _endTime; }
      set { Set(ref _endTime, value, true); }
    }

    private TimeSpan _duration;
    public TimeSpan Duration
    {
      get { return _duration; }
      set { Set(ref _duration, value, true); }
    }

    private ulong _rawSize;
    public ulong RawSize
    {
      get { return _rawSize; }
      set { Set(ref _rawSize, value, true); }
    }

    private ulong _videoSize;
    public ulong VideoSize
    {
      get { return _videoSize; }
      set { Set(ref _videoSize, value, true); }
    }

    private string _videoType;
    /// <summary>
    /// File extension of the converted video, e.g. "avi" or "webm".
    /// </summary>
    public string VideoType
    {
      get { return _videoType; }
      set { Set(ref _videoType, value, true); }
    }

    private string _wsystem;
    public string Wsystem
    {
      get { return _wsystem; }
      set { Set(ref _wsystem, value, true); }
    }

    private int _convertProgress;
    /// <summary>
    /// Conversion progress in percent.
    /// </summary>
    public int ConvertProgress
    {
      get { return _convertProgress; }
      set { Set(ref _convertProgress, value, true); }
    }

    private string _convertError;
    public string ConvertError
    {
      get { return _convertError; }
      set { Set(ref _convertError, value, true); }
    }

    private bool _isConverting;
    public bool IsConverting
    {
      get { return _isConverting; }
      set { Set(ref _isConverting, value, true); }
    }

    private bool _isDownloadable;
    public bool IsDownloadable
    {
      get { return _isDownloadable; }
      set { Set(ref _isDownloadable, value, true); }
    }

    private bool _isDownloading;
    public bool IsDownloading
    {
      get { return _isDownloading; }
      set { Set(ref _isDownloading, value, true); }
    }

    private SshDownloader _downloader;
    /// <summary>
    /// The running video or raw download. The view treats a set downloader as running and only
    /// cancels it, so it is cleared again when the download ends.
    /// </summary>
    public SshDownloader Downloader
    {
      get { return _downloader; }
      set
      {
        Set(ref _downloader, value, true);

        if (_downloader == null)
          return;

        _downloader.ProgressChanged += delegate(object sender, SshDownloader.DownloadEventArgs args)
          {
            IsDownloading = true;
          };

        _downloader.Completed += delegate(object sender, SshDownloader.DownloadEventArgs args)
          {
            IsDownloading = false;
            if (Downloader == sender)
              Downloader = null;
          };

        _downloader.ExceptionOccured += delegate(object o, SshDownloader.DownloadEventArgs args)
          {
            IsDownloading = false;
            Logging.Error(args.Exception, true);
          };
      }
    }
  }
}
