// Stand-in for Odin Inspector (Sirenix.OdinInspector): a MonoBehaviour whose fields Odin would serialize beyond Unity's
// rules; here it is a plain MonoBehaviour.
using UnityEngine;

namespace Sirenix.OdinInspector
{
    /// <summary>
    /// Unlike Odin's SerializedMonoBehaviour, this class adds no serializer of its own, so a field
    /// that only Odin would keep (a Dictionary or an interface-typed field on a subclass) is not
    /// serialized.
    /// </summary>
    public class SerializedMonoBehaviour : MonoBehaviour { }
}
