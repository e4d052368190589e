/*
 * Describes another user by uid, name and email, with a status and a since time.
 */
namespace OneClip.Models;

public class FriendInfo
{
    public string Uid { get; set; } = "";
    public string Name { get; set; } = "";
    public string Email { get; set; } = "";
    public string Status { get; set; } = "";
    public long Since { get; set; }
}
