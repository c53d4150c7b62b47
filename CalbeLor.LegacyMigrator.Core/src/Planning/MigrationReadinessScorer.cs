/*
 * Combines optional preflight, profiling and discovery reports into one readiness score. Six
 * sub-scores from 0 to 100 are averaged equally. A missing report scores 100 in every sub-score it
 * feeds. Separately, blocked preflight checks and critical profiling findings become blockers, and
 * warnings plus a few fixed checks become recommendations. Several sub-scores pick preflight
 * checks by substrings of their names, so renaming a check changes which score it affects.
 */
using CalbeLor.LegacyMigrator.Core.Discovery;
using CalbeLor.LegacyMigrator.Core.Profiling;
using CalbeLor.LegacyMigrator.Core.Validation;

namespace CalbeLor.LegacyMigrator.Core.Planning;

public static class MigrationReadinessScorer
{
    public static MigrationReadinessScore Score(
        PreflightReport? preflight,
        DataProfileReport? profile,
        SourceDiscoveryReport? discovery)
    {
        // A missing profile counts as perfect data quality.
        var dataQuality = profile?.DataQualityPercent ?? 100;
        var mapping = ScoreMapping(preflight);
        var dependencies = ScoreDependencies(preflight);
        var validation = ScoreValidation(preflight);
        var duplicateRisk = ScoreDuplicateRisk(profile);
        var targetCompat = ScoreTargetCompatibility(preflight);
        // Unweighted mean. Example: mapping 75, validation 90 and the other four at 100 give 565 /
        // 6 ≈ 94.17, which rounds to 94.2 below.
        var overall = Average(dataQuality, mapping, dependencies, validation, duplicateRisk, targetCompat);

        var blockers = new List<string>();
        if (preflight is not null)
        {
            foreach (var check in preflight.Checks.Where(c => c.Status == PreflightStatus.Blocked))
            {
                blockers.Add($"{check.Name}: {check.Message}");
            }
        }

        if (profile is not null && profile.CriticalCount > 0)
        {
            blockers.Add($"{profile.CriticalCount} critical profiling finding(s).");
        }

        var recommendations = new List<string>();
        if (profile is not null)
        {
            // Only the first five findings at Warning severity or above become recommendations, in
            // the profile's own order. The >= test depends on how ProfileFindingSeverity is ordered.
            foreach (var finding in profile.Findings.Where(f => f.Severity >= ProfileFindingSeverity.Warning).Take(5))
            {
                recommendations.Add(finding.Message);
            }
        }

        // The sum is also zero when the dictionary is empty, so an empty discovery triggers this
        // recommendation too.
        if (discovery is not null && discovery.ModuleDocumentCounts.Values.Sum() == 0)
        {
            recommendations.Add("Discovery found no documents in selected modules; confirm the source database.");
        }

        if (mapping < 100)
        {
            recommendations.Add("Complete organisation mappings against the same environment you migrate into.");
        }

        // Each value is rounded to one decimal only at the end. The readiness flag needs no
        // blockers and a preflight that can proceed; a missing preflight counts as able to
        // proceed.
        return new MigrationReadinessScore(
            Math.Round(overall, 1),
            Math.Round(dataQuality, 1),
            Math.Round(mapping, 1),
            Math.Round(dependencies, 1),
            Math.Round(validation, 1),
            Math.Round(duplicateRisk, 1),
            Math.Round(targetCompat, 1),
            blockers.Count == 0 && (preflight?.CanProceed ?? true),
            blockers,
            recommendations);
    }

    private static double ScoreMapping(PreflightReport? preflight)
    {
        if (preflight is null)
        {
            return 100;
        }

        // Any check whose name contains "mapping" or "Branch", case-insensitively, counts here.
        // Blocked outranks Warning.
        var mapCheck = preflight.Checks.Where(c =>
                c.Name.Contains("mapping", StringComparison.OrdinalIgnoreCase) ||
                c.Name.Contains("Branch", StringComparison.OrdinalIgnoreCase))
            .ToList();

        if (mapCheck.Count == 0)
        {
            return 100;
        }

        if (mapCheck.Any(c => c.Status == PreflightStatus.Blocked))
        {
            return 40;
        }

        if (mapCheck.Any(c => c.Status == PreflightStatus.Warning))
        {
            return 75;
        }

        return 100;
    }

    private static double ScoreDependencies(PreflightReport? preflight)
    {
        if (preflight is null)
        {
            return 100;
        }

        // Only the first check named exactly "Modules" counts. With no such check the status is
        // null, which falls through to 100.
        var dependencies = preflight.Checks.FirstOrDefault(c =>
            c.Name.Equals("Modules", StringComparison.OrdinalIgnoreCase));

        return dependencies?.Status switch
        {
            PreflightStatus.Blocked => 0,
            PreflightStatus.Warning => 80,
            _ => 100
        };
    }

    private static double ScoreValidation(PreflightReport? preflight)
    {
        if (preflight is null)
        {
            return 100;
        }

        // Blocked checks override warnings. Two blocked give 50, and four or more give 0.
        if (preflight.BlockedCount > 0)
        {
            return Math.Max(0, 100 - preflight.BlockedCount * 25);
        }

        if (preflight.WarningCount > 0)
        {
            // Each warning costs 5, down to a floor of 50. Three warnings give 85, and ten or more
            // give 50.
            return Math.Max(50, 100 - preflight.WarningCount * 5);
        }

        return 100;
    }

    private static double ScoreDuplicateRisk(DataProfileReport? profile)
    {
        if (profile is null)
        {
            return 100;
        }

        // Only the first finding with this code is used.
        var duplicates = profile.Findings.FirstOrDefault(f => f.Code == "DuplicateSourceKey");
        if (duplicates is null)
        {
            return 100;
        }

        // A missing affected count counts as 0, giving 100. Fifteen affected records give 70, and
        // twenty or more hit the floor of 60.
        return Math.Max(60, 100 - (duplicates.AffectedCount ?? 0) * 2);
    }

    private static double ScoreTargetCompatibility(PreflightReport? preflight)
    {
        if (preflight is null)
        {
            return 100;
        }

        // Names containing "Target", "Reference" or "seed" count here. With none matching, neither
        // test below succeeds and the score is 100.
        var targetChecks = preflight.Checks.Where(c =>
                c.Name.Contains("Target", StringComparison.OrdinalIgnoreCase) ||
                c.Name.Contains("Reference", StringComparison.OrdinalIgnoreCase) ||
                c.Name.Contains("seed", StringComparison.OrdinalIgnoreCase))
            .ToList();

        if (targetChecks.Any(c => c.Status == PreflightStatus.Blocked))
        {
            return 30;
        }

        if (targetChecks.Any(c => c.Status == PreflightStatus.Warning))
        {
            return 70;
        }

        return 100;
    }

    /// <summary>
    /// Returns 0 for an empty array. Score always passes six values.
    /// </summary>
    private static double Average(params double[] values)
    {
        return values.Length == 0 ? 0 : values.Average();
    }
}
