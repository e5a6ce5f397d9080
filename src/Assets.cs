using System.IO;
using UnityEngine;

namespace SulfurBizarre
{
    /// <summary>
    /// Files from the assets folder beside the plug-in's DLL, and the meshes
    /// built in code.
    /// </summary>
    static class Assets
    {
        /// <summary>
        /// A PNG from the assets folder, by its path inside that folder. A missing file throws.
        /// </summary>
        public static Texture2D LoadTexture(string name)
        {
            byte[] bytes = File.ReadAllBytes(Path.Combine(Path.GetDirectoryName(typeof(Assets).Assembly.Location), "assets", name));
            // The 2x2 size is replaced by the image's own size when it loads.
            var tex = new Texture2D(2, 2);
            if (!ImageConversion.LoadImage(tex, bytes)) throw new InvalidDataException("Not an image: " + name);
            tex.name = Path.GetFileNameWithoutExtension(name);
            return tex;
        }

        static Mesh ballMesh;

        /// <summary>
        /// The steel ball: a sphere 1 unit across, so its scale is its size in metres. Built on
        /// first use and shared.
        /// </summary>
        public static Mesh BallMesh
        {
            get
            {
                if (ballMesh != null) return ballMesh;
                // 16 slices around and 12 rings from pole to pole. Each ring repeats its first
                // vertex at the end so the texture seam has its own UVs.
                const int around = 16, rings = 12;
                var v = new Vector3[(rings + 1) * (around + 1)];
                var n = new Vector3[v.Length];
                var uv = new Vector2[v.Length];
                for (int i = 0; i <= rings; i++)
                    for (int j = 0; j <= around; j++)
                    {
                        float lat = Mathf.PI * i / rings, lon = 2f * Mathf.PI * j / around;
                        var d = new Vector3(Mathf.Sin(lat) * Mathf.Cos(lon), Mathf.Cos(lat), Mathf.Sin(lat) * Mathf.Sin(lon));
                        int k = i * (around + 1) + j;
                        v[k] = d * 0.5f;
                        n[k] = d;
                        uv[k] = new Vector2((float)j / around, 1f - (float)i / rings);
                    }
                // Two triangles per cell, wound clockwise seen from outside.
                var t = new int[rings * around * 6];
                int at = 0;
                for (int i = 0; i < rings; i++)
                    for (int j = 0; j < around; j++)
                    {
                        int a = i * (around + 1) + j, b = a + 1, c = a + around + 1, e = c + 1;
                        t[at++] = a; t[at++] = b; t[at++] = c;
                        t[at++] = b; t[at++] = e; t[at++] = c;
                    }
                ballMesh = new Mesh { name = "SBR_Ball" };
                ballMesh.vertices = v;
                ballMesh.normals = n;
                ballMesh.uv = uv;
                ballMesh.triangles = t;
                ballMesh.RecalculateBounds();
                return ballMesh;
            }
        }
    }
}
