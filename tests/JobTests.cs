using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using OneClip.Services;
using Xunit;

namespace OneClip.Tests;

// One class, so its tests run one after another: they share E2EService's static key.
public class JobTests(DatabaseFixture database) : IClassFixture<DatabaseFixture>
{
    private readonly FirebaseDatabaseService _db = new("token");

    /// <summary>
    /// The "N" format gives 32 hex digits without dashes, usable both as a path key and as an email
    /// local part.
    /// </summary>
    private static string NewUid() => Guid.NewGuid().ToString("N");

    [Fact]
    public async Task Start_SavesProfileAndSetsUpKeysThatAnotherStartReuses()
    {
        var uid = NewUid();
        await _db.SaveProfileAsync(uid, "Ana", $"{uid}@mail.test");
        // First start for this uid: no private key is stored yet, so a new pair is made, stored
        // and its public half published.
        await E2EService.InitializeAsync(_db, uid);

        Assert.Equal(uid, (await _db.FindUserByEmailAsync($"{uid}@mail.test"))?.Uid);
        var publicKey = await _db.GetCryptoKeyAsync(uid, "publicKey");
        Assert.NotNull(publicKey);
        // The message goes to uid after its public key exists, and it is read again after the
        // reload below.
        await _db.SendToFriendInboxAsync(uid, NewUid(), "Bia", "antes");

        // Another device of the same user loads the stored pair instead of making a new one.
        await E2EService.InitializeAsync(_db, uid);
        // InitializeAsync republishes the public half every time, so an equal value shows the
        // stored pair was loaded rather than a new one made.
        Assert.Equal(publicKey, await _db.GetCryptoKeyAsync(uid, "publicKey"));
        // Reading the earlier message checks that the reloaded private key still opens it.
        Assert.Equal("antes", Assert.Single(await _db.GetInboxItemsAsync(uid)).Content);
    }

    [Fact]
    public async Task ClipboardHistory_StoredEncryptedListedPlainNewestFirst()
    {
        var uid = NewUid();
        await _db.AddItemAsync(uid, "primeiro", "TEXT", "pc");
        // Keeps the two timestamps apart, so newest-first order is decided by time.
        await Task.Delay(5);
        await _db.AddItemAsync(uid, "segundo", "TEXT", "pc");

        var items = await _db.GetItemsAsync(uid);
        Assert.Equal(["segundo", "primeiro"], items.Select(i => i.Content));
        Assert.All(items, i => Assert.False(i.Encrypted));
        // Listed items report Encrypted false while the raw stored content differs from the text,
        // so the service decrypts on the way out.
        Assert.NotEqual("segundo", (string?)database.Raw($"users/{uid}/items/{items[0].Id}")["content"]);

        // With newest-first order, items[1] is the older item, "primeiro".
        await _db.ToggleFavoriteAsync(uid, items[1].Id, true);
        await _db.UpdateTargetDeviceAsync(uid, items[1].Id, "phone");
        var old = (await _db.GetItemsAsync(uid))[1];
        Assert.True(old.IsFavorite);
        Assert.Equal("phone", old.TargetDevice);
        // Editing the favorite flag and target device leaves the newer item as the latest.
        Assert.Equal("segundo", (await _db.GetLatestItemAsync(uid))?.Content);

        // Deleting items[0], "segundo", leaves only "primeiro".
        await _db.DeleteItemAsync(uid, items[0].Id);
        Assert.Equal("primeiro", Assert.Single(await _db.GetItemsAsync(uid)).Content);
        await _db.ClearAllAsync(uid);
        Assert.Empty(await _db.GetItemsAsync(uid));
        Assert.Null(await _db.GetLatestItemAsync(uid));
    }

    [Fact]
    public async Task ClipboardItem_NotMadeForTheUser_StaysEncrypted()
    {
        var uid = NewUid();
        // Sealed under another user id, so decrypting it with uid fails.
        var foreign = EncryptionService.Encrypt("segredo", "someone-else");
        await database.Put($"users/{uid}/items/x", JsonConvert.SerializeObject(new { content = foreign, encrypted = true, timestamp = 1 }));

        // The failed decryption does not escape GetItemsAsync: the item comes back with Encrypted
        // true and its sealed content as stored.
        var item = Assert.Single(await _db.GetItemsAsync(uid));
        Assert.True(item.Encrypted);
        Assert.Equal(foreign, item.Content);
        // Text that is not Base64 fails earlier, in Convert.FromBase64String.
        Assert.Throws<FormatException>(() => EncryptionService.Decrypt("not base64!", uid));
    }

    [Fact]
    public async Task Devices_RegisterSetOfflineList()
    {
        var uid = NewUid();
        // A newly registered device lists as online. Setting phone offline gives it a LastOnline
        // time.
        await _db.RegisterDeviceAsync(uid, "pc", "Desktop", "windows");
        await _db.RegisterDeviceAsync(uid, "phone", "Celular", "android");
        await _db.SetDeviceOnlineAsync(uid, "phone", false);

        var devices = (await _db.GetDevicesAsync(uid)).ToDictionary(d => d.Id);
        // Order() sorts the keys, so the check does not depend on the order the database returns
        // devices.
        Assert.Equal(["pc", "phone"], devices.Keys.Order());
        Assert.True(devices["pc"].Online);
        Assert.False(devices["phone"].Online);
        Assert.Equal("android", devices["phone"].Platform);
        Assert.True(devices["phone"].LastOnline > 0);
    }

