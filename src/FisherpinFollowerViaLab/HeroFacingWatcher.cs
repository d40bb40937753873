/*
 * Tracks which way the hero faces and reports attack presses with a direction. Init binds
 * reflection handles to the HeroController's cState.facingRight, and Update then refreshes
 * FacingSign each frame. When that read is unavailable it falls back to SpriteRenderer.flipX, then
 * to the sign of localScale.x. Separately, a Harmony postfix on ListenForAttack.OnUpdate passes
 * each attack press to the plugin's OnAttack.
 */
using System;
using System.Reflection;
using UnityEngine;
using HarmonyLib;
using HutongGames.PlayMaker.Actions;

namespace FisherpinFollowerViaLab
{
    /// <summary>
    /// Reads hero's facing each frame (prefer HeroController.cState.facingRight),
    /// falls back to SpriteRenderer.flipX or scale sign.
    /// </summary>
    internal sealed class HeroFacingWatcher : MonoBehaviour
    {
        public Transform Hero { get; private set; }
        /// <summary>
        /// Starts at 1 (right) and keeps its last value whenever no source can be read, such as
        /// when Hero is missing.
        /// </summary>
        public int FacingSign { get; private set; } = 1; // +right / -left

        /// <summary>
        /// Assigned only from HeroController.instance, so while that is absent the reflection read
        /// is skipped and binding is retried every frame.
        /// </summary>
        private object _hc; // HeroController
        private FieldInfo _fiCState, _fiFacing;

        // AttackDirection 的 Postfix
        [HarmonyPatch(typeof(ListenForAttack), "OnUpdate")]
        private static class Patch_ListenForAttack_OnUpdate
        {
            private static void Postfix()
            {
                try
                {
                    var gm = GameManager.instance;
                    // Attack presses are ignored while the game is paused or has no GameManager.
                    if (gm == null || gm.isPaused) return;
                    var ih = gm.GetComponent<InputHandler>();
                    if (ih == null || ih.inputActions == null) return;

                    // 只在真正“按下攻击键”的那一帧触发
                    if (ih.inputActions.Attack.WasPressed)
                    {
                        // WasPressed is true only on the frame the key goes down, so holding
                        // attack reports one press.
                        var dir = DetectAttackDirection(ih);
                        FisherpinFollowerViaLabPlugin.OnAttack(dir);
                    }
                }
                catch (System.Exception ex)
                {
                    FisherpinFollowerViaLabPlugin.LogS?.LogWarning("[Fisherpin] Attack hook error: " + ex.Message);
                }
            }

            // 读取当前方向键
            private static GlobalEnums.AttackDirection DetectAttackDirection(InputHandler ih)
            {
                try
                {
                    // 上/下在按住时为按下状态
                    if (ih.inputActions.Up != null && ih.inputActions.Up.IsPressed) return GlobalEnums.AttackDirection.upward;
                    // Up is checked first, so holding both Up and Down gives upward.
                    if (ih.inputActions.Down != null && ih.inputActions.Down.IsPressed) return GlobalEnums.AttackDirection.downward;
                }
                catch { }
                // With neither key held, or if reading the keys throws, the attack counts as a
                // horizontal one.
                return GlobalEnums.AttackDirection.normal;
            }
        }
        public void Init(Transform hero)
        {
            Hero = hero;
            TryBindHC();
            // A null read keeps the default of 1 instead of overwriting it.
            FacingSign = ReadFacingOrFallback() ?? FacingSign;
        }
        void Update() {
            var v = ReadFacingOrFallback();
            if (v.HasValue) FacingSign = v.Value;
        }

        private void TryBindHC()
        {
            if (!Hero) return;
            try
            {
                var t = Hero.GetComponent("HeroController") ?.GetType();
                // The singleton wins over the Hero's own component because only it is stored in
                // _hc for later reads.
                if (HeroController.instance) { _hc = HeroController.instance; t = _hc.GetType(); }
                if (t != null)
                {
                    _fiCState = t.GetField("cState", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                    if (_fiCState != null)
                    {
                        // The component is used here only to find the facingRight field's type
                        // when no instance is bound.
                        var c = _fiCState.GetValue(_hc ?? Hero.GetComponent("HeroController"));
                        if (c != null)
                            _fiFacing = c.GetType().GetField("facingRight", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                    }
                }
            }
            catch { }
        }

        private int? ReadFacingOrFallback()
        {
            // 1) HeroController.cState.facingRight
            try
            {
                if (_hc != null && _fiCState != null && _fiFacing != null)
                {
                    var c = _fiCState.GetValue(_hc);
                    if (c != null)
                    {
                        bool fr = (bool)_fiFacing.GetValue(c);
                        return fr ? 1 : -1;
                    }
                }
                // HC 尚未绑定时重新尝试绑定
                if (_hc == null || _fiFacing == null) TryBindHC();
            }
            catch { }

            // 2) SpriteRenderer.flipX
            try
            {
                var sr = Hero ? Hero.GetComponent<SpriteRenderer>() : null;
                // flipX true is read as facing left (-1).
                if (sr) return sr.flipX ? -1 : 1;
            }
            catch { }

            // 3) localScale.x 符号
            if (Hero) return Mathf.Sign(Hero.localScale.x) >= 0 ? 1 : -1;
            // Reached only when Hero is missing, since the scale check maps a zero x to 1.
            return null;
        }
    }
}
