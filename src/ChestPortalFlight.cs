/*
 * Flies an item's copy between two chest portals as up to two short-lived objects, one per end,
 * and each end is built only when its portal has a look, a mouth and a host. Each object holds an
 * ordered list of timed legs, and each leg has a length in seconds, a position curve, a size curve
 * and an optional callback. Update walks elapsed time through the legs, fires each leg's callback
 * as it ends, draws the item's mesh groups at the current point with a glow light, and destroys
 * the object after the last leg. The arriving flight opens with an invisible wait as long as the
 * departing flight plus a gap, so the item seems to come out only after it went in. Nothing is
 * shown on a dedicated server.
 */
using System.Collections.Generic;
using UnityEngine;

namespace ConveyorBelts
{
    // Flies one item between two chest portals: out of one mouth, arcing through the air, into the other.
    internal class ChestPortalFlight : MonoBehaviour
    {
        private const float Fits = 0.34f; // big enough to read, small enough to clear the mouth by
        /// <summary>
        /// Rise, Dive, Gap, Grow and Hop are leg lengths in seconds. Up, Out, Bow and HopUp are
        /// distances in world units, and AtHost is the size factor at the host opening.
        /// </summary>
        private const float Rise = 0.3f, Dive = 0.35f, Gap = 0.15f, Grow = 0.3f, Hop = 0.45f, Up = 0.35f, Out = 0.35f, Bow = 0.45f, HopUp = 0.5f, AtHost = 0.3f;
        private const float Spin = 240f, Tilt = 20f; // degrees/s about the item's own axis, then forward
        private const float GlowIntensity = 1.1f, GlowRange = 1.5f;
        private static readonly Color GlowColor = new Color(1f, 0.5f, 0.15f);

        /// <summary>
        /// Path and Size take progress from 0 to 1 through the leg, and AtEnd runs once when the
        /// leg is used up.
        /// </summary>
        private struct Leg { public float Seconds; public System.Func<float, Vector3> Path; public System.Func<float, float> Size; public System.Action AtEnd; }
        private readonly List<Leg> _legs = new List<Leg>();
        /// <summary>
        /// _leg indexes _legs, and _t is the seconds spent in the current leg.
        /// </summary>
        private int _leg;
        private float _t, _fit; // fit shrinks a thin item so it stays ~Fits across

        private ItemKind _kind;
        private ItemLook _look;
        private Light _light;

        public static void Show(ChestPortal from, ChestPortal to, string kind)
        {
            if (ZNet.instance && ZNet.instance.IsDedicated()) return;
            var prefab = ObjectDB.instance ? ObjectDB.instance.GetItemPrefab(kind) : null;
            if (!prefab) return;

            if (Ends(from, out var fromLook, out var aOpening, out var aMouth, out var aFace))
            {
                fromLook.Went++; fromLook.HostPoint = aOpening;
                var rise = aOpening + Vector3.up * Up;
                var fly = Make(prefab);
                // Size goes from 0.3 up to full over the rise.
                fly.Add(Rise, t => Vector3.Lerp(aOpening, rise, Ease(t)), t => Mathf.Lerp(AtHost, 1f, t)); // swells as it rises
                // Into the mouth and away down its leg of the path.
                fly.Add(Dive, t => Bezier(rise, aMouth + aFace * Bow, aMouth, t), t => 1f - Ease(t), fromLook.Flash);
            }

            if (Ends(to, out var toLook, out var bOpening, out var bMouth, out var bFace))
            {
                toLook.Came++; toLook.HostPoint = bOpening;
                var outAt = bMouth + bFace * Out;
                var fly = Make(prefab);
                // The wait lasts 0.3 + 0.35 + 0.15 = 0.8 s at size 0, so Update hides the item,
                // and the mouth flashes as it ends.
                fly.Add(Rise + Dive + Gap, t => bMouth, t => 0f, toLook.Flash); // waits out the first flight, and there's a beat between the mouths
                // Ease is also the size curve here, so the item grows smoothly from 0 to 1.
                fly.Add(Grow, t => Vector3.Lerp(bMouth, outAt, Ease(t)), Ease);
                // Out of the mouth, up and over, and down into the host's opening.
                fly.Add(Hop, t => Bezier(outAt, (outAt + bOpening) / 2f + Vector3.up * HopUp, bOpening, t),
                    t => Mathf.Lerp(1f, AtHost, t * t));
            }
        }

