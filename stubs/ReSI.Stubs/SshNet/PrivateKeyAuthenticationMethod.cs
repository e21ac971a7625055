// Stand-in for PrivateKeyAuthenticationMethod(string, bool, PrivateKeyFile) of the modified SSH.NET
// build ReSI was written against, which no registry serves. SSH.NET 2023.0.0's
// PrivateKeyAuthenticationMethod does the "publickey" exchange. What the fork's bool switched is
// not known (ReSI always passes true); 2023.0.0 always offers the key before signing.

namespace ReSI
{
    public class PrivateKeyAuthenticationMethod : Renci.SshNet.PrivateKeyAuthenticationMethod
    {
        public PrivateKeyAuthenticationMethod(string username, bool flag, PrivateKeyFile keyFile)
            : base(username, keyFile)
        {
        }
    }
}