    [Fact]
    public async Task CryptoKeys_SetThenGet()
    {
        var uid = NewUid();
        await _db.SetCryptoKeyAsync(uid, "sample", "valor");
        Assert.Equal("valor", await _db.GetCryptoKeyAsync(uid, "sample"));
        // A missing key reads as null, the case InitializeAsync uses to decide whether to create a
        // pair.
        Assert.Null(await _db.GetCryptoKeyAsync(uid, "missing"));
    }

    [Fact]
    public async Task Friends_FindRequestAcceptRemoveAndReject()
    {
        var (ana, bia) = (NewUid(), NewUid());
        await _db.SaveProfileAsync(ana, "Ana", $"{ana}@mail.test");
        await _db.SaveProfileAsync(bia, "Bia", $"{bia}@mail.test");
        // An unknown email yields null rather than throwing.
        Assert.Null(await _db.FindUserByEmailAsync("nobody@mail.test"));

        var found = await _db.FindUserByEmailAsync($"{bia}@mail.test");
        Assert.Equal(("Bia", bia), (found?.Name, found?.Uid));
        await _db.SendFriendRequestAsync(ana, found!.Uid, "Ana", $"{ana}@mail.test", found.Name, found.Email);

        // The request appears only on the receiver's pending list, and neither side is a friend
        // until it is accepted.
        var pending = Assert.Single(await _db.GetPendingRequestsAsync(bia));
        Assert.Equal((ana, "Ana"), (pending.Uid, pending.Name));
        Assert.Empty(await _db.GetPendingRequestsAsync(ana));
        Assert.Empty(await _db.GetFriendsAsync(ana));
        Assert.Empty(await _db.GetFriendsAsync(bia));

        // The receiver accepts with the sender's uid. Each side then lists the other under that
        // user's own name and email.
        await _db.AcceptFriendRequestAsync(bia, ana);
        var anasFriend = Assert.Single(await _db.GetFriendsAsync(ana));
        Assert.Equal((bia, "Bia", $"{bia}@mail.test"), (anasFriend.Uid, anasFriend.Name, anasFriend.Email));
        var biasFriend = Assert.Single(await _db.GetFriendsAsync(bia));
        Assert.Equal((ana, "Ana", $"{ana}@mail.test"), (biasFriend.Uid, biasFriend.Name, biasFriend.Email));
        Assert.Empty(await _db.GetPendingRequestsAsync(bia));

        // Removal by one side empties both lists.
        await _db.RemoveFriendAsync(ana, bia);
        Assert.Empty(await _db.GetFriendsAsync(ana));
        Assert.Empty(await _db.GetFriendsAsync(bia));

        await _db.SendFriendRequestAsync(ana, bia, "Ana", $"{ana}@mail.test", "Bia", $"{bia}@mail.test");
        await _db.RejectFriendRequestAsync(bia, ana);
        Assert.Equal(JTokenType.Null, database.Raw($"users/{ana}/friends").Type);
        Assert.Equal(JTokenType.Null, database.Raw($"users/{bia}/friends").Type);
    }

    [Fact]
    public async Task Inbox_EncryptedToAKeyedFriend_PlainOtherwise_MarkRead()
    {
        var (me, keyed, plain) = (NewUid(), NewUid(), NewUid());
        // Only keyed gets a pair, and E2EService's static private key is now keyed's, which is the
        // key the message below must be opened with.
        await E2EService.InitializeAsync(_db, keyed);
        await _db.SendToFriendInboxAsync(keyed, me, "Ana", "olá");
        await _db.SendToFriendInboxAsync(plain, me, "Ana", "oi");

        var item = Assert.Single(await _db.GetInboxItemsAsync(keyed));
        var stored = database.Raw($"users/{keyed}/inbox/{item.Id}");
        Assert.True((bool)stored["encrypted"]!);
        // The stored item has no content field and no readable text, only its sealed form.
        Assert.Null(stored["content"]);
        Assert.DoesNotContain("olá", stored.ToString());
        Assert.Equal(("olá", me, false), (item.Content, item.From, item.Encrypted));

        var plainItem = Assert.Single(await _db.GetInboxItemsAsync(plain));
        // plain never published a public key, so its message is stored as readable content.
        Assert.Equal("oi", (string?)database.Raw($"users/{plain}/inbox/{plainItem.Id}")["content"]);

        await _db.MarkInboxAsReadAsync(keyed, item.Id);
        // A fresh listing shows Read true, so the mark was stored.
        Assert.True(Assert.Single(await _db.GetInboxItemsAsync(keyed)).Read);
    }
}
