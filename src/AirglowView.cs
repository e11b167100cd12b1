/*
 * Mode enums and per-frame view data: camera position in km, forward direction, frustum rays,
 * world-unit scale, sun direction.
 */
using UnityEngine;
using RealAirglow.Core;

namespace RealAirglow
{
    public enum SpectralMode { Camera, Eye, Science }
    public enum ExposureMode { Auto, Fixed }

    public struct AirglowView
    {
        public Double3 CamPosKm;
        public Vector3 CamForward;
        public Vector3[] FrustumRays;
        public float WorldUnitKm;
        public Vector3 SunDir;
    }
}
