/*
 * Draws airglow on two game cameras, the scaled-space camera and a near local camera, by attaching
 * a CameraHook component to each. The addon calls AirglowRenderer.Update every frame; it rescans
 * the cameras, re-hooks any that changed and picks which hook draws. In OnPreRender the active
 * hook rebuilds its command buffers, feeds the addon's shared ExposureMeter and binds model and
 * view parameters to its own copy of the material. The shader sits in a static field shared by
 * every renderer, and Update does nothing while it is null. Dispose destroys both hooks, and each
 * hook's OnDestroy unregisters and releases its buffers.
 */
using System;
using System.IO;
using System.Linq;
using UnityEngine;
using UnityEngine.Rendering;

namespace RealAirglow
{
    internal sealed class AirglowRenderer
    {
        /// <summary>
        /// Null when the bundle or the shader is missing; a later constructor then tries to load it
        /// again.
        /// </summary>
        private static Shader shader;

        private readonly RealAirglowAddon addon;
        private CameraHook scaledHook, localHook;
        /// <summary>
        /// Unscaled time at which the next forced camera scan is due.
        /// </summary>
        private float nextCameraScan;

        internal AirglowRenderer(RealAirglowAddon addon)
        {
            this.addon = addon;
            if (shader == null) shader = LoadShader();
        }

        private static Shader LoadShader()
        {
            var path = Path.Combine(KSPUtil.ApplicationRootPath, "GameData", "RealAirglow", "Shaders", "realairglow-windows.bundle");
            var bundle = AssetBundle.LoadFromFile(path);
            if (bundle == null) { Debug.LogError("[RealAirglow] cannot load " + path); return null; }
            var loaded = bundle.LoadAllAssets<Shader>().FirstOrDefault(x => x.name == "RealAirglow/Airglow");
            if (loaded == null) Debug.LogError("[RealAirglow] shader RealAirglow/Airglow missing from bundle");
            // Unload(false) drops the bundle but keeps the assets already loaded, so the returned
            // shader stays usable.
            bundle.Unload(false);
            return loaded;
        }

        /// <summary>
        /// Only the flight scene with the map view closed uses the local camera; the map and the
        /// tracking station use the scaled camera.
        /// </summary>
        internal static bool LocalViewWanted => HighLogic.LoadedSceneIsFlight && !MapView.MapIsEnabled;

        internal void Update()
        {
            if (shader == null) return;
            // Rescan the cameras once a second, or at once when a hooked camera is gone.
            if (scaledHook == null || scaledHook.Camera == null
                || (localHook != null && localHook.Camera == null) || Time.unscaledTime >= nextCameraScan)
            {
                nextCameraScan = Time.unscaledTime + 1f;
                var all = Camera.allCameras;
                var scaledCam = all.FirstOrDefault(c => c.name == "Camera ScaledSpace");
                var near = all.FirstOrDefault(c => c.name == "Camera 01");
                // "Camera 01" is preferred, and "Camera 00" is used only when it is absent.
                var localCam = near != null ? near : all.FirstOrDefault(c => c.name == "Camera 00");
                scaledHook = Rehook(scaledHook, scaledCam, true);
                localHook = Rehook(localHook, localCam, false);
            }
            // Exactly one of the two hooks draws in a frame.
            var localActive = LocalViewWanted && localHook != null;
            if (scaledHook != null) scaledHook.Active = !localActive;
            if (localHook != null) localHook.Active = localActive;
        }

        private CameraHook Rehook(CameraHook hook, Camera cam, bool scaled)
        {
            // An existing hook is kept only when it still points at the same non-null camera.
            if (hook != null && hook.Camera == cam && cam != null) return hook;
            if (hook != null) UnityEngine.Object.Destroy(hook);
            if (cam == null) return null;
            // A CameraHook already on the camera's GameObject is reused rather than duplicated.
            var holder = cam.gameObject.GetComponent<CameraHook>() ?? cam.gameObject.AddComponent<CameraHook>();
            // Each hook gets its own Material instance, and Init destroys the hook's previous one.
            holder.Init(addon, cam, new Material(shader), scaled);
            return holder;
        }

        internal void Dispose()
        {
            if (scaledHook != null) UnityEngine.Object.Destroy(scaledHook);
            if (localHook != null) UnityEngine.Object.Destroy(localHook);
        }

