/*
 * Lets the signed-in user manage friends through the database service. Pending requests and
 * friends are loaded into two lists when the window opens and again after each successful change.
 * A search by email shows at most one user, who is held in _searchResult. The add button sends
 * that user a friend request, and editing the search text clears the held user. Failures are
 * swallowed silently, except in search and add, which show an error text.
 */
using System.Windows;
using System.Windows.Controls;
using OneClip.Models;
using OneClip.Services;

namespace OneClip;

public partial class FriendsWindow : Window
{
    private readonly FirebaseDatabaseService _dbService;
    private readonly string _userId;
    private readonly string _userName;
    private readonly string _userEmail;
    /// <summary>
    /// Set only when a search finds a user other than the current one; null means the add button
    /// has nothing to send.
    /// </summary>
    private UserProfile? _searchResult;

    public FriendsWindow(FirebaseDatabaseService dbService, string userId, string userName, string userEmail)
    {
        InitializeComponent();
        _dbService = dbService;
        _userId = userId;
        _userName = userName;
        _userEmail = userEmail;

        // The first fetch runs on Loaded, not in the constructor, so the constructor stays
        // synchronous.
        Loaded += async (_, _) => await LoadDataAsync();
    }

    private async Task LoadDataAsync()
    {
        try
        {
            var pending = await _dbService.GetPendingRequestsAsync(_userId);
            var friends = await _dbService.GetFriendsAsync(_userId);

            PendingList.ItemsSource = pending;
            FriendsList.ItemsSource = friends;

            // Each header shows only when its list has items. For example, 0 pending and 2 friends
            // shows just the friends header, and the empty text shows only when both lists are
            // empty.
            PendingHeader.Visibility = pending.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
            FriendsHeader.Visibility = friends.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
            EmptyText.Visibility = (pending.Count == 0 && friends.Count == 0) ? Visibility.Visible : Visibility.Collapsed;
        }
        catch { }
    }

    private void SearchBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        // Any edit hides the old result and clears _searchResult, so the add button cannot target
        // a user whose email is no longer typed.
        SearchResultPanel.Visibility = Visibility.Collapsed;
        SearchResultText.Visibility = Visibility.Collapsed;
        _searchResult = null;
    }

    private async void SearchButton_Click(object sender, RoutedEventArgs e)
    {
        var email = SearchBox.Text.Trim();
        if (string.IsNullOrEmpty(email))
        {
            SearchResultText.Text = "Digite um email.";
            SearchResultText.Visibility = Visibility.Visible;
            return;
        }

        SearchResultText.Text = "Buscando...";
        SearchResultText.Visibility = Visibility.Visible;
        SearchResultPanel.Visibility = Visibility.Collapsed;

        try
        {
            var user = await _dbService.FindUserByEmailAsync(email);
            // An edit during the lookup already dropped the result; this one is for the old text.
            if (SearchBox.Text.Trim() != email) return;
            if (user == null)
            {
                SearchResultText.Text = "Usuário não encontrado.";
                return;
            }
            // The current user's own uid is refused rather than shown as an addable result.
            if (user.Uid == _userId)
            {
                SearchResultText.Text = "Você não pode adicionar a si mesmo.";
                return;
            }

            _searchResult = user;
            ResultName.Text = user.Name;
            ResultEmail.Text = user.Email;
            // Re-enabled and relabelled because an earlier add may have left the button disabled
            // with its sent or sending label.
            AddFriendButton.IsEnabled = true;
            AddFriendButton.Content = "Adicionar";
            SearchResultText.Visibility = Visibility.Collapsed;
            SearchResultPanel.Visibility = Visibility.Visible;
        }
        catch
        {
            SearchResultText.Text = "Erro ao buscar usuário.";
        }
    }

    private async void AddFriendButton_Click(object sender, RoutedEventArgs e)
    {
        if (_searchResult == null) return;
        // Disabled while sending so repeated clicks cannot send duplicate requests. It stays
        // disabled after success and is re-enabled only on failure.
        AddFriendButton.IsEnabled = false;
        AddFriendButton.Content = "Enviando...";
        try
        {
            await _dbService.SendFriendRequestAsync(_userId, _searchResult.Uid, _userName, _userEmail, _searchResult.Name, _searchResult.Email);
            AddFriendButton.Content = "Solicitação enviada!";
            await LoadDataAsync();
        }
        catch
        {
            AddFriendButton.Content = "Erro";
            AddFriendButton.IsEnabled = true;
        }
    }

    private async void AcceptRequest_Click(object sender, RoutedEventArgs e)
    {
        // The row's button carries the other user's uid in Tag; a button without a string Tag does
        // nothing.
        if (sender is Button btn && btn.Tag is string fromUid)
        {
            try
            {
                await _dbService.AcceptFriendRequestAsync(_userId, fromUid);
                await LoadDataAsync();
            }
            catch { }
        }
    }

    private async void RejectRequest_Click(object sender, RoutedEventArgs e)
    {
        if (sender is Button btn && btn.Tag is string fromUid)
        {
            try
            {
                await _dbService.RejectFriendRequestAsync(_userId, fromUid);
                await LoadDataAsync();
            }
            catch { }
        }
    }

    private async void RemoveFriend_Click(object sender, RoutedEventArgs e)
    {
        if (sender is Button btn && btn.Tag is string friendUid)
        {
            var result = MessageBox.Show(this, "Remover este amigo?", "Confirmar",
                MessageBoxButton.YesNo, MessageBoxImage.Question);
            // Any answer other than Yes cancels the removal before the service is called.
            if (result != MessageBoxResult.Yes) return;

            try
            {
                await _dbService.RemoveFriendAsync(_userId, friendUid);
                await LoadDataAsync();
            }
            catch { }
        }
    }
}
