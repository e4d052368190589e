/*
 * Names one user by uid, display name and email address.
 */
namespace OneClip.Models;

public class UserProfile
{
    public string Uid { get; set; } = "";
    public string Name { get; set; } = "";
    public string Email { get; set; } = "";
}
