// Stand-in for the game's sky, fog, light grid and ambience (Assembly-CSharp): DayNightManager and
// its profiles, the fog sphere and its origins, fog cut-outs, LightVolume, AmbienceAudio.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;
using Zorro.Core;

[Serializable]
public class ShaderParameters
{
    public DayNightManager.ShaderParams parameter;
    public float paramValue;
}

[Serializable]
public class AnimatedShaderParameters
{
    public DayNightManager.ShaderParams parameter;
    public AnimationCurve paramValue = new AnimationCurve();
}

// A sky: shader values the day-night manager sends while it is the current profile.
public class DayNightProfile : ScriptableObject
{
    public ShaderParameters[] globalShaderFloats = new ShaderParameters[0];
    public ShaderParameters[] globalStaticShaderFloats = new ShaderParameters[0];
    public AnimatedShaderParameters[] animatedGlobalShaderFloats = new AnimatedShaderParameters[0];

    public void Apply()
    {
        foreach (var p in globalStaticShaderFloats) Shader.SetGlobalFloat(p.parameter.ToString(), p.paramValue);
        foreach (var p in globalShaderFloats) Shader.SetGlobalFloat(p.parameter.ToString(), p.paramValue);
    }
}

public class DayNightManager : MonoBehaviour
{
    public enum ShaderParams { HeightFog, HeightFogAmount, BandFogAmount, EXTRAFOG, SunSize }
    public static DayNightManager instance;
    public DayNightProfile currentProfile, newProfile;
    public float specialDaySunBlend, specialDaySkyBlend;
    public float timeOfDay = 9f;
    public int dayCount = 1;
    public float snowstormWindFactor, rainstormWindFactor;
    public Light sun, moon;
    private bool isBlending;
    private float profileBlend = 1f;
    private float blendSeconds;

    private void Awake() => instance = this;
    private void Start() { if (currentProfile != null) currentProfile.Apply(); }

    public void setTimeOfDay(float time) => timeOfDay = time;

    public void BlendTo(DayNightProfile profile, float seconds)
    {
        if (profile == null) return;
        newProfile = profile;
        blendSeconds = seconds;
        profileBlend = 0f;
        isBlending = true;
        if (seconds <= 0f) Finish();
    }

    private void Finish()
    {
        currentProfile = newProfile;
        profileBlend = 1f;
        isBlending = false;
        currentProfile.Apply();
    }

    private void Update()
    {
        timeOfDay = (timeOfDay + Time.deltaTime / 60f) % 24f;
        if (!isBlending) return;
        profileBlend += Time.deltaTime / Mathf.Max(0.01f, blendSeconds);
        if (profileBlend >= 1f) Finish();
    }
}

// The baked light grid; the live one is the static `instance`.
public class LightVolume : MonoBehaviour
{
    public class LightMapData
    {
        public bool HasCompressedData = true;
        public Texture3D Uncompressed;
    }
    private static LightVolume instance;
    public Vector3 gridOffset;
    public int gridRes = 16;
    public float raySpacing = 8f;
    public LightMapData lightMapData = new();

    public static LightVolume Instance() => instance;
    private void Awake() { instance = this; LoadLightMapData(); SetShaderVars(); }

    private void LoadLightMapData() => lightMapData.Uncompressed = new Texture3D(gridRes, gridRes, gridRes, TextureFormat.RGBA32, false);
    private void SetShaderVars() => Shader.SetGlobalVector("LightGridOffset", gridOffset);

    // How open to the sky a point is: the grid's alpha, here falling off with height in the grid.
    public float SamplePositionAlpha(Vector3 position, bool clamp)
    {
        if (lightMapData.Uncompressed == null) throw new InvalidOperationException("no light map data");
        var local = (position - transform.position - gridOffset) / (gridRes * raySpacing);
        return Mathf.Clamp01(0.5f + local.y);
    }
}

public class FogSphere : MonoBehaviour
{
    public Vector3 fogPoint;
    public float ENABLE = 1f;
    public float currentSize = 400f;
}

// The fog sphere of a segment starts here and moves on with the climb's height and depth.
public class FogSphereOrigin : MonoBehaviour
{
    public float size = 400f;
    public bool disableFog;
    public float moveOnHeight;
    public float moveOnForward;
}

public class OrbFogHandler : Singleton<OrbFogHandler>
{
    private FogSphereOrigin[] origins = new FogSphereOrigin[0];
    public FogSphere sphere;
    public float speed = 0.3f;
    public int currentID;
    public bool isMoving;
    public float currentSize => sphere != null ? sphere.currentSize : 0f;

    protected override void Awake() => base.Awake();
    public void SetOrigins(FogSphereOrigin[] o) => origins = o;

