/*
 * Declares the two projectile owner values, Player and Enemy.
 */
namespace Game.Controllers
{
    public enum ProjectileOwner
    {
        Player,
        Enemy
    }
}
