using System;
using System.Collections.Generic;
using Jotunn;
using UnityEngine;
using Logger = Jotunn.Logger;

namespace ConveyorBelts
{
    /// <summary>
    /// One rope-driven post. It is tied to up to three other posts, a player
    /// ties or cuts a rope by using one post and then another, and while the
    /// post is powered its wheel turns and its ropes run.
    /// </summary>
    public class RopeDrivePost : MonoBehaviour, Interactable
    {
        /// <summary>
        /// Pole top the ropes are tied to and measured from; the saved positions of partners are of
        /// this point.
        /// </summary>
        public Transform Top;
        public Transform DownTop;
        public Transform DownBottom;

        public const float WheelRadius = 0.35f;  // Radius of the wheel the ropes run round
        public const float DownRadius = 0.16f;   // Radius of the wheels at the ends of the loose rope

        internal ZNetView NView;
        internal PowerNode Node;

        // The loose rope going down on the post
        private RopeLoop _down;

        // How far the ropes have run, in metres.
        private float _travel;

        // How far the top wheel has turned, in degrees.
        private float _angle;

        private void Awake()
        {
            NView = GetComponent<ZNetView>();
            Node = GetComponent<PowerNode>();
            // Without a ZDO this view is not networked, so no RPCs are registered.
            if (!NView || NView.GetZDO() == null) return;

            NView.Register<ZDOID, Vector3>("RPC_RopeTie", RPC_RopeTie);
            NView.Register<ZDOID>("RPC_RopeCut", RPC_RopeCut);
        }

        private void Start()
        {
            if (!NView || !NView.IsValid()) return;
            var zdo = NView.GetZDO();

            // A post saved by an older build of this mod carries the old
            // single-rope keys. Nothing reads them any more, so the owner
            // clears them.
            if (NView.IsOwner())
            {
                // The old position key is cleared only together with the old partner key.
                if (!zdo.GetZDOID(RopeDrive.OldPartnerKey).IsNone())
                {
                    zdo.Set(RopeDrive.OldPartnerKey, ZDOID.None);
                    zdo.Set(RopeDrive.OldPartnerPosKey, Vector3.zero);
                }
            }

            var saved = Saved();
            if (saved.Count > 0)
            {
                Logger.LogInfo($"Rope-drive post {Id} loaded, owner {zdo.GetOwner()}: saves " +
                    $"{string.Join(", ", saved.ConvertAll(e => e.Key.ToString()))}");
            }

            // The loose rope is drawn on every post, whether or not it has ropes.
            _down = new RopeLoop(transform, 6, 0.03f, 6);
            _down.Layout(DownBottom.position, DownTop.position, transform.forward, DownRadius);

            // Registered only once the view is valid, and the decision is asked for at once so a
            // newly loaded post is tied without waiting out the interval.
            All.Add(this);
            RopeDrive.MarkDirty();
        }

        private void OnDestroy()
        {
            // A post not registered in Start needs no redecision when it goes.
            if (All.Remove(this)) RopeDrive.MarkDirty();
        }

        internal ZDOID Id => NView.GetZDO().m_uid;

        /// <summary>
        /// Every post this one has saved as tied to it, with the Top each one
        /// had then. Three slots in the ZDO.
        /// </summary>
        internal List<KeyValuePair<ZDOID, Vector3>> Saved()
        {
            var zdo = NView.GetZDO();
            var list = new List<KeyValuePair<ZDOID, Vector3>>();
            for (int i = 0; i < MaxRopes; i++)
            {
                var id = zdo.GetZDOID(RopeDrive.PartnerKeys[i]);
                // Empty slots are skipped, so the list closes up and its index need not match the
                // slot.
                if (!id.IsNone()) list.Add(new KeyValuePair<ZDOID, Vector3>(id, zdo.GetVec3(RopeDrive.PartnerPosKeys[i], Vector3.zero)));
            }
            return list;
        }

        internal void Save(List<KeyValuePair<ZDOID, Vector3>> list)
        {
            var zdo = NView.GetZDO();
            for (int i = 0; i < MaxRopes; i++)
            {
                // Slots past the end of the list are cleared, so a shortened list leaves no old
                // partner behind.
                zdo.Set(RopeDrive.PartnerKeys[i], i < list.Count ? list[i].Key : ZDOID.None);
                zdo.Set(RopeDrive.PartnerPosKeys[i], i < list.Count ? list[i].Value : Vector3.zero);
            }
        }

