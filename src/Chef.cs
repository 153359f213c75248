using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace ConveyorBelts
{
    /// Reads what changed in a station's slots between two polls into the
    /// beats the chef answers.
    internal static class ChefCues
    {
        /// What a slot looked like on two polls. `Read` says which beats that
        /// change plays at.
        public static void Read(Slot was, Slot now, bool fermenter, List<Cue> into)
        {
            // An empty string is the empty slot; the Slot constructor turns a null item into it,
            // and a default Slot, as a resized array holds, has null, which is empty too.
            bool had = !string.IsNullOrEmpty(was.Item);
            bool has = now.Item != "";
            // The same item stays only while its start time holds and its status never falls back
            // to zero once set, so a finished item swapped for a fresh one with the same start
            // still counts as new.
            bool same = has && now.Start == was.Start && (was.Status == 0 || now.Status != 0);
            // Cooked going backwards by more than 0.01 also counts as a new item, which absorbs
            // small float noise between polls without missing a real restart.
            bool reset = had && (!same || now.Cooked < was.Cooked - 0.01f);
            if (reset)
            {
                // A fermenter is tapped rather than taken off, so its removal plays the tap move
                // instead of the off move.
                into.Add(fermenter ? Cue.Tap : Cue.Off);
            }
            // A replacement plays the removal first and then the loading, in that order, both into
            // the same list.
            if (has && (!had || reset))
            {
                into.Add(Cue.On);
            }
            else if (!had || !has || reset)
            {
                // Fresh loaded slot, or just emptied: nothing happened worth a beat.
            }
            else if (now.Status == 2 && was.Status != 2)
            {
                // Burnt is tested before done, so a slot that jumps from raw straight to burnt
                // between polls gives only the burnt beat.
                into.Add(Cue.Burnt);
            }
            else if (now.Status == 1 && was.Status == 0)
            {
                into.Add(Cue.Done);
            }
        }

        /// When each move the chef answers with reaches its moment, lets go of
        /// its food, and ends, in seconds after it starts.
        public static readonly Dictionary<Cue, Beat> Beats = new Dictionary<Cue, Beat>
        {
            [Cue.On] = new Beat(1.65f, null, 2.15f),
            [Cue.Off] = new Beat(0.9f, 2f, 2.9f),
            [Cue.Tap] = new Beat(0.9f, 2f, 2.9f),
            [Cue.Make] = new Beat(4.4f, 7f, 7.9f),
        };

        /// <summary>
        /// Hit and Release are kept for callers; the chef itself reads only End, to know how long
        /// an announced beat suppresses the same cue from polling.
        /// </summary>
        public readonly struct Beat
        {
            public readonly float Hit;
            public readonly float End;
            public readonly float? Release;
            public Beat(float hit, float? release, float end) { Hit = hit; Release = release; End = end; }
        }

        /// A slot as the chef reads it: the item, its status, how far it has
        /// cooked, and when the current item went in.
        public readonly struct Slot
        {
            public readonly string Item;
            public readonly int Status;
            public readonly float Cooked;
            public readonly long Start;
            public Slot(string item, int status = 0, float cooked = 0f, long start = 0L)
            {
                // Null is stored as an empty string so Read can compare items with == against ""
                // alone.
                Item = item ?? ""; Status = status; Cooked = cooked; Start = start;
            }
        }

        public enum Cue { On, Off, Done, Burnt, Tap, Idle, Make }
    }

    /// A cook standing at a station, answering what happens in its slots.
    internal sealed class Chef : MonoBehaviour
    {
        const float PollSeconds = 0.25f;
        const float QuietSeconds = 2.5f;
        const float IdleEvery = 6f;
        const float IdleSpread = 2f;
        // Caught up with is dropped, a backlog is not kept.
        const int MaxWaiting = 4;
        /// <summary>
        /// Played and Heard keep at most this many entries, dropping the oldest first.
        /// </summary>
        const int Remembered = 32;
        // A beat this far past its end is heard late, not repeated.
        const float Grace = 1f;
        // The model the chef is made from, found once and kept.
        static GameObject _source;

        Animator _anim;
        KitchenLink _link;
        FoodStation _station;
        Step[] _move;
        /// What the move the chef is making answers, watched again while it goes,
        /// so a station taken out from under it puts the chef back.
        ChefCues.Cue _cue;
        int _step;
        float _stepEnd;
        float _nextPoll;
        float _quietSince;
        float _nextIdle;
        // What a move works at once the chef reaches it, found again only when the
        // move begins.
        FoodStation.Crafting _crafting;
        Vector3 _workSpot;
        Vector3 _walkFrom;
        Vector3 _walkTo;
        Tool _stick;
        Tool _knife;
        Tool _tool;
        // The arm, hand and spine bones the work pose is laid over.
        Transform _arm1;
        Transform _arm2;
        Transform _hand;
        Transform _spine;
        // Whether the chef is at the work, and how far the pose has blended in.
        bool _working;
        float _weight;
        // Seconds of the move's Work step the hand has been shaping.
        float _workClock;
        // How much room there is between the chef and the back of the station.
        const float StirGap = 0.15f;
        const float CutGap = 0.4f;
        // Where the hand circles while stirring, and how often it comes round.
        const float StirReach = 0.55f;
        const float StirHeight = 1.15f;
        const float StirRound = 0.1f;
        const float StirRate = 0.9f;
        const float StirLean = 18f;
        // Where the hand chops, how far it rises and falls, and how often.
        const float CutReach = 0.5f;
        const float CutHeight = 1f;
        const float ChopHeight = 0.07f;
        const float ChopRate = 2.2f;
        const float CutLean = 12f;
        const float HandRight = 0.15f;
        const float StickLength = 0.9f;
        const float StickDown = 0.6f;

        /// <summary>
        /// Starts empty so the first poll of any station sizes it from the station's watched count.
        /// </summary>
        ChefCues.Slot[] _slots = new ChefCues.Slot[0];
        readonly Queue<ChefCues.Cue> _waiting = new Queue<ChefCues.Cue>();
        readonly List<ChefCues.Cue> _read = new List<ChefCues.Cue>();
        internal readonly List<ChefCues.Cue> Played = new List<ChefCues.Cue>();
        /// <summary>
        /// Each entry is a cue answered through Announced and the time it was answered.
        /// </summary>
        internal readonly List<(ChefCues.Cue Cue, float At)> Heard = new List<(ChefCues.Cue, float)>();
        /// <summary>
        /// Per cue, the time until which polling does not queue it again; a cue with no entry is
        /// never suppressed.
        /// </summary>
        readonly Dictionary<ChefCues.Cue, float> _swallow = new Dictionary<ChefCues.Cue, float>();

        // The parts of a move: face the belt or away, play a clip, wait, walk
        // out to the work and back, or work.
        static readonly Dictionary<ChefCues.Cue, Step[]> Moves = new Dictionary<ChefCues.Cue, Step[]>
        {
            [ChefCues.Cue.On] = new Step[]
            {
                Step.Face(true),
                Step.Pause(0.25f),
                Step.Face(false),
                Step.Play("attack", 1.4f),
            },
            [ChefCues.Cue.Off] = new Step[]
            {
                Step.Face(false),
                Step.Play("attack", 0.9f),
                Step.Face(true),
                Step.Play("throw", 1.5f),
                Step.Face(false),
            },
            [ChefCues.Cue.Tap] = new Step[]
            {
                Step.Face(false),
                Step.Play("attack", 0.9f),
                Step.Face(true),
                Step.Play("throw", 1.5f),
                Step.Face(false),
            },
            [ChefCues.Cue.Make] = new Step[]
            {
                Step.Face(true),
                Step.Play("attack", 0.9f),
                Step.Face(false),
                Step.Walk(true, 1f),
                Step.Work(2f),
                Step.Face(false, 180f),
                Step.Walk(false, 1f),
                Step.Face(true),
                Step.Play("throw", 1.5f),
                Step.Face(false),
            },
            [ChefCues.Cue.Burnt] = new Step[] { Step.Play("stagger", 1.7f) },
            [ChefCues.Cue.Idle] = new Step[]
            {
                Step.Face(false, 40f, 120f),
                Step.Pause(0.7f),
                Step.Face(false, -40f, 120f),
                Step.Pause(0.7f),
                Step.Face(false, 0f, 120f),
            },
        };

        /// <summary>
        /// Hashed once, since it is set on every walk, home and stop.
        /// </summary>
        static readonly int ForwardSpeed = Animator.StringToHash("forward_speed");

        /// One part of a move. A trigger is what plays a built in clip; the rest
        /// are the chef's own, since no clip draws any of it.
        readonly struct Step
        {
            public readonly Act Act;
            public readonly float Yaw;
            public readonly float Seconds;
            public readonly float Speed;
            public readonly bool ToBelt;
            public readonly bool Out;
            public readonly string Trigger;
            /// <summary>
            /// Speed is in degrees per second for turns; 360 turns a full circle in one second.
            /// </summary>
            Step(Act act, float seconds, string trigger = null, bool toBelt = false, float yaw = 0f, float speed = 360f, bool @out = false)
            { Act = act; Seconds = seconds; Trigger = trigger; ToBelt = toBelt; Yaw = yaw; Speed = speed; Out = @out; }
            public static Step Face(bool belt, float yaw = 0f, float speed = 360f) => new Step(Act.Turn, 0f, toBelt: belt, yaw: yaw, speed: speed);
            public static Step Play(string trigger, float seconds) => new Step(Act.Trigger, seconds, trigger);
            public static Step Pause(float seconds) => new Step(Act.Wait, seconds);
            public static Step Walk(bool @out, float seconds) => new Step(Act.Walk, seconds, @out: @out);
            public static Step Work(float seconds) => new Step(Act.Work, seconds);
        }
        enum Act { Turn, Trigger, Wait, Walk, Work }

        public static Chef Make(KitchenLink link)
        {
            if (!_source)
            {
                // The model is taken from a game prefab, so before the scene exists there is none
                // and no chef is made.
                GameObject prefab = ZNetScene.instance ? ZNetScene.instance.GetPrefab("Greydwarf") : null;
                Transform visual = prefab ? prefab.transform.Find("Visual") : null;
                if (!visual || !visual.GetComponent<Animator>())
                {
                    Jotunn.Logger.LogWarning("Kitchen link: Greydwarf/Visual with an Animator not found, so it has no chef");
                    return null;
                }
                _source = visual.gameObject;
            }
            var holder = new GameObject("ConveyorBelts_chef_holder");
            // Cloned under an inactive holder so the copy's own behaviours are removed before any
            // of them wakes.
            holder.SetActive(false);
            GameObject model = UnityEngine.Object.Instantiate(_source, holder.transform);
            model.name = "Chef";
            foreach (MonoBehaviour behaviour in model.GetComponentsInChildren<MonoBehaviour>(true))
            {
                // DestroyImmediate, not Destroy, so the components are gone before the Chef is
                // added and the model goes live.
                UnityEngine.Object.DestroyImmediate(behaviour);
            }
            foreach (Collider body in model.GetComponentsInChildren<Collider>(true))
            {
                UnityEngine.Object.DestroyImmediate(body);
            }
            foreach (Rigidbody body in model.GetComponentsInChildren<Rigidbody>(true))
            {
                UnityEngine.Object.DestroyImmediate(body);
            }
            var anim = model.GetComponent<Animator>();
            // Each move holds the chef over the belt and draws where it looks, so
            // the clip is left to choose the stance and the pose alone.
            anim.applyRootMotion = false;
            anim.fireEvents = false;
            Chef chef = model.AddComponent<Chef>();
            chef._link = link;
            model.transform.SetParent(link.transform, false);
            model.transform.localPosition = link.Galley.ChefSpot;
            model.transform.localRotation = Quaternion.Euler(0f, 0f, 0f);
            // lossyScale carries over the size the source showed in the world, since the copy's
            // parent scale differs.
            model.transform.localScale = _source.transform.lossyScale;
            // The model has been reparented, so destroying the holder removes only the empty
            // holder.
            UnityEngine.Object.Destroy(holder);
            return chef;
        }

        void Awake()
        {
            _anim = GetComponent<Animator>();
            Transform[] bones = GetComponentsInChildren<Transform>(true);
            // A missing bone stays null, and LateUpdate then skips the work pose.
            Transform Bone(string name) => bones.FirstOrDefault(t => t.name == name);
            _arm1 = Bone("r_arm1");
            _arm2 = Bone("r_arm2");
            _hand = Bone("r_hand");
            _spine = Bone("spine2");
        }

        void Start()
        {
            _quietSince = Time.time;
            // The first idle comes 6 to 8 seconds after start, e.g. 6 + 1.3 = 7.3.
            _nextIdle = Time.time + IdleEvery + UnityEngine.Random.Range(0f, IdleSpread);
        }

        void Update()
        {
            // Polls four times a second, not every frame; _nextPoll starts at zero so the first
            // frame polls at once.
            if (Time.time >= _nextPoll)
            {
                _nextPoll = Time.time + PollSeconds;
                Poll();
            }
            if (_move == null)
            {
                // A move chosen this frame starts running in the same frame.
                Next();
            }
            if (_move != null)
            {
                Run();
            }
        }

        void Poll()
        {
            // A make move whose station is gone or replaced puts the chef back.
            if (_move != null && _cue == ChefCues.Cue.Make && _crafting != null &&
                (!_link || !ReferenceEquals(_link.Station, _crafting)))
            {
                _move = null;
                Home();
            }
            var station = _link ? _link.Station as FoodStation.Slots : null;
            if (station == null || !station.Valid)
            {
                // Forgetting the station makes the next valid one count as fresh, so food already
                // in it raises no cues.
                _station = null;
                return;
            }
            // A station freshly found, carrying food already done, is not a cook.
            bool fresh = station.Piece != _station?.Piece;
            _station = station;
            int watched = station.Watched;
            if (_slots.Length != watched)
            {
                // Resizing leaves the slots empty; the station is not fresh then, so every loaded
                // slot may read as newly loaded.
                _slots = new ChefCues.Slot[watched];
            }
            bool fermenter = station.IsFermenter;
            for (int i = 0; i < watched; i++)
            {
                ChefCues.Slot now = station.Read(i);
                if (!fresh)
                {
                    _read.Clear();
                    ChefCues.Read(_slots[i], now, fermenter, _read);
                    foreach (ChefCues.Cue cue in _read)
                    {
                        // A cue with no move, such as Done, is dropped, and a cue still inside its
                        // suppression window is not queued.
                        if (Moves.ContainsKey(cue) && (!_swallow.TryGetValue(cue, out float until) || Time.time >= until))
                        {
                            Queue(cue);
                        }
                    }
                }
                // Stored even on a fresh station, so the next poll compares against real contents.
                _slots[i] = now;
            }
        }

        void Queue(ChefCues.Cue cue)
        {
            _waiting.Enqueue(cue);
            while (_waiting.Count > MaxWaiting)
            {
                _waiting.Dequeue();
            }
            // Every queued cue pushes idling back by at least 2.5 seconds.
            _quietSince = Time.time;
        }

        /// Plays what is waiting, else the idle beats down a gap, else waits.
        void Next()
        {
            ChefCues.Cue? cue;
            if (_waiting.Count > 0)
            {
                cue = _waiting.Dequeue();
            }
            else if (Time.time - _quietSince > QuietSeconds && Time.time > _nextIdle)
            {
                cue = ChefCues.Cue.Idle;
                _nextIdle = Time.time + IdleEvery + UnityEngine.Random.Range(0f, IdleSpread);
            }
            else
            {
                return;
            }
            Play(cue.Value);
        }

        /// Called when the chef answers one that was seen to happen, so the
        /// matching poll does not ask about it again.
        internal void Announced(ChefCues.Cue cue)
        {
            // An announced cue replaces whatever is waiting and cuts off the move in play.
            _waiting.Clear();
            _quietSince = Time.time;
            // Suppression lasts the beat's end plus one second, e.g. Off is suppressed for 2.9 + 1
            // = 3.9 s; Beats has no entry for Burnt, Done or Idle, so only On, Off, Tap and Make
            // can be announced.
            _swallow[cue] = Time.time + ChefCues.Beats[cue].End + Grace;
            Heard.Add((cue, Time.time));
            if (Heard.Count > Remembered)
            {
                Heard.RemoveAt(0);
            }
            Play(cue);
        }

        void Play(ChefCues.Cue cue)
        {
            Played.Add(cue);
            if (Played.Count > Remembered)
            {
                Played.RemoveAt(0);
            }
            // A move can cut in mid walk or work, so the chef is first put back at its spot with
            // the pose and tool off.
            Home();
            _cue = cue;
            if (cue == ChefCues.Cue.Make)
            {
                // Done before the move starts, so the walk and work measure the station as it is
                // now.
                ReadyMake();
            }
            _move = Moves[cue];
            // Starts at -1 because Advance moves to the next step before running it.
            _step = -1;
            Advance();
        }

        void Home()
        {
            // Without a link the chef stays where it stands.
            transform.localPosition = _link ? _link.Galley.ChefSpot : transform.localPosition;
            _anim.SetFloat(ForwardSpeed, 0f);
            _working = false;
            _weight = 0f;
            if (_tool != null)
            {
                _tool.Root.SetActive(false);
            }
        }

        /// Where the chef walks and what the work is done with, left until the
        /// move begins, so the station is measured where it is now.
        void ReadyMake()
        {
            _crafting = _link ? _link.Station as FoodStation.Crafting : null;
            Vector3 chefSpot = _link ? _link.Galley.ChefSpot : transform.localPosition;
            _workSpot = chefSpot;
            _tool = null;
            if (_crafting == null)
            {
                return;
            }
            bool raised = _crafting.NeedsFire;
            if (_link.PlaceOf(Utils.GetPrefabName(_crafting.Piece.gameObject), out StationPlace.Spot spot))
            {
                // The chef stops a gap short of the station's near side, 0.15 when stirring over
                // fire and 0.4 when cutting, but never behind its own spot.
                _workSpot.z = Mathf.Max(chefSpot.z, spot.Box.min.z - (raised ? StirGap : CutGap));
            }
            // Each tool is built once and reused; Tool.Make can give null, and the chef then works
            // empty handed.
            _tool = raised ? _stick = _stick ?? Tool.Make(transform, "Club", StickLength) : _knife = _knife ?? Tool.Make(transform, "KnifeFlint", 0f);
        }

        void Advance()
        {
            if (++_step >= _move.Length)
            {
                _move = null;
                // Ending a move counts as activity, so idling waits 2.5 seconds after it.
                _quietSince = Time.time;
                return;
            }
            Step step = _move[_step];
            if (step.Act == Act.Trigger)
            {
                _anim.SetTrigger(step.Trigger);
            }
            _stepEnd = Time.time + step.Seconds;
            if (step.Act == Act.Walk)
            {
                _walkFrom = transform.localPosition;
                _walkTo = step.Out ? _workSpot : _link.Galley.ChefSpot;
                // The walk speed fed to the animator is distance over time, so the legs match how
                // fast the chef slides.
                _anim.SetFloat(ForwardSpeed, (_walkTo - _walkFrom).magnitude / step.Seconds);
            }
            else if (step.Act == Act.Work)
            {
                _working = true;
                _workClock = 0f;
                if (_tool != null)
                {
                    _tool.Root.SetActive(true);
                }
                Effect(_crafting?.Vanilla.m_craftItemEffects);
            }
        }

        void Run()
        {
            Step step = _move[_step];
            if (step.Act == Act.Turn)
            {
                // Facing the belt is a quarter turn from the chef's own forward; Yaw turns on from
                // there.
                Quaternion goal = Quaternion.Euler(0f, (step.ToBelt ? Galley.ChefBeltYaw : Galley.ChefWorkYaw) + step.Yaw, 0f);
                transform.localRotation = Quaternion.RotateTowards(transform.localRotation, goal, step.Speed * Time.deltaTime);
                // Snaps to the goal within half a degree so RotateTowards does not leave the step
                // hanging on a tiny remainder.
                if (Quaternion.Angle(transform.localRotation, goal) < 0.5f)
                {
                    transform.localRotation = goal;
                    Advance();
                }
                return;
            }
            if (step.Act == Act.Walk)
            {
                // Progress runs from 0 to 1 by the time left, so a late frame still ends exactly
                // at the target.
                transform.localPosition = Vector3.Lerp(_walkFrom, _walkTo, 1f - Mathf.Clamp01((_stepEnd - Time.time) / step.Seconds));
            }
            if (Time.time < _stepEnd)
            {
                return;
            }
            if (step.Act == Act.Walk)
            {
                _anim.SetFloat(ForwardSpeed, 0f);
            }
            else if (step.Act == Act.Work)
            {
                _working = false;
                if (_tool != null)
                {
                    _tool.Root.SetActive(false);
                }
                Effect(_crafting?.Vanilla.m_craftItemDoneEffects);
            }
            Advance();
        }

        void Effect(EffectList effects)
        {
            // Reads _crafting without a null check, so it relies on the effect list being null
            // whenever _crafting is.
            if (effects != null && _crafting.Valid)
            {
                effects.Create(_crafting.Piece.transform.position, _crafting.Piece.transform.rotation);
            }
        }

        /// Lays the stirring or chopping pose over the clip's, blended in and out,
        /// and holds the tool along the hand.
        void LateUpdate()
        {
            // Blends in or out over a quarter second, at four units of weight per second.
            _weight = Mathf.MoveTowards(_weight, _working ? 1f : 0f, Time.deltaTime * 4f);
            // Runs after the Animator so the pose lands on top of the clip's for this frame.
            if (_weight <= 0f || !_arm1 || !_arm2 || !_hand)
            {
                return;
            }
            _workClock += Time.deltaTime;
            Vector3 forward = transform.forward;
            Vector3 right = transform.right;
            bool cutting = _tool != null && _tool == _knife;
            // Stirring comes round 0.9 times a second and chopping 2.2 times.
            float phase = _workClock * Mathf.PI * 2f * (cutting ? ChopRate : StirRate);
            Vector3 target = transform.position + right * HandRight + (cutting
                ? forward * CutReach + Vector3.up * (CutHeight + ChopHeight * Mathf.Sin(phase))
                : forward * (StirReach + StirRound * Mathf.Sin(phase)) + right * (StirRound * Mathf.Cos(phase)) + Vector3.up * StirHeight);
            if (_spine)
            {
                // Leans the spine forward about the chef's right, scaled by the blend.
                _spine.rotation = Quaternion.AngleAxis((cutting ? CutLean : StirLean) * _weight, right) * _spine.rotation;
            }
            Reach(target, _weight);
            if (_tool == null || !_tool.Root.activeSelf)
            {
                return;
            }
            Vector3 aim = _crafting != null && _crafting.Valid ? _crafting.Piece.transform.position : _hand.position + forward * 0.3f;
            aim.y = _hand.position.y - StickDown;
            // The knife points forward and down at a fixed angle; the stick points down toward the
            // station below the hand.
            Vector3 along = cutting ? (forward * 0.8f - Vector3.up * StickDown).normalized : (aim - _hand.position).normalized;
            _tool.Root.transform.rotation = Quaternion.LookRotation(along, cutting ? Vector3.up : forward);
            _tool.Root.transform.position = _hand.position + along * _tool.Length * 0.3f;
        }

        /// Bends the elbow so the hand can reach the target, then turns the upper
        /// arm to point it there, each by the given weight.
        void Reach(Vector3 target, float weight)
        {
            Vector3 shoulder = _arm1.position;
            Vector3 elbow = _arm2.position;
            Vector3 wrist = _hand.position;
            float upper = (elbow - shoulder).magnitude;
            float lower = (wrist - elbow).magnitude;
            // The span is held just inside what the two arm lengths can reach, so the law of
            // cosines below always has a real angle.
            float span = Mathf.Clamp((target - shoulder).magnitude, Mathf.Abs(upper - lower) + 0.01f, upper + lower - 0.01f);
            Vector3 axis = Vector3.Cross(elbow - shoulder, wrist - elbow);
            if (axis.sqrMagnitude < 1e-06f)
            {
                // A straight arm gives no bend plane, so the chef's right is used instead.
                axis = transform.right;
            }
            // The elbow's inner angle for the wanted reach, by the law of cosines.
            float bend = Mathf.Acos(Mathf.Clamp((upper * upper + lower * lower - span * span) / (2f * upper * lower), -1f, 1f)) * Mathf.Rad2Deg;
            float turn = Vector3.Angle(shoulder - elbow, wrist - elbow) - bend;
            Quaternion one = Quaternion.AngleAxis(turn, axis);
            Quaternion other = Quaternion.AngleAxis(-turn, axis);
            // Either turn direction could be the correct one, so the one putting the wrist nearer
            // the wanted span is kept.
            Quaternion elbowTurn = Mathf.Abs((elbow + one * (wrist - elbow) - shoulder).magnitude - span)
                <= Mathf.Abs((elbow + other * (wrist - elbow) - shoulder).magnitude - span) ? one : other;
            _arm2.rotation = Quaternion.Slerp(Quaternion.identity, elbowTurn, weight) * _arm2.rotation;
            Quaternion point = Quaternion.FromToRotation(_hand.position - shoulder, target - shoulder);
            // The upper arm is pointed only after the elbow bends, since it uses the hand's new
            // position.
            _arm1.rotation = Quaternion.Slerp(Quaternion.identity, point, weight) * _arm1.rotation;
        }

        /// A tool held in the chef's hand while working, made from a real item's
        /// mesh and laid along its longest side.
        sealed class Tool
        {
            public GameObject Root;
            public float Length;

            public static Tool Make(Transform chef, string item, float length)
            {
                GameObject prefab = ObjectDB.instance ? ObjectDB.instance.GetItemPrefab(item) : null;
                MeshFilter found = prefab ? prefab.GetComponentsInChildren<MeshFilter>(true).FirstOrDefault(m => m.sharedMesh && m.GetComponent<MeshRenderer>()) : null;
                if (!found)
                {
                    Jotunn.Logger.LogWarning("Kitchen link: no " + item + " mesh, so the chef works with an empty hand");
                    return null;
                }
                var root = new GameObject("ConveyorBelts_chef_tool");
                root.transform.SetParent(chef, false);
                var mesh = new GameObject("mesh");
                mesh.transform.SetParent(root.transform, false);
                mesh.AddComponent<MeshFilter>().sharedMesh = found.sharedMesh;
                mesh.AddComponent<MeshRenderer>().sharedMaterials = found.GetComponent<MeshRenderer>().sharedMaterials;
                Bounds box = found.sharedMesh.bounds;
                Vector3 scale = found.transform.lossyScale;
                Vector3 shown = Vector3.Scale(box.size, scale);
                if (length > 0f)
                {
                    // Scales all axes evenly so the longest side shows the given length, e.g. a
                    // 1.8 long club becomes 0.9 with everything halved; a length of zero keeps the
                    // item's own size.
                    scale *= length / Mathf.Max(new[] { shown.x, shown.y, shown.z });
                    shown = Vector3.Scale(box.size, scale);
                }
                // Carried along its own length, whichever of the three it is, so the
                // mesh becomes a pole wherever it points.
                Vector3 along = shown.x >= shown.y && shown.x >= shown.z ? Vector3.right : (shown.y >= shown.z ? Vector3.up : Vector3.forward);
                mesh.transform.localRotation = Quaternion.FromToRotation(along, Vector3.forward);
                mesh.transform.localScale = scale;
                // Centres the mesh on the root, so the root's position is the middle of the tool.
                mesh.transform.localPosition = -(mesh.transform.localRotation * Vector3.Scale(box.center, scale));
                root.SetActive(false);
                // Length is the longest shown side, used to hold the tool 30 percent of its length
                // out from the hand.
                return new Tool { Root = root, Length = Mathf.Max(new[] { shown.x, shown.y, shown.z }) };
            }
        }
    }
}
