using Game.Data;
using Game.Systems;
using UnityEngine;
using UnityEngine.Rendering;

namespace Game.Controllers
{
    public enum ProjectileOwner
    {
        Player,
        Enemy
    }
}