        // Only the owner writes a post's ZDO, so the other peers ask it by RPC
        // instead of writing it themselves.
        private void RPC_RopeTie(long sender, ZDOID other, Vector3 otherPos)
        {
            // Every peer receives the RPC, but only the owner writes the ZDO; the others return.
            if (!NView.IsOwner()) return;
            var list = Saved();
            // A full post or one already tied to the other ignores the request, and its partner is
            // later dropped as one-sided.
            if (!RopeDrive.TryAdd(list, other, otherPos)) return;

            Save(list);
            RopeDrive.MarkDirty();
        }

        private void RPC_RopeCut(long sender, ZDOID other)
        {
            if (!NView.IsOwner()) return;
            var list = Saved();
            // Nothing is saved when the rope was not there to begin with.
            if (list.RemoveAll(e => e.Key == other) == 0) return;

            Logger.LogInfo($"Rope-drive post {Id}: rope to {other} cut by peer {sender}");
            Save(list);
            // The timers for the rope go with it, so a new rope to the same post starts its grace
            // afresh.
            OneSidedSince.Remove(other);
            MissingSince.Remove(other);
            RopeDrive.MarkDirty();
        }

        /// <summary>
        /// Whether a rope is tied between this post and the other one, from
        /// either end. False while only one has been tied and the other has
        /// not.
        /// </summary>
        public bool IsTied(RopeDrivePost other)
        {
            // Reads both ZDOs as they are now, so a rope tied but not yet saved back at the other
            // end reads as not tied.
            return other &&
                Saved().Exists(e => e.Key == other.Id) &&
                other.Saved().Exists(e => e.Key == Id);
        }

        /// <summary>
        /// Why the two posts cannot be tied together, or null when they can be
        /// and the ropes have been asked for.
        /// </summary>
        public string Tie(RopeDrivePost other)
        {
            if (!other || !other.NView || !other.NView.IsValid() || other == this) return "Pick another rope-drive post";

            float distance = Vector3.Distance(Top.position, other.Top.position);
            if (distance > RopeDrive.Range.Value + 0.01f)
            {
                return $"Too far: {distance:0.#} m. The longest rope is {RopeDrive.Range.Value:0.#} m.";
            }

            // A post that already has three ropes to other posts takes no more.
            if (Saved().FindAll(e => e.Key != other.Id).Count >= MaxRopes) return "This post already has three ropes";
            if (other.Saved().FindAll(e => e.Key != Id).Count >= MaxRopes) return "That post already has three ropes";

            // The player needs access to both posts.
            if (!PrivateArea.CheckAccess(transform.position)
                || !PrivateArea.CheckAccess(other.transform.position)) return Localization.instance.Localize("$piece_noaccess");

            // Each post is asked by RPC, which reaches its owner; the rope exists only once both
            // owners have saved it.
            NView.InvokeRPC("RPC_RopeTie", other.Id, other.Top.position);
            other.NView.InvokeRPC("RPC_RopeTie", Id, Top.position);
            return null;
        }

        public void Cut(RopeDrivePost other)
        {
            // Both posts drop their half of the rope.
            NView.InvokeRPC("RPC_RopeCut", other.Id);
            other.NView.InvokeRPC("RPC_RopeCut", Id);
        }

        public bool Interact(Humanoid user, bool hold, bool alt)
        {
            if (hold || !NView || !NView.IsValid()) return false;
            if (!PrivateArea.CheckAccess(transform.position)) return true;

            var waiting = RopeDrive.Waiting;
            // Using the waiting post again cancels the wait instead of tying a post to itself.
            if (waiting == null || waiting == this)
            {
                RopeDrive.Waiting = waiting == null ? this : null;
                user.Message(MessageHud.MessageType.Center,
                    waiting == null ? "Rope: now press E on another post" : "Rope: cancelled");
                return true;
            }

            // A tied pair is cut, any other pair is tied.
            RopeDrive.Waiting = null;
            string message;
            if (IsTied(waiting))
            {
                // The cut goes out before the message is shown; each owner drops its half.
                waiting.Cut(this);
                message = "Rope cut";
            }
            else
            {
                message = waiting.Tie(this) ?? "Rope tied";
            }
            user.Message(MessageHud.MessageType.Center, message);
            return true;
        }

        public bool UseItem(Humanoid user, ItemDrop.ItemData item)
        {
            return false;
        }

        /// <summary>
        /// The posts this one is tied to by a rope saved at both ends, as last
        /// decided by RopeDrive.
        /// </summary>
        internal readonly List<RopeDrivePost> Ropes = new List<RopeDrivePost>();

        // When each rope was first found with its other end not saving it back,
        // and when a partner was first found missing. The owner drops a rope
        // only when the grace for it has run out.
        internal readonly Dictionary<ZDOID, float> OneSidedSince = new Dictionary<ZDOID, float>();
        internal readonly Dictionary<ZDOID, float> MissingSince = new Dictionary<ZDOID, float>();

