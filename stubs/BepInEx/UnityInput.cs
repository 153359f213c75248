// Stand-in for BepInEx's UnityInput: the keyboard as the engine reports it.
using UnityEngine;

namespace BepInEx
{
    public interface IInputSystem
    {
        bool GetKey(KeyCode key);
    }

    public static class UnityInput
    {
        public static IInputSystem Current { get; } = new EngineInput();

        private sealed class EngineInput : IInputSystem
        {
            public bool GetKey(KeyCode key)
            {
                return Input.GetKey(key);
            }
        }
    }
}
