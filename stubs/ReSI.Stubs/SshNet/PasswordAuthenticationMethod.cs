// Stand-in for PasswordAuthenticationMethod(string, Func<string, string>) of the modified SSH.NET
// build ReSI was written against, which no registry serves. The password is asked for only when
// the server offers "password" authentication, e.g. a one-time password after the key; SSH.NET
// 2023.0.0's own PasswordAuthenticationMethod then does the exchange.

using System;
using Renci.SshNet;

namespace ReSI
{
    public class PasswordAuthenticationMethod : AuthenticationMethod, IDisposable
    {
        private readonly Func<string, string> _passwordCallback;
        private readonly string _password;
        private Renci.SshNet.PasswordAuthenticationMethod _method;

        public PasswordAuthenticationMethod(string username, string password)
            : base(username)
        {
            _password = password;
        }

        /// <summary>
        /// passwordCallback gets the user name and returns the password.
        /// </summary>
        public PasswordAuthenticationMethod(string username, Func<string, string> passwordCallback)
            : base(username)
        {
            _passwordCallback = passwordCallback;
        }

        public override string Name
        {
            get { return "password"; }
        }

        public override AuthenticationResult Authenticate(Session session)
        {
            if (_method == null)
                _method = new Renci.SshNet.PasswordAuthenticationMethod(Username,
                    _passwordCallback != null ? _passwordCallback(Username) ?? "" : _password);
            AuthenticationResult result = _method.Authenticate(session);
            AllowedAuthentications = _method.AllowedAuthentications;
            return result;
        }

        public void Dispose()
        {
            if (_method != null)
                _method.Dispose();
        }
    }
}
