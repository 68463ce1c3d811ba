// Stand-in for the game (Valheim): characters, humanoids and players, hits, attacks, held items, status
// effects and the player's save. Each member does the one plain thing its name says; written from the
// plugin's calls and patches, not from the game's code.
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Only GetHoverText is declared; the game's interface also has GetHoverName.
/// </summary>
public interface Hoverable
{
    string GetHoverText();
}

public sealed class HitData
{
    public float m_damage;
    public Character m_attacker;
    public float GetTotalDamage() => m_damage;
    public Character GetAttacker() => m_attacker;
}

public sealed class Attack
{
    internal float m_time;
    internal bool m_stopped;
    public void Stop() => m_stopped = true;
}

public class StatusEffect
{
    public string m_name = "";
}

public sealed class SE_Burning : StatusEffect { }
public sealed class SE_Poison : StatusEffect { }
public sealed class SE_Smoke : StatusEffect { }

public sealed class SE_Stats : StatusEffect
{
    public float m_healthPerTick;
    public float m_healthOverTime;
}

public sealed class SEMan
{
    private readonly List<StatusEffect> effects = new();
    public List<StatusEffect> GetStatusEffects() => effects;
    public StatusEffect AddStatusEffect(StatusEffect effect) { effects.Add(effect); return effect; }
    public bool RemoveStatusEffect(StatusEffect effect, bool quiet = false) => effects.Remove(effect);
}

/// <summary>The held item objects of a humanoid.</summary>
public sealed class VisEquipment : MonoBehaviour
{
    internal GameObject m_leftItemInstance;
    internal GameObject m_rightItemInstance;
}

/// <summary>The save that the host keeps for a player between sessions.</summary>
public sealed class PlayerProfile
{
    internal readonly Dictionary<string, string> m_playerData = new();
}

public class Character : MonoBehaviour
{
    public enum Faction { Players, Monsters }
    private static readonly List<Character> s_characters = new();

    public float m_speed = 4f, m_walkSpeed = 1.6f, m_runSpeed = 7f, m_crouchSpeed = 2f, m_swimSpeed = 2f;
    public float m_health = 100f;
    public bool m_aiSkipTarget;
    public Faction m_faction = Faction.Monsters;
    public bool m_crouching, m_run, m_jumping, m_staggering;
    public Vector3 m_moveDir;
    public Character m_killer;
    private ZNetView m_nview;
    private Animator m_animator;
    private bool m_isDead;
    private HitData m_lastHit;
    private float m_hp;
    private readonly SEMan m_seman = new();

    public static List<Character> GetAllCharacters() => s_characters;

    protected virtual void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_animator = GetComponentInChildren<Animator>();
        m_hp = m_health;
        s_characters.Add(this);
    }

    protected virtual void OnDestroy() => s_characters.Remove(this);

    /// <summary>Moves by the move vector at the current speed.</summary>
    protected virtual void FixedUpdate()
    {
        m_jumping = false;
        if (m_isDead) return;
        // Moves the transform directly by speed times frame time, with no Rigidbody or collision
        // as the game uses.
        transform.position += m_moveDir * ((m_run ? m_runSpeed : m_crouching ? m_crouchSpeed : m_speed) * Time.deltaTime);
    }

    public SEMan GetSEMan() => m_seman;
    public bool IsDead() => m_isDead;
    public float GetHealth() => m_hp;
    public float GetMaxHealth() => m_health;
    public void SetHealth(float health) => m_hp = Mathf.Clamp(health, 0f, GetMaxHealth());
    public Vector3 GetEyePoint() => transform.position + Vector3.up * 1.6f;
    public bool IsStaggering() => m_staggering;

    /// <summary>
    /// Health drops by the full damage right away, with no resistance, armour or block and no
    /// network message to the owner as in the game.
    /// </summary>
    public void Damage(HitData hit) => ApplyDamage(hit);

    private void ApplyDamage(HitData hit)
    {
        if (m_isDead) return;
        SetHealth(GetHealth() - hit.GetTotalDamage());
        m_lastHit = hit;
        OnDamaged(hit);
        CheckDeath();
    }

    public void Heal(float hp)
    {
        if (!m_isDead) SetHealth(Mathf.Min(GetHealth() + hp, GetMaxHealth()));
    }

    public void ApplyPushback(Vector3 dir, float force) => transform.position += dir.normalized * force;

    public void Stagger(Vector3 forceDirection) => m_staggering = true;

    public void Jump()
    {
        if (!m_isDead) m_jumping = true;
    }

    /// <summary>A damaged monster turns on its attacker.</summary>
    protected virtual void OnDamaged(HitData hit) => GetComponent<MonsterAI>()?.SetTarget(hit.GetAttacker());

    private void CheckDeath()
    {
        if (!m_isDead && GetHealth() <= 0f) OnDeath();
    }

    protected virtual void OnDeath()
    {
        m_isDead = true;
        m_killer = m_lastHit.GetAttacker();
    }
}

public class Humanoid : Character
{
    private Attack m_currentAttack;
    private VisEquipment m_visEquipment;
    public string m_lastUsedItem = "";

    protected override void Awake()
    {
        base.Awake();
        m_visEquipment = GetComponent<VisEquipment>();
    }

    /// <summary>An attack lasts half a second unless stopped.</summary>
    protected override void FixedUpdate()
    {
        if (m_currentAttack != null && (m_currentAttack.m_stopped || (m_currentAttack.m_time += Time.deltaTime) > 0.5f))
            m_currentAttack = null;
        base.FixedUpdate();
    }

    public bool InAttack() => m_currentAttack != null;

    public bool StartAttack(Character target, bool secondaryAttack)
    {
        if (IsDead() || InAttack()) return false;
        m_currentAttack = new Attack();
        return true;
    }

