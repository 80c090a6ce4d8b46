using System.Security.Cryptography;
using System.Text.Json.Nodes;
using Braverio.PosHost.Host;
using static Braverio.PosHost.Tests.Manifests;

namespace Braverio.PosHost.Tests;

public class ManifestVerifierTests
{
    [Fact]
    public void Only_a_manifest_signed_for_braverio_and_in_date_is_returned()
    {
        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var now = DateTimeOffset.UtcNow;
        var keys = Keys(key);

        var manifest = ManifestVerifier.Verify(Sign(key, Claims(now.AddMinutes(5))), keys, now);
        Assert.Equal(new ReleaseManifest("stable", "1.2.4", "http://localhost/releases", "abc123", 4096), manifest);

        // The claims of another signed manifest put under this one's signature.
        var parts = Sign(key, Claims(now.AddMinutes(5))).Split('.');
        string[] refused =
        [
            $"{parts[0]}.{Sign(key, With(Claims(now.AddMinutes(5)), "size", 1)).Split('.')[1]}.{parts[2]}",
            Sign(key, Claims(now.AddMinutes(5)), kid: "other"),
            Sign(key, With(Claims(now.AddMinutes(5)), "iss", "someone-else")),
            Sign(key, With(Claims(now.AddMinutes(5)), "aud", "another-app")),
            Sign(key, Claims(now.AddMinutes(-1))),
        ];
        foreach (var token in refused)
            Assert.Throws<InvalidOperationException>(() => ManifestVerifier.Verify(token, keys, now));
    }

    static JsonObject With(JsonObject claims, string name, JsonNode value)
    {
        claims[name] = value;
        return claims;
    }
}
