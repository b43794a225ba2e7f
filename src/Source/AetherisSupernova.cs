/*
 * Runs a one-time countdown after which the body Aetheris is swapped for AetherisRemnant, the
 * Sun's scaled renderers are hidden and Kerbin is cooled. Start loads the countdown start time
 * from a per-save config file, or creates and saves it if there is none. After a short delay,
 * ApplyState brings the scene in line with the saved state and lets Update run. Update shrinks and
 * brightens Aetheris near the end, posts warnings and calls Explode when time runs out; once
 * exploded, it re-hides the bodies twice a second. Three scene-bound subclasses each create a
 * fresh controller, so instance fields reset per scene while static fields carry state between
 * scenes.
 */
using UnityEngine;
using System.Collections;
using System.IO;

namespace ValteMex
{
    public class SupernovaController : MonoBehaviour
    {
        /// <summary>
        /// Countdown length in universal-time seconds, measured from startUT; the time left is
        /// ONE_YEAR minus the time elapsed since startUT.
        /// </summary>
        private const double ONE_YEAR = 9203544.6;
        /// <summary>
        /// Threshold on the time left at which shrinking begins and the core-collapse alert fires.
        /// </summary>
        private const double SHRINK_START = 2160000;
        /// <summary>
        /// The last seconds of the countdown, during which the body shrinks from MID_SCALE to
        /// MIN_SCALE while its light rises toward FLASH_MULT times its base intensity.
        /// </summary>
        private const double FINAL_COLLAPSE = 30;

        private const float MID_SCALE = 0.4f;
        private const float MIN_SCALE = 0.02f;
        private const float FLASH_MULT = 3f;

        /// <summary>
        /// Static so it survives the scene change in DisruptMap: the tracking-station instance sets
        /// it, and the space-center instance shows the message in DelayedInit.
        /// </summary>
        private static bool pendingDisruptMessage = false;

        /// <summary>
        /// -1 means no start time yet; Start replaces it with the current UT and saves it.
        /// </summary>
        private double startUT = -1;
        private bool exploded = false;

        private string SavePath
        {
            get
            {
                string name = "default";
                if (HighLogic.CurrentGame != null) name = HighLogic.CurrentGame.Title;
                char[] invalid = Path.GetInvalidFileNameChars();
                // Characters not allowed in file names become '_', so any save title gives a
                // usable file name; titles that differ only in such characters share one file.
                for (int i = 0; i < invalid.Length; i++) name = name.Replace(invalid[i], '_');
                return KSPUtil.ApplicationRootPath + "GameData/ValteMex/SupernovaEvent/" + name + ".cfg";
            }
        }

        private void Save()
        {
            string path = SavePath;
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            ConfigNode root = new ConfigNode();
            ConfigNode node = root.AddNode("SW_SUPERNOVA");
            // The "R" round-trip format makes the start time reload to the same double.
            node.AddValue("startUT", startUT.ToString("R"));
            node.AddValue("exploded", exploded.ToString());
            root.Save(path);
        }

        private void Load()
        {
            if (!File.Exists(SavePath)) return;
            ConfigNode root = ConfigNode.Load(SavePath);
            if (root == null || !root.HasNode("SW_SUPERNOVA")) return;
            ConfigNode node = root.GetNode("SW_SUPERNOVA");

            // On a failed parse, TryParse writes 0 into startUT, which Start then treats as an
            // existing start time rather than a missing one.
            if (node.HasValue("startUT")) double.TryParse(node.GetValue("startUT"), out startUT);
            if (node.HasValue("exploded")) bool.TryParse(node.GetValue("exploded"), out exploded);
        }

        private void Start()
        {
            Load();
            // Only a missing file or value leaves startUT at -1, so the countdown is started once
            // per save.
            if (startUT < 0)
            {
                startUT = Planetarium.GetUniversalTime();
                Save();
                Debug.Log("[ValteMex] Countdown started UT=" + startUT);
            }
            StartCoroutine(DelayedInit());
        }

