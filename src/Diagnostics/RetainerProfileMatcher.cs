/*
 * Pulls a retainer name from text that follows a "Retainer:" marker and picks the single active
 * profile whose friendly name matches it. Names compare after trimming and ignore case. The text
 * list is scanned in order, and the first line that yields a name wins.
 */
using Soldavia.DalamudExporter.Retainers;

namespace Soldavia.DalamudExporter.Diagnostics;

internal static class RetainerProfileMatcher
{
    internal static bool TryParseRetainerName(IReadOnlyList<string> texts, out string retainerName)
    {
        retainerName = string.Empty;

        foreach (var text in texts)
        {
            if (TryParseRetainerName(text, out retainerName))
                return true;
        }

        return false;
    }

    internal static bool TryResolveUniqueExactProfile(
        IReadOnlyList<RetainerProfile> profiles,
        string retainerName,
        out RetainerProfile? profile,
        out IReadOnlyList<RetainerProfile> matchingProfiles)
    {
        // Inactive profiles and profiles with a blank friendly name never count as matches.
        var matches = profiles
            .Where(candidate => candidate.IsActive)
            .Where(candidate => !string.IsNullOrWhiteSpace(candidate.FriendlyName))
            .Where(candidate => NamesMatch(candidate.FriendlyName, retainerName))
            .ToArray();

        matchingProfiles = matches;
        // Zero matches and several matches both give null and false, but matchingProfiles still
        // holds every match, so the two cases can be told apart.
        profile = matches.Length == 1 ? matches[0] : null;
        return profile != null;
    }

    internal static bool NamesMatch(string left, string right)
    {
        return string.Equals(NormalizeName(left), NormalizeName(right), StringComparison.OrdinalIgnoreCase);
    }

    internal static string NormalizeName(string value)
    {
        return value.Trim();
    }

    private static bool TryParseRetainerName(string text, out string retainerName)
    {
        retainerName = string.Empty;

        if (string.IsNullOrWhiteSpace(text))
            return false;

        // Splitting on both CR and LF with TrimEntries handles CRLF endings and drops blank lines,
        // so each line is checked on its own.
        var parts = text.Split(['\r', '\n'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        foreach (var part in parts)
        {
            var markerIndex = part.IndexOf("Retainer:", StringComparison.OrdinalIgnoreCase);
            if (markerIndex < 0)
                continue;

            var nameStart = markerIndex + "Retainer:".Length;
            // For example, "Name Retainer:  Aldo " yields "Aldo", because any text before the
            // marker is ignored.
            var candidate = part[nameStart..].Trim();
            // A marker with nothing after it moves on to the next line instead of failing.
            if (string.IsNullOrWhiteSpace(candidate))
                continue;

            retainerName = candidate;
            return true;
        }

        return false;
    }
}
