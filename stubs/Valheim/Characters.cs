// Stand-in for Valheim's characters: Character, Humanoid and Player with equipment, skills, blocking and damage, creatures' AI factions, the visible equipment, attacks and thrown projectiles.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public class Character : MonoBehaviour
{
    public enum Faction { Players, ForestMonsters, Boss }

    private static readonly List<Character> s_characters = new List<Character>();

    public string m_name = "";
    public Faction m_faction = Faction.ForestMonsters;
    public float m_health = 10f;
    // What the creature deals when it hits.
    public HitData.DamageTypes m_attackDamage;
    protected int m_level = 1;
    protected float m_currentHealth;
    protected bool m_dead;
    protected SEMan m_seman;

    protected virtual void Awake()
    {
        m_seman = new SEMan(this);
        m_currentHealth = GetMaxHealth();
        s_characters.Add(this);
    }

    public static List<Character> GetAllCharacters()
    {
        s_characters.RemoveAll(c => c == null);
        return s_characters;
    }

    public int GetLevel() => m_level;

    // The base health times the level: a one-star creature (level 2) has twice as much, a two-star one three times.
    public float GetMaxHealth() => m_health * m_level;

    public float GetHealth() => m_currentHealth;

    public bool IsDead() => m_dead;

    public Vector3 GetCenterPoint() => transform.position + Vector3.up;

    public SEMan GetSEMan() => m_seman;

    public virtual float GetSkillLevel(Skills.SkillType skill) => 0f;

    /// <summary>
    /// Hits land at once in this stub, with no resistances weighed, unlike Valheim, where
    /// Character.Damage sends the hit to the character's owner over the network and the damage step
    /// applies the character's damage modifiers.
    /// </summary>
    public void Damage(HitData hit)
    {
        if (m_dead || hit == null) return;
        Character attacker = hit.GetAttacker();
        if (this is Humanoid humanoid && humanoid.IsBlocking() && hit.m_blockable) humanoid.BlockAttack(hit, attacker);
        if (this is Player player) hit.ApplyArmor(player.GetBodyArmor());
        ApplyDamage(hit, true, true, HitData.DamageModifier.Normal);
    }

    /// <summary>
    /// showDamageText, triggerEffects and mod are ignored in this stub, which only subtracts the
    /// damage and logs the loss; in Valheim these arguments drive the floating damage numbers and
    /// hit effects.
    /// </summary>
    protected void ApplyDamage(HitData hit, bool showDamageText, bool triggerEffects, HitData.DamageModifier mod = HitData.DamageModifier.Normal)
    {
        float damage = hit.GetTotalDamage();
        if (damage <= 0f) return;
        m_currentHealth -= damage;
        Terminal.Show(Localization.instance.Localize(m_name) + " takes " + damage.ToString("0.#", System.Globalization.CultureInfo.InvariantCulture) +
                      " damage (health " + Math.Max(0f, m_currentHealth).ToString("0.#", System.Globalization.CultureInfo.InvariantCulture) + ").");
        if (m_currentHealth <= 0f)
        {
            m_currentHealth = 0f;
            m_dead = true;
            Terminal.Show(Localization.instance.Localize(m_name) + " died.");
        }
    }
}

public class Humanoid : Character
{
    protected ItemDrop.ItemData m_rightItem;
    protected Inventory m_inventory = new Inventory("Inventory", 8, 4);
    protected VisEquipment m_visEquipment;
    protected bool m_blocking;
    public Attack m_currentAttack;

    protected override void Awake()
    {
        base.Awake();
        m_inventory.m_owner = this;
        m_visEquipment = GetComponent<VisEquipment>();
    }

    public Inventory GetInventory() => m_inventory;

    public ItemDrop.ItemData GetCurrentWeapon() => m_rightItem;

    public bool IsBlocking() => m_blocking;

    public void SetBlocking(bool blocking) => m_blocking = blocking;

