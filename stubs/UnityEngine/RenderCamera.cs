// Stand-in for Unity's camera: perspective viewport maths; Render only clears its target texture.
using System;

namespace UnityEngine
{
    public enum CameraClearFlags { Skybox = 1, SolidColor = 2 }

    public partial class Camera : Behaviour
    {
        private float? aspectSet;

        public float fieldOfView { get; set; } = 60f;
        public float nearClipPlane { get; set; } = 0.3f;
        public float farClipPlane { get; set; } = 1000f;
        public CameraClearFlags clearFlags { get; set; } = CameraClearFlags.Skybox;
        public Color backgroundColor { get; set; } = new Color(0.19f, 0.3f, 0.47f, 0f);
        public int cullingMask { get; set; } = -1;
        public RenderTexture targetTexture { get; set; }

        public int pixelWidth => targetTexture != null ? targetTexture.width : Screen.width;
        public int pixelHeight => targetTexture != null ? targetTexture.height : Screen.height;

        // Width over height of what it draws into, unless set.
        public float aspect
        {
            get => aspectSet ?? (pixelHeight > 0 ? pixelWidth / (float)pixelHeight : 1f);
            set => aspectSet = value;
        }

        // The first enabled camera on an active object tagged "MainCamera".
        public static Camera main
        {
            get
            {
                foreach (var c in Object.FindObjectsOfType<Camera>())
                    if (c != null && c.isActiveAndEnabled && c.gameObject.CompareTag("MainCamera")) return c;
                return null;
            }
        }

        // Viewport: (0,0) bottom-left, (1,1) top-right, z = distance along the camera's forward.
        public Vector3 WorldToViewportPoint(Vector3 position)
        {
            Vector3 l = Quaternion.Inverse(transform.rotation) * (position - transform.position);
            float th = MathF.Tan(fieldOfView * 0.5f * Mathf.Deg2Rad);
            float z = Math.Abs(l.z) < 1e-12f ? 1e-12f : l.z;
            return new Vector3(0.5f + 0.5f * l.x / (z * th * aspect), 0.5f + 0.5f * l.y / (z * th), l.z);
        }

        public Vector3 ViewportToWorldPoint(Vector3 position)
        {
            float th = MathF.Tan(fieldOfView * 0.5f * Mathf.Deg2Rad), z = position.z;
            var l = new Vector3((position.x * 2f - 1f) * z * th * aspect, (position.y * 2f - 1f) * z * th, z);
            return transform.position + transform.rotation * l;
        }

        public Vector3 WorldToScreenPoint(Vector3 position)
        {
            Vector3 v = WorldToViewportPoint(position);
            return new Vector3(v.x * pixelWidth, v.y * pixelHeight, v.z);
        }

        // No rasterising: the target texture is cleared to the background colour.
        public void Render()
        {
            var rt = targetTexture;
            if (rt == null) return;
            if (clearFlags == CameraClearFlags.SolidColor || clearFlags == CameraClearFlags.Skybox)
                rt.Fill(backgroundColor);
        }
    }

    public static partial class Screen
    {
        // Set by the host; Unity's are read-only.
        public static int width { get; set; } = 1920;
        public static int height { get; set; } = 1080;
    }
}
