/*
 * Asks for one line of text. OK and Enter keep the trimmed text in Result and close; Abbrechen or
 * closing the window leaves Result null.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;

namespace TypeMe.Desktop.Views;

public partial class InputDialog : Window
{
    public string? Result { get; private set; }

    public InputDialog(string title, string prompt, string initial)
    {
        InitializeComponent();
        Title = title;
        PromptText.Text = prompt;
        InputBox.Text = initial;
    }

    private void OnOk(object? sender, RoutedEventArgs e)
    {
        Result = InputBox.Text?.Trim() ?? "";
        Close();
    }

    private void OnCancel(object? sender, RoutedEventArgs e) => Close();

    private void OnInputKeyDown(object? sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter) { e.Handled = true; OnOk(sender, e); }
    }
}
