/*
 * Holds the settings of one identity provider; callers must set the four required members, which
 * the token provider hands to the authorization session.
 */
using Avalonia.Controls.OAuth2;

namespace LanviDor.Authentication;

public sealed class IdentityProvider
{
    public string? DisplayName { get; set; }
    public IdentityProviderType ProviderType { get; set; }

    public required string Authority { get; set; }
    public required string ClientId { get; set; }
    public required string RedirectUri { get; set; }
    public required string Scopes { get; set; }

    public string? EnvironmentId { get; set; }
    public IdentityProviderRole RoleType { get; set; }
}
