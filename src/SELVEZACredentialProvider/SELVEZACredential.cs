using System;
using System.Security;
using System.Drawing;
using System.Runtime.InteropServices;
using System.ComponentModel;

using CredentialProvider.V2.Interop;

namespace SELVEZA.CredentialProvider
{
    /// <summary>
    /// The single tile. Its fields come from the view, and GetSerialization packs the credential
    /// the provider holds, then clears it, so each received credential serves one attempt.
    /// </summary>
    [ComVisible(true)]
    [ClassInterface(ClassInterfaceType.None)]
    [Guid(SELVEZACredentialProvider.CREDENTIAL_PROVIDER_CREDENTIAL_UID)]
    [ProgId(SELVEZACredentialProvider.CREDENTIAL_PROVIDER_CREDENTIAL_NAME)]
    public class SELVEZACredential : ICredentialProviderCredential
    {
        #region fields

        protected readonly SELVEZACredentialProvider provider;

        protected readonly SELVEZACredentialView view;

        protected ICredentialProviderCredentialEvents events;

        private Bitmap bitmap;

        #endregion

        #region constructor

        public SELVEZACredential(SELVEZACredentialProvider provider, SELVEZACredentialView view)
        {
            this.provider = provider;
            this.view = view;
        }

        #endregion

        #region methods

        /// <summary>
        /// Advise is called by Logon UI. We can use this to assign any events we need to fire.
        /// </summary>
        /// <param name="pcpce"></param>
        /// <returns></returns>
        public virtual int Advise(ICredentialProviderCredentialEvents pcpce)
        {
            if (pcpce != null)
            {
                // events stays null when the sink lacks ICredentialProviderCredentialEvents2, and
                // then UnAdvise releases nothing.
                this.events = pcpce as ICredentialProviderCredentialEvents2;
                Marshal.AddRef(Marshal.GetIUnknownForObject(pcpce));
            }
            return HRESULT.S_OK;
        }

        /// <summary>
        /// UnAdvise is called by Logon UI. Release any events we need.
        /// </summary>
        /// <returns></returns>
        public virtual int UnAdvise()
        {
            if (this.events != null)
            {
                Marshal.Release(Marshal.GetIUnknownForObject(this.events));
                this.events = null;
            }
            return HRESULT.S_OK;
        }

        /// <summary>
        /// SetSelected is called by Logon UI when the tile has been selected. 
        /// Perform any actions here if your sample contains something like a 'Smart Tile' 
        /// that gets dynamically updated based on whether or not the end user selects the tile.
        /// Return the pbAutoLogon parameter as true to automatically call GetSerialization to 
        /// automatically attempt logon to Windows without needing the user to click the Login button.
        /// </summary>
        /// <param name="pbAutoLogon"></param>
        /// <returns></returns>
        public virtual int SetSelected(out int pbAutoLogon)
        {
            // Never asks for auto logon, so the user must press submit.
            pbAutoLogon = 0;

            Logger.Write($"autologon: {pbAutoLogon}");

            return HRESULT.S_OK;
        }

        /// <summary>
        /// SetDeselected is called by Login UI when the tile has been unselected. 
        /// Perform any actions here if your sample contains something like a 'Smart Tile' 
        /// that gets dynamically updated based on whether or not the end user selects the tile.
        /// Return the pbAutoLogon parameter as true to automatically call GetSerialization to 
        /// automatically attempt logon to Windows without needing the user to click the Login button.
        /// </summary>
        /// <returns></returns>
        public virtual int SetDeselected()
        {
            return HRESULT.S_OK;
        }

        /// <summary>
        /// Gets info for a particular field of a tile. Called by Logon UI to enquire about which 
        /// fields to display and how.
        /// </summary>
        /// <param name="dwFieldID"></param>
        /// <param name="pcpfs"></param>
        /// <param name="pcpfis"></param>
        /// <returns></returns>
        public virtual int GetFieldState(uint dwFieldID, out _CREDENTIAL_PROVIDER_FIELD_STATE pcpfs, out _CREDENTIAL_PROVIDER_FIELD_INTERACTIVE_STATE pcpfis)
        {
            // The field ID indexes the view's arrays directly. An ID at or past Count throws
            // instead of returning an HRESULT.
            this.view.GetFieldState((int)dwFieldID, out pcpfs, out pcpfis);
            return HRESULT.S_OK;
        }

        public virtual int GetStringValue(uint dwFieldID, out string ppsz)
        {
            ppsz = this.view.GetValue((int)dwFieldID);
            return HRESULT.S_OK;
        }

        /// <summary>
        ///  Gets the image to show in the user tile.
        /// </summary>
        /// <param name="dwFieldID"></param>
        /// <param name="phbmp"></param>
        /// <returns></returns>
        public virtual int GetBitmapValue(uint dwFieldID, out IntPtr phbmp)
        {
            // The bitmap is loaded once and cached. If loading fails, this call returns a zero
            // handle with S_OK and the next call tries again.
            if (this.bitmap == null)
            {
                try
                {
                    this.bitmap = Resources.selveza16;
                }
                catch (Exception err)
                {
                    Logger.Write($"failure: {err}");
                }
            }

            // Each call creates a new GDI bitmap handle.
            phbmp = bitmap?.GetHbitmap() ?? IntPtr.Zero;
            return HRESULT.S_OK;
        }

