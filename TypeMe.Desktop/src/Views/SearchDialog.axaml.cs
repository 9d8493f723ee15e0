/*
 * Searches users through the client API and lists each hit with a button that sends a contact
 * request. Enter and the search button both run DoSearch, which refills the bound result
 * collection and shows the hit count or the error in the status line; OnAddResult finds its hit
 * through the clicked button's data context.
 */
using System.Collections.ObjectModel;
using Avalonia.Controls;
using Avalonia.Interactivity;
using TypeMe.Desktop.Services;

namespace TypeMe.Desktop.Views;

/// <summary>
/// Nutzersuche nach Nick, TMN und Interessen. Ergebnis mit "+ Hinzufügen".
/// </summary>
public partial class SearchDialog : Window
{
    private readonly ClientService _client;
    /// <summary>
    /// Bound once as ResultList's source, so it is refilled and never replaced.
    /// </summary>
    private readonly ObservableCollection<ResultRow> _results = new();

    public SearchDialog(ClientService client)
    {
        _client = client;
        InitializeComponent();
        ResultList.ItemsSource = _results;
    }

    private void OnQueryKeyDown(object? sender, Avalonia.Input.KeyEventArgs e)
    {
        if (e.Key == Avalonia.Input.Key.Enter)
            DoSearch();
    }

    private void OnSearch(object? sender, RoutedEventArgs e) => DoSearch();

    private async void DoSearch()
    {
        var q = QueryBox.Text?.Trim();
        if (string.IsNullOrEmpty(q)) return;
        StatusText.Text = "Suche…";
        try
        {
            var results = await _client.Api.SearchAsync(_client.Token, q);
            // Cleared only after the call succeeds, so a failed search keeps the old hits.
            _results.Clear();
            foreach (var r in results)
            {
                // TMN 42 with interests "Jazz" gives "TMN 42 · Jazz"; blank interests give just
                // "TMN 42".
                var detail = $"TMN {r.Tmn}" + (string.IsNullOrWhiteSpace(r.Interests) ? "" : " · " + r.Interests);
                _results.Add(new ResultRow(r.Tmn, r.Nick, detail));
            }
            StatusText.Text = results.Count == 0 ? "Keine Treffer." : $"{results.Count} Treffer";
        }
        catch (Exception ex) { StatusText.Text = "Suche fehlgeschlagen: " + ex.Message; }
    }

    private async void OnAddResult(object? sender, RoutedEventArgs e)
    {
        if (sender is not Button { DataContext: ResultRow row } button) return;
        try
        {
            await _client.Connection.AddContactAsync(row.Tmn, "Hallo! Gefunden über die TypeMe-Suche.");
            // The button is disabled only after success, so a failed request can be retried.
            StatusText.Text = row.Nick + " wurde angefragt.";
            button.IsEnabled = false;
        }
        catch (Exception ex) { StatusText.Text = ex.Message; }
    }

    public sealed record ResultRow(long Tmn, string Nick, string Detail);
}
