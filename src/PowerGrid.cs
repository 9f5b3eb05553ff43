using System;
using System.Collections.Generic;
using System.Text;
using GameNetcodeStuff;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;

namespace JPOGGenesis
{
    /// <summary>
    /// One electrical circuit of the park.
    ///
    /// The main grid switches on and off with the power levers.
    /// A sub-circuit can instead follow a breaker in a cabinet: it switches on again when the
    /// breaker is thrown back on and the grid that powers it has power.
    /// </summary>
    public class PowerGrid : NetworkBehaviour
    {
        [Tooltip("Zone name. Powered objects without a grid assigned use the grid with their zone name, or else the first grid.")]
        public string zone = "Park";

        [Tooltip("Leave empty for a main grid. Set to another grid's zone to make this a sub-circuit of it: it starts off, its levers switch it, and only while that grid has power.")]
        public string parentZone = "";

        [Tooltip("For a sub-circuit: has power whenever its switch (a breaker cabinet button) is on and the parent grid has power, instead of being switched on and off by levers.")]
        public bool followsParent;

        /// <summary>False for a sub-circuit started off, which stays off until its switch is turned on.</summary>
        [NonSerialized]
        public bool initialSwitch = true;

        /// <summary>
        /// Server time from which the fences shock. It is 0 until the first power-up, so a grid
        /// that starts powered is Live at once.
        /// </summary>
        readonly NetworkVariable<double> liveAt = new NetworkVariable<double>(0);
        readonly NetworkVariable<bool> powered = new NetworkVariable<bool>(false);
        readonly NetworkVariable<bool> locked = new NetworkVariable<bool>(false);
        readonly NetworkVariable<bool> switchedOn = new NetworkVariable<bool>(false);
        readonly NetworkVariable<bool> everPowered = new NetworkVariable<bool>(false);
        readonly NetworkVariable<bool> doorsCloseOnPowerLoss = new NetworkVariable<bool>(false);
        /// <summary>
        /// Comma-separated names synced from the server. immuneSource and immuneNames cache its
        /// parsed form on each machine.
        /// </summary>
        readonly NetworkVariable<FixedString512Bytes> immuneEnemies = new NetworkVariable<FixedString512Bytes>();
        string immuneSource = "";
        readonly HashSet<string> immuneNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Every grid in the scene, spawned or not. Find drops destroyed entries.
        /// </summary>
        static readonly List<PowerGrid> grids = new List<PowerGrid>();

        bool apparatusHandled;
        PowerGrid parent;

        public delegate void PowerListener(bool powered, bool instant);
        event PowerListener PowerChanged;
        event Action<bool> LockChanged;

        /// <summary>True while the grid has power.</summary>
        public bool Powered => powered.Value;

        /// <summary>True while the switch is on.</summary>
        public bool SwitchedOn => switchedOn.Value;

        /// <summary>True for a sub-circuit; "Powered" then belongs to it, not to the park.</summary>
        public bool IsSubCircuit => !string.IsNullOrEmpty(parentZone);

        /// <summary>The grid this one sits in, or null for a main grid.</summary>
        public PowerGrid Parent
        {
            get
            {
                if (!IsSubCircuit)
                {
                    return null;
                }
                // Unity's null check also catches a destroyed parent, so the lookup runs again.
                // While no parent is found, it is searched for on every call.
                if (parent == null)
                {
                    parent = grids.Find(grid =>
                        grid != null && grid != this && grid.zone == parentZone);
                }
                return parent;
            }
        }

        /// <summary>
        /// True when a player can switch this grid: it isn't locked, and it isn't a sub-circuit
        /// stuck off behind a grid that has no power.
        /// </summary>
        public bool CanSwitch => !Locked && (!IsSubCircuit || (Parent != null && Parent.Powered));

        /// <summary>
        /// True while power is on and the fences are meant to shock. Stays false for the bit after
        /// the power comes on, so people can get clear without being frozen.
        /// </summary>
        public bool Live => powered.Value && ServerTime >= liveAt.Value;

        /// <summary>True right after the power has come on, before the fences shock again.</summary>
        public bool Arming => powered.Value && ServerTime < liveAt.Value;

        double ServerTime => NetworkManager != null ? NetworkManager.ServerTime.Time : 0;

        /// <summary>
        /// True when nobody may switch this grid, here or on the grid it sits in (up to a few
        /// levels). The apparatus sets this on the park's main grid, which locks every
        /// sub-circuit of the park with it.
        /// </summary>
        public bool Locked => IsLocked(0);

        /// <summary>True once this grid has had power.</summary>
        public bool EverPowered => everPowered.Value;

        /// <summary>Whether the doors close when this grid's power goes (main grid).</summary>
        public bool DoorsCloseOnPowerLoss => doorsCloseOnPowerLoss.Value;