    public void SetFogOrigin(int id)
    {
        currentID = id;
        if (sphere == null || id < 0 || id >= origins.Length || origins[id] == null) return;
        sphere.fogPoint = origins[id].transform.position;
        sphere.currentSize = origins[id].size;
        sphere.ENABLE = origins[id].disableFog || !Ascents.fogEnabled ? 0f : 1f;
        isMoving = false;
    }

    // The fog starts closing in once the crew climbs past the origin's lines.
    private void Update()
    {
        var me = Character.localCharacter;
        if (sphere == null || sphere.ENABLE <= 0f || me == null || currentID >= origins.Length || origins[currentID] == null) return;
        var o = origins[currentID];
        isMoving |= me.Center.y > o.moveOnHeight || me.Center.z > o.moveOnForward;
        if (isMoving) sphere.currentSize = Mathf.Max(20f, sphere.currentSize - speed * Time.deltaTime);
        me.data.isInFog = Vector3.Distance(me.Center, sphere.fogPoint) > sphere.currentSize;
    }
}

public class FogCutoutZone : MonoBehaviour
{
    public float min = 50f, max = 150f, amount = 1f, transitionPoint = 100f;
}

public class FogCutoutHandler : MonoBehaviour
{
    public FogCutoutZone[] cutoutZones = new FogCutoutZone[0];
    public int index;
    public void setFogCutoutZone(int zone)
    {
        if (zone < 0 || zone >= cutoutZones.Length) return;
        Shader.SetGlobalVector("FogCutoutPosition", cutoutZones[zone].transform.position);
    }
}

public class CitadelAmbience : MonoBehaviour { }

// Stingers as the scout passes each biome's line, the tomb's, the height for the mixer.
public class AmbienceAudio : MonoBehaviour
{
    public bool playedBeach, playedTropicsOrRoots, playedAlpineOrMesa, playedCalderaOrGloom, playedKiln, playedPeak, playedTomb;
    public bool tropicsSunTime1, tropicsSunTime2, alpineSunTime1, alpineSunTime2;
    public float beachStingerZ = 20f, tropicsStingerZ = 360f, alpineStingerZ = 710f, calderaStingerZ = 1060f, peaksTingerZ = 1700f, kilnStingerY = 1010f, nadirStingerY = -550f;
    public Animator ambienceVolumes;
    public DayNightManager dayNight;
    public int ANIM_HEIGHT = Animator.StringToHash("Height");
    public AudioReverbZone reverb;
    public AudioSource mainMusic, stingerSource;
    [SerializeField] private GameObject _volcanoObj;
    [SerializeField] private CitadelAmbience _citadelAmbience;
    public readonly List<string> played = new();
    public void SetSources(GameObject volcano, CitadelAmbience citadel) { _volcanoObj = volcano; _citadelAmbience = citadel; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Update()
    {
        var c = Character.observedCharacter;
        if (c == null) return;
        var p = c.Center;
        bool volcano = _volcanoObj != null && _volcanoObj.activeInHierarchy;
        bool citadel = _citadelAmbience != null && _citadelAmbience.isActiveAndEnabled;
        Stinger(ref playedBeach, p.z > beachStingerZ, "beach");
        Stinger(ref playedTropicsOrRoots, p.z > tropicsStingerZ, "tropics");
        Stinger(ref playedAlpineOrMesa, p.z > alpineStingerZ, "alpine");
        Stinger(ref playedCalderaOrGloom, p.z > calderaStingerZ, volcano ? "caldera" : "gloom");
        Stinger(ref playedKiln, p.y > kilnStingerY, citadel ? "citadel" : "kiln");
        Stinger(ref playedPeak, p.z > peaksTingerZ, "peak");
        // the tomb lies past 700 m deep and above 450 m
        bool tomb = p.z > 700f && p.y > 450f;
        Stinger(ref playedTomb, tomb, "tomb");
        if (ambienceVolumes == null) return;
        ambienceVolumes.SetFloat(ANIM_HEIGHT, p.y);
        ambienceVolumes.SetBool("Volcano", volcano);
        ambienceVolumes.SetBool("Citadel", citadel);
        ambienceVolumes.SetBool("Tomb", tomb);
    }

    private void Stinger(ref bool played, bool passed, string what)
    {
        if (played || !passed) return;
        played = true;
        this.played.Add(what);
    }
}

// Keeps the lava river's sound level with the camera, no nearer than the river's start.
public class LavaRiverSFXPos : MonoBehaviour
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Update()
    {
        if (MainCamera.instance == null) return;
        var cam = MainCamera.instance.transform.position;
        transform.position = new Vector3(cam.x, transform.position.y, Mathf.Max(cam.z, 1050f));
    }
}

public class WindHeightEffect : MonoBehaviour { public float fromHeight, toHeight; }
