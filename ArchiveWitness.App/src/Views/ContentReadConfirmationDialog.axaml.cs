using System.CodeDom.Compiler;
using System.Diagnostics.CodeAnalysis;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using ArchiveWitness.App.Services;
using ArchiveWitness.App.Text;
using ArchiveWitness.App.Themes;
using System.Runtime.CompilerServices;
#pragma warning disable CS0105
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
#pragma warning restore CS0105

namespace ArchiveWitness.App.Views;

public sealed class ContentReadConfirmationDialog : Window
{
	[GeneratedCode("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "12.1.0.0")]
	internal TextBlock DialogTitle;

	[GeneratedCode("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "12.1.0.0")]
	internal StackPanel DialogMessagePanel;

	[GeneratedCode("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "12.1.0.0")]
	internal StackPanel DetailsExpander;

	[GeneratedCode("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "12.1.0.0")]
	internal ToggleButton DetailsToggle;

	[GeneratedCode("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "12.1.0.0")]
	internal StackPanel DetailsMessagePanel;

	[GeneratedCode("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "12.1.0.0")]
	internal Button SecondaryButton;

	[GeneratedCode("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "12.1.0.0")]
	internal Button PrimaryButton;

	/// <summary>The primary (confirming) button.</summary>
	internal Button PrimaryActionButton => PrimaryButton;

	/// <summary>The secondary (declining) button.</summary>
	internal Button SecondaryActionButton => SecondaryButton;

	public ContentReadConfirmationDialog()
	{
		InitializeComponent();
	}

	public ContentReadConfirmationDialog(
		string title,
		string message,
		string primaryButtonText,
		string secondaryButtonText) : this()
	{
		Title = title;
		DialogTitle.Text = title;
		FormattedDialogMessage.Append(DialogMessagePanel, message);
		PrimaryButton.Content = primaryButtonText;
		SecondaryButton.Content = secondaryButtonText;
		PrimaryButton.Click += (_, _) => Close(new ContentReadConfirmationResult(true, false));
		SecondaryButton.Click += (_, _) => Close(new ContentReadConfirmationResult(false, false));
	}

	public ContentReadConfirmationDialog(
		string title,
		UserDialogContent content,
		string primaryButtonText,
		string secondaryButtonText) : this(title, content.Summary, primaryButtonText, secondaryButtonText)
	{
		if (!content.HasDetails)
		{
			return;
		}

		DetailsExpander.IsVisible = true;
		FormattedDialogMessage.Append(DetailsMessagePanel, content.Details);
	}

	[GeneratedCode("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "12.1.0.0")]
	[ExcludeFromCodeCoverage]
	public void InitializeComponent(bool loadXaml = true)
	{
		if (loadXaml)
		{
			AvaloniaXamlLoader.Load(this);
		}
		INameScope contentReadConfirmationDialog = this.FindNameScope();
		DialogTitle = ((contentReadConfirmationDialog != null) ? contentReadConfirmationDialog.Find<TextBlock>("DialogTitle") : null);
		DialogMessagePanel = ((contentReadConfirmationDialog != null) ? contentReadConfirmationDialog.Find<StackPanel>("DialogMessagePanel") : null);
		DetailsExpander = ((contentReadConfirmationDialog != null) ? contentReadConfirmationDialog.Find<StackPanel>("DetailsExpander") : null);
		DetailsToggle = ((contentReadConfirmationDialog != null) ? contentReadConfirmationDialog.Find<ToggleButton>("DetailsToggle") : null);
		DetailsMessagePanel = ((contentReadConfirmationDialog != null) ? contentReadConfirmationDialog.Find<StackPanel>("DetailsMessagePanel") : null);
		SecondaryButton = ((contentReadConfirmationDialog != null) ? contentReadConfirmationDialog.Find<Button>("SecondaryButton") : null);
		PrimaryButton = ((contentReadConfirmationDialog != null) ? contentReadConfirmationDialog.Find<Button>("PrimaryButton") : null);
	}
}