        /// <summary>True when this grid's fences shock the given enemy while the power is on.</summary>
        public bool FenceAffects(EnemyType type)
        {
            var list = immuneEnemies.Value.ToString();
            // Parse again only when the synced string differs from the one parsed last.
            if (list != immuneSource)
            {
                immuneSource = list;
                immuneNames.Clear();
                foreach (var raw in list.Split(','))
                {
                    var name = raw.Trim();
                    if (name.Length > 0)
                    {
                        immuneNames.Add(name);
                    }
                }
            }
            // Either the display name or the asset name matches, ignoring case. Empty entries are
            // never added, so a null name looked up as empty never matches.
            return !immuneNames.Contains(type.enemyName ?? "") && !immuneNames.Contains(type.name ?? "");
        }

        bool IsLocked(int depth)
        {
            // The depth cap stops the recursion when parent zones name each other in a loop. It
            // checks this grid and at most eight grids above it.
            return locked.Value || (depth < 8 && Parent != null && Parent.IsLocked(depth + 1));
        }

        /// <summary>
        /// The grid with this zone name, or the park's first one when none has it. When a name is
        /// given, a grid with that exact name always wins over the park's main grid and its
        /// sub-circuits, so a main grid must not be named after a sub-circuit.
        /// </summary>
        public static PowerGrid Find(string zoneName = null)
        {
            // Destroyed grids compare equal to null in Unity and are pruned here.
            grids.RemoveAll(grid => grid == null);
            if (!string.IsNullOrEmpty(zoneName))
            {
                var match = grids.Find(grid => grid.zone == zoneName);
                if (match != null)
                {
                    return match;
                }
            }
            var main = grids.Find(grid => !grid.IsSubCircuit);
            if (main != null)
            {
                return main;
            }
            return grids.Count > 0 ? grids[0] : null;
        }

        /// <summary>
        /// Calls the listener now and whenever the power changes. Lockouts go through a separate,
        /// optional listener.
        /// </summary>
        public void Listen(PowerListener listener, Action<bool> lockListener = null)
        {
            PowerChanged += listener;
            if (lockListener != null)
            {
                LockChanged += lockListener;
            }
            // Before spawn the values aren't synced yet. OnNetworkSpawn then calls every listener
            // once, with instant set.
            if (IsSpawned)
            {
                listener.Invoke(powered.Value, true);
                if (lockListener != null)
                {
                    lockListener.Invoke(locked.Value);
                }
            }
        }

        public void Unlisten(PowerListener listener, Action<bool> lockListener = null)
        {
            PowerChanged -= listener;
            if (lockListener != null)
            {
                LockChanged -= lockListener;
            }
        }

        public void RequestToggle()
        {
            if (IsSpawned)
            {
                SetPoweredServerRpc(!powered.Value);
            }
        }

        public void RequestSwitch(bool on)
        {
            if (IsSpawned)
            {
                SetSwitchServerRpc(on);
            }
        }

        public void RequestSetPowered(bool on)
        {
            if (IsSpawned)
            {
                SetPoweredServerRpc(on);
            }
        }

        void Awake()
        {
            grids.Add(this);
        }

        public override void OnDestroy()
        {
            grids.Remove(this);
            base.OnDestroy();
        }

        public override void OnNetworkSpawn()
        {
            base.OnNetworkSpawn();
            // Only the server writes these. The change handlers are attached after the writes, so
            // the starting state raises no change event, only the instant calls below.
            if (IsServer)
            {
                liveAt.Value = 0;
                // Only a grid that follows its switch keeps a switch state. Lever grids start with
                // it off and never read it.
                switchedOn.Value = followsParent && initialSwitch;
                // Same eight-level cap as IsLocked.
                powered.Value = StartsPowered(0);
                everPowered.Value = powered.Value;
                doorsCloseOnPowerLoss.Value = GenesisConfig.DoorsCloseOnPowerLoss.Value;
                // Config is read on the server, so every client uses the host's list.
                immuneEnemies.Value = ImmuneList(GenesisConfig.FenceImmuneEnemies.Value);
            }
            powered.OnValueChanged += OnPoweredChanged;
            locked.OnValueChanged += OnLockedChanged;
            Plugin.Logger.LogInfo($"Power grid '{zone}' is live, power {(powered.Value ? "on" : "off")}.");
            PowerChanged?.Invoke(powered.Value, true);
            LockChanged?.Invoke(locked.Value);
        }

        public override void OnNetworkDespawn()
        {
            powered.OnValueChanged -= OnPoweredChanged;
            locked.OnValueChanged -= OnLockedChanged;
            base.OnNetworkDespawn();
        }

