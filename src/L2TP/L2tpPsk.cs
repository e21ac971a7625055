namespace ReSI.L2TP
{
	/// <summary>
	/// PSK for the L2TP connection.
	/// </summary>
	public class L2tpPsk : L2tpPassphrase
	{

	}
}
