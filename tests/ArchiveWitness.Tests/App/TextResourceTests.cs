/*
 * Checks that user-facing text in OperationNoticeText's namespace is present and can be formatted.
 * Every OperationReason is rendered, and every public static string property is read by
 * reflection. Both results go through AssertUsableText, which rejects blank text and trial-formats
 * any text that contains a brace.
 */
using System.Globalization;
using System.Reflection;
using ArchiveWitness.App.Text;
using ArchiveWitness.Core.Services;

namespace ArchiveWitness.Tests;

public sealed class TextResourceTests
{
    [Fact]
    public void EveryOperationReason_RendersToText()
    {
        foreach (var reason in Enum.GetValues<OperationReason>())
        {
            AssertUsableText(OperationNoticeText.Render(reason), reason.ToString());
        }
    }

    [Fact]
    public void EveryTextProperty_ReturnsText()
    {
        // Sweeps every type in OperationNoticeText's namespace within its assembly, so new text
        // classes are covered without being listed here.
        var properties = typeof(OperationNoticeText).Assembly.GetTypes()
            .Where(type => type.Namespace == typeof(OperationNoticeText).Namespace)
            .SelectMany(type => type.GetProperties(BindingFlags.Public | BindingFlags.Static))
            .Where(property => property.PropertyType == typeof(string))
            .ToArray();

        Assert.NotEmpty(properties);
        foreach (var property in properties)
        {
            AssertUsableText((string?)property.GetValue(null), $"{property.DeclaringType!.Name}.{property.Name}");
        }
    }

    /// <summary>
    /// A template that callers format must be a valid format string: a stray or unclosed brace
    /// would throw at the moment the message is shown.
    /// </summary>
    private static void AssertUsableText(string? text, string name)
    {
        Assert.False(string.IsNullOrWhiteSpace(text), name);
        if (text!.Contains('{'))
        {
            // Sixteen null arguments cover placeholders {0} to {15}; a higher index or a malformed
            // brace throws FormatException.
            var exception = Record.Exception(() => string.Format(CultureInfo.InvariantCulture, text, new object?[16]));
            Assert.True(exception is null, $"{name}: {text}");
        }
    }
}
