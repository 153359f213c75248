using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Extensions;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;

namespace ConveyorBelts
{
    /// <summary>
    /// The upgrader's look: its core turns and its light pulses.
    /// </summary>
    public class UpgraderBox : MonoBehaviour
    {
        public Transform Core;
        public Light Pulse;
        private float _angle;
        private float _time;
        private float _base;

        private void Start()
        {
            if (Pulse) _base = Pulse.intensity;
        }

        private void Update()
        {
            // 60 degrees per second, wrapped to stay in range over a long session.
            _angle = Mathf.Repeat(_angle + 60f * Time.deltaTime, 360f);
            _time += Time.deltaTime;
            if (Core) Core.localRotation = Quaternion.Euler(0.0f, _angle, 0.0f);
            // The light swings 20% above and below its starting intensity, about one cycle each
            // 2.1 s.
            if (Pulse) Pulse.intensity = _base * (1f + 0.2f * Mathf.Sin(_time * 3f));
        }
    }
}
