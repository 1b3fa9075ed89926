using System;

namespace WelleTro;

/// <summary>
/// Centralizes the meaning of visual candidate roles so build, preview, proxy caching,
/// intake validation and review all make the same click decision.
/// </summary>
public static class VisualRolePolicy
{
    public const string Auto = "auto";
    public const string Broll = "broll";
    public const string Demo = "demo";
    public const string Evidence = "evidence";

    /// <summary>
    /// Resolves a stored role, falling back to the older boolean flags when no explicit role is set.
    /// </summary>
    public static string Get(FcVisualContract? contract)
    {
        // A missing contract is treated as plain B-roll.
        if (contract is null) return Broll;

        var explicitRole = (contract.VisualRole ?? "").Trim().ToLowerInvariant();
        // An explicit "auto" or unknown role is ignored and the boolean flags decide instead.
        if (explicitRole is Broll or Demo or Evidence)
        {
            return explicitRole;
        }

        // Evidence outranks demo when both flags are set.
        if (contract.HardEvidenceRequired) return Evidence;
        if (contract.SemanticReviewRequired) return Demo;
        return Broll;
    }

    public static bool IsBroll(FcVisualContract? contract) => Get(contract) == Broll;
    public static bool IsDemo(FcVisualContract? contract) => Get(contract) == Demo;
    public static bool IsEvidence(FcVisualContract? contract) => Get(contract) == Evidence;

    /// <summary>
    /// Every role except B-roll, including those derived from flags, needs a candidate search.
    /// </summary>
    public static bool RequiresCandidateSearch(FcVisualContract? contract) => !IsBroll(contract);

    /// <summary>
    /// Keeps the boolean flags aligned with the explicit role so code that still reads
    /// those properties sees the same decision.
    /// </summary>
    public static void Normalize(FcVisualContract contract)
    {
        // Resolve before writing, because the flags this method overwrites feed Get when no
        // explicit role is set.
        var role = Get(contract);
        contract.VisualRole = role;

        // Evidence implies semantic review too, so readers of either flag see a stricter role.
        if (role == Evidence)
        {
            contract.HardEvidenceRequired = true;
            contract.SemanticReviewRequired = true;
        }
        else if (role == Demo)
        {
            contract.HardEvidenceRequired = false;
            contract.SemanticReviewRequired = true;
        }
        else
        {
            contract.HardEvidenceRequired = false;
            contract.SemanticReviewRequired = false;
        }
    }
}
