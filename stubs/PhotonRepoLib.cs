// Stand-ins for Photon PUN (one process: RPCs to All run here, to Others reach nobody) and for the
// REPOLib enemy-registration library.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;

namespace Photon.Realtime { public class Player { public bool IsMasterClient; } }

namespace Photon.Pun
{
    [AttributeUsage(AttributeTargets.Method)] public class PunRPC : Attribute { }
    public enum RpcTarget { All, Others, MasterClient, AllBuffered, OthersBuffered, AllViaServer, AllBufferedViaServer }
    public struct PhotonMessageInfo { public Photon.Realtime.Player Sender; }

    public static class PhotonNetwork
    {
        // The host sets these: in a room (multiplayer) or not, and whether this client is the master.
        public static bool InRoom, IsMasterClient = true;
        public static Photon.Realtime.Player LocalPlayer => new Photon.Realtime.Player { IsMasterClient = IsMasterClient };
    }

    public class PhotonView : MonoBehaviour
    {
        public void RPC(string methodName, RpcTarget target, params object[] parameters)
        {
            if (target == RpcTarget.Others || target == RpcTarget.OthersBuffered || target == RpcTarget.MasterClient && !PhotonNetwork.IsMasterClient) return;
            var info = new PhotonMessageInfo { Sender = PhotonNetwork.LocalPlayer };
            foreach (var c in gameObject.components.ToArray())
                foreach (var m in c.GetType().GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
                    if (m.Name == methodName && m.IsDefined(typeof(PunRPC)))
                    {
                        var args = parameters.ToList();
                        if (m.GetParameters().Length > args.Count) args.Add(info);
                        m.Invoke(c, args.ToArray());
                    }
        }
    }
}

namespace REPOLib.Objects.Sdk
{
    public class EnemyContent : ScriptableObject
    {
        [SerializeField] EnemySetup _setup;
        [SerializeField] List<GameObject> _spawnObjects;
    }
}

namespace REPOLib.Modules
{
    public static class Enemies
    {
        internal static readonly List<EnemySetup> registered = new List<EnemySetup>();
        public static IReadOnlyList<EnemySetup> RegisteredEnemies => registered;

        // Takes the content's setup and prefabs and puts each prefab in the setup's spawn list.
        public static void RegisterEnemy(Objects.Sdk.EnemyContent content)
        {
            var flags = BindingFlags.Instance | BindingFlags.NonPublic;
            var setup = (EnemySetup)typeof(Objects.Sdk.EnemyContent).GetField("_setup", flags).GetValue(content);
            var prefabs = (List<GameObject>)typeof(Objects.Sdk.EnemyContent).GetField("_spawnObjects", flags).GetValue(content);
            if (setup == null || prefabs == null || prefabs.Count == 0) { Debug.LogError("REPOLib: enemy content without setup or prefabs."); return; }
            foreach (var p in prefabs) setup.spawnObjects.Add(new PrefabRef { PrefabName = p.name, Prefab = p });
            registered.Add(setup);
            Debug.Log($"REPOLib: registered enemy \"{setup.name}\".");
        }

        // Instantiates the setup's prefabs there and has the game spawn them (or leaves them despawned).
        public static List<EnemyParent> SpawnEnemy(EnemySetup setup, Vector3 position, Quaternion rotation, bool spawnDespawned)
        {
            var spawned = new List<EnemyParent>();
            foreach (var r in setup.spawnObjects)
            {
                var parent = UnityEngine.Object.Instantiate(r.Prefab, position, rotation).GetComponent<EnemyParent>();
                if (!parent) continue;
                spawned.Add(parent);
                if (!spawnDespawned) parent.Spawn();
            }
            return spawned;
        }
    }
}
