using System.Text.Json.Serialization;

namespace MiveVik.Models;

/// <summary>
/// Source-generated serializer for settings.json.
/// </summary>
[JsonSerializable(typeof(CaptureSettings))]
internal partial class JsonContext : JsonSerializerContext
{
}
