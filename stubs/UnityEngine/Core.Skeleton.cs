// Stand-in for UnityEngine's object model (UnityEngine.CoreModule): the base hierarchy. The core files fill these
// partial classes; other stand-in files may add members through `partial` in their own files.
namespace UnityEngine
{
    public partial class Object { }
    public partial class GameObject : Object { }
    public partial class Component : Object { }
    public partial class Transform : Component { }
    public partial class Behaviour : Component { }
    public partial class MonoBehaviour : Behaviour { }
    public partial class ScriptableObject : Object { }
}
