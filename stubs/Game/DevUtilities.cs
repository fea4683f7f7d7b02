// Stand-in for the game's singletons: the one live component of its type in the scene.
using System.Linq;
using UnityEngine;

namespace Il2CppScheduleOne.DevUtilities
{
    public class Singleton<T> : MonoBehaviour where T : Singleton<T>
    {
        public static T Instance => Object.Live.OfType<T>().FirstOrDefault(t => t != null);
        public static bool InstanceExists => Instance != null;
    }

    public class PlayerSingleton<T> : MonoBehaviour where T : PlayerSingleton<T>
    {
        public static T Instance => Object.Live.OfType<T>().FirstOrDefault(t => t != null);
        public static bool InstanceExists => Instance != null;
    }

    public class NetworkSingleton<T> : Il2CppFishNet.Object.NetworkBehaviour where T : NetworkSingleton<T>
    {
        public static T Instance => Object.Live.OfType<T>().FirstOrDefault(t => t != null);
        public static bool InstanceExists => Instance != null;
    }
}
