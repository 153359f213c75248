using UnityEngine;

namespace ConveyorBelts;

// steps the runs on every physics tick and every frame
internal class RunDriver : MonoBehaviour
{
    private void FixedUpdate()
    {
        // Holds come before the run step and Step after it, so both see the same tick's belts.
        BeltFull.Holds();
        Runs.Step();
        BeltFull.Step();
    }

    private void Update()
    {
        // in multiplayer, the game time lost against real time is collected here,
        // capped at five seconds.
        if (Sync.Alone)
        {
            Runs.Lost = 0f;
        }
        else
        {
            // Each frame adds only time lost to a slow game clock, never time gained; five seconds
            // caps it.
            Runs.Lost = Mathf.Min(Runs.Lost + Mathf.Max(0f,
                Time.unscaledDeltaTime * Time.timeScale - Time.deltaTime), 5f);
        }

        // This runs in both cases, so the real time still passes when there is no other player.
        Runs.PassRealTime();
    }

    private void LateUpdate()
    {
        Runs.Late();
        CheapDraw.Tick();
    }
}
