/*
 * Checks the provider as Logon UI first sees it. The logon scenario is accepted, and the three
 * descriptors come in order with IDs equal to their index. The tile gives an image, the name and a
 * submit button beside the name, and without a held credential there is one tile with no default
 * and no auto-logon. It also checks that other scenarios and tile indexes are refused.
 */
using System;
using System.Runtime.InteropServices;
using CredentialProvider.V2.Interop;
using Xunit;

namespace SELVEZA.CredentialProvider.Tests
{
    public class TileTests
    {
        [Fact]
        public void ProviderShowsTheTileAsLogonUIAsksForIt()
        {
            ICredentialProvider provider = new SELVEZACredentialProvider();
            Assert.Equal(HRESULT.S_OK, provider.SetUsageScenario(_CREDENTIAL_PROVIDER_USAGE_SCENARIO.CPUS_LOGON, 0));

            provider.GetFieldDescriptorCount(out var count);
            var types = new _CREDENTIAL_PROVIDER_FIELD_TYPE[count];
            for (uint i = 0; i < count; i++)
            {
                Assert.Equal(HRESULT.S_OK, provider.GetFieldDescriptorAt(i, out var pointer));
                var descriptor = Marshal.PtrToStructure<_CREDENTIAL_PROVIDER_FIELD_DESCRIPTOR>(pointer);
                // Each descriptor's ID matches its index.
                Assert.Equal(i, descriptor.dwFieldID);
                types[i] = descriptor.cpft;
            }
            Assert.Equal(new[] { _CREDENTIAL_PROVIDER_FIELD_TYPE.CPFT_TILE_IMAGE, _CREDENTIAL_PROVIDER_FIELD_TYPE.CPFT_LARGE_TEXT, _CREDENTIAL_PROVIDER_FIELD_TYPE.CPFT_SUBMIT_BUTTON }, types);

            Assert.Equal(HRESULT.S_OK, provider.GetCredentialAt(0, out var tile));
            // The tile image must come back as a real bitmap handle, not zero.
            tile.GetBitmapValue(0, out var bitmap);
            Assert.NotEqual(IntPtr.Zero, bitmap);
            tile.GetStringValue(1, out var name);
            Assert.Equal("SELVEZA", name);
            tile.GetSubmitButtonValue(2, out var adjacent);
            // The submit button sits next to field 1, the name.
            Assert.Equal(1u, adjacent);

            provider.GetCredentialCount(out var credentials, out var defaultCredential, out var autoLogon);
            Assert.Equal(1u, credentials);
            // No credential is held here, so unlike the logon tests there is no default tile and
            // no auto-logon.
            Assert.Equal(SELVEZACredentialProvider.CREDENTIAL_PROVIDER_NO_DEFAULT, defaultCredential);
            Assert.Equal(0, autoLogon);
            provider.UnAdvise();
        }

        [Fact]
        public void ProviderRefusesOtherScenariosAndCredentials()
        {
            ICredentialProvider provider = new SELVEZACredentialProvider();
            // The credential UI scenario is refused with E_NOTIMPL.
            Assert.Equal(HRESULT.E_NOTIMPL, provider.SetUsageScenario(_CREDENTIAL_PROVIDER_USAGE_SCENARIO.CPUS_CREDUI, 0));
            // There is only tile 0, so index 1 gives E_INVALIDARG and a null tile.
            Assert.Equal(HRESULT.E_INVALIDARG, provider.GetCredentialAt(1, out var none));
            Assert.Null(none);
        }
    }
}
