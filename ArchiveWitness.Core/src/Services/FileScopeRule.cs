using ArchiveWitness.Core.Domain;
using System.CodeDom.Compiler;
using System.Diagnostics.CodeAnalysis;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace ArchiveWitness.Core.Services;

public sealed record FileScopeRule(string Pattern,FileScopeTreatment Treatment)
{
    public FileScopeRule Normalize()
    {
        // Normalize so equal patterns written differently compare and match alike.
        string normalized=FileScopePolicy.NormalizePattern(Pattern);
        // Values outside the enum fall back to Protected, so an unknown rule treatment never excludes
        // a file.
        FileScopeTreatment treatment=Enum.IsDefined(Treatment)?Treatment:FileScopeTreatment.Protected;
        return new FileScopeRule(normalized,treatment);
    }
}
