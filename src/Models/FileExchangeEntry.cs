/*
 * Holds one entry of a file listing: its type, name, size, date, icon and whether it is selected,
 * with each setter passing the value through the inherited Set helper.
 */
using System;

namespace ReSI.Models
{
  class FileExchangeEntry : NotifyModel
  {
    private string _type;
    public string Type
    {
      get { return _type; }
      set { Set(ref _type, value, true); }
    }

    private string _name;
    public string Name
    {
      get { return _name; }
      set { Set(ref _name, value, true); }
    }

    /// <summary>
    /// Size is unsigned, so a length held as a signed number must be converted before it is
    /// assigned.
    /// </summary>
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

    private System.Windows.Media.ImageSource _image;
    public System.Windows.Media.ImageSource Image
    {
      get { return _image; }
      set { Set(ref _image, value, true); }
    }

    private bool _isSelected;
    public bool IsSelected
    {
      get { return _isSelected; }
      set { Set(ref _isSelected, value, true); }
    }
  }
}
