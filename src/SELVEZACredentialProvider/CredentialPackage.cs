/*
 * Serializable holder of domain, user name, password and OPT strings, each a settable property.
 */
using System;

namespace SELVEZA.Security
{
    [Serializable]
    public class CredentialPackage
    {
        public string Domain { get; set; }
        public string Username { get; set; }
        public string Password { get; set; }
        public string OPT { get; set; }
    }
}
