/*
 * Checks numeric settings and computes a cast's health cost: Setting returns the fallback for NaN,
 * infinite or out-of-range values, and Cost folds the eitr cost into health.
 */
namespace BloodMagicCompanion
{
    internal static class CostModel
    {
        internal static bool Finite(float value)
        {
            return !float.IsNaN(value) && !float.IsInfinity(value);
        }

        internal static float Setting(float value, float minimum, float maximum, float fallback)
        {
            return Finite(value) && value >= minimum && value <= maximum ? value : fallback;
        }

        internal static float Cost(float health, float flat, float percent, float eitr, float skillFactor,
            float eitrPercent, float healthMultiplier, float skillReduction, float itemMultiplier)
        {
            float existing = (flat + health * percent / 100f) * healthMultiplier;
            // Each point of eitr costs eitrPercent of the current health.
            float surcharge = health * eitr * eitrPercent / 100f;
            // With 200 health, 40 percent, 60 eitr, 0.5 eitrPercent, 0.5 skill and 0.33 reduction:
            // 80 + 60 = 140, times 0.835 gives 116.9.
            return (existing + surcharge) * (1f - skillReduction * skillFactor) * itemMultiplier;
        }
    }
}
