namespace LanviDor.Authentication
{
    public enum IdentityProviderRole
    {
        TenantIdentityProvider = 0,     // Primary IdP for user authentication
        TSSupportIdentityProvider = 1,  // Support team access
        CustomIdentityProvider = 2      // Additional custom provider
    }

    /// <summary>
    /// Explicit values keep stored or serialized numbers stable; reordering or renumbering members
    /// would change their meaning.
    /// </summary>
    public enum IdentityProviderType
    {
        OpenIdConnect = 0,
        OAuth2 = 1,
        AzureAD = 2
    }
}
