/*
 * Collects a website login for one connection, sends it to the authentication service and closes
 * with DialogResult true only when the service reports success with a member. The constructor
 * prefills the form from the last remembered id, and a successful login hands the member's RokId
 * to the callback.
 */
using System.Windows;
using RokAccountNotes.Models;
using RokAccountNotes.Services;

namespace RokAccountNotes.Views;

public partial class LoginWindow : Window
{
    private readonly IWebsiteAuthenticationService _authentication;
    private readonly Action<string> _rememberRokId;
    /// <summary>
    /// Passed through unchanged to LoginAsync; false also changes the window title.
    /// </summary>
    private readonly bool _replaceExisting;
    private readonly string _websiteConnectionId;

    public LoginWindow(IWebsiteAuthenticationService authentication, string lastRokId, Action<string> rememberRokId, bool replaceExisting = true, WebsiteConnectionSettings? website = null)
    {
        InitializeComponent();
        _authentication = authentication;
        _rememberRokId = rememberRokId;
        _replaceExisting = replaceExisting;
        // Without given settings a fixed default connection is used; only its Id and Name are read
        // here.
        website ??= new WebsiteConnectionSettings { Id = "x41-melnomex", Name = "X41 Melnomex", BaseUrl = "https://x41-melnomex.example" };
        _websiteConnectionId = website.Id;
        WebsiteText.Text = $"Use your ROK Gamer ID or R4/R5 username and website password for {website.Name}.";
        if (!replaceExisting)
            Title = "ROK Notes – Link website login";
        // A remembered id such as "admin:foo" ticks the admin box and shows only "foo" in the text
        // box.
        AdminLoginCheck.IsChecked = lastRokId.StartsWith("admin:");
        RokIdBox.Text = lastRokId.StartsWith("admin:") ? lastRokId["admin:".Length..] : lastRokId;
        // Focus goes to the first empty field: the id box when it is blank, otherwise the password
        // box.
        Loaded += (_, _) => { if (string.IsNullOrWhiteSpace(RokIdBox.Text)) RokIdBox.Focus(); else PasswordBox.Focus(); };
    }

    private async void Login_Click(object sender, RoutedEventArgs e)
    {
        // Both buttons stay disabled during the await so the login cannot be sent twice or
        // cancelled midway; they come back only on failure, because success closes the dialog.
        LoginButton.IsEnabled = false;
        CancelButton.IsEnabled = false;
        StatusText.Text = "Checking website login…";
        // In admin mode the trimmed text gets the "admin:" prefix, matching the form the
        // constructor strips again.
        var authenticationName = AdminLoginCheck.IsChecked == true ? $"admin:{RokIdBox.Text.Trim()}" : RokIdBox.Text;
        var attempt = await _authentication.LoginAsync(_websiteConnectionId, authenticationName, PasswordBox.Password, _replaceExisting);
        // The password is cleared after every attempt, successful or not.
        PasswordBox.Clear();
        if (attempt.Success && attempt.Member is not null)
        {
            // The RokId the service returns is stored, not the text that was typed.
            _rememberRokId(attempt.Member.RokId);
            DialogResult = true;
        }
        else
        {
            StatusText.Text = attempt.Error;
            LoginButton.IsEnabled = true;
            CancelButton.IsEnabled = true;
            PasswordBox.Focus();
        }
    }

    private void Cancel_Click(object sender, RoutedEventArgs e) => DialogResult = false;
}
