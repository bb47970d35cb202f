using System.Text.Json.Serialization;
using LanviDor.Authentication;

namespace VelopackInstaller;

[JsonSourceGenerationOptions(PropertyNameCaseInsensitive = true)]
[JsonSerializable(typeof(IdentityProvider[]))]
internal partial class InstallerJsonSerializerContext : JsonSerializerContext
{
}
