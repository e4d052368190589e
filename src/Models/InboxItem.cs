/*
 * One message in a user's inbox, from a sender with a display name, holding either readable
 * content or a sealed form.
 */
namespace OneClip.Models;

public class InboxItem
{
    public string Id { get; set; } = "";
    public string From { get; set; } = "";
    public string FromName { get; set; } = "";
    public string Type { get; set; } = "";
    public string Content { get; set; } = "";
    /// <summary>
    /// These two nullable strings match the pair that E2EService.DecryptFromSender takes.
    /// </summary>
    public string? EncryptedContent { get; set; }
    public string? EphemeralPublicKey { get; set; }
    public long Timestamp { get; set; }
    public bool Read { get; set; }
    public bool Encrypted { get; set; }
}
