/*
 * COM class that the Windows logon UI loads as a credential provider for logon and unlock. It
 * exposes one tile and waits for a credential from a named pipe server. When the pipe delivers a
 * NetworkCredential, the provider stores it and raises CredentialsChanged, after which
 * GetCredentialCount marks the tile as the default with auto logon. The constructor builds the
 * tile with a reference back to this provider and the shared view, and the view also supplies the
 * field descriptors. Advise must run before a notification can reach the logon UI, and UnAdvise
 * drops the callback and stops the server.
 */
using System;
using System.Net;
using System.Runtime.InteropServices;
using Totp;

using CredentialProvider.V2.Interop;
using SELVEZA.Security;

namespace SELVEZA.CredentialProvider
{
    [ComVisible(true)]
    [ClassInterface(ClassInterfaceType.None)]
    [Guid(CREDENTIAL_PROVIDER_UID)]
    [ProgId(CREDENTIAL_PROVIDER_NAME)]
    public class SELVEZACredentialProvider : ICredentialProvider
    {
        public const string CREDENTIAL_PROVIDER_UID = "D040ED6F-A887-433C-B3CF-52C44B53BFC8";
        public const string CREDENTIAL_PROVIDER_NAME = "SELVEZACredentialProvider";
        public const string CREDENTIAL_PROVIDER_CREDENTIAL_UID = "25D1B19F-C987-4F5D-8309-B319AE956F51";
        public const string CREDENTIAL_PROVIDER_CREDENTIAL_NAME = "SELVEZACredentialProvider.ServiceCredential";
        /// <summary>
        /// The value GetCredentialCount reports to the logon UI when there is no default
        /// credential.
        /// </summary>
        public const uint CREDENTIAL_PROVIDER_NO_DEFAULT = 0xFFFFFFFF;

        #region fields

        /// <summary>
        /// The credential that the pipe client has sent, until GetSerialization uses it
        /// </summary>
        internal NetworkCredential credential;

        private readonly SELVEZACredentialView view = new SELVEZACredentialView();

        private readonly SELVEZACredential tile;

        private NamedPipeServer server;

        private ICredentialProviderEvents events;

        private IntPtr adviseContext;

        #endregion

        public SELVEZACredentialProvider()
        {
            this.tile = new SELVEZACredential(this, this.view);
        }

        #region methods

        /// <summary>
        /// Logon UI tells the scenario; logon and unlock start the pipe server that receives the credential.
        /// </summary>
        public virtual int SetUsageScenario(_CREDENTIAL_PROVIDER_USAGE_SCENARIO cpus, uint dwFlags)
        {
            Logger.Write($"scenario: {cpus}");

            if (cpus != _CREDENTIAL_PROVIDER_USAGE_SCENARIO.CPUS_LOGON && cpus != _CREDENTIAL_PROVIDER_USAGE_SCENARIO.CPUS_UNLOCK_WORKSTATION)
            {
                return HRESULT.E_NOTIMPL;
            }

            this.view.UsageScenario = cpus;
            // The server and its handler are created once and reused, so repeated scenario calls
            // do not attach the handler twice. Start still runs on every call.
            if (this.server == null)
            {
                this.server = new NamedPipeServer();
                this.server.EndIncomingCredential += (sender, credential) =>
                {
                    this.credential = credential;
                    // Skipped when Advise has not run or UnAdvise has cleared events. The
                    // credential is still kept for the next count query.
                    this.events?.CredentialsChanged(this.adviseContext);
                };
            }
            this.server.Start();
            return HRESULT.S_OK;
        }

        public virtual int SetSerialization(ref _CREDENTIAL_PROVIDER_CREDENTIAL_SERIALIZATION pcpcs)
        {
            return HRESULT.E_NOTIMPL;
        }

        public virtual int Advise(ICredentialProviderEvents pcpe, IntPtr upAdviseContext)
        {
            this.events = pcpe;
            this.adviseContext = upAdviseContext;
            return HRESULT.S_OK;
        }

        public virtual int UnAdvise()
        {
            this.events = null;
            this.server?.Stop();
            return HRESULT.S_OK;
        }

        public virtual int GetFieldDescriptorCount(out uint pdwCount)
        {
            pdwCount = (uint)this.view.Count;
            return HRESULT.S_OK;
        }

        public virtual int GetFieldDescriptorAt(uint dwIndex, out IntPtr ppcpfd)
        {
            ppcpfd = this.view.GetFieldDescriptor((int)dwIndex);
            return HRESULT.S_OK;
        }

        /// <summary>
        /// One credential; once the pipe client has sent one, it is the default and logs on by itself.
        /// </summary>
        public virtual int GetCredentialCount(out uint pdwCount, out uint pdwDefault, out int pbAutoLogonWithDefault)
        {
            var held = this.credential != null;
            pdwCount = 1;
            // Example: before any pipe credential arrives, the default is 0xFFFFFFFF and auto
            // logon is 0. After one arrives, the default is tile 0 and auto logon is 1.
            pdwDefault = held ? 0 : CREDENTIAL_PROVIDER_NO_DEFAULT;
            pbAutoLogonWithDefault = held ? 1 : 0;
            return HRESULT.S_OK;
        }

        public virtual int GetCredentialAt(uint dwIndex, out ICredentialProviderCredential ppcpc)
        {
            // Only index 0 exists. Any other index yields null and E_INVALIDARG.
            ppcpc = dwIndex == 0 ? this.tile : null;
            return dwIndex == 0 ? HRESULT.S_OK : HRESULT.E_INVALIDARG;
        }

        #endregion
    }
}
