/*
 * Fills the dialog's named controls with one profile fetched by number, after construction. The
 * constructor starts the load without awaiting it, so the window opens first. The header is set
 * from the result, then label/value pairs are appended to DetailsPanel through AddRow, which drops
 * blank values.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using TypeMe.Desktop.Services;

namespace TypeMe.Desktop.Views;

// ICQ-Style ★-Detail-Ansicht zu einer TMN: Nick (weiss auf Theme-Blau),
// TMN + Premium-★ darunter, dann die hinterlegten Felder (Name, Geburtstag,
// Interessen, Über mich, Homepage) als etikettierte Zeilen im scrollbaren
// Teil. Das Fenster wird erst geöffnet und lädt die Details dann selbst
// über GetUserDetailsAsync.
public partial class UserDetailsDialog : Window
{
    public UserDetailsDialog(ClientService client, long tmn)
    {
        InitializeComponent();
        // This runs as async void after InitializeComponent, which must come first because the
        // load writes to the named controls; its errors are caught inside.
        LoadAsync(client, tmn);
    }

    private async void LoadAsync(ClientService client, long tmn)
    {
        NickText.Text = "lade…";
        try
        {
            var d = await client.Api.GetUserDetailsAsync(client.Token, tmn);
            if (d == null) { NickText.Text = "nicht gefunden"; return; }

            NickText.Text = d.Nick;
            TmnText.Text = $"TMN {d.Tmn}{(d.Premium ? " ★ Premium" : "")}";
            Title = "TypeMe — " + d.Nick;

            AddRow("Name", JoinNonEmpty(d.FirstName, d.LastName));
            AddRow("Geburtstag", d.Birthday);
            AddRow("Interessen", d.Interests);
            AddRow("Über mich", d.About);
            AddRow("Homepage", d.Homepage);
            // Each filled field adds exactly two children and blank ones add none, so zero means
            // every field was empty.
            if (DetailsPanel.Children.Count == 0)
                AddRow("Info", "(keine Details hinterlegt)");
        }
        catch (Exception ex)
        {
            NickText.Text = "Fehler";
            AddRow("Fehler", ex.Message);
        }
    }

    private static string? JoinNonEmpty(string? a, string? b)
    {
        // For example, null and "Meier" give " Meier", trimmed to "Meier"; two nulls give "",
        // returned as null so the Name row is skipped.
        var joined = ((a ?? "") + " " + (b ?? "")).Trim();
        return joined.Length > 0 ? joined : null;
    }

    // Etikett (fett, dunkles Schieferblau) über dem Wert; leere Felder werden
    // gar nicht angezeigt.
    private void AddRow(string label, string? value)
    {
        if (string.IsNullOrWhiteSpace(value)) return;
        DetailsPanel.Children.Add(new TextBlock
        {
            Text = label,
            FontWeight = FontWeight.Bold,
            FontSize = 11,
            Foreground = Brushes.DarkSlateBlue,
        });
        DetailsPanel.Children.Add(new TextBlock
        {
            Text = value,
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 0, 0, 4),
        });
    }
}
