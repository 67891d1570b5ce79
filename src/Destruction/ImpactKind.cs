/*
 * Kind values for ImpactEvent; Blunt is 0, so a default event reads as Blunt.
 */
namespace MapDestruction.Destruction;

public enum ImpactKind
{
    Blunt = 0,
    Bullet = 1,
    Explosion = 2,
}
