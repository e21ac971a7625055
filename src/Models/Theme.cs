/*
 * Pairs a theme name, fixed once constructed because its setter is private, with the resource
 * dictionary holding its resources, which can be replaced later.
 */
namespace ReSI.Models
{
  public class Theme : NotifyModel
  {    
    private string _name;
    public string Name 
    { 
      get { return _name; }
      private set { Set(ref _name, value, true); }
    }

    private System.Windows.ResourceDictionary _resourceDictionary;
    public System.Windows.ResourceDictionary ResourceDictionary
    {
      get { return _resourceDictionary; }
      set { Set(ref _resourceDictionary, value, true); }
    }

    public Theme(string name, System.Windows.ResourceDictionary resourcedictionary)
    {
      Name = name;
      ResourceDictionary = resourcedictionary;
    }
  }
}
