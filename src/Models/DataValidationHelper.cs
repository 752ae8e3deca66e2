namespace AionDpsMeter.Services.Models;

/// <summary>
/// Helper for validating skill data.
/// </summary>
internal class DataValidationHelper
{
    /// <summary>
    /// Validates if a skill code is within reasonable boundaries.
    /// </summary>
    /// <param name="code">The skill code to validate.</param>
    /// <returns>True if the skill code is within normal ranges.</returns>
    public static bool IsReasonableSkillCode(int code)
    {
        if (code < 1 || code > 299999999)
            return false;

        // This range lies inside the next one, so it adds no codes of its own.
        if (code >= 3000000 && code <= 3099999) return true;

        if (code >= 1000000 && code <= 9999999) return true;

        if (code >= 100000 && code < 200000) return true;

        if (code >= 11000000 && code < 20000000) return true;

        // Specialization offsets
        int[] offsets = { 0, 10, 20, 30, 40, 50, 120, 130, 140, 150, 230, 240, 250, 340, 350, 450 };
        // A code passes if removing one offset lands in a base range, e.g. 11000240 - 240 =
        // 11000000. The 11000000 base is narrower here, stopping below 19000000.
        foreach (var offset in offsets)
        {
            var baseCode = code - offset;
            if (baseCode >= 11000000 && baseCode < 19000000) return true;
            if (baseCode >= 100000 && baseCode < 200000) return true;
        }

        return false;
    }
}
