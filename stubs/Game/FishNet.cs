// Stand-in for FishNet, the game's networking library, as a single host: this machine is the
// server and the host, every object has an id, and the spawnable prefabs are a plain list.
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Il2CppFishNet
{
    public static class InstanceFinder
    {
        public static bool IsServer => true;
        public static bool IsHost => true;
        public static Managing.NetworkManager NetworkManager => UnityEngine.Object.Live.OfType<Managing.NetworkManager>().FirstOrDefault(m => m != null);
    }
}

namespace Il2CppFishNet.Managing
{
    public class NetworkManager : MonoBehaviour
    {
        public Object.PrefabObjects SpawnablePrefabs { get; } = new();
    }
}

namespace Il2CppFishNet.Managing.Object
{
    public class PrefabObjects
    {
        private readonly List<Il2CppFishNet.Object.NetworkObject> _objects = new();

        public int GetObjectCount() => _objects.Count;
        public Il2CppFishNet.Object.NetworkObject GetObject(bool asServer, int id) => id >= 0 && id < _objects.Count ? _objects[id] : null;

        public void AddObject(Il2CppFishNet.Object.NetworkObject networkObject, bool checkForDuplicates = false)
        {
            if (checkForDuplicates && _objects.Contains(networkObject)) return;
            networkObject.PrefabId = (ushort)_objects.Count;
            _objects.Add(networkObject);
        }
    }
}

namespace Il2CppFishNet.Managing.Scened
{
    internal static class SceneManagerStandIn { }
}

namespace Il2CppFishNet.Object
{
    public class NetworkObject : MonoBehaviour
    {
        private static int _nextId = 1;

        public int ObjectId { get; internal set; } = -1;
        public ushort PrefabId { get; internal set; }
        public ushort SpawnableCollectionId { get; internal set; }

        /// <summary>The server spawns the object: it gets an id of its own.</summary>
        internal void Spawned() => ObjectId = _nextId++;
    }

    public class NetworkBehaviour : MonoBehaviour
    {
        public NetworkObject NetworkObject => GetComponentInParent<NetworkObject>();
        public bool IsServer => true;
        public bool IsHost => true;
    }
}

namespace Il2CppFishNet.Connection
{
    public class NetworkConnection { }
}