        // Camera position relative to the body centre in km, and the size of one world unit in km.
        internal static void ViewOrigin(CelestialBody body, Camera cam, bool scaled,
            out Double3 posKm, out float worldUnitKm)
        {
            if (scaled)
            {
                // Scaled-space distances times ScaledSpace.ScaleFactor give metres. If ScaleFactor
                // were 6000, a 1-unit offset would give 6000 m, posKm 6 and worldUnitKm 6.
                var offset = (Vector3d)(cam.transform.position - body.scaledBody.transform.position)
                    * ScaledSpace.ScaleFactor;
                posKm = new Double3(offset.x / 1000.0, offset.y / 1000.0, offset.z / 1000.0);
                worldUnitKm = ScaledSpace.ScaleFactor / 1000.0f;
            }
            else
            {
                // Local-space units are metres, so a unit is 0.001 km.
                var offset = (Vector3d)cam.transform.position - body.position;
                posKm = new Double3(offset.x / 1000.0, offset.y / 1000.0, offset.z / 1000.0);
                worldUnitKm = 0.001f;
            }
        }

        // Body-to-sun direction; up when there is no sun or the body is the sun itself.
        internal static Vector3 SunDirection(CelestialBody body)
        {
            var sun = Planetarium.fetch != null ? Planetarium.fetch.Sun : null;
            if (sun == null || sun == body) return Vector3.up;
            return ((Vector3)(sun.position - body.position)).normalized;
        }
    }

    // Mean sky luminance over a grid of view rays, smoothed in log space.
    internal sealed class ExposureMeter
    {
        /// <summary>
        /// Smoothing time constant in seconds. Each step moves 1 − exp(−dt/0.5) of the way to the
        /// new reading, about 3.9% at dt = 0.02 s and about 63% after 0.5 s.
        /// </summary>
        private const double TimeConstant = 0.5;
        /// <summary>
        /// NaN means nothing has been measured yet, and AverageLuminance reports 0 until the first
        /// Measure.
        /// </summary>
        private double logLum = double.NaN;

        internal double AverageLuminance => double.IsNaN(logLum) ? 0.0 : Math.Exp(logLum);

        /// <summary>
        /// frustum needs at least four rays: 0 and 3 span the top edge and 1 and 2 the bottom edge,
        /// as the lerps below use them.
        /// </summary>
        internal void Measure(Double3 camKm, Vector3[] frustum, double radiusKm,
            Vector3 sunDir, double atmosphereTopKm, double dt)
        {
            var cam = new Core.Vec3(camKm.x, camKm.y, camKm.z);
            var sun = new Core.Vec3(sunDir.x, sunDir.y, sunDir.z);
            // 144 rays in all, each through the centre of a grid cell.
            const int cols = 16, rows = 9;
            var sum = 0.0;
            for (var row = 0; row < rows; row++)
            {
                for (var col = 0; col < cols; col++)
                {
                    // Cell centres: column 0 gives t = 0.03125 and column 15 gives t = 0.96875.
                    var t = (col + 0.5f) / cols;
                    var s = (row + 0.5f) / rows;
                    var top = Vector3.Lerp(frustum[0], frustum[3], t);
                    var bottom = Vector3.Lerp(frustum[1], frustum[2], t);
                    var d = Vector3.Lerp(top, bottom, s).normalized;
                    sum += Core.AutoExposure.RayLuminance(cam, new Core.Vec3(d.x, d.y, d.z),
                        radiusKm, sun, atmosphereTopKm);
                }
            }
            // Averaging log luminance over frames gives a geometric mean. The 1e-9 floor keeps a
            // zero sum at about −20.7 instead of negative infinity.
            var measured = Math.Log(Math.Max(sum / (cols * rows), 1e-9));
            // The first reading is taken as it is; later ones are smoothed.
            if (double.IsNaN(logLum)) logLum = measured;
            else logLum += (measured - logLum) * (1.0 - Math.Exp(-dt / TimeConstant));
        }
    }

    // Draws the airglow passes on one camera through command buffers; a buffer is
    // re-registered only when its wanted camera event changes, and released in OnDestroy.
    internal sealed class CameraHook : MonoBehaviour
    {
        /// <summary>
        /// Set by AirglowRenderer every frame. An inactive hook still clears its buffers, so they
        /// stay registered but draw nothing.
        /// </summary>
        internal bool Active;

        private RealAirglowAddon addon;
        private Material material;
        private bool scaled;
        private Mesh quad;
        private CommandBuffer mainBuffer;
        private CommandBuffer frontBuffer;
        /// <summary>
        /// Events the buffers are currently attached at; they are valid only while the matching
        /// Registered flag is true.
        /// </summary>
        private CameraEvent mainEvent, frontEvent;
        private bool mainRegistered, frontRegistered;
        private MaterialPropertyBlock allPass, backPass, frontPass;
        internal Camera Camera { get; private set; }

