/*
 * Tests the provider's logon path by setting its held credential directly and then calling the
 * tile as Logon UI would. For each scenario it checks the default tile, auto-logon, the message
 * type of the packed Kerberos logon and the strings inside it. It also checks that the credential
 * is cleared afterwards. Without a credential the tile must fail with an error text, and
 * ReportResult must turn a status code into a system message.
 */
using System;
using System.ComponentModel;
using System.Net;
using System.Runtime.InteropServices;
using CredentialProvider.V2.Interop;
using Xunit;

namespace SELVEZA.CredentialProvider.Tests
{
    public class LogonTests
    {
        [Theory]
        [InlineData(_CREDENTIAL_PROVIDER_USAGE_SCENARIO.CPUS_LOGON, LsaLogonUser.KERB_LOGON_SUBMIT_TYPE.KerbInteractiveLogon)]
        [InlineData(_CREDENTIAL_PROVIDER_USAGE_SCENARIO.CPUS_UNLOCK_WORKSTATION, LsaLogonUser.KERB_LOGON_SUBMIT_TYPE.KerbWorkstationUnlockLogon)]
        internal void HeldCredentialIsPackedForLsaAndCleared(_CREDENTIAL_PROVIDER_USAGE_SCENARIO scenario, LsaLogonUser.KERB_LOGON_SUBMIT_TYPE messageType)
        {
            var provider = new SELVEZACredentialProvider();
            provider.SetUsageScenario(scenario, 0);
            // The credential is set on the internal field, so the pipe is not involved.
            provider.credential = new NetworkCredential("alice", "s3cret!", "SELVEZA");

            // With a credential held, the test expects tile 0 to be the default and auto-logon to
            // be on (1). Logon UI would then serialize without a click.
            provider.GetCredentialCount(out _, out var defaultCredential, out var autoLogon);
            Assert.Equal(0u, defaultCredential);
            Assert.Equal(1, autoLogon);

            provider.GetCredentialAt(0, out var tile);
            Assert.Equal(HRESULT.S_OK, tile.GetSerialization(out var response, out var serialization, out _, out var icon));
            Assert.Equal(_CREDENTIAL_PROVIDER_GET_SERIALIZATION_RESPONSE.CPGSR_RETURN_CREDENTIAL_FINISHED, response);
            Assert.Equal(_CREDENTIAL_PROVIDER_STATUS_ICON.CPSI_SUCCESS, icon);

            // Only the header at the start of the buffer is read here; its strings point further
            // into the same buffer.
            var logon = Marshal.PtrToStructure<LsaLogonUser.KerbInteractiveUnlockLogon>(serialization.rgbSerialization).LogonInfo;
            Assert.Equal(messageType, logon.LogonType);
            Assert.Equal("SELVEZA", Read(serialization, logon.LogonDomainName));
            Assert.Equal("alice", Read(serialization, logon.UserName));
            Assert.Equal("s3cret!", Read(serialization, logon.Password));
            // The test expects the held credential to be cleared once it has been packed.
            Assert.Null(provider.credential);
            provider.UnAdvise();
        }

        [Fact]
        public void WithoutCredentialTheLogonFails()
        {
            new SELVEZACredentialProvider().GetCredentialAt(0, out var tile);
            Assert.Equal(HRESULT.E_FAIL, tile.GetSerialization(out var response, out _, out var text, out var icon));
            Assert.Equal(_CREDENTIAL_PROVIDER_GET_SERIALIZATION_RESPONSE.CPGSR_NO_CREDENTIAL_NOT_FINISHED, response);
            Assert.Equal(_CREDENTIAL_PROVIDER_STATUS_ICON.CPSI_ERROR, icon);
            Assert.Equal("credentials not found", text);
        }

        [Fact]
        public void ResultShowsTheFailureText()
        {
            new SELVEZACredentialProvider().GetCredentialAt(0, out var tile);
            // The test expects this NTSTATUS to come back as the system message of Win32 error
            // 1326, with the error icon.
            tile.ReportResult(unchecked((int)0xC000006D), 0, out var text, out var icon);
            Assert.Equal(new Win32Exception(1326).Message, text);
            Assert.Equal(_CREDENTIAL_PROVIDER_STATUS_ICON.CPSI_ERROR, icon);

            // Status 0 gives an empty text and the success icon.
            tile.ReportResult(0, 0, out text, out icon);
            Assert.Equal("", text);
            Assert.Equal(_CREDENTIAL_PROVIDER_STATUS_ICON.CPSI_SUCCESS, icon);
        }

        // The packed strings' Buffer fields hold offsets from the start of the serialization.
        private static string Read(_CREDENTIAL_PROVIDER_CREDENTIAL_SERIALIZATION serialization, LsaLogonUser.UNICODE_STRING value)
        {
            // Length counts bytes, and each UTF-16 character takes two bytes. For "alice", Length
            // is 10, so 5 characters are read.
            return Marshal.PtrToStringUni(serialization.rgbSerialization + (int)value.Buffer, value.Length / 2);
        }
    }
}
