// Stand-in for the game's hazards and scenery scripts (Assembly-CSharp) that the plug-in's labs
// survey: plain holders of the numbers they report.
using System.Collections.Generic;
using UnityEngine;

public class WindChillZone : MonoBehaviour
{
    public Bounds windZoneBounds;
    public CharacterAfflictions.STATUSTYPE statusType = CharacterAfflictions.STATUSTYPE.Cold;
    public Vector2 windTimeRangeOn = new Vector2(30f, 60f), windTimeRangeOff = new Vector2(60f, 120f);
}
public class StormVisual : MonoBehaviour { public enum StormType { Snow, Rain, Wind } public StormType stormType; }
public class StormAudio : MonoBehaviour { }
public class HotSun : MonoBehaviour { public Bounds bounds; }
public class Lava : MonoBehaviour { public float height; [SerializeField] private Bounds bounds; }
public class LavaRising : MonoBehaviour
{
    public static readonly List<LavaRising> ALL_LAVA = new();
    public enum RisingFieldType { Lava, Water }
    public RisingFieldType risingFieldType;
    public Lava lava;
    public Transform topTransform;
    [SerializeField] private float startHeight;
    private void OnEnable() => ALL_LAVA.Add(this);
    private void OnDisable() => ALL_LAVA.Remove(this);
}
public class Fog : MonoBehaviour { public float fogHeight, startMoveHeightThreshold; }
public class EruptionSpawner : MonoBehaviour { }
public class TornadoSpawner : MonoBehaviour { }
public class GhostBallSpawner : MonoBehaviour { }
public class MaterialLayerSwapper : MonoBehaviour { public float height; }
public class FogSafeZoneManager : MonoBehaviour { }
public class CampfireSectionGroundStealer : MonoBehaviour { public GameObject groundParent; public float offset; }
public class ArrowShooter : MonoBehaviour { }
public class SwingingAxe : MonoBehaviour { }
public class EnablingSubstep : MonoBehaviour { }
public class ForceFogShaderHeight : MonoBehaviour { }

// The ascent (difficulty) picked at the kiosk.
public static class Ascents
{
    public static int currentAscent;
    public static bool fogEnabled => currentAscent >= 0;
    public static bool shouldRequireNadir => currentAscent >= 7;
}
