// Stand-in for Lost City's game side (LostCity.Game): lobby rules, seeds, the city built on
// today's slot 1, its notice, its warp between floors and its fog pace.
using System;
using System.Runtime.CompilerServices;
using Photon.Pun;
using UnityEngine;
using UnityEngine.SceneManagement;
using Zorro.Core;

namespace LostCity.Game
{
    public sealed class SessionRules
    {
        public const string RoomKey = "LostCity.rules";
        public int Floors;

        public override string ToString() => "floors=" + Floors;

        /// <summary>The rules of a new city: a guest reads the room's, a host (or offline) makes its own and publishes them.</summary>
        public static SessionRules ForNewCity(out string warning)
        {
            warning = null;
            if (PhotonNetwork.InRoom && !PhotonNetwork.IsMasterClient)
            {
                if (PhotonNetwork.CurrentRoom.CustomProperties.TryGetValue(RoomKey, out var v) && v is string s
                    && s.StartsWith("floors=") && int.TryParse(s.Substring(7), out int f))
                    return new SessionRules { Floors = f };
                warning = "the room holds no Lost City rules";
                return null;
            }
            var rules = OfThisHost();
            var text = rules.ToString();
            if (PhotonNetwork.InRoom && !(PhotonNetwork.CurrentRoom.CustomProperties.TryGetValue(RoomKey, out var old) && (old as string) == text))
                PhotonNetwork.CurrentRoom.SetCustomProperties(new ExitGames.Client.Photon.Hashtable { [RoomKey] = text });
            return rules;
        }

        /// <summary>The rules this client makes as a host: its own Floors setting.</summary>
        public static SessionRules OfThisHost() => new SessionRules { Floors = Math.Max(1, Plugin.Floors.Value) };
    }

    public static class Seeds
    {
        /// <summary>FNV-1a over the scene name and the rules: the same city for everyone in the lobby.</summary>
        public static ulong ForScene(string scene, SessionRules rules)
        {
            ulong h = 14695981039346656037UL;
            foreach (char c in scene + "|" + rules)
                h = (h ^ c) * 1099511628211UL;
            return h;
        }
    }

    public sealed class CityRuntime
    {
        const int Slot = 1;
        public GameObject Root;
        public int Floors;
        public static CityRuntime Current { get; set; }

        /// <summary>Builds the city between slot 1's start (its ground's low end) and its campfire.</summary>
        public static CityRuntime TakeOver(Scene scene, MapHandler map, ulong seed, SessionRules rules)
        {
            var seg = map.segments[Slot];
            GameObject parent = seg._segmentParent, camp = seg._segmentCampfire;
            if (parent == null || camp == null)
                throw new InvalidOperationException("Lost City: slot 1 has no parent or campfire");
            var fire = camp.GetComponentInChildren<Campfire>(true);
            Vector3 end = fire != null ? fire.transform.position : camp.transform.position;
            Vector3 start = parent.transform.position;
            bool any = false;
            Bounds b = default;
            foreach (var c in parent.GetComponentsInChildren<Collider>(true))
            {
                if (!any) { b = c.bounds; any = true; }
                else b.Encapsulate(c.bounds);
            }
            if (any) start = new Vector3(b.center.x, b.min.y, b.min.z);

            var rng = new System.Random(unchecked((int)seed ^ (int)(seed >> 32)));
            var root = new GameObject("Lost City " + scene.name);
            root.transform.position = start;
            int n = Math.Max(1, rules.Floors);
            float len = Mathf.Max(10f, end.z - start.z) / (n + 1);
            // n floors stepping up towards the campfire, then the camp just before it
            for (int i = 0; i < n; i++)
            {
                var at = Vector3.Lerp(start, end, (i + 0.5f) / (n + 1)) + Vector3.right * (float)(rng.NextDouble() * 6 - 3);
                Box(root.transform, "Floor " + i, at + Vector3.down * 0.5f, new Vector3(16f + rng.Next(8), 1f, len + 2f));
            }
            var campAt = Vector3.Lerp(start, end, (n + 0.5f) / (n + 1));
            var camp0 = Box(root.transform, "Camp", campAt + Vector3.down * 0.5f, new Vector3(12f, 1f, len + 2f));
            Box(camp0.transform, "Fire Pit", campAt + Vector3.up * 0.25f, new Vector3(1.5f, 0.5f, 1.5f));
            Plugin.Log.LogInfo($"Lost City: took over slot {Slot} of {scene.name} (seed {seed:X16}): {n} floors and a camp from {start:F0} to {end:F0}");
            return new CityRuntime { Root = root, Floors = n };
        }

        static GameObject Box(Transform parent, string name, Vector3 at, Vector3 size)
        {
            var go = new GameObject(name);
            go.transform.SetParent(parent, true);
            go.transform.position = at;
            go.AddComponent<BoxCollider>().size = size;
            return go;
        }

        /// <summary>Once the map is set up: physics sees the city where it stands.</summary>
        public static void AfterInitializeMap()
        {
            var c = Current;
            if (c == null || c.Root == null) return;
            Physics.SyncTransforms();
            Plugin.Log.LogInfo($"Lost City: the city stands at {c.Root.transform.position:F0} with {c.Floors} floors");
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void OnSceneLoaded(Scene scene, LoadSceneMode mode)
        {
            // Lost City only has work on the islands.
            var other = Plugin.ConflictingPlugin;
            if (other != null && scene.name.StartsWith("Level_")) Handshake.Notice($"Lost City is off: {other} is installed");
        }
    }

    public static class Handshake
    {
        const float Shown = 12f;
        static string _notice;
        static float _noticeUntil;

        /// <summary>A notice on the screen for a few seconds (and in the log).</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void Notice(string text)
        {
            _notice = text;
            _noticeUntil = Time.unscaledTime + Shown;
            Plugin.Log.LogWarning("Notice: " + text);
        }
    }

    /// <summary>The warp between floors: a scout fallen well below the city is put back on its camp.</summary>
    public class HostWarp : MonoBehaviour
    {
        const float FallBelow = 30f, Footprint = 400f;

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void Update()
        {
            var city = CityRuntime.Current;
            var me = Character.localCharacter;
            if (city == null || city.Root == null || !city.Root.activeInHierarchy || me == null || me.data.dead) return;
            // only a scout that fell out of the city, below its footprint
            var at = city.Root.transform.position;
            if (me.Center.y > at.y - FallBelow || new Vector2(me.Center.x - at.x, me.Center.z - at.z).magnitude > Footprint) return;
            var camp = city.Root.transform.Find("Camp");
            var to = (camp != null ? camp.position : city.Root.transform.position) + Vector3.up * 2f;
            var from = me.Center;
            me.photonView.RPC("WarpPlayerRPC", RpcTarget.All, to, false);
            Plugin.Log.LogInfo($"Lost City: warped the scout from {from:F0} up to the city at {to:F0}");
        }
    }

    /// <summary>While a city stands, the fog ring closes in at the city's pace.</summary>
    public class FogPace : MonoBehaviour
    {
        const float CityPace = 0.5f;
        private OrbFogHandler _handler;
        private float _baseSpeed;

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void Update()
        {
            if (_handler == null)
            {
                _handler = Singleton<OrbFogHandler>.Instance;
                if (_handler == null) return;
                _baseSpeed = _handler.speed;
            }
            var city = CityRuntime.Current;
            if (city == null || city.Root == null) return;
            if (!Mathf.Approximately(_handler.speed, _baseSpeed * CityPace)) _handler.speed = _baseSpeed * CityPace;
        }
    }
}