    public bool EquipItem(ItemDrop.ItemData item, bool triggerEquipEffects = true)
    {
        if (item == null || !m_inventory.ContainsItem(item) || !item.IsEquipable()) return false;
        if (m_rightItem == item) return true;
        if (m_rightItem != null) UnequipItem(m_rightItem, triggerEquipEffects);
        m_rightItem = item;
        item.m_equipped = true;
        if (item.m_shared.m_equipStatusEffect != null) m_seman.AddStatusEffect(item.m_shared.m_equipStatusEffect);
        if (m_visEquipment != null)
        {
            m_visEquipment.SetRightBackItem("");
            m_visEquipment.SetRightItem(item.m_dropPrefab != null ? item.m_dropPrefab.name : "");
        }
        return true;
    }

    // The weapon taken out of the hand is put away on the back while it stays in the inventory.
    public void UnequipItem(ItemDrop.ItemData item, bool triggerEquipEffects = true)
    {
        if (item == null || item != m_rightItem) return;
        m_rightItem = null;
        item.m_equipped = false;
        if (item.m_shared.m_equipStatusEffect != null) m_seman.RemoveStatusEffect(item.m_shared.m_equipStatusEffect.NameHash());
        if (m_visEquipment != null)
        {
            m_visEquipment.SetRightItem("");
            m_visEquipment.SetRightBackItem(m_inventory.ContainsItem(item) && item.m_dropPrefab != null ? item.m_dropPrefab.name : "");
        }
    }

    // The item leaves the inventory: it can't stay in the hand or on the back.
    public void OnItemRemoved(ItemDrop.ItemData item)
    {
        if (item == m_rightItem) UnequipItem(item);
        if (m_visEquipment != null && item.m_dropPrefab != null && m_visEquipment.BackItemName == item.m_dropPrefab.name &&
            !m_inventory.GetAllItems().Any(i => i.m_dropPrefab == item.m_dropPrefab))
            m_visEquipment.SetRightBackItem("");
    }

    /// <summary>
    /// Only the right-hand item can block in this stub, unlike Valheim's Humanoid, which blocks
    /// with the left-hand item, such as a shield, when one is equipped.
    /// </summary>
    protected ItemDrop.ItemData GetCurrentBlocker() => m_rightItem;

    // A block takes off up to the blocker's block power at its quality and the Blocking skill (with the status effects' levels).
    public bool BlockAttack(HitData hit, Character attacker)
    {
        ItemDrop.ItemData blocker = GetCurrentBlocker();
        if (blocker == null) return false;
        hit.BlockDamage(blocker.GetBlockPower(Mathf.Clamp01(GetSkillLevel(Skills.SkillType.Blocking) / 100f)));
        return true;
    }

    public bool StartAttack(Character target, bool secondaryAttack)
    {
        ItemDrop.ItemData weapon = GetCurrentWeapon();
        if (weapon == null) return false;
        Attack template = secondaryAttack ? weapon.m_shared.m_secondaryAttack : weapon.m_shared.m_attack;
        if (template == null || template.m_attackType == Attack.AttackType.None) return false;
        m_currentAttack = template.Clone();
        return m_currentAttack.Start(this, weapon);
    }
}

public class Player : Humanoid
{
    public static Player m_localPlayer;

    private readonly HashSet<string> m_knownRecipes = new HashSet<string>();
    private readonly HashSet<string> m_knownMaterial = new HashSet<string>();
    private readonly Dictionary<Skills.SkillType, float> m_skills = new Dictionary<Skills.SkillType, float>();
    private CraftingStation m_currentStation;
    private long m_playerID;

    protected override void Awake()
    {
        base.Awake();
        m_name = "Viking";
        m_faction = Faction.Players;
        m_playerID = DateTime.UtcNow.Ticks;
        m_inventory.m_onChanged = OnInventoryChanged;
    }

    // Every item the inventory holds becomes known whenever it changes, and with it any recipe it unlocks.
    private void OnInventoryChanged()
    {
        foreach (ItemDrop.ItemData item in m_inventory.GetAllItems()) m_knownMaterial.Add(item.m_shared.m_name);
        UpdateKnownRecipesList();
    }

    public long GetPlayerID() => m_playerID;

    public string GetPlayerName() => m_name;

    public void OnSpawned()
    {
        Message(MessageHud.MessageType.Center, "Welcome to the tenth world");
    }

    // Runs every frame on the game loop; the plugins hook it.
    public void Update()
    {
    }

