/*
 * Supplies the game's UI strings in Japanese, English or Simplified Chinese, choosing one each
 * time a property is read, based on the language currently held in GameSettingsState. Most
 * properties pass three literals to the private pick switch, so a language change takes effect on
 * the next read with no cache to clear. A few labels return one fixed string for every language.
 * StateLockedReachPhase builds a message around a phase number, and the public Pick lets other
 * code localize its own literals through the same selection.
 */
namespace Game.UI
{
    public static class UiTextCatalog
    {
        /// <summary>
        /// Each expression-bodied property re-runs pick on every read, so callers that want text to
        /// follow a language change should read it when drawing rather than store the result.
        /// </summary>
        public static string UpgradeShopTitle => pick("強化ショップ", "META HUB", "METAHUB");
        public static string StartGame => pick("開始", "Start Game", "开始游戏");
        public static string Recollection => pick("回想", "Recollection", "回想");
        public static string Settings => pick("設定", "Settings", "设置");
        /// <summary>
        /// Returns the same text whatever the language, because it does not go through pick.
        /// </summary>
        public static string Option => "OPTION";

        public static string Back => pick("戻る", "Back", "返回");
        public static string Play => pick("再生", "Play", "播放");
        public static string Retry => pick("再挑戦", "Retry", "重试");
        public static string ContinueHint => pick("Enter / Z / Spaceで進む", "Press Enter / Z / Space to continue", "按 Enter / Z / Space 继续");
        public static string RunClear => pick("ランクリア", "RUN CLEAR", "通关");
        public static string RunFailed => pick("ラン失敗", "RUN FAILED", "挑战失败");
        public static string PracticeClear => pick("フェーズ練習クリア", "PHASE PRACTICE CLEAR", "阶段练习完成");
        public static string PracticeFailed => pick("練習失敗", "PRACTICE FAILED", "练习失败");
        /// <summary>
        /// The three versions each state two things, no FP payout and no loop progress, so an edit
        /// to one should keep the others matching.
        /// </summary>
        public static string NoPracticePayout => pick("練習では修練値獲得なし / ループ進行なし", "No FP payout / no loop progress", "练习无 FP 奖励 / 不推进循环");

        /// <summary>
        /// These three audio labels, like On and Off below, are constant across languages.
        /// </summary>
        public static string Bgm => "BGM";
        public static string Se => "SE";
        public static string Voice => "VOICE";
        public static string Language => pick("言語", "Language", "语言");
        public static string KeyConfig => pick("キー設定", "Key Config", "按键设置");
        public static string ResetKeys => pick("キー初期化", "Reset Keys", "重置按键");
        public static string PressKey => pick("入力待ち...", "Press...", "等待输入...");

        public static string MoveUp => pick("上移動", "Move Up", "向上移动");
        public static string MoveDown => pick("下移動", "Move Down", "向下移动");
        public static string MoveLeft => pick("左移動", "Move Left", "向左移动");
        public static string MoveRight => pick("右移動", "Move Right", "向右移动");
        public static string Attack => pick("攻撃", "Attack", "攻击");
        public static string Focus => pick("低速", "Focus", "低速");
        public static string Bomb => pick("ボム", "Bomb", "炸弹");

        public static string WalletLabel => pick("所持修練値", "Wallet FP", "持有 FP");
        public static string LoopCountLabel => pick("ループ数", "Loop Count", "循环次数");
        public static string TrainingPointShort => pick("修練値", "FP", "FP");
        public static string GrazeTraining => pick("グレイズ修練値", "Graze FP", "擦弹 FP");
        public static string HitChainTraining => pick("連撃修練値", "Hit Chain FP", "连击 FP");
        public static string BossDamageTraining => pick("ボス攻撃修練値", "Boss Damage FP", "Boss 伤害 FP");
        public static string IaiClearTraining => pick("居合弾消し修練値", "Iai Clear FP", "居合消弹 FP");
        public static string SpellBreakTraining => pick("スペル突破修練値", "Spell Break FP", "符卡突破 FP");
        public static string CarryRate => pick("持ち帰り率", "Carry", "带回率");
        public static string ConfirmedTraining => pick("確定修練値", "Confirmed FP", "确认 FP");
        public static string HitChain => pick("連撃", "HitChain", "连击");
        public static string Boss => pick("ボス", "Boss", "Boss");
        public static string Phase => pick("フェーズ", "Phase", "阶段");
        public static string PracticePhase => pick("練習フェーズ", "Practice Phase", "练习阶段");
        public static string StartPractice => pick("練習開始", "Start Practice", "开始练习");
        public static string StartNextLoop => pick("次のループへ", "Start Run", "开始下一轮");
        public static string BackToTitle => pick("タイトルへ戻る", "Back To Title", "返回标题");

