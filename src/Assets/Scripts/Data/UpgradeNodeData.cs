/*
 * Defines one purchasable upgrade as an editable asset: an id, plain and localized name and
 * description, a price, an effect type with an integer amount, and other node assets listed as
 * prerequisites. The Resolved getters pass the plain text field into LocalizedText.Resolve. The
 * price getter applies a floor of 1.
 */
using UnityEngine;

namespace Game.Data
{
    [CreateAssetMenu(fileName = "UpgradeNodeData", menuName = "Game/Upgrade Node Data")]
    public sealed class UpgradeNodeData : ScriptableObject
    {
        /// <summary>
        /// New assets start with these values.
        /// </summary>
        [SerializeField] private string nodeId = "bomb_plus_1";
        [SerializeField] private string displayName = "Bomb+ I";
        [TextArea(2, 5)]
        [SerializeField] private string description = "Initial bomb count +1";
        [SerializeField] private LocalizedText localizedDisplayName;
        [SerializeField] private LocalizedText localizedDescription;
        [Min(1)]
        [SerializeField] private int priceFp = 200;
        [SerializeField] private UpgradeEffectType effectType = UpgradeEffectType.BombInitialCountAdd;
        [SerializeField] private int effectIntValue = 1;
        /// <summary>
        /// References to other node assets of the same type; the array may be empty.
        /// </summary>
        [SerializeField] private UpgradeNodeData[] prerequisites;

        public string NodeId => nodeId;
        public string DisplayName => displayName;
        public string ResolvedDisplayName => localizedDisplayName.Resolve(displayName);
        public string Description => description;
        public string ResolvedDescription => localizedDescription.Resolve(description);
        /// <summary>
        /// A serialized price of 0 or less reads as 1.
        /// </summary>
        public int PriceFp => Mathf.Max(1, priceFp);
        public UpgradeEffectType EffectType => effectType;
        public int EffectIntValue => effectIntValue;
        public UpgradeNodeData[] Prerequisites => prerequisites;
    }
}
