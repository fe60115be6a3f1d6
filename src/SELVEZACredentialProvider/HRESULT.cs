/*
 * Names the HRESULT codes as int constants to match the interop methods' int results; failure
 * codes have the high bit set.
 */
namespace SELVEZA.CredentialProvider
{
    // HRESULT values returned to Logon UI
    public static class HRESULT
    {
        public const int S_OK = 0;
        public const int E_NOTIMPL = unchecked((int)0x80004001);
        public const int E_FAIL = unchecked((int)0x80004005);
        public const int E_INVALIDARG = unchecked((int)0x80070057);
    }
}