    public void UseItem(string item) => m_lastUsedItem = item;

    /// <summary>Hides the held item objects; true when any was shown.</summary>
    public bool HideHandItems(bool onlyRightHand, bool animation)
    {
        bool hid = false;
        foreach (GameObject item in HeldItems(onlyRightHand))
        {
            hid |= item.activeSelf;
            item.SetActive(false);
        }
        return hid;
    }

    public void ShowHandItems(bool onlyRightHand, bool animation)
    {
        foreach (GameObject item in HeldItems(onlyRightHand)) item.SetActive(true);
    }

    private IEnumerable<GameObject> HeldItems(bool onlyRightHand)
    {
        if (m_visEquipment == null) yield break;
        if (m_visEquipment.m_rightItemInstance != null) yield return m_visEquipment.m_rightItemInstance;
        if (!onlyRightHand && m_visEquipment.m_leftItemInstance != null) yield return m_visEquipment.m_leftItemInstance;
    }
}

public class Player : Humanoid, Hoverable
{
    public static Player m_localPlayer;
    private static readonly List<Player> s_players = new();

    public string m_playerName = "";
    public Dictionary<string, string> m_customData = new();
    /// <summary>What is under the crosshair; the host sets it.</summary>
    public GameObject m_hovering;
    public Vector3 m_lookDir = Vector3.forward;
    public string m_emote = "";
    public bool m_attached, m_doodadControl, m_guardianPowerUsed, m_ghostMode, m_debugFly;
    public GameObject m_lastInteract;
    private GameObject m_placementGhost;
    private bool m_inDodge, m_teleporting, m_useHeld, m_hideHeld;
    private bool m_attackFlag, m_jumpFlag, m_dodgeFlag;

    public static List<Player> GetAllPlayers() => s_players;

    protected override void Awake()
    {
        base.Awake();
        m_faction = Faction.Players;
        m_lookDir = transform.forward;
        s_players.Add(this);
    }

    protected override void OnDestroy()
    {
        base.OnDestroy();
        s_players.Remove(this);
        if (m_localPlayer == this) m_localPlayer = null;
    }

    /// <summary>The local player's input: Use on the hovered object, Hide toggling the held items, the hotbar
    /// keys, the placement ghost.</summary>
    private void Update()
    {
        if (this != m_localPlayer || !TakeInput()) return;
        bool use = ZInput.GetButton("Use"), hide = ZInput.GetButton("Hide");
        if (use && m_hovering != null) Interact(m_hovering, m_useHeld, false);
        if (hide && !m_hideHeld && !HideHandItems(false, true)) ShowHandItems(false, true);
        m_useHeld = use;
        m_hideHeld = hide;
        for (int slot = 1; slot <= 8; slot++)
            if (ZInput.GetButton("Hotbar" + slot)) UseHotbarItem(slot);
        UpdatePlacementGhost(false);
    }

    /// <summary>Starts what the stored control flags name, then moves.</summary>
    protected override void FixedUpdate()
    {
        m_inDodge = m_teleporting = false;
        if (m_attackFlag) StartAttack(null, false);
        if (m_jumpFlag) Jump();
        if (m_dodgeFlag) Dodge(m_moveDir);
        m_attackFlag = m_jumpFlag = m_dodgeFlag = false;
        base.FixedUpdate();
    }

    private bool TakeInput() => !Menu.IsVisible();

    public void SetControls(Vector3 movedir, bool attack, bool attackHold, bool secondaryAttack, bool secondaryAttackHold,
        bool block, bool blockHold, bool jump, bool crouch, bool run, bool autoRun, bool dodge)
    {
        m_moveDir = movedir;
        m_attackFlag = attack || secondaryAttack;
        m_jumpFlag = jump;
        m_dodgeFlag = dodge;
        m_run = run || autoRun;
        SetCrouch(crouch);
    }

    public bool Interact(GameObject go, bool hold, bool alt)
    {
        // Only records the object; the game's player calls the Interactable on it.
        m_lastInteract = go;
        return true;
    }

    public void UseHotbarItem(int index) => UseItem("hotbar " + index);
    public void Dodge(Vector3 dodgeDir) => m_inDodge = true;
    public bool InDodge() => m_inDodge;
    public void StartEmote(string emote) => m_emote = emote;
    private void StopEmote() => m_emote = "";
    private void SetCrouch(bool crouch) => m_crouching = crouch;
    public bool ActivateGuardianPower() => m_guardianPowerUsed = true;
    public void AttachStop() => m_attached = false;
    public void StopDoodadControl() => m_doodadControl = false;
    public bool IsTeleporting() => m_teleporting;
    public bool InGhostMode() => m_ghostMode;
    public bool InDebugFlyMode() => m_debugFly;
    public Vector3 GetLookDir() => m_lookDir;
    public string GetPlayerName() => m_playerName;
    public string GetHoverText() => GetPlayerName();

    public bool TeleportTo(Vector3 pos, Quaternion rot, bool distantTeleport)
    {
        transform.position = pos;
        transform.rotation = rot;
        return m_teleporting = true;
    }

    /// <summary>Shows the building piece's ghost while there is one.</summary>
    public void UpdatePlacementGhost(bool flashGuardStone)
    {
        if (m_placementGhost != null) m_placementGhost.SetActive(true);
    }

    /// <summary>
    /// Players ignore the attacker here, so a hit on a player never changes any monster's target.
    /// </summary>
    protected override void OnDamaged(HitData hit) { }

    public void Save(PlayerProfile profile)
    {
        profile.m_playerData.Clear();
        foreach (KeyValuePair<string, string> item in m_customData) profile.m_playerData[item.Key] = item.Value;
    }

    public void Load(PlayerProfile profile) => m_customData = new Dictionary<string, string>(profile.m_playerData);
}