        // NetworkVariables are fixed-size, so this takes at most what fits; the rest is skipped.
        static FixedString512Bytes ImmuneList(string list)
        {
            var copy = new FixedString512Bytes();
            foreach (var raw in (list ?? "").Split(','))
            {
                var name = raw.Trim();
                if (name.Length == 0)
                {
                    continue;
                }
                // The comma goes in only between names, so " a, ,b " becomes "a,b".
                var separated = copy.Length == 0 ? name : "," + name;
                // Capacity and Length count UTF-8 bytes, so a non-ASCII letter can take several.
                // The loop stops at the first name that doesn't fit, even when a shorter one after
                // it would.
                if (Encoding.UTF8.GetByteCount(separated) > copy.Capacity - copy.Length)
                {
                    Plugin.Logger.LogWarning(
                        $"ElectricFence/ImmuneEnemies is too long; '{name}' and the names after it are left out.");
                    break;
                }
                copy.Append(separated);
            }
            return copy;
        }

        bool StartsPowered(int depth)
        {
            if (!IsSubCircuit)
            {
                return GenesisConfig.StartPowered.Value;
            }
            // A sub-circuit starts on only when it follows its switch and still starts switched on.
            return followsParent && initialSwitch && depth < 8
                && Parent != null && Parent.StartsPowered(depth + 1);
        }

        void OnPoweredChanged(bool previous, bool current)
        {
            if (previous != current)
            {
                Plugin.Logger.LogInfo($"Power grid '{zone}': power {(current ? "on" : "off")}.");
                PowerChanged?.Invoke(current, false);
            }
        }

        void OnLockedChanged(bool previous, bool current)
        {
            LockChanged?.Invoke(current);
        }

        void Update()
        {
            // Clients only mirror the synced state.
            if (!IsServer || !IsSpawned)
            {
                return;
            }
            if (IsSubCircuit)
            {
                // Power flows down from the parent, and a switch only counts while it has power.
                var fed = Parent != null && Parent.Powered;
                if (followsParent)
                {
                    // Without a parent the current state is kept rather than forced off.
                    if (Parent == null)
                    {
                        return;
                    }
                    // A lock on this grid or on any grid above it also turns a switch-following
                    // sub-circuit off.
                    var on = switchedOn.Value && fed && !Locked;
                    if (on != powered.Value)
                    {
                        SetPowered(on);
                    }
                }
                else if (powered.Value && !fed)
                {
                    // A sub-circuit switched by a lever still can't have power without its parent.
                    powered.Value = false;
                }
                return;
            }
            // The apparatus cuts the main grid's power for the whole park at once; its
            // sub-circuits stop with it through their parent. Only the server reads the state.
            if (apparatusHandled || !GenesisConfig.ApparatusCutsPower.Value)
            {
                return;
            }
            var round = RoundManager.Instance;
            if (round == null || !round.powerOffPermanently)
            {
                return;
            }
            // Set first so the cut happens once per grid. After that, a grid left unlocked can be
            // powered again by lever.
            apparatusHandled = true;
            powered.Value = false;
            if (GenesisConfig.ApparatusCutIsPermanent.Value)
            {
                locked.Value = true;
            }
            Plugin.Logger.LogInfo($"Power grid '{zone}': the apparatus was pulled, the park's power is cut.");
        }

        /// <summary>
        /// Any client may call this, so the checks run again against the server's state. A request
        /// equal to the current state is dropped, which also absorbs two players toggling at once.
        /// </summary>
        [ServerRpc(RequireOwnership = false)]
        void SetPoweredServerRpc(bool on)
        {
            if (Locked || powered.Value == on
                // A sub-circuit that follows its switch ignores levers, and none comes on without its parent's power.
                || ((followsParent && IsSubCircuit)
                    || (on && IsSubCircuit && (Parent == null || !Parent.Powered))))
            {
                return;
            }
            SetPowered(on);
        }

        // Follows the cabinet button: while the switch is on the grid stays powered, and turning the
        // switch back on gives it power again. Used by sub-circuits.
        [ServerRpc(RequireOwnership = false)]
        void SetSwitchServerRpc(bool on)
        {
            // Lever grids and locked grids drop the request. A stored switch takes effect through
            // Update.
            if (followsParent && !Locked)
            {
                switchedOn.Value = on;
            }
        }

        void SetPowered(bool on)
        {
            if (on)
            {
                // Example: server time 100 and FenceArmingSeconds 5 give Arming until 105, Live
                // after that. A negative setting counts as 0.
                liveAt.Value = NetworkManager.ServerTime.Time + Mathf.Max(0, GenesisConfig.FenceArmingSeconds.Value);
                everPowered.Value = true;
            }
            // On the server the change event fires at this write, so listeners there already see
            // liveAt and everPowered set.
            powered.Value = on;
        }
    }
}
