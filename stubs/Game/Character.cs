// Stand-in for the game's Character and Player: walk, jump, gravity and fall damage on landing,
// stamina with a regen timer, attacks, inventory, foods and status effects, and the local input
// handed to SetControls each physics tick. Methods that Harmony patches are kept from inlining.
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Character : MonoBehaviour
{
    protected GameObject m_visual;
    protected Animator m_animator;
    protected Rigidbody m_body;
    public Vector3 m_moveDir;
    public bool m_run;
    public bool m_walk;
    public bool m_crouch;
    public bool m_jump;
    public float m_speed = 5f;
    public float m_runSpeed = 7f;
    public float m_walkSpeed = 2f;
    public float m_crouchSpeed = 2f;
    public float m_jumpForce = 8f;
    /// <summary>The highest point since the feet left the ground; landing more than 4 m below it hurts.</summary>
    public float m_maxAirAltitude;
    public float m_health = 100f;
    protected float m_attackTimer;

    public virtual void Awake()
    {
        m_body = GetComponent<Rigidbody>();
        m_visual = transform.Find("Visual").gameObject;
        m_animator = m_visual.GetComponent<Animator>();
    }

    /// <summary>
    /// Ground here is just a height of 0.001 or less, whereas the game tracks ground contact from
    /// collisions.
    /// </summary>
    public bool IsOnGround() => transform.position.y <= 0.001f;
    /// <summary>
    /// Always false in this stub, so swimming never blocks take-off; in the game it is true while
    /// the character is in water.
    /// </summary>
    public bool IsSwimming() => false;
    /// <summary>
    /// Always false here; in the game it is true while the player is attached, as when sitting.
    /// </summary>
    public bool IsAttached() => false;
    public bool IsDead() => m_health <= 0f;
    public bool InAttack() => m_attackTimer > 0f;
    public float GetHealth() => m_health;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateWalking(float dt)
    {
        if (!IsOnGround())
        {
            return;
        }
        float speed = m_walk || m_crouch ? m_walkSpeed : m_run ? m_runSpeed : m_speed;
        Vector3 v = m_moveDir * speed;
        v.y = m_jump ? m_jumpForce : m_body.linearVelocity.y;
        m_body.linearVelocity = v;
    }

    protected virtual void FixedUpdate()
    {
        float dt = Time.fixedDeltaTime;
        m_attackTimer -= dt;
        UpdateWalking(dt);
        float y = transform.position.y;
        if (!IsOnGround())
        {
            m_maxAirAltitude = Mathf.Max(m_maxAirAltitude, y);
        }
        else
        {
            if (m_maxAirAltitude - y > 4f)
            {
                m_health -= (m_maxAirAltitude - y - 4f) * 8f;
            }
            m_maxAirAltitude = y;
        }
        m_animator.SetBool("falling", !IsOnGround());
        m_animator.SetBool("attack", InAttack());
    }
}

public class Player : Character
{
    public static Player m_localPlayer;
    public string m_name = "Player";
    public float m_stamina = 100f;
    public float m_maxStamina = 100f;
    public float m_staminaRegen = 6f;
    public float m_staminaRegenDelay = 1f;
    public float m_dodgeStaminaUsage = 10f;
    private float m_staminaRegenTimer;
    private bool m_walkHeld;
    private readonly Inventory m_inventory = new Inventory();
    private readonly List<Food> m_foods = new List<Food>();
    private readonly SEMan m_seman = new SEMan();

    public class Food
    {
        public string m_name;
        public ItemDrop.ItemData m_item;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void Awake() => base.Awake();

    public string GetPlayerName() => m_name;
    public Inventory GetInventory() => m_inventory;
    public List<Food> GetFoods() => m_foods;
    public SEMan GetSEMan() => m_seman;
    public float GetStamina() => m_stamina;

    public void UseStamina(float v)
    {
        m_stamina = Mathf.Max(0f, m_stamina - v);
        m_staminaRegenTimer = m_staminaRegenDelay;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateStats(float dt)
    {
        m_staminaRegenTimer -= dt;
        if (m_staminaRegenTimer <= 0f)
        {
            m_stamina = Mathf.Min(m_maxStamina, m_stamina + m_staminaRegen * dt);
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetControls(Vector3 movedir, bool attack, bool jump, bool crouch, bool run, bool dodge)
    {
        m_moveDir = movedir;
        m_run = run;
        m_crouch = crouch;
        m_jump = jump;
        if (attack && !InAttack())
        {
            m_attackTimer = 1f;
        }
        if (dodge && m_stamina >= m_dodgeStaminaUsage)
        {
            UseStamina(m_dodgeStaminaUsage);
            m_body.linearVelocity += m_moveDir * 6f;
        }
    }

    protected override void FixedUpdate()
    {
        if (this == m_localPlayer)
        {
            bool walk = ZInput.GetButton("walk");
            if (walk && !m_walkHeld)
            {
                m_walk = !m_walk;
            }
            m_walkHeld = walk;
            var move = new Vector3(Axis("right", "left"), 0f, Axis("forward", "back"));
            SetControls(move.normalized, ZInput.GetButton("attack"), ZInput.GetButton("jump"), ZInput.GetButton("crouch"),
                ZInput.GetButton("run"), ZInput.GetButton("dodge"));
            UpdateStats(Time.fixedDeltaTime);
        }
        base.FixedUpdate();
    }

    private static float Axis(string plus, string minus) => (ZInput.GetButton(plus) ? 1f : 0f) - (ZInput.GetButton(minus) ? 1f : 0f);

    /// <summary>Items the stand-in gives by prefab name (the example's equip and eat).</summary>
    public void EquipItem(string prefab) => m_inventory.m_items.Add(ItemDrop.ItemData.Of(prefab, true));
    public void UnequipItem(string prefab) => m_inventory.m_items.RemoveAll(i => i.m_dropPrefab.name == prefab);
    public void EatFood(string prefab) => m_foods.Add(new Food { m_name = prefab, m_item = ItemDrop.ItemData.Of(prefab, false) });
}

/// <summary>The keys held on this machine; the host presses and releases them.</summary>
public static class ZInput
{
    public static readonly HashSet<string> Held = new HashSet<string>();

    public static bool GetButton(string name) => Held.Contains(name);
}

public class ItemDrop : MonoBehaviour
{
    public class ItemData
    {
        public bool m_equipped;
        public GameObject m_dropPrefab;
        public SharedData m_shared = new SharedData();

        public class SharedData
        {
            public string m_name = "";
        }

        internal static ItemData Of(string prefab, bool equipped)
        {
            var drop = new GameObject(prefab);
            drop.SetActive(false);
            return new ItemData { m_equipped = equipped, m_dropPrefab = drop, m_shared = { m_name = "$item_" + prefab.ToLowerInvariant() } };
        }
    }
}

public class Inventory
{
    internal readonly List<ItemDrop.ItemData> m_items = new List<ItemDrop.ItemData>();

    public List<ItemDrop.ItemData> GetEquippedItems() => m_items.Where(i => i.m_equipped).ToList();
}

public class StatusEffect : ScriptableObject
{
    public string m_name = "";
}

public class SEMan
{
    private readonly List<StatusEffect> m_statusEffects = new List<StatusEffect>();

    public List<StatusEffect> GetStatusEffects() => m_statusEffects;

    /// <summary>Status effects are copies of the game's, so their object name ends in "(Clone)".</summary>
    public void AddStatusEffect(string name) =>
        m_statusEffects.Add(new StatusEffect { name = name + "(Clone)", m_name = "$se_" + name.ToLowerInvariant() });
}
