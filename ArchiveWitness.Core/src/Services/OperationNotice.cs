using System.Linq;

namespace ArchiveWitness.Core.Services;

/// <summary>
/// Represents user-visible job or operation text without binding the core library
/// to any presentation-localization service. Reason codes and ordered arguments
/// remain canonical; surfaces choose the object that receives the lookup.
/// </summary>
public readonly record struct OperationNotice
{
    public OperationReason? Reason { get; }
    public IReadOnlyList<object?> Arguments { get; }
    public string? LiteralText { get; }
    public IReadOnlyList<OperationNotice>? Parts { get; }
    /// <summary>
    /// Kept private because only Join sets it; Sequence leaves it null.
    /// </summary>
    private string? Separator { get; }

    public OperationNotice(OperationReason reason, params object?[] arguments)
    {
        Reason = reason;
        Arguments = arguments;
    }

    private OperationNotice(string text)
    {
        LiteralText = text;
        Arguments = Array.Empty<object?>();
    }

    private OperationNotice(OperationNotice[] parts, string? separator = null)
    {
        Parts = parts;
        Separator = separator;
        Arguments = Array.Empty<object?>();
    }

    public static implicit operator OperationNotice(string text) => new(text);

    public static implicit operator OperationNotice(OperationReason reason) =>
        new(reason);

    public static OperationNotice Sequence(params OperationNotice[] parts) =>
        new(parts);

    public static OperationNotice Join(
        string separator,
        IEnumerable<OperationReason> reasons) =>
        new(
            reasons
                .Select(reason => new OperationNotice(reason))
                .ToArray(),
            separator);

    /// <summary>
    /// Renders canonical notice parts in order. Nested notices receive the same
    /// lookup one part at a time. Literal text is emitted verbatim only when the
    /// caller explicitly chose that fallback construction.
    /// </summary>
    public string Render(Func<OperationReason, string> lookup)
    {
        // Parts take precedence over Reason and LiteralText; each part is rendered independently,
        // and a null separator joins them with no text between.
        if (Parts is not null)
        {
            return string.Join(
                Separator,
                Parts.Select(part => part.Render(lookup)));
        }

        // Literal notices, and a default-constructed notice that has neither reason nor parts,
        // render as their text or as an empty string without calling the lookup.
        if (Reason is not OperationReason reason)
        {
            return LiteralText ?? string.Empty;
        }

        var template = lookup(reason);
        // Templates for argument-less reasons skip string.Format, so literal braces in them are
        // never parsed as placeholders.
        return Arguments.Count == 0
            ? template
            : string.Format(
                System.Globalization.CultureInfo.CurrentCulture,
                template,
                Arguments.Select(argument => argument is OperationNotice notice
                    ? notice.Render(lookup)
                    : argument)
                    .ToArray());
    }
}

public static class LegacyOperationText
{
    private static Func<OperationReason, bool, string>? _lookup;

    public static void Configure(Func<OperationReason, bool, string> lookup)
    {
        ArgumentNullException.ThrowIfNull(lookup);
        // Volatile write publishes a fully built delegate so concurrent Template calls see either
        // the old lookup or the new one.
        Volatile.Write(ref _lookup, lookup);
    }

    /// <summary>
    /// Until Configure runs, or when the lookup returns null, the enum name itself becomes the
    /// template.
    /// </summary>
    public static string Template(OperationReason reason, bool invariant = false) =>
        Volatile.Read(ref _lookup)?.Invoke(reason, invariant)
            ?? reason.ToString();

    public static string Format(OperationNotice notice, bool invariant = false) =>
        notice.Render(reason => Template(reason, invariant));
}
