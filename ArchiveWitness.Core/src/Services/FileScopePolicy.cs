namespace ArchiveWitness.Core.Services;
/// <summary>
/// Describes how shell-style file patterns are applied to discovered files.
/// The first matching rule wins. A pattern with no slash matches a file name
/// anywhere in the source tree; a pattern containing a slash matches the
/// whole source-relative path.
/// </summary>
public sealed record FileScopePolicy(
    FileScopeTreatment DefaultTreatment,
    IReadOnlyList<FileScopeRule> Rules) {
    /// <summary>
    /// With no rules every file is protected except desktop.ini, which Evaluate excludes by
    /// default.
    /// </summary>
    public static FileScopePolicy Default { get; } = new(
        FileScopeTreatment.Protected,
        Array.Empty<FileScopeRule>());

    /// <summary>Prepares a policy for a copying operation.</summary>
    public FileScopePolicy ForCopy() {
        // Normalizing first drops duplicate patterns and repairs an undefined default before
        // treatments are remapped.
        var normalized = Normalize();
        // A copy never skips a file: Excluded becomes InventoryOnly, and every other treatment,
        // InventoryOnly included, becomes Protected.
        return normalized with {
            DefaultTreatment = normalized.DefaultTreatment == FileScopeTreatment.Excluded
                ? FileScopeTreatment.InventoryOnly
                : FileScopeTreatment.Protected,
            Rules = normalized.Rules
                .Select(rule => rule with {
                    Treatment = rule.Treatment == FileScopeTreatment.Excluded
                        ? FileScopeTreatment.InventoryOnly
                        : FileScopeTreatment.Protected
                })
                .ToArray()
        };
    }

    public FileScopePolicy Normalize() {
        // An undefined enum value, such as a cast integer, falls back to Protected rather than
        // reaching Evaluate.
        var defaultTreatment = Enum.IsDefined(DefaultTreatment)
            ? DefaultTreatment
            : FileScopeTreatment.Protected;
        var rules = new List<FileScopeRule>();
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        // A null rule list counts as empty, but a null entry inside it throws.
        foreach (var rule in Rules ?? Array.Empty<FileScopeRule>()) {
            var normalized = (rule ?? throw new ArgumentException(
                LegacyOperationText.Template(OperationReason.Catalog_FileScopeContracts_Normalize_FileScopeRulesCannot_Text, false),
                nameof(Rules))).Normalize();
            // Patterns are compared ignoring case, so only the first of "*.TMP" and "*.tmp"
            // survives, matching the first-rule-wins order.
            if (seen.Add(normalized.Pattern))
                rules.Add(normalized);
        }

        return new FileScopePolicy(defaultTreatment, rules);
    }

    /// <summary>
    /// Classifies one source-relative path. Patterns are ordered, case-insensitive,
    /// shell expressions. Path separators are normalized to '/'.
    /// </summary>
    public FileScopeTreatment Evaluate(
        string relativePath,
        bool applyDesktopIniDefault = true) {
        ArgumentException.ThrowIfNullOrWhiteSpace(relativePath);
        var normalizedPath = NormalizeRelativePath(relativePath);
        var fileName = normalizedPath[(normalizedPath.LastIndexOf('/') + 1)..];
        // The policy is normalized on every call, so each evaluation repeats the pattern checks
        // and the duplicate removal.
        var policy = Normalize();

        foreach (var rule in policy.Rules) {
            var candidate = rule.Pattern.Contains('/') ? normalizedPath : fileName;
            if (System.IO.Enumeration.FileSystemName.MatchesSimpleExpression(
                rule.Pattern.AsSpan(),
                candidate.AsSpan(),
                ignoreCase: true)) {
                return rule.Treatment;
            }
        }

        // Explicit rules run first, so a rule naming desktop.ini can still protect it; callers can
        // also switch this default off.
        if (applyDesktopIniDefault &&
            fileName.Equals("desktop.ini", StringComparison.OrdinalIgnoreCase)) {
            return FileScopeTreatment.Excluded;
        }

        return policy.DefaultTreatment;
    }

    /// <summary>
    /// Rejects traversal and drive-qualified patterns. These are user-controlled
    /// selection rules, not substitutes for path safety checks.
    /// </summary>
    public static string NormalizePattern(string value) {
        ArgumentException.ThrowIfNullOrWhiteSpace(value);
        var pattern = value.Trim().Replace('\\', '/');
        // A bare ".tmp" becomes "*.tmp" so it matches as an extension; ".git/x" is left as is
        // because it contains a slash.
        if (pattern.StartsWith(".", StringComparison.Ordinal) &&
            !pattern.Contains('/')) {
            pattern = "*" + pattern;
        }
        // Only leading "./" segments are removed; a "./" in the middle stays, and "./" alone
        // becomes empty and is rejected.
        while (pattern.StartsWith("./", StringComparison.Ordinal))
            pattern = pattern[2..];

        // A leading slash, a drive letter such as "C:" or any ".." segment would let a pattern
        // reach outside the source tree.
        if (pattern.Length == 0 ||
            pattern.StartsWith("/", StringComparison.Ordinal) ||
            (pattern.Length > 1 && pattern[1] == ':') ||
            pattern.Split('/', StringSplitOptions.RemoveEmptyEntries).Any(part => part == "..")) {
            throw new ArgumentException(
                LegacyOperationText.Template(OperationReason.Catalog_FileScopeContracts_NormalizePattern_FileScopePatternsMust_Text, false),
                nameof(value));
        }

        // These characters cannot appear in Windows file names; ':' is rejected here even when it
        // is not in the second position.
        if (pattern.IndexOfAny(['<', '>', '"', '|', ':']) >= 0)
            throw new ArgumentException(
                LegacyOperationText.Template(OperationReason.Catalog_FileScopeContracts_NormalizePattern_FileScopePatternsContain_Text, false),
                nameof(value));
        return pattern;
    }

    /// <summary>
    /// Leading slashes are removed so "/a/b.txt" and "a/b.txt" are matched by the same patterns.
    /// </summary>
    private static string NormalizeRelativePath(string value) =>
        value.Trim().Replace('\\', '/').TrimStart('/');
}

/// <summary>Changes to stored file-scope treatment found by verification.</summary>
public sealed record FileScopePolicyChangeResult(
    int ProtectedFiles,
    int InventoryOnlyFiles,
    int ExcludedFiles);