        /// <summary>
        /// Gets the "submit" button. Not called when we have a custom bitmap (bio tile).
        /// </summary>
        /// <param name="dwFieldID"></param>
        /// <param name="pdwAdjacentTo"></param>
        /// <returns></returns>
        public virtual int GetSubmitButtonValue(uint dwFieldID, out uint pdwAdjacentTo)
        {
            // Puts the button beside the field just before it. With the view's order, the button
            // at ID 2 sits next to the large text at ID 1. ID 0 would wrap to uint.MaxValue.
            pdwAdjacentTo = dwFieldID - 1;
            return HRESULT.S_OK;
        }

        public virtual int GetCheckboxValue(uint dwFieldID, out int pbChecked, out string ppszLabel)
        {
            pbChecked = 0;
            ppszLabel = "";
            // The view declares no checkbox, combo box, edit or command-link field, so these
            // answer E_NOTIMPL.
            return HRESULT.E_NOTIMPL;
        }

        public virtual int GetComboBoxValueCount(uint dwFieldID, out uint pcItems, out uint pdwSelectedItem)
        {
            pcItems = 0;
            pdwSelectedItem = 0;
            return HRESULT.E_NOTIMPL;

        }

        public virtual int GetComboBoxValueAt(uint dwFieldID, uint dwItem, out string ppszItem)
        {
            ppszItem = "";
            return HRESULT.E_NOTIMPL;
        }

        public virtual int SetStringValue(uint dwFieldID, string psz)
        {
            return HRESULT.E_NOTIMPL;
        }

        public virtual int SetCheckboxValue(uint dwFieldID, int bChecked)
        {
            return HRESULT.E_NOTIMPL;
        }

        public virtual int SetComboBoxSelectedValue(uint dwFieldID, uint dwSelectedItem)
        {
            return HRESULT.E_NOTIMPL;
        }

        public virtual int CommandLinkClicked(uint dwFieldID)
        {
            return HRESULT.E_NOTIMPL;
        }

        public virtual int GetSerialization(out _CREDENTIAL_PROVIDER_GET_SERIALIZATION_RESPONSE pcpgsr, out _CREDENTIAL_PROVIDER_CREDENTIAL_SERIALIZATION pcpcs, out string ppszOptionalStatusText, out _CREDENTIAL_PROVIDER_STATUS_ICON pcpsiOptionalStatusIcon)
        {
            // Logs only the domain and user name, never the password.
            Logger.Write($"enter, {this.provider != null}, {this.provider?.credential?.Domain}, {this.provider?.credential?.UserName}");

            IntPtr pDus = IntPtr.Zero, pPwd = IntPtr.Zero;
            try
            {
                if (this.provider?.credential == null)
                {
                    throw new Exception("credentials not found");
                }

                // Pack Credential
                using (SecureString dus = $"{this.provider.credential.Domain}\\{this.provider.credential.UserName}".ToSecureString())
                using (SecureString pwd = this.provider.credential.Password.ToSecureString())
                {
                    pDus = Marshal.SecureStringToCoTaskMemUnicode(dus);
                    pPwd = Marshal.SecureStringToCoTaskMemUnicode(pwd);

                    // allocate memory for 1024
                    int cbSize = 1024;
                    // Starts with 1024 bytes. On ERROR_INSUFFICIENT_BUFFER, cbSize holds the
                    // needed size and the buffer is grown once for a single retry.
                    IntPtr pAddr = Marshal.AllocCoTaskMem(cbSize);
                    if (!LsaLogonUser.CredPackAuthenticationBuffer(1, pDus, pPwd, pAddr, ref cbSize))
                    {
                        int err = Marshal.GetLastWin32Error();
                        if (err != (int)LsaLogonUser.LsaErrorCodes.ERROR_INSUFFICIENT_BUFFER) throw new Win32Exception(err);

                        // Allocate memory as need-to
                        pAddr = Marshal.ReAllocCoTaskMem(pAddr, cbSize);
                        if (!LsaLogonUser.CredPackAuthenticationBuffer(1, pDus, pPwd, pAddr, ref cbSize))
                        {
                            throw new Win32Exception(Marshal.GetLastWin32Error());
                        }
                    }

                    // Modifies the KERB_INTERACTIVE_LOGON to make it a KERB_WORKSTATION_UNLOCK_LOGON 
                    // so LSA doesn't route it as an interactive logon which always fails via credential providers.
                    if (this.view.UsageScenario == _CREDENTIAL_PROVIDER_USAGE_SCENARIO.CPUS_UNLOCK_WORKSTATION)
                    {
                        // Rewrites only the logon type, in place, in the packed buffer.
                        var logon = Marshal.PtrToStructure<LsaLogonUser.KerbInteractiveUnlockLogon>(pAddr);
                        logon.LogonInfo.LogonType = LsaLogonUser.KERB_LOGON_SUBMIT_TYPE.KerbWorkstationUnlockLogon;
                        Marshal.StructureToPtr<LsaLogonUser.KerbInteractiveUnlockLogon>(logon, pAddr, false);
                    }

                    // Fields
                    pcpcs.rgbSerialization = pAddr;
                    pcpcs.cbSerialization = (uint)cbSize;
                }

                // Negotiate Authentication package
                uint pulAuthPkg;
                // The returned value is not needed: a failed lookup already throws inside.
                LookupAuthenticationPackage("Negotiate", out pulAuthPkg);

                // Set Flag
                pcpgsr = _CREDENTIAL_PROVIDER_GET_SERIALIZATION_RESPONSE.CPGSR_RETURN_CREDENTIAL_FINISHED;
                pcpcs.clsidCredentialProvider = Guid.Parse(SELVEZACredentialProvider.CREDENTIAL_PROVIDER_CREDENTIAL_UID);
                pcpcs.ulAuthenticationPackage = pulAuthPkg;

                ppszOptionalStatusText = string.Empty;
                pcpsiOptionalStatusIcon = _CREDENTIAL_PROVIDER_STATUS_ICON.CPSI_SUCCESS;

                return HRESULT.S_OK;
            }
            catch (Exception err)
            {
                Logger.Write($"error {err}");

                // On any failure Logon UI gets no credential, the exception message as status
                // text, and E_FAIL.
                pcpgsr = _CREDENTIAL_PROVIDER_GET_SERIALIZATION_RESPONSE.CPGSR_NO_CREDENTIAL_NOT_FINISHED;
                pcpcs = default(_CREDENTIAL_PROVIDER_CREDENTIAL_SERIALIZATION);
                ppszOptionalStatusText = err.Message;
                pcpsiOptionalStatusIcon = _CREDENTIAL_PROVIDER_STATUS_ICON.CPSI_ERROR;

                return HRESULT.E_FAIL;
            }
            finally
            {
                // The unmanaged copies of name and password are zeroed before freeing, on success
                // and failure alike.
                if (pDus != IntPtr.Zero) Marshal.ZeroFreeCoTaskMemUnicode(pDus);
                if (pPwd != IntPtr.Zero) Marshal.ZeroFreeCoTaskMemUnicode(pPwd);
                if(this.provider!=null)
                {
                    // The stored credential is dropped after every attempt, so a new one must
                    // arrive over the pipe before the next.
                    this.provider.credential=null;
                }
            }
        }

