// Stand-in for Sakura Sanctuary's game side (SakuraSanctuary.Game): the stage it is handed, its
// measuring and building of the sanctuary, its player count, scene hook and host warp.
using System;
using System.Collections;
using System.Runtime.CompilerServices;
using Photon.Pun;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace SakuraSanctuary.Game
{
    /// <summary>The stretch the sanctuary is built on: from Start's campfire to End's.</summary>
    public class TfaStage
    {
        public GameObject Root, EndGroup, VanillaTerrain;
        public Campfire Start, End;
        public ulong Seed;
        public DayNightProfile Sky;
        public Action<DayNightProfile> SetSky;
        public bool OwnWeather;
        public string Measured;
    }

    public static class SanctuaryTfa
    {
        const int Samples = 8;

        /// <summary>Length, rise and the ground found under the line from Start to End.</summary>
        public static string Measure(TfaStage stage)
        {
            Vector3 a = stage.Start.transform.position, b = stage.End.transform.position;
            int ground = 0, vanilla = 0;
            for (int i = 0; i <= Samples; i++)
            {
                var p = Vector3.Lerp(a, b, i / (float)Samples);
                if (!Physics.Raycast(p + Vector3.up * 20f, Vector3.down, out var hit, 60f, ~0, QueryTriggerInteraction.Ignore)) continue;
                ground++;
                if (stage.VanillaTerrain != null && hit.collider.transform.IsChildOf(stage.VanillaTerrain.transform)) vanilla++;
            }
            float len = Vector3.Distance(new Vector3(a.x, 0f, a.z), new Vector3(b.x, 0f, b.z));
            var m = $"{len:F0} m long, rises {b.y - a.y:F0} m, ground under {ground}/{Samples + 1} points ({vanilla} on the vanilla terrain)";
            Plugin.Log.LogInfo("Sakura Sanctuary: measured " + m);
            return m;
        }

        /// <summary>Builds the world "SakuraSanctuary" under the stage's root: terraces from Start to End and a few trees.</summary>
        public static IEnumerator Build(TfaStage stage)
        {
            var world = new GameObject("SakuraSanctuary");
            world.transform.SetParent(stage.Root.transform, false);
            Vector3 a = stage.Start.transform.position, b = stage.End.transform.position;
            var rng = new System.Random(unchecked((int)stage.Seed ^ (int)(stage.Seed >> 32)));
            float len = Vector3.Distance(a, b);
            int steps = Mathf.Clamp((int)(len / 10f), 4, 24);
            for (int i = 0; i < steps; i++)
            {
                // the last terrace carries the end camp
                var at = Vector3.Lerp(a, b, (i + 1f) / steps);
                Piece(world, "Terrace " + i, at + Vector3.down * 0.5f).AddComponent<BoxCollider>().size = new Vector3(20f, 1f, len / steps + 2f);
                if (i % 4 == 3) yield return null;
            }
            int trees = 3 + rng.Next(4);
            for (int i = 0; i < trees; i++)
            {
                var at = Vector3.Lerp(a, b, (float)rng.NextDouble()) + Vector3.right * (float)(rng.NextDouble() * 16 - 8);
                var trunk = Piece(world, "Sakura Tree " + i, at).AddComponent<CapsuleCollider>();
                trunk.center = Vector3.up * 3f;
                trunk.radius = 0.5f;
                trunk.height = 6f;
            }
            yield return null;
            if (stage.OwnWeather && stage.Sky != null && stage.SetSky != null)
            {
                var sky = UnityEngine.Object.Instantiate(stage.Sky);
                sky.name = "Sakura Sanctuary Sky";
                stage.SetSky(sky);
            }
            SanctuaryRuntime.World = world;
            SanctuaryRuntime.Gate = a;
            Plugin.Log.LogInfo($"Sakura Sanctuary: built {steps} terraces and {trees} trees ({stage.Measured})");
        }

        static GameObject Piece(GameObject world, string name, Vector3 at)
        {
            var go = new GameObject(name);
            go.transform.SetParent(world.transform, true);
            go.transform.position = at;
            return go;
        }
    }

    public static class SanctuaryRuntime
    {
        internal static GameObject World;
        internal static Vector3 Gate;
        static int _players;

        /// <summary>A player comes into (here) or leaves the sanctuary.</summary>
        public static void TfaPlayersHere(bool here, bool local)
        {
            _players = Math.Max(0, _players + (here ? 1 : -1));
            Plugin.Log.LogInfo($"Sakura Sanctuary: {(local ? "the local" : "a")} player {(here ? "came in" : "left")}; {_players} in the sanctuary");
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void OnSceneLoaded(Scene scene, LoadSceneMode mode)
        {
            var other = Plugin.ConflictingPlugin;
            if (other != null && scene.name.StartsWith("Level_")) Plugin.Log.LogWarning($"Notice: Sakura Sanctuary is off: {other} is installed");
        }
    }

    /// <summary>The host's warp: a scout fallen well below the sanctuary is put back at its gate.</summary>
    public class HostWarp : MonoBehaviour
    {
        const float FallBelow = 30f, Footprint = 400f;

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void Update()
        {
            var me = Character.localCharacter;
            if (SanctuaryRuntime.World == null || !SanctuaryRuntime.World.activeInHierarchy || !PhotonNetwork.IsMasterClient || me == null || me.data.dead) return;
            // only a scout that fell out of the sanctuary, below its gate
            var gate = SanctuaryRuntime.Gate;
            if (me.Center.y > gate.y - FallBelow || new Vector2(me.Center.x - gate.x, me.Center.z - gate.z).magnitude > Footprint) return;
            var to = SanctuaryRuntime.Gate + Vector3.up * 2f;
            var from = me.Center;
            me.photonView.RPC("WarpPlayerRPC", RpcTarget.All, to, false);
            Plugin.Log.LogInfo($"Sakura Sanctuary: warped the scout from {from:F0} to its gate at {to:F0}");
        }
    }
}
