/*
 * Stores remembered settings for one entry identified by FbzId and RconId: a forwarding id, flags
 * for recording, sharing and access, and a checksum.
 */
namespace ReSI.Models
{
  public class RememberedFbz : NotifyModel
  {
    private int _fbzid;
    public int FbzId
    {
      get { return _fbzid; }
      set { Set(ref _fbzid, value, true); }
    }

    private int _rconid;
    public int RconId
    {
      get { return _rconid; }
      set { Set(ref _rconid, value, true); }
    }

    private string _fwid;
    public string ForwardingId
    {
      get { return _fwid; }
      set { Set(ref _fwid, value, true); }
    }

    private bool _record;
    public bool Record
    {
      get { return _record; }
      set { Set(ref _record, value, true); }
    }

    private bool _share;
    public bool Share
    {
      get { return _share; }
      set { Set(ref _share, value, true); }
    }

    private bool _fullAccess;
    public bool FullAccess
    {
      get { return _fullAccess; }
      set { Set(ref _fullAccess, value, true); }
    }

    private bool _allowRecording;
    public bool AllowRecording
    {
      get { return _allowRecording; }
      // AllowRecording and Checksum store straight into their fields, unlike the other properties,
      // so they do not go through the Set helper.
      set { _allowRecording = value;}
    }

    private string _checksum;
    public string Checksum
    {
      get { return _checksum; }
      set { _checksum = value; }
    }
  }
}
