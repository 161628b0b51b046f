// Stand-ins for the IL2CPP interop layer (Il2CppInterop, Il2Cpp collections) and the game's
// networking (FishNet) as the mod sees them through it.
namespace Il2CppInterop.Runtime.InteropTypes
{
    public class Il2CppObjectBase
    {
        /// <summary>This object as a T, or null when it is not one.</summary>
        public T TryCast<T>() where T : class => this as T;
    }
}

namespace Il2CppSystem.Collections.Generic
{
    public class List<T> : System.Collections.Generic.List<T> { }
}

namespace Il2CppFishNet
{
    public static class InstanceFinder
    {
        /// <summary>True on the host of the game; false on a client that joined it.</summary>
        public static bool IsServer { get; set; }
    }
}

namespace Il2CppFishNet.Object
{
    /// <summary>A networked object, such as the player or an NPC using a station.</summary>
    public class NetworkObject : UnityEngine.MonoBehaviour { }
}