        // How many ropes a post can carry.
        public const int MaxRopes = 3;

        internal static Mesh RopeMesh;
        internal static Material[] RopeMats;

        [NonSerialized]
        private readonly Dictionary<RopeDrivePost, RopeLoop> _drawn = new Dictionary<RopeDrivePost, RopeLoop>();
        internal static readonly List<RopeDrivePost> All = new List<RopeDrivePost>();

        /// <summary>
        /// Takes the ropes decided for this post and draws the ones this post
        /// is the lower end of.
        /// </summary>
        internal void SetRopes(List<RopeDrivePost> ropes)
        {
            Ropes.Clear();
            Ropes.AddRange(ropes);

            // Each rope is drawn once, by the post with the lower ZDOID.
            var ends = new HashSet<RopeDrivePost>();
            // The post with the lower ZDOID draws the rope, the other one does not, so each rope
            // is drawn once.
            foreach (var p in ropes) { if (Id.CompareTo(p.Id) < 0) ends.Add(p); }

            foreach (var p in new List<RopeDrivePost>(_drawn.Keys))
            {
                // Drawn ropes whose partner has been destroyed or is no longer a rope of this post
                // are taken down.
                if (!p || !ends.Contains(p)) { _drawn[p].Destroy(); _drawn.Remove(p); }
            }
            foreach (var p in ends)
            {
                if (_drawn.ContainsKey(p)) continue;
                var handle = new RopeLoop(transform, 12, 0.04f, 0);
                var side = p.Top.position - Top.position;
                var across = Vector3.Cross(Vector3.up, side);

                // The loop runs from this post's Top to the other's, laid out
                // across the rope, or along the post's right when the two
                // stand one above the other.
                handle.Layout(Top.position, p.Top.position, across.sqrMagnitude > 1e-4f ? across.normalized : transform.right, WheelRadius);
                _drawn[p] = handle;
            }
        }

        // While powered, the top wheel and the wheels of the loose rope turn,
        // and every rope drawn from this post runs with them.
        private void Update()
        {
            if (!Node || !Node.Powered || _down == null) return;

            // Ropes run at 0.6 m a second. For the 0.35 m wheel that is about 98 degrees a second.
            float travel = 0.6f * Time.deltaTime;
            _travel += travel;

            _angle = Mathf.Repeat(_angle - travel / WheelRadius * Mathf.Rad2Deg, 360f);
            Top.localRotation = Quaternion.Euler(0f, _angle, 0f);

            // The same travel over a smaller wheel turns faster: 0.6 m a second on the 0.16 m
            // wheels is about 215 degrees a second.
            var swing = Quaternion.Euler(-Mathf.Repeat(_travel / DownRadius * Mathf.Rad2Deg, 360f), 0f, 0f);
            DownTop.localRotation = swing;
            DownBottom.localRotation = swing;

            _down.Place(_travel);

            foreach (var handle in _drawn.Values) handle.Place(_travel);
        }

        public string StatusLine()
        {
            if (!NView || !NView.IsValid()) return "";

            var saved = Saved();
            string line = $"Ropes: {saved.Count} of {MaxRopes}";
            foreach (var other in Ropes) line += $"\n  to a post {Vector3.Distance(Top.position, other.Top.position):0.#} m away";

            // Saved ropes not in the decided list are to posts not loaded here or not yet saved
            // back.
            int outOfSight = saved.Count - Ropes.Count;
            if (outOfSight > 0) line += $"\n  {outOfSight} to a post out of sight";

            return line;
        }

        public string KeyHints()
        {
            if (!NView || !NView.IsValid()) return "";
            // Checked without the flash and the message, so only a hover hint is shown.
            if (!PrivateArea.CheckAccess(transform.position, 0f, false, false)) return Localization.instance.Localize("$piece_noaccess");

            var waiting = RopeDrive.Waiting;
            string hint;
            if (waiting == this)
            {
                hint = "[<color=yellow><b>$KEY_Use</b></color>] Cancel the rope. Press E on another post to tie it.";
            }
            else if (waiting && IsTied(waiting))
            {
                hint = "[<color=yellow><b>$KEY_Use</b></color>] Cut the rope to the waiting post";
            }
            else if (waiting)
            {
                hint = $"[<color=yellow><b>$KEY_Use</b></color>] Tie a rope to the waiting post ({Vector3.Distance(Top.position, waiting.Top.position):0.#} m)";
            }
            else
            {
                hint = "[<color=yellow><b>$KEY_Use</b></color>] Start a rope here (press it again on another post to tie or cut it)";
            }
            return Localization.instance.Localize(hint);
        }
    }
}
