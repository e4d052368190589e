using System.Windows;
using OneClip.Services;

namespace OneClip;

/// <summary>
/// The start. Sign-in is a service outside this program: the signed-in user comes from the command line
/// (uid, name, email) and the database token from ONECLIP_AUTH_TOKEN.
/// </summary>
public partial class App : Application
{
    protected override async void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        if (e.Args.Length < 3)
        {
            MessageBox.Show("Uso: OneClip <uid> <nome> <email>", "OneClip");
            Shutdown(1);
            return;
        }

        var (uid, name, email) = (e.Args[0], e.Args[1], e.Args[2]);
        var db = new FirebaseDatabaseService(Environment.GetEnvironmentVariable("ONECLIP_AUTH_TOKEN") ?? "");
        await db.SaveProfileAsync(uid, name, email);
        await E2EService.InitializeAsync(db, uid);
        new FriendsWindow(db, uid, name, email).Show();
    }
}
