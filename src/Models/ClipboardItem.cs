using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

namespace OneClip.Models;

// Stored in camelCase: the service writes single fields (isFavorite, targetDevice) and orders by "timestamp".
[JsonObject(NamingStrategyType = typeof(CamelCaseNamingStrategy))]
public class ClipboardItem
{
    public string Id { get; set; } = "";
    public string Content { get; set; } = "";
    public string Type { get; set; } = "";
    public long Timestamp { get; set; }
    public string DeviceOrigin { get; set; } = "";
    public string TargetDevice { get; set; } = "";
    public bool Encrypted { get; set; }
    public bool IsFavorite { get; set; }
}