        /// <summary>
        /// When this returns false, the out values are only fallbacks (zero, or world forward), so
        /// callers must check the result first.
        /// </summary>
        private static bool Ends(ChestPortal portal, out ChestPortalLook look, out Vector3 opening, out Vector3 mouth, out Vector3 face)
        {
            look = portal ? portal.GetComponent<ChestPortalLook>() : null;
            var host = portal ? portal.HostOf : null;
            opening = host != null ? host.Opening : Vector3.zero;
            mouth = look && look.Mouth ? look.Mouth.position : Vector3.zero;
            face = portal ? portal.transform.forward : Vector3.forward;
            return look && look.Mouth && host != null;
        }

        private static ChestPortalFlight Make(GameObject prefab)
        {
            var fly = new GameObject("ConveyorBelts_PortalFlight").AddComponent<ChestPortalFlight>();
            fly._kind = ItemKind.Of(prefab);
            fly._look = ItemLook.Of(fly._kind);
            // _fit scales the longest side to Fits and never enlarges: for a half-extent of 0.5
            // (1.0 across) it is 0.34, and for 0.1 it stays 1.
            fly._fit = Mathf.Min(1f, Fits / (2f * fly._kind.Half[fly._kind.Long]));
            fly._light = fly.gameObject.AddComponent<Light>();
            fly._light.type = LightType.Point; fly._light.color = GlowColor;
            fly._light.range = GlowRange; fly._light.intensity = GlowIntensity; fly._light.shadows = LightShadows.None;
            return fly;
        }

        private void Add(float seconds, System.Func<float, Vector3> path, System.Func<float, float> size, System.Action atEnd = null)
        {
            _legs.Add(new Leg { Seconds = seconds, Path = path, Size = size, AtEnd = atEnd });
        }

        private void Update()
        {
            _t += Time.deltaTime;
            // A long frame can finish several legs at once, and the leftover time carries into the
            // next leg.
            while (_leg < _legs.Count && _t >= _legs[_leg].Seconds)
            { _t -= _legs[_leg].Seconds; _legs[_leg].AtEnd?.Invoke(); _leg++; }
            if (_leg >= _legs.Count) { Destroy(gameObject); return; }

            var leg = _legs[_leg];
            // Clamp01 keeps progress within the curves' 0..1 range.
            var at = Mathf.Clamp01(_t / leg.Seconds);
            var pos = leg.Path(at);
            var size = leg.Size(at) * _fit;

            transform.position = pos;
            // A size of zero or near zero turns off the light and skips drawing, which is what
            // makes the wait leg invisible.
            _light.enabled = size > 0.001f;
            if (!_light.enabled) return;

            var rot = Quaternion.Euler(0f, Time.time * Spin, 0f) * Quaternion.Euler(Tilt, 0f, 0f);
            // Subtracting the rotated, scaled centre puts the item's centre on the path point
            // instead of its pivot.
            var body = Matrix4x4.TRS(pos - rot * (_kind.Center * size), rot, Vector3.one * size);
            for (var g = 0; g < _look.Groups.Length; g++)
            {
                var group = _look.Groups[g];
                var m = body * _look.Rel[g];
                group.DrawOne(in m, Fits);
            }
        }

        /// <summary>
        /// Smoothstep: 0 gives 0, 0.5 gives 0.5 and 1 gives 1, with zero slope at both ends.
        /// </summary>
        private static float Ease(float t) { return t * t * (3f - 2f * t); }
        /// <summary>
        /// Quadratic Bézier from a to b, pulled toward c.
        /// </summary>
        private static Vector3 Bezier(Vector3 a, Vector3 c, Vector3 b, float t) { return Vector3.Lerp(Vector3.Lerp(a, c, t), Vector3.Lerp(c, b, t), t); }
    }
}