    /// <summary>
    /// This stub only prints the text and ignores amount and icon, unlike Valheim's Player.Message,
    /// which shows the message on the MessageHud.
    /// </summary>
    public void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null)
    {
        Terminal.Show("[" + type + "] " + Localization.instance.Localize(msg));
    }

    public float GetBodyArmor()
    {
        float armor = m_inventory.GetAllItems().Where(i => i.m_equipped).Sum(i => i.GetArmor());
        m_seman.ApplyArmorMods(ref armor);
        return armor;
    }

    public override float GetSkillLevel(Skills.SkillType skill)
    {
        m_skills.TryGetValue(skill, out float level);
        m_seman.ModifySkillLevel(skill, ref level);
        return level;
    }

    public void SetCraftingStation(CraftingStation station) => m_currentStation = station;

    public CraftingStation GetCurrentCraftingStation() => m_currentStation;

    public bool IsMaterialKnown(string sharedName) => m_knownMaterial.Contains(sharedName);

    public bool IsRecipeKnown(string sharedName) => m_knownRecipes.Contains(sharedName);

    public ItemDrop.ItemData Pickup(string prefab, int stack, int quality) => m_inventory.AddItem(prefab, stack, quality, 0, 0L, "", true, false);

    public void UpdateKnownRecipesList()
    {
        foreach (Recipe recipe in ObjectDB.instance.m_recipes)
        {
            if (recipe == null || !recipe.m_enabled || recipe.m_item == null) continue;
            string name = recipe.m_item.m_itemData.m_shared.m_name;
            if (m_knownRecipes.Contains(name) || !HaveRequirements(recipe, true, 0)) continue;
            m_knownRecipes.Add(name);
            Message(MessageHud.MessageType.TopLeft, "New recipe: " + name);
        }
    }

    // Discovery asks whether any material of the recipe is known; crafting whether the inventory holds every amount.
    public bool HaveRequirements(Recipe recipe, bool discover, int qualityLevel, int amount = 1)
    {
        if (discover)
            return recipe.m_resources.Any(r => r.m_resItem != null && m_knownMaterial.Contains(r.m_resItem.m_itemData.m_shared.m_name));
        foreach (Piece.Requirement req in recipe.m_resources)
        {
            if (req.m_resItem == null) continue;
            int need = req.GetAmount(qualityLevel) * amount;
            if (need > 0 && m_inventory.CountItems(req.m_resItem.m_itemData.m_shared.m_name) < need) return false;
        }
        return true;
    }

    public void ConsumeResources(Piece.Requirement[] requirements, int qualityLevel, int itemQuality = -1)
    {
        foreach (Piece.Requirement req in requirements)
        {
            if (req.m_resItem == null) continue;
            int amount = req.GetAmount(qualityLevel);
            if (amount > 0) m_inventory.RemoveItem(req.m_resItem.m_itemData.m_shared.m_name, amount, itemQuality, false);
        }
    }
}

public class BaseAI : MonoBehaviour
{
    /// <summary>
    /// This stub compares only the two factions, unlike Valheim's BaseAI.IsEnemy, which also takes
    /// tamed creatures into account.
    /// </summary>
    public static bool IsEnemy(Character a, Character b)
    {
        if (a == null || b == null || a == b) return false;
        return a.m_faction != b.m_faction;
    }
}

public class VisEquipment : MonoBehaviour
{
    public Transform m_rightHand;
    public Transform m_backMelee;
    private GameObject m_rightItemInstance;
    private GameObject m_rightBackItemInstance;
    private string m_rightItem = "";
    private string m_rightBackItem = "";

    public string BackItemName => m_rightBackItem;

    public void SetRightItem(string name)
    {
        if (name == m_rightItem) return;
        m_rightItem = name;
        if (m_rightItemInstance != null) Destroy(m_rightItemInstance);
        m_rightItemInstance = name.Length > 0 ? AttachItem(name.GetStableHashCode(), 0, m_rightHand) : null;
    }

    public void SetRightBackItem(string name)
    {
        if (name == m_rightBackItem) return;
        m_rightBackItem = name;
        if (m_rightBackItemInstance != null) Destroy(m_rightBackItemInstance);
        m_rightBackItemInstance = name.Length > 0 ? AttachItem(name.GetStableHashCode(), 0, m_backMelee, true, true) : null;
    }

