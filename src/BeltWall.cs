/*
 * Declares a Unity component, attachable to game objects, with no members of its own.
 */
using BepInEx.Configuration;
using UnityEngine;


namespace ConveyorBelts;

public class BeltWall : MonoBehaviour
{

}
