/*
 * Runs a file transfer, either a download to a local file or an upload of a whole local file, and
 * exposes its progress, byte counts, error and status icons as bindable properties. GetFile and
 * PutFile first set Path, LocalFile and Download, which pick the file-type image and the direction
 * overlay. They then start an asynchronous WebClient call whose handlers write back into those
 * properties. Success is decided only in the ProgressPercentage setter. CreateDirectory and Delete
 * are separate one-shot synchronous requests.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using ReSI.Helpers;
using System.Windows.Media;
using System.Windows;
using System.Windows.Media.Imaging;

namespace ReSI.Models
{
  class FileExchangeLoader : NotifyModel
  {
    public delegate void UploadEventHandler(object sender, EventArgs e);
    /// <summary>
    /// Completed is raised only from the ProgressPercentage setter, and every error path below sets
    /// Exception first, so failed transfers never raise it.
    /// </summary>
    public event UploadEventHandler Completed;

    private int _progressPercentage;
    public int ProgressPercentage
    {
      get { return _progressPercentage; }
      set
      {
        Set(ref _progressPercentage, value, true);

        // This check runs on every assignment, so each write of 100 while Exception is null resets
        // the overlay and raises Completed again.
        if (_progressPercentage == 100 && Exception == null)
        {
          Overlay = Application.Current.FindResource("Ok2Icon") as BitmapImage;
          RaiseCompleted();
        }
      }
    }

    private long _done;
    public long Done
    {
      get { return _done; }
      set { Set(ref _done, value, true); }
    }

    private long _total;
    public long Total
    {
      get { return _total; }
      set { Set(ref _total, value, true); }
    }

    private Exception _exception;
    public Exception Exception
    {
      get { return _exception; }
      set
      {
        Set(ref _exception, value, true);

        // Only a non-null error changes the overlay; assigning null afterwards leaves the error
        // icon in place.
        if (value != null)
          Overlay = Application.Current.FindResource("ErrorIcon") as BitmapImage;
      }
    }

    public WebClient WebClient { get; set; }

    private string _path;
    public string Path
    {
      get { return _path; }
      set { Set(ref _path, value, true); }
    }

    private bool _download;
    public bool Download
    {
      get { return _download; }
      set
      {
        Set(ref _download, value, true);

        if (_download)
          Overlay = Application.Current.FindResource("ArrowDownOverlayIcon") as BitmapImage;
        else
          Overlay = Application.Current.FindResource("ArrowUpOverlayIcon") as BitmapImage;
      }
    }

    private string _localFile;
    public string LocalFile
    {
      get { return _localFile; }
      set
      {
        Set(ref _localFile, value, true);

        // The icon comes from the extension alone, e.g. "report.pdf" yields ".pdf", so the file
        // need not exist yet, as with a download target.
        Image = IconReader.GetIconFromExtension(System.IO.Path.GetExtension(_localFile), false);
      }
    }

    private ImageSource _image;
    public ImageSource Image
    {
      get { return _image; }
      set { Set(ref _image, value, true); }
    }

    private ImageSource _overlay;
    public ImageSource Overlay
    {
      get { return _overlay; }
      set { Set(ref _overlay, value, true); }
    }

    private string _basePath;
    public string BasePath
    {
      get { return _basePath; }
      set { Set(ref _basePath, value, true); }
    }


    public void Cancel()
    {
      // Only a client that is still running is cancelled; before any transfer or after one
      // finishes, this does nothing.
      if (WebClient != null && WebClient.IsBusy)
      {
        Logging.Debug("Cancelling: " + WebClient.BaseAddress + WebClient.QueryString);
        WebClient.CancelAsync();
        WebClient.Dispose();
      }
    }

    public void GetFile(string url, string target)
    {
      Logging.Debug(string.Format("Getting file from '{0}' to '{1}'", url, target));

      Path = url;
      LocalFile = target;
      Download = true;

      // The client is kept in WebClient so Cancel can reach the transfer started below.
      using (var wc = WebClient = new NoKeepAlivesWebClient())
        try
        {
          WebClient.DownloadProgressChanged += (sender, args) =>
            {
              // Repeated percentages are skipped, so Done and Total refresh only when the
              // percentage moves; because the stored value is capped at 99, a repeated report of
              // 100 never matches and is applied each time.
              if (ProgressPercentage == args.ProgressPercentage)
                return;

              // A report of 100 comes before the transfer has ended; only completion sets 100.
              ProgressPercentage = Math.Min(args.ProgressPercentage, 99);
              Done = args.BytesReceived;
              Total = args.TotalBytesToReceive;
            };

          WebClient.DownloadFileCompleted += (sender, args) =>
            {
              if (args.Error != null)
              {
                // Exception must be set before ProgressPercentage becomes 100 so the setter sees
                // the error, shows the error icon and does not raise Completed.
                Exception = args.Error;
                Logging.Error(Exception, false);
              }

              ProgressPercentage = 100;

              Logging.Debug(string.Format("Download of '{0}' to '{1}' Completed", url, target));
            };

          WebClient.CachePolicy = new System.Net.Cache.RequestCachePolicy(System.Net.Cache.RequestCacheLevel.NoCacheNoStore);
          // A null proxy sends the request straight to the host, ignoring system proxy settings.
          WebClient.Proxy = null;
          
          WebClient.DownloadFileAsync(new Uri(url), target);
        }
        catch (Exception ex)
        {
          // A failure to start, such as a malformed URL, is reported like an asynchronous error:
          // error first, then 100.
          Exception = ex;
          
          ProgressPercentage = 100;

          Logging.Error(ex, true);
        }
    }

    public void PutFile(string basepath, string filename, string source)
    {
      string url = string.Format("{0}{1}", basepath, filename);

      BasePath = basepath;
      Logging.Debug(string.Format("Putting file from '{0}' to '{1}'", source, url));

      Path = url;
      Download = false;
      LocalFile = source;

      using (var wc = WebClient = new NoKeepAlivesWebClient())
        try
        {
          WebClient.UploadProgressChanged += (sender, args) =>
            {
              if (ProgressPercentage == args.ProgressPercentage)
                return;

              ProgressPercentage = Math.Min(args.ProgressPercentage, 99);
              Done = args.BytesSent;
              Total = args.TotalBytesToSend;
            };

          WebClient.UploadDataCompleted += (sender, args) =>
            {
              if (args.Error != null)
              {
                Exception = args.Error;
                Logging.Error(Exception, false);
              }

              ProgressPercentage = 100;

              Logging.Debug(string.Format("Upload of '{0}' to '{1}' Completed", source, url));
            };

          WebClient.CachePolicy = new System.Net.Cache.RequestCachePolicy(System.Net.Cache.RequestCacheLevel.NoCacheNoStore);
          WebClient.Proxy = null;
          
          // The whole source file is read into memory before the upload starts; a missing or
          // unreadable file throws here and lands in the catch below. UploadDataAsync without a
          // method argument sends a POST.
          WebClient.UploadDataAsync(new Uri(url), File.ReadAllBytes(source));
        }
        catch (Exception ex)
        {
          Exception = ex;

          ProgressPercentage = 100;

          Logging.Error(ex, true);
        }
    }

    public static void CreateDirectory(string url)
    {
      try
      {
        Logging.Debug("CreateDirectory: " + url);

        var req = WebRequest.Create(url);
        req.CachePolicy = new System.Net.Cache.RequestCachePolicy(System.Net.Cache.RequestCacheLevel.NoCacheNoStore);

        // A directory is requested by an empty POST with content type "directory"; only the
        // response status is read.
        req.Method = "POST";
        req.ContentType = "directory";
        req.Proxy = null;
        req.ContentLength = 0;
        req.Timeout = 20000;
        ((HttpWebRequest)req).KeepAlive = false;

        using (var resp = (HttpWebResponse)req.GetResponse())
        {
          Logging.Debug(string.Format("CreateDirectory Response for '{0}': {1}", url, resp.StatusCode));
        }
      }
      catch (Exception ex)
      {
        // GetResponse throws WebException for error statuses, and here every failure is only
        // logged, so callers cannot tell whether the directory was created.
        Logging.Error(ex, true);
      }
    }

    public static void Delete(string url)
    {
      try
      {
        Logging.Debug("Deleting: " + url);

        var req = WebRequest.Create(url);
        req.CachePolicy = new System.Net.Cache.RequestCachePolicy(System.Net.Cache.RequestCacheLevel.NoCacheNoStore);
        req.Method = "DELETE";
        req.Proxy = null;
        req.Timeout = 20000;
        ((HttpWebRequest)req).KeepAlive = false;

        using (var resp = (HttpWebResponse)req.GetResponse())
        {
          Logging.Debug(string.Format("Delete Response for '{0}': {1}", url, resp.StatusCode));
        }
      }
      catch (Exception ex)
      {
        Logging.Error(ex, true);
      }
    }

    private void RaiseCompleted()
    {
      if (Completed != null)
        Completed(this, new EventArgs());
    }

    internal class NoKeepAlivesWebClient : WebClient
    {
      /// <summary>
      /// Every request this client creates gets keep-alive disabled and a 20 second timeout;
      /// non-HTTP requests pass through unchanged.
      /// </summary>
      protected override WebRequest GetWebRequest(System.Uri address)
      {
        WebRequest w = base.GetWebRequest(address);
        if (w is HttpWebRequest)
        {
          ((HttpWebRequest)w).KeepAlive = false;
          w.Timeout = 20000;
        }
        return w;
      }
    }
  }
}
