namespace Game.Systems
{
    /// <summary>
    /// Numbers are explicit so that adding a cue never renumbers the existing ones. None = 0 is the
    /// enum's default value.
    /// </summary>
    public enum SfxCueId
    {
        None = 0,
        PlayerShot = 1,
        PlayerHit = 2,
        PlayerRevive = 3,
        IaiChargeStart = 4,
        IaiGaugeMax = 5,
        IaiRelease = 6,
        BossBarrierHit = 7,
        BossDamage = 8,
        BossBulletFire = 9,
        ButtonHover = 10,
        ButtonSubmit = 11,
        EventLineNext = 12,
        PlayerGraze = 13,
        BombUse = 14,
        SpellCardStart = 15,
        EnemyDamage = 16,
        BossDefeat = 17,
        PlayerHitStart = 18
    }
}
