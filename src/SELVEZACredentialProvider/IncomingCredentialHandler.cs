using System.Net;

namespace SELVEZA.CredentialProvider
{
    /// <summary>
    /// Handles a credential that the pipe client has sent
    /// </summary>
    public delegate void IncomingCredentialHandler(object sender, NetworkCredential credential);
}
