// Stand-in for the Unity engine: type declarations (members live in the files beside this).
namespace UnityEngine
{
    public partial class Object { }
    public partial class Component : Object { }
    public partial class Behaviour : Component { }
    public partial class MonoBehaviour : Behaviour { }
    public sealed partial class GameObject : Object { }
    public partial class Transform : Component { }
    public sealed partial class RectTransform : Transform { }
    public partial class Collider : Component { }
    public sealed partial class BoxCollider : Collider { }
    public partial class Renderer : Component { }
    public sealed partial class MeshRenderer : Renderer { }
    public sealed partial class SpriteRenderer : Renderer { }
    public sealed partial class MeshFilter : Component { }
    public sealed partial class Camera : Behaviour { }
    public sealed partial class Light : Behaviour { }
    public sealed partial class Rigidbody : Component { }
    public sealed partial class ParticleSystem : Component { }
    public sealed partial class Material : Object { }
    public sealed partial class Mesh : Object { }
    public sealed partial class Shader : Object { }
    public sealed partial class Sprite : Object { }
    public sealed partial class MaterialPropertyBlock { }
    public partial struct Vector2 { }
    public partial struct Vector3 { }
    public partial struct Vector4 { }
    public partial struct Quaternion { }
    public partial struct Matrix4x4 { }
    public partial struct Color { }
    public partial struct Bounds { }
    public partial struct Rect { }
    public partial struct Plane { }
    public partial struct RaycastHit { }
    public static partial class Mathf { }
    public static partial class Time { }
    public static partial class Physics { }
    public enum PrimitiveType { Sphere, Capsule, Cylinder, Cube, Plane, Quad }
    public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight, LowerLeft, LowerCenter, LowerRight }
}

namespace UnityEngine.UI
{
    public partial class Graphic : MonoBehaviour { }
    public partial class Selectable : MonoBehaviour { }
    public partial class Button : Selectable { }
    public partial class Image : Graphic { }
    public partial class Text : Graphic { }
    public partial class InputField : Selectable { }
    public partial class Slider : Selectable { }
}

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off, On, TwoSided, ShadowsOnly }
}

namespace UnityEngine.EventSystems
{
}
