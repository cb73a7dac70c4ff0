/*
 * Takes square pictures of the whole run and of the "lostcity" round, then lays titles over two
 * chosen pictures and saves each result as a PNG. Run is a coroutine driven by the test driver: it
 * waits for the rounds, switches every round part on, fixes the time of day, frames the stack from
 * the summit positions and collects textures from Shots.Square into a dictionary keyed by view
 * name. For each titled picture, Compose builds a screen-space overlay canvas and yields to
 * Capture. Capture crops the centre square of the screen, writes it under the output folder's
 * "shots" directory and destroys the canvas, so each composition is gone before the next one
 * starts.
 */
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace BiomePicker.Dev
{
    internal static class IconLab
    {
        public static IEnumerator Run(AutoTestDriver t)
        {
            // Waits up to 180 seconds until the run is active or the round table has stopped with
            // an error, and it ends early on the error case.
            yield return t.WaitFor(() => Game.RunDirector.Active || (!Game.RoundTable.Busy && Game.RoundTable.Error != null), 180f, "rounds set up");
            if (!Game.RunDirector.Active) yield break;

            // Turns on every part of every round, including inactive substeps and the objects
            // listed in Hide, so that rounds far from the player appear in the wide pictures.
            foreach (var round in Game.RoundTable.Rounds)       // far parts show their backdrops too
            {
                foreach (var part in new GameObject[] { round.Unit, round.Content, round.EndCamp, round.PartnerParent })
                    if (part) part.SetActive(true);
                if (round.Content)
                    foreach (var step in round.Content.GetComponentsInChildren<EnablingSubstep>(true)) step.gameObject.SetActive(true);
                foreach (var go in round.Hide) if (go) go.SetActive(true);
            }

            // mid-morning sun so every layer reads clean
            var day = DayNightManager.instance;
            if (day != null) day.setTimeOfDay(10.5f);
            yield return new WaitForSecondsRealtime(6f);
            // Set again after the six-second wait so any time that passed during the wait is
            // undone before shooting.
            if (day != null) day.setTimeOfDay(10.5f);

            // pictures: the run's whole stack
            var summits = new List<Vector3>();
            foreach (var round in Game.RoundTable.Rounds)
            {
                // Each round with a campfire in its end camp adds that fire's position, and the
                // last round also adds the point returned by SummitOf, so the list spans the whole
                // climb.
                var top = round.EndCamp != null ? round.EndCamp.GetComponentInChildren<Campfire>(true) : null;
                if (top != null) summits.Add(top.transform.position);
                var summit = round.Last ? Game.RoundTable.SummitOf(round.Content) : null;
                if (summit.HasValue) summits.Add(summit.Value);
            }
            // The stack reaches 300 m below the lowest summit and 40 m above the highest. For
            // example, summits at y 100 and 900 give lowY -200 and highY 940, and with a z range
            // of 600 the span is max(1140, 600) = 1140.
            var lowY = summits.Min(p => p.y) - 300f;
            var highY = summits.Max(p => p.y) + 40f;
            var mid = new Vector3(summits.Average(p => p.x), (lowY + highY) / 2f, summits.Average(p => p.z));
            var span = Mathf.Max(highY - lowY, summits.Max(p => p.z) - summits.Min(p => p.z));
            t.Note($"icon: stack {lowY:F0}..{highY:F0} m, middle {mid:F0}, span {span:F0} m");

            var pictures = new Dictionary<string, Texture2D>();
            var views = new[] { ("stack_a", 135f, 12f, 0.78f), ("stack_b", 135f, 12f, 0.66f) };
            for (int i = 0; i < views.Length; i++)
            {
                var (name, yaw, pitch, frac) = views[i];
                // 0.2617994 is half of the 30-degree field of view in radians, so span/2/tan gives
                // the distance at which the whole span just fits; frac pulls the camera closer.
                // With span 1140 this is about 2127 m, times 0.78 is about 1659 m.
                float distance = span / 2f / Mathf.Tan(0.2617994f) * frac;          // FOV 30
                // The negated pitch tilts dir upward, so the camera at mid - dir*distance sits
                // below and behind the middle and looks slightly up at it.
                var dir = Quaternion.Euler(-pitch, yaw, 0) * Vector3.forward;
                Shots.Square("icon_" + name, mid - dir * distance, mid, 1024, 30f, true, tex => pictures[name] = tex);
                yield return null;
            }

            var lost = Game.RoundTable.Rounds.FirstOrDefault(r => r.Id == "lostcity");
            if (lost != null && lost.EndCamp != null)
            {
                // inside the ruins: from the camp before the city towards the city's own camp
                var ruins = Game.RoundTable.Rounds[lost.Index - 1].EndCamp.GetComponentInChildren<Campfire>(true).transform.position;
                var camp = lost.EndCamp.GetComponentInChildren<Campfire>(true).transform.position;
                var centre = (ruins + camp) / 2f;
                int shots = 0;
                // free spots that see something between 12 and 90 m ahead
                var forward = camp - ruins; forward.y = 0; forward.Normalize();
                var side = Vector3.Cross(Vector3.up, forward);
                // Searches a grid in front of the start: 11 steps along (40 to 260 m), 5 across
                // (-60 to 60 m) and two heights, which gives up to 110 candidates, stopping after
                // 8 accepted shots.
                for (float along = 40f; along <= 260f && shots < 8; along += 22f)
                    for (float across = -60f; across <= 60f && shots < 8; across += 30f)
                    {
                        foreach (float up in new[] { 8f, 25f })
                        {
                            var eye = ruins + forward * along + side * across + Vector3.up * up;
                            // Rejects an eye point that sits inside solid geometry (any layer,
                            // triggers ignored).
                            bool crowded = Physics.CheckSphere(eye, 2f, ~0, QueryTriggerInteraction.Ignore);
                            var skyDir = (forward * 0.55f + Vector3.up * 0.85f).normalized;
                            // The eye is kept only if a ray looking ahead and a little upward hits
                            // something between 12 and 90 m away, so the shot has scenery in it.
                            // The picture itself is aimed along the steeper skyDir.
                            bool framed = Physics.Raycast(eye, (forward + Vector3.up * 0.35f).normalized, out var hit, 90f, ~0, QueryTriggerInteraction.Ignore)
                                        && hit.distance >= 12f;
                            if (crowded || !framed) continue;
                            var name = $"city_up_{shots++}";
                            Shots.Square("icon_" + name, eye, eye + skyDir * 100f, 1024, 75f, false, tex => pictures[name] = tex);
                            yield return null;               // the scratch camera needs its own frame
                            // This break leaves only the height loop, and the outer loops stop
                            // through their own shots < 8 checks.
                            if (shots >= 8) break;
                        }
                    }
                // the whole city, high and wide
                Shots.Square("icon_city_skyline", centre + new Vector3(-380f, 30f, -200f), centre + new Vector3(0f, 60f, 40f),
                             1024, 45f, false, tex => pictures["city_skyline"] = tex);
            }
            t.Note("icon: pictures taken");

            // titles: the game's typeface; "Lost City" only at the top
            var panel = GUIManager.instance != null ? GUIManager.instance.boardingPass : null;
            TMP_FontAsset font = panel != null && panel.ascentTitle != null ? panel.ascentTitle.font : null;
            var mat = panel != null && panel.ascentTitle != null ? panel.ascentTitle.fontSharedMaterial : null;
            // Logs the chosen font and the names of all loaded TMP fonts, for checking which
            // typeface the titles used.
            t.Note($"icon: font {(font ? font.name : "none")}; fonts loaded: {string.Join(", ", Resources.FindObjectsOfTypeAll<TMP_FontAsset>().Select(f => f.name).Distinct())}");

            // the game's own arrival heading, copied for each title
            var hero = GUIManager.instance != null ? GUIManager.instance.heroText : null;
            if (hero != null)
                t.Note($"icon: arrival title font {hero.font?.name}, material {hero.fontSharedMaterial?.name}, colour {hero.color}, size {hero.fontSize}, style {hero.fontStyle}, spacing {hero.characterSpacing}, outline {hero.outlineWidth}");
            foreach (var kv in pictures)
            {
                // Only two pictures get titles. stack_b gets top and bottom titles in three styles
                // (six images), and city_up_3 gets only the top title in three styles (three
                // images). If a key was never filled, nothing is produced for it.
                if (kv.Key != "stack_b" && kv.Key != "city_up_3") continue;     // only the two chosen pictures get titles
                bool lostCity = kv.Key.StartsWith("city");
                string word = lostCity ? "LOST CITY" : "BIOMEPICKER";
                foreach (bool top in (lostCity ? new[] { true } : new[] { true, false }))
                    foreach (var (suffix, edge, drop) in new[] { ("edge", 0.14f, false), ("bold", 0.24f, false), ("shadow", 0.14f, true) })
                        yield return Compose("final_" + kv.Key + "_" + (top ? "top" : "bottom") + "_" + suffix, kv.Value, word, top, font, null, hero, edge, drop);
            }
            t.Note("icon: titles done");
        }

        /// <summary>
        /// Puts the picture at the centre of a black full-screen overlay with the title near its
        /// top or bottom edge, then captures it. If the game's heading object is given, a copy of
        /// it supplies the text look; otherwise a new text uses font and mat.
        /// </summary>
        static IEnumerator Compose(string name, Texture2D picture, string title, bool top,
                                   TMP_FontAsset font, Material mat, TextMeshProUGUI hero = null,
                                   float edge = 0f, bool shadow = false)
        {
            var canvasGo = new GameObject("BiomePicker icon canvas", typeof(Canvas), typeof(CanvasScaler));
            var canvas = canvasGo.GetComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            // A very high sorting order keeps this overlay above the game's own interface in the
            // screenshot.
            canvas.sortingOrder = 32000;
            // The picture is a square the size of the screen's shorter side, the same square
            // Capture later cuts from the centre.
            int px = Mathf.Min(Screen.width, Screen.height);

            var bg = new GameObject("Black", typeof(RectTransform), typeof(Image));
            bg.transform.SetParent(canvasGo.transform, false);
            bg.GetComponent<Image>().color = Color.black;
            var bgRt = (RectTransform)bg.transform;
            bgRt.anchorMin = Vector2.zero; bgRt.anchorMax = Vector2.one; bgRt.offsetMin = bgRt.offsetMax = Vector2.zero;

            var pic = new GameObject("Picture", typeof(RectTransform), typeof(RawImage));
            pic.transform.SetParent(canvasGo.transform, false);
            pic.GetComponent<RawImage>().texture = picture;
            var picRt = (RectTransform)pic.transform;
            picRt.anchorMin = picRt.anchorMax = new Vector2(0.5f, 0.5f);
            picRt.sizeDelta = new Vector2(px, px);
            if (hero != null)
            {
                // the game's own title: its font, material and colour, over our picture
                var heroGo = Object.Instantiate(hero.gameObject, pic.transform, false);
                foreach (var b in heroGo.GetComponentsInChildren<Behaviour>(true))
                    if (!(b is TextMeshProUGUI || b is Graphic)) b.enabled = false;   // no animators, audio or canvases
                foreach (Transform child in heroGo.transform) child.gameObject.SetActive(false);   // and no wrapped copies
                heroGo.SetActive(true);
                var heroText = heroGo.GetComponent<TextMeshProUGUI>();
                heroText.text = title;
                heroText.enableAutoSizing = true;
                heroText.fontSizeMin = 20f;
                // Auto-sizing lets the one-line title shrink from 20% of the square down to 20 px
                // to fit the 92%-wide band.
                heroText.fontSizeMax = px * 0.2f;
                heroText.alignment = TextAlignmentOptions.Center;
                heroText.textWrappingMode = TextWrappingModes.NoWrap;
                heroText.alpha = 1f;              // the game fades it in; a still wants it solid
                Material heroMat = null;
                if (edge > 0f)
                {
                    // Reading fontMaterial gives this text its own material copy, so the underlay
                    // settings below do not change the game's shared material.
                    heroMat = heroText.fontMaterial;              // per instance
                    heroText.outlineWidth = edge;                 // dark, however the line is coloured
                    heroText.outlineColor = new Color32(36, 26, 44, 255);
                    if (shadow)
                    {
                        heroMat.EnableKeyword(ShaderUtilities.Keyword_Underlay);
                        heroMat.SetColor(ShaderUtilities.ID_UnderlayColor, new Color(0.08f, 0.05f, 0.12f, 0.75f));
                        heroMat.SetFloat(ShaderUtilities.ID_UnderlayOffsetX, 0.6f);
                        heroMat.SetFloat(ShaderUtilities.ID_UnderlayOffsetY, -0.6f);
                        heroMat.SetFloat(ShaderUtilities.ID_UnderlaySoftness, 0.4f);
                        heroMat.SetFloat(ShaderUtilities.ID_UnderlayDilate, 0.3f);
                    }
                }
                var heroRt = (RectTransform)heroGo.transform;
                heroRt.localScale = Vector3.one;
                heroRt.localRotation = Quaternion.identity;
                // The title band covers 4% to 96% of the width and either the top 20% (0.76 to
                // 0.96) or the bottom 20% (0.04 to 0.24) of the picture.
                heroRt.anchorMin = new Vector2(0.04f, top ? 0.76f : 0.04f);
                heroRt.anchorMax = new Vector2(0.96f, top ? 0.96f : 0.24f);
                heroRt.pivot = new Vector2(0.5f, 0.5f);
                heroRt.offsetMin = heroRt.offsetMax = Vector2.zero;
                yield return Capture(name, px, canvasGo);
                // The material copy is destroyed only after the capture has finished with it.
                if (heroMat != null) Object.Destroy(heroMat);     // the canvas does not take the instance with it
                yield break;
            }

            var titleGo = new GameObject("Title", typeof(RectTransform), typeof(TextMeshProUGUI));
            titleGo.transform.SetParent(pic.transform, false);
            var text = titleGo.GetComponent<TextMeshProUGUI>();
            if (font != null) text.font = font;
            if (mat != null) text.fontSharedMaterial = mat;
            text.text = title;
            text.alignment = TextAlignmentOptions.Center;
            text.enableAutoSizing = true;
            text.fontSizeMin = 20f;
            text.fontSizeMax = px * 0.2f;
            text.color = new Color(1f, 0.97f, 0.88f);
            text.textWrappingMode = TextWrappingModes.NoWrap;
            // The fixed outline is used only when no material is supplied, so a given material
            // keeps its own outline.
            if (mat == null)
            {
                text.outlineWidth = 0.12f;
                text.outlineColor = new Color32(40, 28, 50, 255);
            }
            var titleRt = (RectTransform)titleGo.transform;
            titleRt.anchorMin = new Vector2(0.04f, top ? 0.76f : 0.04f);
            titleRt.anchorMax = new Vector2(0.96f, top ? 0.96f : 0.24f);
            titleRt.offsetMin = titleRt.offsetMax = Vector2.zero;
            yield return Capture(name, px, canvasGo);
        }

        static IEnumerator Capture(string name, int side, GameObject canvasGo)
        {
            // One frame lets layout and auto-sizing settle, and end of frame is when the screen,
            // overlay included, has been fully drawn and can be read back.
            yield return null;
            yield return new WaitForEndOfFrame();
            var shot = ScreenCapture.CaptureScreenshotAsTexture();
            // Offsets for the centred square. For example, a 1920x1080 screen with side 1080 gives
            // x = 420 and y = 0.
            int x = (shot.width - side) / 2, y = (shot.height - side) / 2;      // centre: any real screen is at least side x side
            var cut = new Texture2D(side, side, TextureFormat.RGB24, false);
            cut.SetPixels(shot.GetPixels(x, y, side, side));
            cut.Apply();
            var path = Path.Combine(Plugin.OutputFolder, "shots"); Directory.CreateDirectory(path);
            File.WriteAllBytes(Path.Combine(path, name + ".png"), cut.EncodeToPNG());
            // Both textures and the canvas are destroyed here, so each capture leaves no leftover
            // objects behind.
            Object.Destroy(shot); Object.Destroy(cut);
            Object.Destroy(canvasGo);
        }
    }
}