        /// <summary>
        /// May run again on a reused component: the quad and the buffers are kept, and only the
        /// material is replaced.
        /// </summary>
        internal void Init(RealAirglowAddon owner, Camera cam, Material mat, bool isScaled)
        {
            addon = owner;
            Camera = cam;
            scaled = isScaled;
            if (material != null) Destroy(material);
            material = mat;
            if (quad == null) quad = AirglowMaterialBinder.FullScreenQuad();
            if (mainBuffer == null) mainBuffer = new CommandBuffer { name = "RealAirglow" };
            if (frontBuffer == null) frontBuffer = new CommandBuffer { name = "RealAirglow (in front of clouds)" };
            // Scaled cameras use the mode-0 block; local cameras use mode 2 in the main buffer and
            // mode 1 in the front buffer.
            allPass = Pass(0f);
            backPass = Pass(2f);
            frontPass = Pass(1f);
        }

        private static MaterialPropertyBlock Pass(float mode)
        {
            var block = new MaterialPropertyBlock();
            block.SetFloat("_PassMode", mode);
            return block;
        }

        /// <summary>
        /// Removes the buffer when it is no longer wanted or its event changed, then adds it at the
        /// wanted event. If LocalEvent changes between frames, the main buffer moves to the new
        /// event on the next OnPreRender.
        /// </summary>
        private void Register(CommandBuffer buffer, ref bool registered, ref CameraEvent current,
            CameraEvent wanted, bool want)
        {
            if (registered && (!want || current != wanted))
            {
                Camera.RemoveCommandBuffer(current, buffer);
                registered = false;
            }
            if (want && !registered)
            {
                current = wanted;
                Camera.AddCommandBuffer(current, buffer);
                registered = true;
            }
        }

        private void OnPreRender()
        {
            if (addon == null || Camera == null) return;
            var options = addon.Options;
            // The main buffer is always registered, and the front buffer only on the local camera.
            Register(mainBuffer, ref mainRegistered, ref mainEvent,
                scaled ? options.ScaledEvent : options.LocalEvent, true);
            Register(frontBuffer, ref frontRegistered, ref frontEvent, options.FrontEvent, !scaled);
            // Both buffers are cleared every frame, so they hold only this frame's draws, or none
            // when drawing is off.
            mainBuffer.Clear();
            frontBuffer.Clear();
            if (!Active || !addon.Controls.Enabled) return;

            // The depth flag is added here and never removed by this class.
            Camera.depthTextureMode |= DepthTextureMode.Depth;
            AirglowRenderer.ViewOrigin(addon.Body, Camera, scaled, out var posKm, out var worldUnitKm);
            var rays = AirglowMaterialBinder.FrustumRays(Camera);
            var sunDir = AirglowRenderer.SunDirection(addon.Body);

            var radiusKm = addon.Body.Radius / 1000.0;
            // Only an active hook reaches this point, so the shared meter gets one reading per
            // frame.
            addon.Meter.Measure(posKm, rays, radiusKm, sunDir, addon.Model.Lower.TopKm, Time.unscaledDeltaTime);
            // Auto scales from the smoothed meter luminance; Fixed uses the IssD4 preset's scale
            // directly.
            var exposure = options.Exposure == ExposureMode.Auto
                ? Core.AutoExposure.Scale(addon.Meter.AverageLuminance, Core.CameraExposure.IssD4)
                : Core.CameraExposure.IssD4.Scale;
            addon.CurrentExposure = exposure;

            AirglowMaterialBinder.BindModel(material, addon.Model,
                addon.Controls.Effective, options.F107, options.Mode, options.Extinction,
                options.Outshine, exposure, QualitySettings.activeColorSpace == ColorSpace.Gamma);

            var view = new AirglowView
            {
                CamPosKm = posKm, CamForward = Camera.transform.forward,
                FrustumRays = rays, WorldUnitKm = worldUnitKm, SunDir = sunDir,
            };
            AirglowMaterialBinder.BindView(material, view, radiusKm, true);

            // The scaled camera draws in one pass. The local camera splits into a back pass in the
            // main buffer and a front pass queued at FrontEvent.
            if (scaled) mainBuffer.DrawMesh(quad, Matrix4x4.identity, material, 0, 0, allPass);
            else
            {
                mainBuffer.DrawMesh(quad, Matrix4x4.identity, material, 0, 0, backPass);
                frontBuffer.DrawMesh(quad, Matrix4x4.identity, material, 0, 0, frontPass);
            }
        }

        private void OnDestroy()
        {
            // Buffers are removed only where they were registered and only while the camera still
            // exists; they are released in any case.
            if (Camera != null)
            {
                if (mainRegistered) Camera.RemoveCommandBuffer(mainEvent, mainBuffer);
                if (frontRegistered) Camera.RemoveCommandBuffer(frontEvent, frontBuffer);
            }
            mainBuffer?.Release();
            frontBuffer?.Release();
            if (material != null) Destroy(material);
            if (quad != null) Destroy(quad);
        }
    }
}
