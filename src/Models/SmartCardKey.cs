/*
 * Holds a named key from a smart card with its RSA provider, and derives the PEM public key text
 * from that provider on each read.
 */
namespace ReSI.Models
{
  public class SmartCardKey
  {
    public string Name { get; set; }
    public string Id { get; set; }
    
    public System.Security.Cryptography.RSACryptoServiceProvider RsaCryptoServiceProvider { get; set; }
                                                                                            
    public string Pem { get { return SSH.Pkcs11.PEM.ExportPublicKeyToPEMFormat(RsaCryptoServiceProvider); } }
    public bool IsCert { get; set; }

    public SmartCardKey(string name, string id, System.Security.Cryptography.RSACryptoServiceProvider rsa, bool iscert = false)
    {
      Name = name;
      RsaCryptoServiceProvider = rsa;
      Id = id;
      IsCert = iscert;
    }

    /// <summary>
    /// The cast throws InvalidCastException unless the algorithm is an RSACryptoServiceProvider;
    /// keys built this way are marked as certificates.
    /// </summary>
    public SmartCardKey(string name, string id, System.Security.Cryptography.AsymmetricAlgorithm x509) : this(name, id, (System.Security.Cryptography.RSACryptoServiceProvider)x509, true)
    {

    }
  }
}
