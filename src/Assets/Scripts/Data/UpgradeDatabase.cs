/*
 * Editable asset that holds a list of upgrade node assets and returns that same array reference
 * through Nodes.
 */
using UnityEngine;

namespace Game.Data
{
    // Container for upgrade node assets.
    [CreateAssetMenu(fileName = "UpgradeDatabase", menuName = "Game/Upgrade Database")]
    public sealed class UpgradeDatabase : ScriptableObject
    {
        [SerializeField] private UpgradeNodeData[] nodes;

        public UpgradeNodeData[] Nodes => nodes;
    }
}
