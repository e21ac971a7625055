namespace ReSI.Models
{
  /// <summary>
  /// How the file exchange window shows a remote folder.
  /// </summary>
  public enum FileExchangeLayoutStyle
  {
    IconList
  }
}
