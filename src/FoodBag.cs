using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace TameTweaks
{
    /// The bag is an ordinary empty chest, but it watches its own inventory and
    /// tells the animal to eat when the animal is hurt and nothing is after it.
    internal class FoodBag : MonoBehaviour
    {
        /// <summary>
        /// Private game method found by reflection. If it is not found, this is null and the call
        /// in TryFeed is skipped.
        /// </summary>
        private static readonly MethodInfo OnConsumed =
            AccessTools.Method(typeof(Tameable), "OnConsumedItem");
        private static readonly AccessTools.FieldRef<BaseAI, float> LastFlee =
            AccessTools.FieldRefAccess<BaseAI, float>("m_lastFlee");

        private Tameable _tameable;
        private MonsterAI _ai;
        private Character _character;
        private ZNetView _nview;
        private Container _container;
        private float _timer;
        /// <summary>
        /// _havePosition false means the next frame only records a position and counts no distance.
        /// </summary>
        private Vector3 _lastPosition;
        private bool _havePosition;
        /// <summary>
        /// Distance under 50 m carried over toward the next award.
        /// </summary>
        private float _heavyMeters;

        /// Which bag belongs to which inventory, so the weight limit patch can find
        /// the right carry weight for a chest object.
        internal static readonly Dictionary<Inventory, FoodBag> ByInventory =
            new Dictionary<Inventory, FoodBag>();

        internal Character Character
        {
            get { return _character; }
        }

        internal Inventory Inventory
        {
            get { return _container == null ? null : _container.GetInventory(); }
        }

        /// How much this animal's bag will carry, weighed against the total weight of
        /// what is in it.
        internal float Capacity
        {
            get
            {
                // A two-star Boar (level 3) before the Handling multiplier: 50 + 2 × 50 = 150.
                return _character == null
                    ? Plugin.DefaultWeight.Value
                    : Plugin.CarryWeightFor(_character.name, _character.GetLevel()) *
                      Handling.MultOf(_character, Handling.Stat.Carry);
            }
        }

        internal static void Attach(Tameable tameable)
        {
            if (!Plugin.Enabled.Value)
            {
                return;
            }
            MonsterAI ai = tameable.GetComponent<MonsterAI>();
            ZNetView nview = tameable.GetComponent<ZNetView>();
            // Eats needs the animal's consume list, so animals without one get no bag.
            if (ai == null || nview == null || ai.m_consumeItems == null || ai.m_consumeItems.Count == 0)
            {
                return;
            }
            // An animal gets only one bag.
            if (tameable.GetComponentInChildren<FoodBag>(true) != null)
            {
                return;
            }

            var holder = new GameObject("FoodBag");
            // Inactive, so Unity holds back the Container's Awake until width, height and root
            // override are set.
            holder.SetActive(false);
            holder.transform.SetParent(tameable.transform, false);

            var container = holder.AddComponent<Container>();
            container.m_name = "Pack bag";
            container.m_width = Plugin.Width.Value;
            container.m_height = Plugin.Height.Value;
            // Public, so any player can open it, whoever tamed the animal.
            container.m_privacy = Container.PrivacySetting.Public;
            // The bag is stored on the animal's own network object.
            container.m_rootObjectOverride = nview;

            var bag = holder.AddComponent<FoodBag>();
            bag._tameable = tameable;
            bag._ai = ai;
            bag._character = tameable.GetComponent<Character>();
            bag._nview = nview;
            bag._container = container;

            // Start only once everything is set, so a bag is never left without its settings.
            holder.SetActive(true);

            // Read after activation. If the inventory is still null, the bag is not registered and
            // the weight lookup cannot find it.
            Inventory inventory = container.GetInventory();
            if (inventory != null)
            {
                ByInventory[inventory] = bag;
            }
            Plugin.Log.LogInfo(
                "Bag created for " + tameable.name + " (animal " + nview.GetZDO()?.m_uid +
                ", bag #" + container.GetInstanceID() + ", owner here: " + nview.IsOwner() + ")");
        }

        private void OnDestroy()
        {
            if (_container != null && _container.GetInventory() != null)
            {
                ByInventory.Remove(_container.GetInventory());
            }
        }

        /// Opens the bag. The container does that itself, no matter who owns the animal.
        internal void Open(Player player)
        {
            if (_container == null)
            {
                return;
            }
            Plugin.Log.LogInfo(
                "Opening bag #" + _container.GetInstanceID() + " of animal " + _nview.GetZDO()?.m_uid +
                ": the animal has " + GetComponentInParent<Tameable>().GetComponentsInChildren<Container>(true).Length +
                " bag(s), owner here: " + _nview.IsOwner() + ", holds " + Describe(_container.GetInventory()));
            _container.Interact(player, false, false);
        }

        internal static string Describe(Inventory inventory)
        {
            if (inventory == null)
            {
                return "nothing (no inventory)";
            }
            int total = 0;
            foreach (ItemDrop.ItemData item in inventory.GetAllItems())
            {
                total += item.m_stack;
            }
            return total + " items in " + inventory.GetAllItems().Count + " stacks, weight " + inventory.GetTotalWeight().ToString("0.#");
        }

        private void Update()
        {
            TrackHeavyLoad();

            _timer += Time.deltaTime;
            // FeedInterval is read each frame, so a new value takes effect at once. There is at
            // most one bite per interval.
            if (_timer < Plugin.FeedInterval.Value)
            {
                return;
            }
            _timer = 0f;
            TryFeed();
        }

        /// An animal moving under more than 75% of its carry weight slowly raises
        /// Animal Handling. Only on the owner's game, so there is one meter and not
        /// several. A teleport would count as a huge jump, hence the distance cap.
        private void TrackHeavyLoad()
        {
            if (!Plugin.HandlingEnabled.Value || _nview == null || !_nview.IsValid() ||
                !_nview.IsOwner() || _container == null)
            {
                _havePosition = false;
                return;
            }

            Vector3 position = transform.position;
            if (_havePosition)
            {
                // Only horizontal distance counts, so climbing or falling adds nothing.
                float step = Vector3.Distance(
                    new Vector3(position.x, 0f, position.z),
                    new Vector3(_lastPosition.x, 0f, _lastPosition.z));
                // Larger jumps are dropped, but the position is still updated, so measuring
                // resumes from the new spot.
                if (step < 10f)
                {
                    Inventory inventory = _container.GetInventory();
                    // With a capacity of 100, the bag must hold more than 75.
                    if (inventory != null && inventory.GetTotalWeight() > Capacity * 0.75f)
                    {
                        _heavyMeters += step;
                        if (_heavyMeters >= 50f)
                        {
                            // 130 m gives 2 steps and leaves 30 m. At the default 2.5 that awards
                            // 5.
                            int steps = Mathf.FloorToInt(_heavyMeters / 50f);
                            _heavyMeters -= steps * 50f;
                            Handling.Award(
                                _nview.GetZDO().GetString(ZDOVars.s_follow, ""),
                                Plugin.CarryXp.Value * steps);
                        }
                    }
                }
            }
            _lastPosition = position;
            _havePosition = true;
        }

        private bool IsFrightened()
        {
            // The animal fled within its flee interval plus a second.
            return _ai != null && Time.time - LastFlee(_ai) < _ai.m_fleeInterval + 1f;
        }

        /// Whether the animal eats this. Only the animal's own consume list counts,
        /// nothing else in the bag.
        private bool Eats(ItemDrop.ItemData item)
        {
            foreach (ItemDrop consumed in _ai.m_consumeItems)
            {
                // Matched by the item's shared name, not by the prefab.
                if (consumed != null && consumed.m_itemData.m_shared.m_name == item.m_shared.m_name)
                {
                    return true;
                }
            }
            return false;
        }

        /// Done from whoever owns the animal. A visiting player's copy of the bag does
        /// nothing, so an animal is never fed twice and the bag is never worked on from
        /// two places at once.
        private void TryFeed()
        {
            if (!Plugin.Enabled.Value || _nview == null || !_nview.IsValid() || !_nview.IsOwner() || _container == null)
            {
                return;
            }
            if (_character == null || _character.IsDead() || !_tameable.IsTamed())
            {
                return;
            }
            // The small margin stops float rounding from keeping a full-health animal eating.
            if (_character.GetHealth() >= _character.GetMaxHealth() - 0.01f)
            {
                return;
            }
            if (IsFrightened())
            {
                return;
            }

            Inventory inventory = _container.GetInventory();
            if (inventory == null)
            {
                return;
            }

            // Only things the animal eats itself, and one item at a time.
            foreach (ItemDrop.ItemData item in inventory.GetAllItems())
            {
                if (!Eats(item))
                {
                    continue;
                }
                inventory.RemoveOneItem(item);
                // At 200 maximum health and 20%, one bite heals 40.
                _character.Heal(_character.GetMaxHealth() * Plugin.HealPercent.Value / 100f, true);
                Humanoid humanoid = GetComponentInParent<Humanoid>();
                humanoid?.m_consumeItemEffects.Create(transform.position, Quaternion.identity);
                // Plays the eating animation.
                GetComponentInParent<ZSyncAnimation>()?.SetTrigger("consume");
                // Runs the game's own after-eating handling on the Tameable, passing no item.
                OnConsumed?.Invoke(_tameable, new object[] { null });
                Handling.Award(_nview.GetZDO().GetString(ZDOVars.s_follow, ""), Plugin.EatingXp.Value);
                break;
            }
        }

        /// A window beside the open bag with the animal's stats, while ShowStats is on.
        private void OnGUI()
        {
            if (!Plugin.ShowStats.Value || _character == null || !InventoryGui.IsVisible() ||
                InventoryGui.instance.m_currentContainer != _container)
            {
                return;
            }
            float level = Handling.LevelOf(_character);
            string[] lines =
            {
                "Health " + _character.GetHealth().ToString("0") + "/" + _character.GetMaxHealth().ToString("0"),
                "Damage +" + Percent(Handling.Stat.Damage),
                "Carry weight " + Inventory.GetTotalWeight().ToString("0.#") + " of " + Capacity.ToString("0.#"),
                "Animal Handling " + level.ToString("0") + ": health +" + Percent(Handling.Stat.Health) +
                    ", carry weight +" + Percent(Handling.Stat.Carry)
            };
            GUI.Box(new Rect(20f, 200f, 300f, 30f + 20f * lines.Length), _character.name);
            for (int i = 0; i < lines.Length; i++)
            {
                GUI.Label(new Rect(30f, 225f + 20f * i, 280f, 20f), lines[i]);
            }
        }

        private string Percent(Handling.Stat stat)
        {
            return ((Handling.MultOf(_character, stat) - 1f) * 100f).ToString("0.#") + "%";
        }

        /// Called from the death patch: everything in the bag is dropped on the ground.
        internal void DropAll()
        {
            // Only the owner drops the contents, so a death seen by several games drops the items
            // once.
            if (_container == null || _nview == null || !_nview.IsValid() || !_nview.IsOwner())
            {
                return;
            }
            Inventory inventory = _container.GetInventory();
            if (inventory == null)
            {
                return;
            }
            // Goes over a copy, so the inventory's own list is not enumerated while items are
            // dropped.
            foreach (ItemDrop.ItemData item in new List<ItemDrop.ItemData>(inventory.GetAllItems()))
            {
                // Half a meter up, scattered within half a meter, so the stacks do not all land on
                // one point.
                Vector3 spot = transform.position + Vector3.up * 0.5f + Random.insideUnitSphere * 0.5f;
                ItemDrop.DropItem(item, item.m_stack, spot, Quaternion.identity);
            }
            // Emptied after dropping, so nothing is both on the ground and still in the bag.
            inventory.RemoveAll();
        }
    }
}