    // The item prefab's "attach" child is the model shown on the body.
    public GameObject AttachItem(int itemHash, int variant, Transform joint, bool enableEquipEffects = true, bool backAttach = false)
    {
        GameObject prefab = ObjectDB.instance.GetItemPrefab(itemHash);
        if (prefab == null) return null;
        Transform attach = prefab.transform.Find("attach");
        if (attach == null) return null;
        GameObject instance = Instantiate(attach.gameObject);
        instance.name = prefab.name;
        instance.transform.SetParent(joint, false);
        return instance;
    }
}

[Serializable]
public class Attack
{
    public enum AttackType { Horizontal, Vertical, Projectile, None }

    public AttackType m_attackType = AttackType.Horizontal;
    public float m_attackRange = 2.5f;
    public float m_attackStamina = 10f;
    public float m_damageMultiplier = 1f;
    public GameObject m_attackProjectile;
    public float m_projectileVel = 25f;
    public float m_projectileVelMin = 2f;
    public float m_projectileAccuracy = 2f;
    public float m_projectileAccuracyMin = 20f;
    // A thrown weapon leaves the hand and the inventory and flies as the projectile's item.
    public bool m_consumeItem;
    [NonSerialized] public Humanoid m_character;
    [NonSerialized] public ItemDrop.ItemData m_weapon;
    [NonSerialized] public Projectile m_lastProjectile;

    public Attack Clone() => (Attack)MemberwiseClone();

    /// <summary>
    /// This stub resolves the attack at once and always returns true, without checking or spending
    /// m_attackStamina; Valheim's Attack.Start refuses an attack the character lacks the stamina
    /// for and deals the hit later, on the animation's trigger.
    /// </summary>
    public bool Start(Humanoid character, ItemDrop.ItemData weapon)
    {
        m_character = character;
        m_weapon = weapon;
        if (m_attackType == AttackType.Projectile) ProjectileAttackTriggered();
        else DoMeleeAttack();
        return true;
    }

    private HitData MakeHit()
    {
        HitData.DamageTypes damage = m_weapon.GetDamage();
        damage.Modify(m_damageMultiplier);
        var hit = new HitData
        {
            m_damage = damage,
            m_pushForce = m_weapon.m_shared.m_attackForce,
            m_skill = m_weapon.m_shared.m_skillType,
            m_toolTier = (short)m_weapon.m_shared.m_toolTier,
            m_hitType = m_character is Player ? HitData.HitType.PlayerHit : HitData.HitType.EnemyHit
        };
        hit.SetAttacker(m_character);
        return hit;
    }

    // The nearest living enemy in reach takes the swing.
    private void DoMeleeAttack()
    {
        Vector3 from = m_character.transform.position;
        Character target = Character.GetAllCharacters()
            .Where(c => !c.IsDead() && BaseAI.IsEnemy(m_character, c) && Vector3.Distance(c.transform.position, from) <= m_attackRange)
            .OrderBy(c => Vector3.Distance(c.transform.position, from)).FirstOrDefault();
        if (target == null)
        {
            Terminal.Show("The swing hits nothing.");
            return;
        }
        HitData hit = MakeHit();
        hit.m_point = target.GetCenterPoint();
        hit.m_dir = (target.transform.position - from).normalized;
        target.Damage(hit);
    }

    public void ProjectileAttackTriggered()
    {
        if (m_consumeItem && m_weapon != null)
        {
            m_character.UnequipItem(m_weapon, false);
            m_character.GetInventory().RemoveItem(m_weapon);
        }
        FireProjectileBurst();
    }

    public void FireProjectileBurst()
    {
        if (m_attackProjectile == null || m_weapon == null) return;
        Vector3 origin = m_character.transform.position + Vector3.up * 1.5f;
        GameObject go = UnityEngine.Object.Instantiate(m_attackProjectile, origin, Quaternion.identity);
        Projectile projectile = m_lastProjectile = go.GetComponent<Projectile>();
        projectile.Setup(m_character, Vector3.forward * m_projectileVel, -1f, MakeHit(), m_weapon, null);
        if (m_consumeItem) projectile.m_spawnItem = m_weapon;
    }
}

