using UnityEngine;

namespace ConveyorBelts
{
    // A small wind mill: it turns its blades and gives the belts and pieces it
    // touches power. The output is one of the server's settings.
    public class PowerMill : MonoBehaviour
    {
        public Transform Head; // the body; it turns when the wind turns
        public Transform Propeller; // the blades, on the body's shaft
        private ZNetView _nview;
        private PowerNode _node;
        private float _angle;

        private const float HeadTurnSpeed = 60f; // degrees per second

        private void Awake()
        {
            _nview = GetComponent<ZNetView>();
            _node = GetComponent<PowerNode>();
        }

        private void Start()
        {
            // Without a valid network view no output is ever set, so the node keeps its initial
            // output.
            if (!_nview || !_nview.IsValid())
            {
                return;
            }
            // checked every five seconds, so a changed output is picked up
            // within that time
            InvokeRepeating(nameof(SetOutput), 0.1f, 5f);
        }

        // applied only when it changes, so the network is not marked for nothing
        private void SetOutput()
        {
            float output = PowerConfig.MillOutput.Value;
            // A tolerance of 0.001 avoids marking the network on float noise.
            if (Mathf.Abs(output - _node.Output) < 0.001f)
            {
                return;
            }
            _node.Output = output;
            PowerNetwork.MarkDirty();
        }

        // the visual only: every client simulates it, nothing is sent
        private void Update()
        {
            if (!_nview || !_nview.IsValid() || !EnvMan.instance)
            {
                return;
            }
            Vector3 wind = EnvMan.instance.GetWindDir();
            // Only the horizontal wind turns the head; a near-zero wind leaves it where it is.
            wind.y = 0f;
            if (wind.sqrMagnitude > 0.0001f)
            {
                // Turns at most 60 degrees per second toward facing into the wind.
                Head.rotation = Quaternion.RotateTowards(Head.rotation,
                    Quaternion.LookRotation(-wind), HeadTurnSpeed * Time.deltaTime);
            }
            // Blades turn at 30% speed in no wind and full speed at full intensity, scaled further
            // by the node's boost.
            float speed = Mathf.Lerp(0.3f, 1f, EnvMan.instance.GetWindIntensity());
            // Repeat keeps the angle within 0 to 360 so it does not grow without bound.
            _angle = Mathf.Repeat(_angle + PropellerSpeed * speed * _node.Boost * Time.deltaTime, 360f);
            Propeller.localRotation = Quaternion.Euler(0f, 0f, _angle);
        }

        public string StatusLine()
        {
            // Shows current output against the configured output, both scaled by boost.
            return "Gives " + PowerNode.Number(_node.Output * _node.Boost)
                + " of " + PowerNode.Number(PowerConfig.MillOutput.Value * _node.Boost);
        }

        /// <summary>
        /// Negative, so the blades turn the other way about the local z axis.
        /// </summary>
        private const float PropellerSpeed = -300f;
    }
}
