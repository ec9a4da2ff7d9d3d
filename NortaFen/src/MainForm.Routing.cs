/*
 * Holds the static routing data and helpers: the presets and their domain lists, the sing-box log
 * level names, the names of conflicting services and processes, and the parser for the
 * restricted-routes file. CheckedPresetNames pairs each presetChecks checkbox with a preset by
 * index, so the checkbox order must follow PresetOrder. LoadRestrictedRoutes cleans every line,
 * tries it first as a CIDR through TryNormalizeCidr, and otherwise normalizes it and validates it
 * as a domain; duplicates are dropped without regard to case.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;

namespace NortaFen
{
    internal sealed partial class MainForm : Form
    {
        /// <summary>
        /// sing-box log levels in combo order; index 1 ("info") is the fallback.
        /// </summary>
        static readonly string[] LogLevelValues = { "debug", "info", "warn", "error" };

        /// <summary>
        /// Preset order matches settings.youtube, openai, claude and grok; only "YouTube" goes to
        /// proxy-video.
        /// </summary>
        static readonly string[] PresetOrder = { "YouTube", "ChatGPT", "Claude", "Grok" };

        /// <summary>
        /// The keys must match the names in PresetOrder.
        /// </summary>
        static readonly Dictionary<string, string[]> Presets = new Dictionary<string, string[]>
        {
            { "YouTube", new[] { "youtube.com", "youtu.be", "googlevideo.com", "ytimg.com", "ggpht.com", "youtube-nocookie.com" } },
            { "ChatGPT", new[] { "openai.com", "chatgpt.com", "oaistatic.com", "oaiusercontent.com" } },
            { "Claude", new[] { "claude.ai", "anthropic.com" } },
            { "Grok", new[] { "grok.com", "x.ai" } }
        };

        static readonly string[] ConflictServiceTokens = { "goodbyedpi", "zapret", "windivert" };

        /// <summary>
        /// Process names as Process.ProcessName reports them, without ".exe".
        /// </summary>
        static readonly string[] ConflictProcessNames = { "goodbyedpi", "winws", "zapret" };

        IEnumerable<string> CheckedPresetNames()
        {
            for (int i = 0; i < PresetOrder.Length; i++)
            {
                if (IsPresetChecked(i)) yield return PresetOrder[i];
            }
        }

        bool IsPresetChecked(int index)
        {
            // An index outside presetChecks counts as unchecked, so a preset without a checkbox is
            // skipped instead of causing an exception.
            return index >= 0 && index < presetChecks.Count && presetChecks[index].Checked;
        }

        static List<string> CleanLines(IEnumerable<string> lines)
        {
            // A null sequence gives an empty list. Null lines are treated as empty; lines that are
            // empty or only whitespace are dropped, and the rest are trimmed.
            return (lines ?? new string[0]).Select(x => (x ?? "").Trim()).Where(x => x.Length > 0).ToList();
        }

        /// <summary>
        /// "https://*.Example.com/path" becomes "example.com".
        /// </summary>
        static string NormalizeDomain(string value)
        {
            string domain = (value ?? "").Trim().ToLowerInvariant();
            int scheme = domain.IndexOf("://", StringComparison.Ordinal);
            if (scheme >= 0) domain = domain.Substring(scheme + 3);
            int end = domain.IndexOfAny(new[] { '/', '?', '#' });
            if (end >= 0) domain = domain.Substring(0, end);
            if (domain.StartsWith("*.", StringComparison.Ordinal)) domain = domain.Substring(2);
            // Leading and trailing dots are trimmed, so ".example.com." becomes "example.com".
            return domain.TrimStart('.').TrimEnd('.');
        }

        static bool IsValidDomain(string domain)
        {
            // The limits are at most 253 characters, at least two labels (so "localhost" fails),
            // and 1 to 63 characters per label with no hyphen at either end. Only lowercase ASCII
            // letters, digits and '-' pass, so the input must first go through NormalizeDomain,
            // and non-ASCII names must be given in punycode.
            if (string.IsNullOrWhiteSpace(domain) || domain.Length > 253) return false;
            string[] labels = domain.Split('.');
            if (labels.Length < 2) return false;
            foreach (string label in labels)
            {
                if (label.Length == 0 || label.Length > 63 || label[0] == '-' || label[label.Length - 1] == '-') return false;
                if (!label.All(c => (c >= 'a' && c <= 'z') || (c >= '0' && c <= '9') || c == '-')) return false;
            }
            return true;
        }

        /// <summary>
        /// Reads restricted-russia.txt beside the executable: networks first, then domains; lines
        /// starting with '#' are comments. A missing file gives an empty set.
        /// </summary>
        RestrictedRouteSet LoadRestrictedRoutes()
        {
            RestrictedRouteSet routes = new RestrictedRouteSet();
            string path = Path.Combine(baseDir, "restricted-russia.txt");
            if (!File.Exists(path)) return routes;
            foreach (string line in CleanLines(File.ReadAllLines(path)))
            {
                if (line.StartsWith("#", StringComparison.Ordinal)) continue;
                string cidr;
                // The CIDR check runs first, so an address-range line is never read as a domain.
                if (TryNormalizeCidr(line, out cidr))
                {
                    if (!routes.Networks.Contains(cidr, StringComparer.OrdinalIgnoreCase)) routes.Networks.Add(cidr);
                    continue;
                }
                string domain = NormalizeDomain(line);
                if (IsValidDomain(domain) && !routes.Domains.Contains(domain, StringComparer.OrdinalIgnoreCase)) routes.Domains.Add(domain);
            }
            return routes;
        }
    }
}