public class Projectile : MonoBehaviour
{
    public HitData.DamageTypes m_damage;
    public float m_attackForce;
    public Skills.SkillType m_skill;
    public short m_toolTier;
    public float m_gravity = 5f;
    public float m_ttl = 4f;
    public EffectList m_hitEffects = new EffectList();
    [NonSerialized] public ItemDrop.ItemData m_spawnItem;
    [NonSerialized] public Character m_owner;
    [NonSerialized] public Vector3 m_vel;
    [NonSerialized] public bool m_didHit;
    private Character m_target;
    private Vector3 m_landing;
    private float m_timeLeft;

    // The shot flies straight and strikes the first living enemy within a metre of its line, else lands on the ground.
    public void Setup(Character owner, Vector3 velocity, float hitNoise, HitData hitData, ItemDrop.ItemData item, ItemDrop.ItemData ammo)
    {
        m_owner = owner;
        m_vel = velocity;
        m_timeLeft = m_ttl;
        if (hitData != null)
        {
            m_damage = hitData.m_damage;
            m_attackForce = hitData.m_pushForce;
            m_skill = hitData.m_skill;
            m_toolTier = hitData.m_toolTier;
        }
        Vector3 start = owner.transform.position;
        Vector3 dir = velocity.normalized;
        float range = velocity.magnitude * m_ttl * 0.5f;
        m_target = Character.GetAllCharacters()
            .Where(c => !c.IsDead() && BaseAI.IsEnemy(owner, c))
            .Select(c => new { c, along = Vector3.Dot(c.transform.position - start, dir) })
            .Where(x => x.along > 0f && x.along <= range && Vector3.Distance(start + dir * x.along, x.c.transform.position) <= 1f)
            .OrderBy(x => x.along).Select(x => x.c).FirstOrDefault();
        m_landing = m_target != null ? m_target.GetCenterPoint() : start + dir * range;
    }

    /// <summary>
    /// This stub moves the shot straight toward the point fixed in Setup and ignores m_gravity and
    /// collisions on the way, unlike Valheim's Projectile, whose velocity falls under m_gravity and
    /// which detects what it strikes as it moves.
    /// </summary>
    private void Update()
    {
        if (m_didHit)
        {
            Destroy(gameObject);
            return;
        }
        Vector3 to = m_landing - transform.position;
        float step = m_vel.magnitude * Time.deltaTime;
        m_timeLeft -= Time.deltaTime;
        if (to.magnitude > step && m_timeLeft > 0f)
        {
            transform.position = transform.position + to.normalized * step;
            return;
        }
        transform.position = m_landing;
        Collider collider = m_target != null ? m_target.GetComponent<Collider>() : null;
        OnHit(collider, m_landing, false, -m_vel.normalized);
    }

    public void OnHit(Collider collider, Vector3 hitPoint, bool water, Vector3 normal)
    {
        if (m_didHit) return;
        m_didHit = true;
        Character character = collider != null ? collider.GetComponentInParent<Character>() : null;
        if (character != null && !character.IsDead())
        {
            var hit = new HitData
            {
                m_damage = m_damage,
                m_point = hitPoint,
                m_dir = m_vel.normalized,
                m_pushForce = m_attackForce,
                m_skill = m_skill,
                m_toolTier = m_toolTier,
                m_ranged = true,
                m_hitType = m_owner is Player ? HitData.HitType.PlayerHit : HitData.HitType.EnemyHit
            };
            hit.SetAttacker(m_owner);
            character.Damage(hit);
        }
        m_hitEffects.Create(hitPoint, Quaternion.identity);
        SpawnOnHit(character != null ? character.gameObject : null, collider);
    }

    // A thrown item lies where it fell.
    public void SpawnOnHit(GameObject go, Collider collider)
    {
        if (m_spawnItem == null) return;
        ItemDrop.DropItem(m_spawnItem, 1, transform.position, Quaternion.identity);
        Terminal.Show(Localization.instance.Localize(m_spawnItem.m_shared.m_name) + " lies on the ground.");
    }

    private void LateUpdate()
    {
    }
}
