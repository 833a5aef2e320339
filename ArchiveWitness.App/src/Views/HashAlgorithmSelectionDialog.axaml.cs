/*
 * Edits a digest algorithm policy in a dialog and hands it back as the dialog result. The incoming
 * policy is normalized, then a DigestPolicyEditor ties it to the preference box and to one check
 * box per algorithm. Save closes with the editor's current policy, and Cancel closes with null.
 */
using ArchiveWitness.Core.Services;
using Avalonia.Controls;
using Avalonia.Interactivity;
using System;

namespace ArchiveWitness.App.Views;

public sealed partial class HashAlgorithmSelectionDialog : Window
{
    private readonly DigestPolicyEditor _digestEditor;

    public HashAlgorithmSelectionDialog()
        : this(ArchiveWitness.App.Text.Tools_Checksums.HashAlgorithmSelectionDialog_ChecksumAlgorithms_Text,
            DigestAlgorithmPolicy.Default)
    {
    }

    public HashAlgorithmSelectionDialog(string title, DigestAlgorithmPolicy policy)
    {
        // This must run first so that the named controls used below exist.
        InitializeComponent();
        ArgumentException.ThrowIfNullOrWhiteSpace(title);
        ArgumentNullException.ThrowIfNull(policy);
        policy = policy.Normalize();
        Title = title;
        DialogTitle.Text = title;

        _digestEditor = new DigestPolicyEditor(policy, PreferenceAlgorithmBox, (FileDigestAlgorithm.Blake3, Blake3CheckBox),
            (FileDigestAlgorithm.Sha256, Sha256CheckBox), (FileDigestAlgorithm.Sha512, Sha512CheckBox),
            (FileDigestAlgorithm.Sha1, Sha1CheckBox), (FileDigestAlgorithm.Md5, Md5CheckBox));

        CancelButton.Click += (_, _) => Close(null);
        SaveButton.Click += (_, _) => Close(_digestEditor.GetPolicy());
    }
}