        private IEnumerator DelayedInit()
        {
            yield return new WaitForSeconds(3f);
            ApplyState();
            // Update returns early until this flag is set, so nothing runs before ApplyState.
            ready = true;
            if (pendingDisruptMessage)
            {
                pendingDisruptMessage = false;
                Msg("Aetheris has messed with the radio waves and disrupted the map", 8f);
            }
        }

        /// <summary>
        /// These are static, so the unshrunk scale and light intensity are captured once, on the
        /// first UpdateShrink, and shared by every later controller; an intensity of -1 means no
        /// light was found.
        /// </summary>
        private static Vector3 aetherisBaseScale = Vector3.one;
        private static float aetherisBaseLightIntensity = -1f;
        private static bool scaleStored = false;

        private void ApplyState()
        {
            if (exploded)
            {
                Hide("Aetheris");
                Show("AetherisRemnant");
                HideScaledOnly("Sun");
                SetKerbinIceAge();
            }
            else
            {
                Show("Aetheris");
                Hide("AetherisRemnant");
                ShowScaledOnly("Sun");

                // Fast-forwarded past year -> Aetheris already exploded.
                double elapsed = Planetarium.GetUniversalTime() - startUT;
                // Handles loading a scene whose time is already past the end; Explode then saves
                // and switches the bodies at once.
                if (elapsed >= ONE_YEAR) Explode();
            }
        }

        private double nextTick = 0;
        /// <summary>
        /// The warning flags are not saved, so each new scene's controller can post the warnings
        /// again.
        /// </summary>
        private bool warn50 = false;
        private bool warn30d = false;
        /// <summary>
        /// Counts real seconds, not UT, for the twice-per-second re-hide below.
        /// </summary>
        private float enforceTimer = 0f;
        private bool ready = false;

        private void Update()
        {
            if (!ready) return;

            if (exploded)
            {
                // Keep enforcing the post-supernova state.
                enforceTimer += Time.deltaTime;
                if (enforceTimer >= 0.5f)
                {
                    enforceTimer = 0f;
                    Hide("Aetheris");
                    Show("AetherisRemnant");
                    HideScaledOnly("Sun");
                }
                return;
            }

            double now = Planetarium.GetUniversalTime();
            // Example: with startUT 0 and now 9,000,000, rem is 203,544.6, which is inside the
            // shrink window.
            double rem = ONE_YEAR - (now - startUT);

            // Runs every frame, ahead of the 10-second throttle, so the scale follows time
            // smoothly.
            UpdateShrink(rem);

            if (now < nextTick) return;
            // nextTick is in UT seconds, so under time warp the checks come less often in real
            // time; a jump past the end still explodes on the next check, because rem <= 0 has no
            // lower bound.
            nextTick = now + 10;

            // 4601772.3 is half of ONE_YEAR. The rem > 0 checks stop the warnings from posting
            // when the first check already finds the countdown over.
            if (!warn50 && rem <= 4601772.3 && rem > 0)
            {
                warn50 = true;
                Msg("Astronomers detect unusual spectral activity from Aetheris. Something is changing.", 12f);
            }

            if (!warn30d && rem <= SHRINK_START && rem > 0)
            {
                warn30d = true;
                Msg("ALERT: Aetheris is entering core collapse. Supernova imminent.", 15f);
            }

            if (rem <= 0) Explode();
        }