        public static string MissingNode => pick("<強化データなし>", "<Missing Node>", "<缺少强化数据>");
        public static string NoUpgradeDatabase => pick("UpgradeDatabaseが未設定です。", "No UpgradeDatabase assigned.", "未设置 UpgradeDatabase。");
        public static string BombBonus => pick("ボム", "Bomb", "炸弹");
        public static string AttackAdd => pick("攻撃", "Attack", "攻击");
        public static string Revive => pick("復活", "Revive", "复活");
        public static string Bits => pick("ビット", "Bits", "浮游炮");
        public static string IaiBase => pick("居合(Iai) 基本", "Iai (居合) Base", "居合(Iai) 基础");
        public static string Charge => pick("溜め", "Charge", "蓄力");
        public static string Radius => pick("範囲", "Radius", "范围");
        public static string BossStart => pick("開始補正", "Boss Start", "Boss 开始");
        public static string Practice => pick("練習", "Practice", "练习");
        public static string Unlocked => pick("解放", "Unlocked", "已解锁");
        public static string Locked => pick("未解放", "Locked", "未解锁");
        public static string On => "ON";
        public static string Off => "OFF";
        public static string StateInvalid => pick("無効", "Invalid", "无效");
        public static string StatePurchased => pick("購入済み", "Purchased", "已购买");
        public static string StateLockedPrerequisite => pick("前提未達", "Locked (Prerequisite)", "前置未满足");
        public static string StateNeedFp => pick("修練値不足", "Need FP", "FP 不足");
        public static string StateBuyable => pick("購入可能", "Buyable", "可购买");

        /// <summary>
        /// Builds the lock message with the phase number placed according to each language's own
        /// word order; for phase 3 in English it yields "Locked (Reach Phase 3)".
        /// </summary>
        public static string StateLockedReachPhase(int phaseNumber)
        {
            switch (Game.Systems.GameSettingsState.Language)
            {
                // The "0" custom format writes the integer with no decimals or group separators,
                // so 1234 becomes "1234".
                case Game.Systems.GameLanguage.English: return "Locked (Reach Phase " + phaseNumber.ToString("0") + ")";
                case Game.Systems.GameLanguage.ChineseSimplified: return "未解锁（到达阶段 " + phaseNumber.ToString("0") + "）";
                // Any language value other than English and ChineseSimplified, including Japanese,
                // falls through to this Japanese sentence, with the number between its two parts.
                default: return "フェーズ" + phaseNumber.ToString("0") + "到達で解放";
            }
        }

        /// <summary>
        /// Public entry point for code outside this class that needs a string not listed here; it
        /// applies exactly the same language rule as the properties.
        /// </summary>
        public static string Pick(string japanese, string english, string chineseSimplified)
        {
            return pick(japanese, english, chineseSimplified);
        }

        /// <summary>
        /// Argument order is fixed as Japanese, English, Chinese. Swapping two literals at a call
        /// site shows the wrong text with no error, since all three are plain strings.
        /// </summary>
        private static string pick(string japanese, string english, string chineseSimplified)
        {
            switch (Game.Systems.GameSettingsState.Language)
            {
                case Game.Systems.GameLanguage.English: return english;
                case Game.Systems.GameLanguage.ChineseSimplified: return chineseSimplified;
                // Japanese is the fallback for every unmatched enum value, so any GameLanguage
                // other than the two cases above shows the first argument.
                default: return japanese;
            }
        }
    }
}
