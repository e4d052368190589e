/*
 * Reads and writes per-user data in a remote JSON database over HTTP, addressing each node by a
 * path under users/{id} with ".json" appended and the auth token passed as a query parameter. Each
 * method builds its URL from the configured base, sends one or more GET, PUT or DELETE requests,
 * and maps JSON objects keyed by node name into model instances whose Id comes from that key.
 * Clipboard items are encrypted with EncryptionService, keyed on the user id, before upload and
 * decrypted on read. Inbox messages are encrypted with E2EService using the recipient's published
 * public key. Friend links are stored once under each user, so the paired methods send two or four
 * requests in sequence, and the write methods ignore the status of their responses.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using OneClip.Models;

namespace OneClip.Services;

public class FirebaseDatabaseService
{
    /// <summary>
    /// Read once, when the type is first initialized, so changing the environment variable later
    /// has no effect; every path is appended as "/users/...", so the base must not end with a
    /// slash.
    /// </summary>
    private static readonly string DatabaseUrl = Environment.GetEnvironmentVariable("ONECLIP_DATABASE_URL") ?? "https://clipsync-store.example";
    /// <summary>
    /// Shared by the crypto, profile, friend and inbox methods; the item and device methods create
    /// and dispose their own client per call instead.
    /// </summary>
    private static readonly HttpClient _client = new();
    /// <summary>
    /// Set only by the constructor and appended as the auth query value to every URL this class
    /// builds.
    /// </summary>
    private readonly string _authToken;

    public FirebaseDatabaseService(string authToken)
    {
        _authToken = authToken;
    }

    // ===== CRYPTO KEYS ============================================================

    public async Task<string?> GetCryptoKeyAsync(string userId, string keyName)
    {
        // userId and keyName are interpolated without escaping, so a value containing "/"
        // addresses a deeper node.
        var url = $"{DatabaseUrl}/users/{userId}/crypto/{keyName}.json?auth={_authToken}";
        var response = await _client.GetAsync(url);
        if (!response.IsSuccessStatusCode) return null;

        var content = await response.Content.ReadAsStringAsync();
        // A missing node comes back with a success status and the literal body "null", so it has
        // to be tested separately from the status.
        if (content == "null") return null;

        // The node holds a JSON string, so deserializing strips the quotes: a body of "\"abc\""
        // yields abc.
        return JsonConvert.DeserializeObject<string>(content);
    }

    public async Task SetCryptoKeyAsync(string userId, string keyName, string value)
    {
        var url = $"{DatabaseUrl}/users/{userId}/crypto/{keyName}.json?auth={_authToken}";
        // Serializing wraps the value in quotes, so the node stores a JSON string, which is the
        // form GetCryptoKeyAsync expects to read back.
        var json = new StringContent(JsonConvert.SerializeObject(value), Encoding.UTF8, "application/json");
        // PUT replaces whatever the node held before.
        await _client.PutAsync(url, json);
    }

    // ===== ITEMS (CLIPBOARD) ======================================================

    public async Task<List<ClipboardItem>> GetItemsAsync(string userId)
    {
        var client = new HttpClient();
        try
        {
            var url = $"{DatabaseUrl}/users/{userId}/items.json?auth={_authToken}";
            var response = await client.GetAsync(url);
            if (!response.IsSuccessStatusCode) return [];

            var content = await response.Content.ReadAsStringAsync();
            if (content == "null") return [];

            // The items node is an object keyed by item id; JObject.Parse throws if the body is
            // anything other than an object.
            var json = JObject.Parse(content);
            var items = new List<ClipboardItem>();

            foreach (var prop in json.Properties())
            {
                // Each child is turned back into text and deserialized on its own, so one child
                // that deserializes to null is skipped rather than aborting the list.
                var item = JsonConvert.DeserializeObject<ClipboardItem>(prop.Value.ToString());
                if (item != null)
                {
                    // The key overrides any Id stored inside the item, so the path key is the one
                    // DeleteItemAsync and the update methods must be given.
                    item.Id = prop.Name;
                    // Desencripta el contenido si es cifrado.
                    // Si falla, lo deja cifrado y sigue.
                    if (item.Encrypted)
                    {
                        try
                        {
                            // Uses userId as the key input, the same value AddItemAsync passes to
                            // Encrypt.
                            item.Content = EncryptionService.Decrypt(item.Content, userId);
                            item.Encrypted = false;
                        }
                        catch { }
                    }

                    items.Add(item);
                }
            }

            // Newest first: an item with Timestamp 1700 is listed before one with 1600.
            return items.OrderByDescending(i => i.Timestamp).ToList();
        }
        finally
        {
            client.Dispose();
        }
    }

    public async Task AddItemAsync(string userId, string content, string type, string deviceOrigin, string targetDevice = "")
    {
        var client = new HttpClient();
        try
        {
            // Content is always encrypted before upload, so every item this method writes is
            // stored with Encrypted set to true.
            var encrypted = EncryptionService.Encrypt(content, userId);

            // The GUID is both the stored Id and the path key, so the key override on read yields
            // the same value; Timestamp is milliseconds since the Unix epoch in UTC.
            var item = new ClipboardItem
            {
                Id = Guid.NewGuid().ToString(),
                Content = encrypted,
                Type = type,
                Timestamp = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
                DeviceOrigin = deviceOrigin,
                TargetDevice = targetDevice,
                Encrypted = true
            };

            var json = new StringContent(JsonConvert.SerializeObject(item), Encoding.UTF8, "application/json");
            var url = $"{DatabaseUrl}/users/{userId}/items/{item.Id}.json?auth={_authToken}";
            // An empty targetDevice is stored as an empty string rather than being omitted.
            await client.PutAsync(url, json);
        }
        finally
        {
            client.Dispose();
        }
    }

    public async Task DeleteItemAsync(string userId, string itemId)
    {
        var client = new HttpClient();
        try
        {
            var url = $"{DatabaseUrl}/users/{userId}/items/{itemId}.json?auth={_authToken}";
            await client.DeleteAsync(url);
        }
        finally
        {
            client.Dispose();
        }
    }

    public async Task ToggleFavoriteAsync(string userId, string itemId, bool isFavorite)
    {
        var client = new HttpClient();
        try
        {
            var json = new StringContent(JsonConvert.SerializeObject(isFavorite), Encoding.UTF8, "application/json");
            // Writing only the isFavorite child leaves the item's other fields untouched.
            var url = $"{DatabaseUrl}/users/{userId}/items/{itemId}/isFavorite.json?auth={_authToken}";
            await client.PutAsync(url, json);
        }
        finally
        {
            client.Dispose();
        }
    }

    public async Task UpdateTargetDeviceAsync(string userId, string itemId, string targetDevice)
    {
        var client = new HttpClient();
        try
        {
            var json = new StringContent(JsonConvert.SerializeObject(targetDevice), Encoding.UTF8, "application/json");
            var url = $"{DatabaseUrl}/users/{userId}/items/{itemId}/targetDevice.json?auth={_authToken}";
            // Writes only the targetDevice child, so content and the other fields stay as they
            // were.
            await client.PutAsync(url, json);
        }
        finally
        {
            client.Dispose();
        }
    }

    public async Task ClearAllAsync(string userId)
    {
        var client = new HttpClient();
        try
        {
            var url = $"{DatabaseUrl}/users/{userId}/items.json?auth={_authToken}";
            // Deleting the items node removes every clipboard item of the user in one request.
            await client.DeleteAsync(url);
        }
        finally
        {
            client.Dispose();
        }
    }

    public async Task<ClipboardItem?> GetLatestItemAsync(string userId)
    {
        var client = new HttpClient();
        try
        {
            // The orderBy value must be a quoted JSON string; together with limitToLast=1 it asks
            // the server for the single child with the largest timestamp.
            var url = $"{DatabaseUrl}/users/{userId}/items.json?auth={_authToken}&orderBy=\"timestamp\"&limitToLast=1";
            var response = await client.GetAsync(url);
            if (!response.IsSuccessStatusCode) return null;

            var content = await response.Content.ReadAsStringAsync();
            if (content == "null") return null;

            var json = JObject.Parse(content);
            // The result is an object with at most one child, so the first property is the latest
            // item.
            var first = json.Properties().FirstOrDefault();
            if (first == null) return null;

            var item = JsonConvert.DeserializeObject<ClipboardItem>(first.Value.ToString());
            if (item != null)
            {
                item.Id = first.Name;
                if (item.Encrypted)
                {
                    try
                    {
                        item.Content = EncryptionService.Decrypt(item.Content, userId);
                        item.Encrypted = false;
                    }
                    catch { }
                }
            }
            // Can return an item still marked Encrypted when decryption threw, or null when the
            // child did not deserialize.
            return item;
        }
        finally
        {
            client.Dispose();
        }
    }

    // ===== DEVICES ================================================================

    public async Task RegisterDeviceAsync(string userId, string deviceId, string name, string platform)
    {
        var client = new HttpClient();
        try
        {
            // Serializes to {name, platform, online:true, lastOnline:ms}; the PUT replaces the
            // whole device node, so any other children under it are dropped.
            var json = new StringContent(JsonConvert.SerializeObject(new
            {
                name,
                platform,
                online = true,
                lastOnline = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()
            }), Encoding.UTF8, "application/json");
            var url = $"{DatabaseUrl}/users/{userId}/devices/{deviceId}.json?auth={_authToken}";
            await client.PutAsync(url, json);
        }
        finally
        {
            client.Dispose();
        }
    }

    public async Task SetDeviceOnlineAsync(string userId, string deviceId, bool online)
    {
        var client = new HttpClient();
        try
        {
            // Captured before the first PUT, so lastOnline records when the call started.
            var now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            // The body is a bare JSON boolean literal, not a quoted string.
            var json = new StringContent(online ? "true" : "false", Encoding.UTF8, "application/json");
            var url = $"{DatabaseUrl}/users/{userId}/devices/{deviceId}/online.json?auth={_authToken}";
            await client.PutAsync(url, json);

            // Also update lastOnline
            var lastUrl = $"{DatabaseUrl}/users/{userId}/devices/{deviceId}/lastOnline.json?auth={_authToken}";
            // Sent as a bare JSON number; because online and lastOnline are two separate PUTs, a
            // reader between them can see the new flag with the old time.
            var lastJson = new StringContent(now.ToString(), Encoding.UTF8, "application/json");
            await client.PutAsync(lastUrl, lastJson);
        }
        finally
        {
            client.Dispose();
        }
    }

    public async Task<List<DeviceInfo>> GetDevicesAsync(string userId)
    {
        var client = new HttpClient();
        try
        {
            var url = $"{DatabaseUrl}/users/{userId}/devices.json?auth={_authToken}";
            var response = await client.GetAsync(url);
            if (!response.IsSuccessStatusCode) return [];

            var content = await response.Content.ReadAsStringAsync();
            if (content == "null") return [];

            var json = JObject.Parse(content);
            var devices = new List<DeviceInfo>();

            foreach (var prop in json.Properties())
            {
                var dev = JsonConvert.DeserializeObject<DeviceInfo>(prop.Value.ToString());
                if (dev != null)
                {
                    dev.Id = prop.Name;
                    devices.Add(dev);
                }
            }

            // Devices are returned in the order the JSON object enumerates them, with no sorting.
            return devices;
        }
        finally
        {
            client.Dispose();
        }
    }

    // ===== USER PROFILE / FRIENDS =================================================

    public async Task SaveProfileAsync(string uid, string name, string email)
    {
        // Name and email are written as separate children so any other children of the profile
        // node are kept.
        var nameUrl = $"{DatabaseUrl}/users/{uid}/profile/name.json?auth={_authToken}";
        await _client.PutAsync(nameUrl, new StringContent(JsonConvert.SerializeObject(name), Encoding.UTF8, "application/json"));

        var emailUrl = $"{DatabaseUrl}/users/{uid}/profile/email.json?auth={_authToken}";
        await _client.PutAsync(emailUrl, new StringContent(JsonConvert.SerializeObject(email), Encoding.UTF8, "application/json"));
    }

    public async Task<UserProfile?> FindUserByEmailAsync(string email)
    {
        var url = $"{DatabaseUrl}/users.json?auth={_authToken}&orderBy=\"profile/email\"&equalTo={Uri.EscapeDataString(JsonConvert.SerializeObject(email))}";
        var response = await _client.GetAsync(url);
        if (!response.IsSuccessStatusCode) return null;

        var content = await response.Content.ReadAsStringAsync();
        // The server answers "{}" when no user matches the filter.
        if (content == "null" || content == "{}") return null;

        var json = JObject.Parse(content);
        var first = json.Properties().FirstOrDefault();
        if (first == null) return null;

        // Only the profile sub-object of the first matching user is used; if it is missing, "{}"
        // yields a profile with default fields, and Uid is taken from the user's key.
        var profile = JsonConvert.DeserializeObject<UserProfile>(first.Value["profile"]?.ToString() ?? "{}");
        if (profile != null) profile.Uid = first.Name;
        return profile;
    }

    public async Task<List<FriendInfo>> GetFriendsAsync(string userId)
    {
        var url = $"{DatabaseUrl}/users/{userId}/friends.json?auth={_authToken}";
        var response = await _client.GetAsync(url);
        if (!response.IsSuccessStatusCode) return [];

        var content = await response.Content.ReadAsStringAsync();
        if (content == "null") return [];

        var json = JObject.Parse(content);
        var friends = new List<FriendInfo>();

        foreach (var prop in json.Properties())
        {
            // Only entries with status "accepted" are returned; the sender's "requested" entries
            // and received "pending" entries are excluded.
            var status = prop.Value["status"]?.ToString();
            if (status != "accepted") continue;

            // A missing since becomes 0; a non-numeric since makes the long cast throw.
            friends.Add(new FriendInfo
            {
                Uid = prop.Name,
                Name = prop.Value["name"]?.ToString() ?? "",
                Email = prop.Value["email"]?.ToString() ?? "",
                Status = status,
                Since = (long)(prop.Value["since"] ?? 0)
            });
        }

        return friends;
    }

    public async Task<List<FriendInfo>> GetPendingRequestsAsync(string userId)
    {
        var url = $"{DatabaseUrl}/users/{userId}/friends.json?auth={_authToken}";
        var response = await _client.GetAsync(url);
        if (!response.IsSuccessStatusCode) return [];

        var content = await response.Content.ReadAsStringAsync();
        if (content == "null") return [];

        var json = JObject.Parse(content);
        var pending = new List<FriendInfo>();

        foreach (var prop in json.Properties())
        {
            var status = prop.Value["status"]?.ToString();
            // "pending" is the status SendFriendRequestAsync writes on the recipient's side, so
            // this lists requests received, not requests sent.
            if (status != "pending") continue;

            pending.Add(new FriendInfo
            {
                Uid = prop.Name,
                Name = prop.Value["name"]?.ToString() ?? "",
                Email = prop.Value["email"]?.ToString() ?? "",
                Status = status,
                Since = (long)(prop.Value["since"] ?? 0)
            });
        }

        return pending;
    }

    public async Task SendFriendRequestAsync(string userId, string friendUid, string myName, string myEmail, string friendName, string friendEmail)
    {
        // The same timestamp is written to both users' records.
        var now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();

        // My record of the friend — I'm the requester, with the friend's info
        var myUrl = $"{DatabaseUrl}/users/{userId}/friends/{friendUid}.json?auth={_authToken}";
        // "requested" marks the sender's side, which neither GetFriendsAsync nor
        // GetPendingRequestsAsync returns, so a sent request stays invisible to its sender until
        // it is accepted.
        var myData = new { status = "requested", since = now, name = friendName, email = friendEmail };
        await _client.PutAsync(myUrl, new StringContent(JsonConvert.SerializeObject(myData), Encoding.UTF8, "application/json"));

        // Their record of me — they're the recipient with my info as requester
        var theirUrl = $"{DatabaseUrl}/users/{friendUid}/friends/{userId}.json?auth={_authToken}";
        var theirData = new { status = "pending", since = now, name = myName, email = myEmail };
        // Sent after the requester's record is written; if this call throws, only the requester's
        // side exists.
        await _client.PutAsync(theirUrl, new StringContent(JsonConvert.SerializeObject(theirData), Encoding.UTF8, "application/json"));
    }

    public async Task AcceptFriendRequestAsync(string userId, string friendUid)
    {
        var now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();

        // My record of them (they're the requester, I'm accepting)
        var myUrl = $"{DatabaseUrl}/users/{userId}/friends/{friendUid}/status.json?auth={_authToken}";
        // The body is a JSON string literal; only status and since are rewritten, so the name and
        // email stored with the request stay in place.
        await _client.PutAsync(myUrl, new StringContent("\"accepted\"", Encoding.UTF8, "application/json"));

        var mySinceUrl = $"{DatabaseUrl}/users/{userId}/friends/{friendUid}/since.json?auth={_authToken}";
        // since is overwritten with the acceptance time, replacing the time the request was sent.
        await _client.PutAsync(mySinceUrl, new StringContent(now.ToString(), Encoding.UTF8, "application/json"));

        // Their record of me — update status to accepted
        var theirUrl = $"{DatabaseUrl}/users/{friendUid}/friends/{userId}/status.json?auth={_authToken}";
        await _client.PutAsync(theirUrl, new StringContent("\"accepted\"", Encoding.UTF8, "application/json"));

        var theirSinceUrl = $"{DatabaseUrl}/users/{friendUid}/friends/{userId}/since.json?auth={_authToken}";
        await _client.PutAsync(theirSinceUrl, new StringContent(now.ToString(), Encoding.UTF8, "application/json"));
    }

    public async Task RejectFriendRequestAsync(string userId, string friendUid)
    {
        // Remove them from my friends
        var myUrl = $"{DatabaseUrl}/users/{userId}/friends/{friendUid}.json?auth={_authToken}";
        // Rejecting sends the same two DELETEs as RemoveFriendAsync, clearing both the pending and
        // the requested entry.
        await _client.DeleteAsync(myUrl);

        // Remove myself from their friends
        var theirUrl = $"{DatabaseUrl}/users/{friendUid}/friends/{userId}.json?auth={_authToken}";
        await _client.DeleteAsync(theirUrl);
    }

    public async Task RemoveFriendAsync(string userId, string friendUid)
    {
        // Remove both entries
        var myUrl = $"{DatabaseUrl}/users/{userId}/friends/{friendUid}.json?auth={_authToken}";
        await _client.DeleteAsync(myUrl);

        var theirUrl = $"{DatabaseUrl}/users/{friendUid}/friends/{userId}.json?auth={_authToken}";
        await _client.DeleteAsync(theirUrl);
    }

    // ===== INBOX (P2P) ============================================================

    public async Task SendToFriendInboxAsync(string friendUid, string fromUid, string fromName, string content)
    {
        // A fresh GUID gives each message its own key, so earlier inbox items are never
        // overwritten.
        var inboxItemId = Guid.NewGuid().ToString();
        var url = $"{DatabaseUrl}/users/{friendUid}/inbox/{inboxItemId}.json?auth={_authToken}";

        // Starts as plain text; the encrypted fields or the plain content are added below,
        // depending on the recipient's key.
        var item = new Dictionary<string, object?>
        {
            ["from"] = fromUid,
            ["fromName"] = fromName,
            ["type"] = "TEXT",
            ["timestamp"] = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
            ["read"] = false,
            ["encrypted"] = false
        };

        var encryptedOk = false;

        // Obtiene la clave publica del amigo, si la tiene; si la consulta falla, el error sube y no se envia
        var pubKeyUrl = $"{DatabaseUrl}/users/{friendUid}/crypto/publicKey.json?auth={_authToken}";
        // Reads the node that SetCryptoKeyAsync writes when keyName is "publicKey" for the friend.
        var pubKeyResp = await _client.GetAsync(pubKeyUrl);
        pubKeyResp.EnsureSuccessStatusCode();
        var pubKeyContent = await pubKeyResp.Content.ReadAsStringAsync();

        // Si el amigo publico una clave, el mensaje se cifra o no se envia
        if (pubKeyContent != "null" && !string.IsNullOrEmpty(pubKeyContent))
        {
            // The key is stored as a JSON string, so deserializing yields the raw key text.
            var recipientPubKey = JsonConvert.DeserializeObject<string>(pubKeyContent);
            if (!string.IsNullOrEmpty(recipientPubKey))
            {
                // The ephemeral public key is stored next to the ciphertext because
                // GetInboxItemsAsync needs both to call DecryptFromSender; no plain content field
                // is set in this branch.
                var (encContent, ephemeralPub) = E2EService.EncryptForRecipient(content, recipientPubKey);
                item["encryptedContent"] = encContent;
                item["ephemeralPublicKey"] = ephemeralPub;
                item["encrypted"] = true;
                encryptedOk = true;
            }
        }

        // Fallback: envia en claro si el amigo no tiene clave (degradacion elegante)
        if (!encryptedOk)
            item["content"] = content;

        // Exactly one of content or encryptedContent ends up in the stored item.
        var json = new StringContent(JsonConvert.SerializeObject(item), Encoding.UTF8, "application/json");
        await _client.PutAsync(url, json);
    }

    public async Task<List<InboxItem>> GetInboxItemsAsync(string userId)
    {
        var url = $"{DatabaseUrl}/users/{userId}/inbox.json?auth={_authToken}";
        var response = await _client.GetAsync(url);
        if (!response.IsSuccessStatusCode) return [];

        var content = await response.Content.ReadAsStringAsync();
        if (content == "null") return [];

        var json = JObject.Parse(content);
        var items = new List<InboxItem>();

        foreach (var prop in json.Properties())
        {
            var item = JsonConvert.DeserializeObject<InboxItem>(prop.Value.ToString());
            if (item != null)
            {
                item.Id = prop.Name;

                // Descifra si tiene contenido encriptado
                if (item.Encrypted && E2EService.IsInitialized)
                {
                    try
                    {
                        // Falls back to Content as ciphertext when EncryptedContent is absent; an
                        // empty ephemeral key leaves the item encrypted.
                        var encContent = item.EncryptedContent ?? item.Content;
                        var ephemeralPub = item.EphemeralPublicKey ?? "";
                        if (!string.IsNullOrEmpty(encContent) && !string.IsNullOrEmpty(ephemeralPub))
                        {
                            item.Content = E2EService.DecryptFromSender(encContent, ephemeralPub);
                            item.Encrypted = false;
                        }
                    }
                    catch { }
                }

                items.Add(item);
            }
        }

        // Newest first by Timestamp, matching the clipboard list order.
        return items.OrderByDescending(i => i.Timestamp).ToList();
    }

    public async Task MarkInboxAsReadAsync(string userId, string itemId)
    {
        var url = $"{DatabaseUrl}/users/{userId}/inbox/{itemId}/read.json?auth={_authToken}";
        // Writes a bare JSON true to the read child only, leaving the rest of the message
        // unchanged.
        await _client.PutAsync(url, new StringContent("true", Encoding.UTF8, "application/json"));
    }
}