        private void UpdateShrink(double rem)
        {
            CelestialBody body = GetBody("Aetheris");
            if (body == null || body.scaledBody == null) return;

            Transform scaled = body.scaledBody.transform;
            Light light = body.scaledBody.GetComponentInChildren<Light>(true);

            // Requires the scaled body to exist on the first call; the base values come from
            // whatever scale and light it has at that moment.
            if (!scaleStored)
            {
                aetherisBaseScale = scaled.localScale;
                if (light != null) aetherisBaseLightIntensity = light.intensity;
                scaleStored = true;
            }

            // Outside the shrink window, and after the end, the stored base values are written
            // back every frame.
            if (rem > SHRINK_START || rem <= 0)
            {
                scaled.localScale = aetherisBaseScale;
                if (light != null && aetherisBaseLightIntensity >= 0)
                    light.intensity = aetherisBaseLightIntensity;
                return;
            }

            float scale;
            float flash = 1f;

            if (rem > FINAL_COLLAPSE)
            {
                // Example: rem 1,080,015 gives t 0.5 and scale 0.7; rem 30 gives t 0 and scale
                // MID_SCALE, 0.4.
                float t = (float)((rem - FINAL_COLLAPSE) / (SHRINK_START - FINAL_COLLAPSE));
                scale = Mathf.Lerp(MID_SCALE, 1f, t);
            }
            else
            {
                // Example: rem 15 gives t 0.5, scale 0.21 and flash 2, so the light is doubled.
                float t = (float)(rem / FINAL_COLLAPSE);
                scale = Mathf.Lerp(MIN_SCALE, MID_SCALE, t);
                flash = Mathf.Lerp(FLASH_MULT, 1f, t);
            }

            scaled.localScale = aetherisBaseScale * scale;
            if (light != null && aetherisBaseLightIntensity >= 0) light.intensity = aetherisBaseLightIntensity * flash;
        }

        private void Explode()
        {
            exploded = true;
            // Saved first, so a reload after the scene change in DisruptMap already sees the
            // exploded state.
            Save();

            Debug.Log("[ValteMex] Supernova!");
            Msg("AETHERIS HAS GONE SUPERNOVA. A black hole remains.", 20f);

            CelestialBody body = GetBody("Aetheris");
            // Undoes the shrink so Aetheris keeps its base scale and light values; Hide then
            // disables its renderers and zeroes its lights.
            if (body != null && body.scaledBody != null && scaleStored)
            {
                body.scaledBody.transform.localScale = aetherisBaseScale;
                Light light = body.scaledBody.GetComponentInChildren<Light>(true);
                if (light != null && aetherisBaseLightIntensity >= 0) light.intensity = aetherisBaseLightIntensity;
            }

            Hide("Aetheris");
            Show("AetherisRemnant");
            HideScaledOnly("Sun");
            DisruptMap();
            // Invoke finds the method by its name string, so renaming SetKerbinIceAge breaks this
            // call without a compile error.
            Invoke("SetKerbinIceAge", 5f);
        }

        private void DisruptMap()
        {
            // In the tracking station the scene is left instead, and the message is deferred
            // through the static flag, because this controller goes away with the scene.
            if (HighLogic.LoadedScene == GameScenes.TRACKSTATION)
            {
                pendingDisruptMessage = true;
                HighLogic.LoadScene(GameScenes.SPACECENTER);
            }
            else
            {
                if (MapView.MapIsEnabled) MapView.ExitMapView();
                Msg("Aetheris has messed with the radio waves and disrupted the map", 8f);
            }
        }

        private void Hide(string bodyName)
        {
            CelestialBody body = GetBody(bodyName);
            if (body == null) return;

            if (body.scaledBody != null)
            {
                // Passing true includes inactive children, so renderers and lights on disabled
                // objects are switched off too.
                Renderer[] renderers = body.scaledBody.GetComponentsInChildren<Renderer>(true);
                for (int i = 0; i < renderers.Length; i++) renderers[i].enabled = false;

                Light[] lights = body.scaledBody.GetComponentsInChildren<Light>(true);
                for (int i = 0; i < lights.Length; i++)
                {
                    lights[i].enabled = false;
                    lights[i].intensity = 0;
                }
            }

            // Also disables renderers under the body's own object, not only under its scaled-space
            // object.
            Renderer[] main = body.GetComponentsInChildren<Renderer>(true);
            for (int i = 0; i < main.Length; i++) main[i].enabled = false;
        }

