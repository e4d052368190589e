/*
 * One device registered for a user, with its platform, online flag and last-online time.
 */
namespace OneClip.Models;

public class DeviceInfo
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public string Platform { get; set; } = "";
    public bool Online { get; set; }
    public long LastOnline { get; set; }
}
