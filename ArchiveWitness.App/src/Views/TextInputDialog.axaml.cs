/*
 * A modal window that asks for one line of text and closes with the trimmed value, or with null on
 * cancel. Save and Enter both go through Submit, which keeps the window open while the text is
 * blank.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Input;
using Avalonia.Markup.Xaml;

namespace ArchiveWitness.App.Views;

public sealed class TextInputDialog : Window
{
    internal TextBlock DialogTitle;
    internal TextBlock DialogMessage;
    internal TextBox InputTextBox;
    internal Button CancelButton;
    internal Button SaveButton;

    public TextInputDialog()
    {
        InitializeComponent();
    }

    public TextInputDialog(string title, string message, string initialValue, string primaryButtonText = "")
        : this()
    {
        Title = title;
        DialogTitle.Text = title;
        DialogMessage.Text = message;
        InputTextBox.Text = initialValue;

        // An empty primaryButtonText keeps the Save label from the markup.
        if (primaryButtonText.Length != 0)
        {
            SaveButton.Content = primaryButtonText;
        }

        // Focus waits until the box is in the visual tree, and selecting all lets typing replace
        // the initial value.
        InputTextBox.AttachedToVisualTree += (_, _) =>
        {
            InputTextBox.Focus();
            InputTextBox.SelectAll();
        };

        SaveButton.Click += (_, _) => Submit();
        CancelButton.Click += (_, _) => Close(null);
        InputTextBox.KeyDown += (_, eventArgs) =>
        {
            if (eventArgs.Key != Key.Enter)
            {
                return;
            }

            Submit();
            // Marking Enter handled keeps it from reaching other handlers.
            eventArgs.Handled = true;
        };
    }

    private void Submit()
    {
        string value = InputTextBox.Text?.Trim() ?? string.Empty;

        // Whitespace-only input such as "  " trims to empty, so the window stays open.
        if (value.Length == 0)
        {
            InputTextBox.Focus();
            return;
        }

        Close(value);
    }

    /// <summary>
    /// Every field is assigned here from the markup's name scope, so the constructors call this
    /// before touching any control.
    /// </summary>
    [MemberNotNull(nameof(DialogTitle))]
    [MemberNotNull(nameof(DialogMessage))]
    [MemberNotNull(nameof(InputTextBox))]
    [MemberNotNull(nameof(CancelButton))]
    [MemberNotNull(nameof(SaveButton))]
    [ExcludeFromCodeCoverage]
    public void InitializeComponent(bool loadXaml = true)
    {
        if (loadXaml)
        {
            AvaloniaXamlLoader.Load(this);
        }
        var nameScope = this.FindNameScope();
        DialogTitle = nameScope?.Find<TextBlock>("DialogTitle")!;
        DialogMessage = nameScope?.Find<TextBlock>("DialogMessage")!;
        InputTextBox = nameScope?.Find<TextBox>("InputTextBox")!;
        CancelButton = nameScope?.Find<Button>("CancelButton")!;
        SaveButton = nameScope?.Find<Button>("SaveButton")!;
    }
}