        /// <summary>
        /// Unlike Hide, this leaves lights and the body's own renderers untouched.
        /// </summary>
        private void HideScaledOnly(string bodyName)
        {
            CelestialBody body = GetBody(bodyName);
            if (body == null || body.scaledBody == null) return;

            Renderer[] renderers = body.scaledBody.GetComponentsInChildren<Renderer>(true);
            for (int i = 0; i < renderers.Length; i++) renderers[i].enabled = false;
        }

        private void ShowScaledOnly(string bodyName)
        {
            CelestialBody body = GetBody(bodyName);
            if (body == null || body.scaledBody == null) return;

            Renderer[] renderers = body.scaledBody.GetComponentsInChildren<Renderer>(true);
            for (int i = 0; i < renderers.Length; i++) renderers[i].enabled = true;
        }

        /// <summary>
        /// Bodies listed here get only their lights enabled by Show; their renderers are left as
        /// they are.
        /// </summary>
        private static readonly string[] SingularityBodies = { "AetherisRemnant" };

        private void Show(string bodyName)
        {
            CelestialBody body = GetBody(bodyName);
            if (body == null) return;

            bool isSingularity = System.Array.IndexOf(SingularityBodies, bodyName) >= 0;

            if (!isSingularity)
            {
                if (body.scaledBody != null)
                {
                    Renderer[] renderers = body.scaledBody.GetComponentsInChildren<Renderer>(true);
                    for (int i = 0; i < renderers.Length; i++) renderers[i].enabled = true;
                }

                Renderer[] main = body.GetComponentsInChildren<Renderer>(true);
                for (int i = 0; i < main.Length; i++) main[i].enabled = true;
            }

            if (body.scaledBody != null)
            {
                Light[] lights = body.scaledBody.GetComponentsInChildren<Light>(true);
                for (int i = 0; i < lights.Length; i++) lights[i].enabled = true;
            }
        }

        private CelestialBody GetBody(string name)
        {
            // A linear search by name that returns the first match or null, so every caller checks
            // for null.
            foreach (CelestialBody b in FlightGlobals.Bodies)
                if (b.name == name) return b;
            return null;
        }

        /// <summary>
        /// A static guard, so the sea-level temperature is lowered by 15 only once while the game
        /// runs, even though SetKerbinIceAge runs from Explode and again from ApplyState in each
        /// later scene.
        /// </summary>
        private static CelestialBody cooledKerbin = null;

        private void SetKerbinIceAge()
        {
            CelestialBody kerbin = GetBody("Kerbin");
            if (kerbin == null) return;

            if (kerbin.atmosphere && kerbin != cooledKerbin) kerbin.atmosphereTemperatureSeaLevel -= 15;
            cooledKerbin = kerbin;

            if (kerbin.scaledBody != null)
            {
                // Only the renderer on the scaled object itself is tinted, not any of its
                // children.
                Renderer r = kerbin.scaledBody.GetComponent<Renderer>();
                if (r != null) r.material.color = new Color(0.55f, 0.65f, 0.80f, 1f);
            }

            RenderSettings.ambientLight = new Color(0.01f, 0.02f, 0.04f, 1f);
            // Posted on every call, so it shows again each time a scene loads after the explosion.
            Msg("Kerbin's temperature is dropping. The ice age has begun.", 15f);
        }

        private void Msg(string text, float duration)
        {
            ScreenMessages.PostScreenMessage(text, duration, ScreenMessageStyle.UPPER_LEFT);
        }
    }

    /// <summary>
    /// With once set to false, a new instance is created each time the space center loads, so its
    /// instance fields start from their defaults.
    /// </summary>
    [KSPAddon(KSPAddon.Startup.SpaceCentre, false)]
    public class SW_KSC : SupernovaController { }

    [KSPAddon(KSPAddon.Startup.TrackingStation, false)]
    public class SW_TS : SupernovaController { }

    [KSPAddon(KSPAddon.Startup.Flight, false)]
    public class SW_Flight : SupernovaController { }
}
