/*
 * Checks a typed account number and sends a contact request with an optional message through the
 * shared client connection, closing only on success and otherwise showing the exception message
 * inline.
 */
using System;
using Avalonia.Controls;
using Avalonia.Interactivity;
using TypeMe.Desktop.Services;

namespace TypeMe.Desktop.Views;

public partial class AddContactDialog : Window
{
    private readonly ClientService _client;

    public AddContactDialog(ClientService client)
    {
        _client = client;
        InitializeComponent();
    }

    private void OnCancel(object? sender, RoutedEventArgs e) => Close();

    private async void OnAdd(object? sender, RoutedEventArgs e)
    {
        ErrorText.IsVisible = false;
        // The trimmed text must parse as a positive long, so empty input, "0" or "-5" show the
        // validation message and skip the connection call.
        if (!long.TryParse(TmnBox.Text?.Trim(), out var tmn) || tmn <= 0)
        {
            ErrorText.Text = "Bitte eine gültige TMN eingeben.";
            ErrorText.IsVisible = true;
            return;
        }

        try
        {
            await _client.Connection.AddContactAsync(tmn, MessageBox.Text?.Trim());
            Close();
        }
        catch (Exception ex)
        {
            ErrorText.Text = ex.Message;
            ErrorText.IsVisible = true;
        }
    }
}
