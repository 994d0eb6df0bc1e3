using System.Text.Json;

namespace Catalog.CanonicalJson;

/// <summary>Canonical (RFC 8785, JCS) UTF-8 bytes of a JSON value.</summary>
public interface ICanonicalJsonSerializer
{
    byte[] Canonicalize(string json);

    byte[] Canonicalize(JsonElement element);
}
