using Totp;

using SELVEZA.Security;

namespace SELVEZA.CredentialProvider
{
    public class SELVEZACredentialProvider
    {
        public const string CREDENTIAL_PROVIDER_UID = "D040ED6F-A887-433C-B3CF-52C44B53BFC8";
        public const string CREDENTIAL_PROVIDER_NAME = "SELVEZACredentialProvider";
        public const string CREDENTIAL_PROVIDER_CREDENTIAL_UID = "25D1B19F-C987-4F5D-8309-B319AE956F51";
        public const string CREDENTIAL_PROVIDER_CREDENTIAL_NAME = "SELVEZACredentialProvider.ServiceCredential";
    }
}
