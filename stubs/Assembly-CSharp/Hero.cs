// Stand-in for the game's hero, player data, enemies, input and attack types: the state the
// plugins read and the few actions the host drives (dash, bind, attack, damage). Not the game's code.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using GlobalEnums;
using HutongGames.PlayMaker.Actions;
using InControl;
using UnityEngine;

public class PlayerData
{
    readonly Dictionary<string, bool> _bools = new Dictionary<string, bool>();
    readonly HashSet<string> _unlockedTools = new HashSet<string>();
    readonly HashSet<string> _equippedTools = new HashSet<string>();

    public static PlayerData instance { get; set; }

    public int health = 5;
    public int maxHealth = 5;
    public int healthBlue;
    public int silk = 9;
    public string CurrentCrestID = "Hunter";

    public bool GetBool(string boolName) => _bools.TryGetValue(boolName, out bool v) && v;
    public void SetBool(string boolName, bool value) => _bools[boolName] = value;

    internal bool IsToolUnlocked(string toolName) => _unlockedTools.Contains(toolName);
    internal bool IsToolEquipped(string toolName) => _equippedTools.Contains(toolName);
    internal void SetToolUnlocked(string toolName, bool value) { if (value) _unlockedTools.Add(toolName); else _unlockedTools.Remove(toolName); }
    public void SetToolEquipped(string toolName, bool value) { if (value) _equippedTools.Add(toolName); else _equippedTools.Remove(toolName); }
}

public class HeroControllerStates
{
    public bool facingRight;
    public bool dashing;
    public bool isBinding;
    public bool upAttacking;
    public bool downAttacking;
    public bool invulnerable;
}

public static class SilkSpool
{
    public enum SilkTakeSource { Normal, Attack, Bind, Skill }
}

public class HeroController : MonoBehaviour
{
    const float DashLength = 0.2f;
    const float BindLength = 0.6f;
    const float AttackLength = 0.35f;

    public static HeroController instance { get; private set; }

    public HeroControllerStates cState = new HeroControllerStates();
    public PlayerData playerData;
    public bool invincible;
    // The dash ends at this time; PhaseStepDash reads and moves it by this name.
    public float dashStopTime;

    float _bindLeft;
    float _attackLeft;
    NailAttackBase _nail;
    readonly ListenForAttack _listenForAttack = new ListenForAttack();

    void Awake()
    {
        instance = this;
        playerData = PlayerData.instance;
        EventRegister.Listen("ADD BLUE HEALTH", () => playerData.healthBlue++);
    }

    void Update()
    {
        // The hero's attack state machine listens for the attack input every frame.
        _listenForAttack.OnUpdate();
        if (cState.dashing && Time.time >= dashStopTime) cState.dashing = false;
        if (cState.isBinding && (_bindLeft -= Time.deltaTime) <= 0f) EndBind();
        if (_nail != null && (_attackLeft -= Time.deltaTime) <= 0f) FinishAttack();
    }

    public void FaceRight() => Face(true);
    public void FaceLeft() => Face(false);

    // The hero's art faces left, so facing right mirrors it.
    void Face(bool right)
    {
        cState.facingRight = right;
        Vector3 s = transform.localScale;
        transform.localScale = new Vector3(right ? -Mathf.Abs(s.x) : Mathf.Abs(s.x), s.y, s.z);
    }

    public void StartDash()
    {
        cState.dashing = true;
        dashStopTime = Time.time + DashLength;
    }

    // A bind spends 9 silk at once, then heals when it ends.
    public void StartBind()
    {
        if (cState.isBinding || playerData.silk < 9) return;
        playerData.silk -= 9;
        cState.isBinding = true;
        _bindLeft = BindLength;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void EndBind()
    {
        cState.isBinding = false;
        playerData.health = Math.Min(playerData.maxHealth, playerData.health + 3);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void TakeDamage(int damageAmount)
    {
        playerData.health = Math.Max(0, playerData.health - damageAmount);
    }

    public void TakeSilk(int amount, SilkSpool.SilkTakeSource source)
    {
        playerData.silk = Math.Max(0, playerData.silk - amount);
    }

    // The nail swings in the given direction: its attack starts now and its damage ends later.
    public void Attack(AttackDirection direction)
    {
        if (_nail != null) FinishAttack();
        cState.upAttacking = direction == AttackDirection.upward;
        cState.downAttacking = direction == AttackDirection.downward;
        string slash = direction == AttackDirection.upward ? "UpSlash" : direction == AttackDirection.downward ? "DownSlash" : "Slash";
        _nail = transform.Find("Attacks/" + slash)?.GetComponent<NailAttackBase>();
        _attackLeft = AttackLength;
        _nail?.StartAttack();
    }

    void FinishAttack()
    {
        NailAttackBase nail = _nail;
        _nail = null;
        cState.upAttacking = cState.downAttacking = false;
        nail?.EndDamage();
    }
}

public class NailAttackBase : MonoBehaviour
{
    public event Action AttackStarting;
    public event Action<bool> EndedDamage;

    internal void StartAttack() => AttackStarting?.Invoke();
    internal void EndDamage() => EndedDamage?.Invoke(false);
}

public class HealthManager : MonoBehaviour
{
    public Vector3 TargetPoint => transform.position;
}

public class GameManager : MonoBehaviour
{
    public static GameManager instance { get; private set; }

    public bool isPaused;

    void Awake() => instance = this;
}

// Reads the frame's input into the hero's actions, as the game's input handler does.
public class InputHandler : MonoBehaviour
{
    public HeroActions inputActions = new HeroActions();

    void Update()
    {
        inputActions.Attack.Set(Input.GetButtonDown("Attack"));
        inputActions.Up.Set(Input.GetAxisRaw("Vertical") > 0.5f);
        inputActions.Down.Set(Input.GetAxisRaw("Vertical") < -0.5f);
    }
}

public class HeroActions
{
    public PlayerAction Attack = new PlayerAction();
    public PlayerAction Up = new PlayerAction();
    public PlayerAction Down = new PlayerAction();
}

namespace InControl
{
    public class PlayerAction
    {
        public bool IsPressed { get; private set; }
        public bool WasPressed { get; private set; }

        internal void Set(bool pressed)
        {
            WasPressed = pressed && !IsPressed;
            IsPressed = pressed;
        }
    }
}

namespace GlobalEnums
{
    public enum AttackDirection { normal, upward, downward }
}

namespace HutongGames.PlayMaker.Actions
{
    // The hero attack state's action: starts an attack when the attack input is pressed.
    public class ListenForAttack
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnUpdate()
        {
            var gm = GameManager.instance;
            var ih = gm ? gm.GetComponent<InputHandler>() : null;
            if (ih == null || gm.isPaused || !ih.inputActions.Attack.WasPressed || !HeroController.instance) return;
            AttackDirection dir = ih.inputActions.Up.IsPressed ? AttackDirection.upward
                : ih.inputActions.Down.IsPressed ? AttackDirection.downward : AttackDirection.normal;
            HeroController.instance.Attack(dir);
        }
    }
}

// Deals the hero's damage to what its object touches; the flags say whom it may hurt.
public class DamageEnemies : MonoBehaviour
{
    public bool isHeroDamage;
    public bool onlyDamageEnemies;
    public float onlyDamageEnemiesChance;
}
