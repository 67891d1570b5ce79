/*
 * Two quality tiers with fixed values; PC is 0, so default(QualityTier) is PC.
 */
namespace MapDestruction.Core;

public enum QualityTier
{
    PC = 0,
    Quest = 1,
}