        /// <summary>
        /// ReportResult is completely optional. Its purpose is to allow a credential to customize 
        /// the string and the icon displayed in the case of a logon failure.
        /// </summary>
        /// <param name="ntsStatus"></param>
        /// <param name="ntsSubstatus"></param>
        /// <param name="ppszOptionalStatusText"></param>
        /// <param name="pcpsiOptionalStatusIcon"></param>
        /// <returns></returns>
        public virtual int ReportResult(int ntsStatus, int ntsSubstatus, out string ppszOptionalStatusText, out _CREDENTIAL_PROVIDER_STATUS_ICON pcpsiOptionalStatusIcon)
        {
            Logger.Write($"enter:{ntsStatus},{ntsSubstatus}");

            ppszOptionalStatusText = "";
            pcpsiOptionalStatusIcon = _CREDENTIAL_PROVIDER_STATUS_ICON.CPSI_SUCCESS;

            // return optional text if error
            if (ntsStatus != 0)
            {
                ppszOptionalStatusText = new Win32Exception(LsaLogonUser.LsaNtStatusToWinError((uint)ntsStatus)).Message;
                pcpsiOptionalStatusIcon = _CREDENTIAL_PROVIDER_STATUS_ICON.CPSI_ERROR;
            }

            Logger.Write($"return:{pcpsiOptionalStatusIcon}, {ppszOptionalStatusText}");

            return HRESULT.S_OK;
        } // ReportResult

        private int LookupAuthenticationPackage(string pPackageName, out uint authPackage)
        {
            authPackage = 0;
            IntPtr pLsaHandle = IntPtr.Zero;
            var err = LsaLogonUser.LsaConnectUntrusted(out pLsaHandle);

            try
            {
                using (var packageName = new LsaLogonUser.ANSI_STRING_WRAPPER(pPackageName))
                {
                    err = LsaLogonUser.LsaLookupAuthenticationPackage(pLsaHandle, ref packageName._content, out authPackage);
                }

                // A nonzero lookup status throws here, so this method returns 0 whenever it
                // returns at all.
                if (err != 0)
                {
                    throw new Win32Exception(LsaLogonUser.LsaNtStatusToWinError(err));
                }
            }
            finally
            {
                LsaLogonUser.LsaDeregisterLogonProcess(pLsaHandle);
            }

            return (int)err;
        }

        #endregion
    }
}
