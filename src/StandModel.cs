using System.Collections.Generic;
using System.Globalization;
using System.IO;
using UnityEngine;

namespace SulfurBizarre
{
    /// <summary>
    /// A stand's block model: bones with their boxes, read from
    /// assets/stands/&lt;id&gt;.txt, and its texture assets/stands/&lt;id&gt;.png.
    /// The file is plain text, one item a line, metres with Y up and the
    /// model's right at +X; lines starting with # are comments:
    ///   bone &lt;name&gt; &lt;parent name, or -&gt; &lt;pivot x y z&gt;
    ///   box &lt;bone name&gt; &lt;from x y z&gt; &lt;to x y z&gt; &lt;u v w h&gt;
    /// A parent is listed before its children. u v w h is the texture region
    /// in pixels from the top left; every face of the box shows all of it.
    /// </summary>
    class StandModel
    {
        public class Bone
        {
            public string name;
            public int parent;      // -1 for a root
            public Vector3 pivot;
        }

        class Box
        {
            public int bone;
            public Vector3 from, to;
            public float u, v, w, h;
        }

        public Texture2D texture;
        public Bone[] bones;
        readonly List<Box> boxes = new List<Box>();

        /// <summary>The model of a stand, or null when it has none.</summary>
        public static StandModel Load(string id)
        {
            string path = Path.Combine(Path.GetDirectoryName(typeof(StandModel).Assembly.Location), "assets", "stands", id + ".txt");
            if (!File.Exists(path)) return null;
            var m = new StandModel();
            var list = new List<Bone>();
            string[] lines = File.ReadAllLines(path);
            for (int i = 0; i < lines.Length; i++)
            {
                string[] p = lines[i].Split((char[])null, System.StringSplitOptions.RemoveEmptyEntries);
                if (p.Length == 0 || p[0].StartsWith("#")) continue;
                if (p[0] == "bone" && p.Length == 6)
                {
                    int parent = p[2] == "-" ? -1 : list.FindIndex(b => b.name == p[2]);
                    if (parent < 0 && p[2] != "-") throw new InvalidDataException(path + ":" + (i + 1) + ": no bone " + p[2] + " before this line");
                    list.Add(new Bone { name = p[1], parent = parent, pivot = Vec(p, 3) });
                }
                else if (p[0] == "box" && p.Length == 12)
                {
                    int bone = list.FindIndex(b => b.name == p[1]);
                    if (bone < 0) throw new InvalidDataException(path + ":" + (i + 1) + ": no bone " + p[1]);
                    m.boxes.Add(new Box { bone = bone, from = Vec(p, 2), to = Vec(p, 5),
                                          u = Num(p[8]), v = Num(p[9]), w = Num(p[10]), h = Num(p[11]) });
                }
                else throw new InvalidDataException(path + ":" + (i + 1) + ": not a bone or box line");
            }
            m.bones = list.ToArray();
            // Blocky art, so its pixels are kept hard.
            m.texture = Assets.LoadTexture(Path.Combine("stands", id + ".png"));
            m.texture.filterMode = FilterMode.Point;
            return m;
        }

        static float Num(string s) { return float.Parse(s, CultureInfo.InvariantCulture); }

        static Vector3 Vec(string[] p, int at) { return new Vector3(Num(p[at]), Num(p[at + 1]), Num(p[at + 2])); }

        /// <summary>The index of the first bone bearing one of the names, else -1.</summary>
        public int Find(string[] names)
        {
            for (int i = 0; i < bones.Length; i++)
                if (System.Array.IndexOf(names, bones[i].name) >= 0) return i;
            return -1;
        }

        // Whether a bone is the given one or lies below it.
        bool Under(int bone, int top)
        {
            for (; bone >= 0; bone = bones[bone].parent)
                if (bone == top) return true;
            return false;
        }

        /// <summary>
        /// A new mesh of the first bone's boxes and those of the bones under it, leaving out the
        /// boxes under any other listed bone (indices below 0 are skipped). It lies in model space
        /// moved so the first bone's pivot is the origin, and is named after that bone.
        /// </summary>
        public Mesh MeshFor(params int[] bones)
        {
            int first = bones[0];
            var v = new List<Vector3>();
            var n = new List<Vector3>();
            var uv = new List<Vector2>();
            var t = new List<int>();
            // A box is taken when its bone lies under the first bone and under none of the others.
            foreach (var b in boxes)
            {
                if (!Under(b.bone, first)) continue;
                bool skip = false;
                for (int k = 1; k < bones.Length; k++)
                    if (bones[k] >= 0 && bones[k] != first && Under(b.bone, bones[k])) skip = true;
                if (!skip) AddBox(b, this.bones[first].pivot, v, n, uv, t);
            }
            var mesh = new Mesh { name = this.bones[first].name };
            mesh.vertices = v.ToArray();
            mesh.normals = n.ToArray();
            mesh.uv = uv.ToArray();
            mesh.triangles = t.ToArray();
            mesh.RecalculateBounds();
            return mesh;
        }

        // Each face as (outward normal, its texture's right, its texture's up), the right and up
        // as seen from outside the box.
        static readonly Vector3[] Faces =
        {
            Vector3.right, Vector3.forward, Vector3.up,
            Vector3.left, Vector3.back, Vector3.up,
            Vector3.forward, Vector3.left, Vector3.up,
            Vector3.back, Vector3.right, Vector3.up,
            Vector3.up, Vector3.right, Vector3.forward,
            Vector3.down, Vector3.left, Vector3.forward,
        };

        // One box as 24 vertices, four per face, so each face has its own normal and UVs.
        void AddBox(Box b, Vector3 origin, List<Vector3> v, List<Vector3> n, List<Vector2> uv, List<int> t)
        {
            Vector3 c = (b.from + b.to) * 0.5f - origin, half = (b.to - b.from) * 0.5f;
            float u0 = b.u / texture.width, u1 = (b.u + b.w) / texture.width;
            // Rows count down from the top of the image, UVs up from the bottom.
            float v0 = 1f - (b.v + b.h) / texture.height, v1 = 1f - b.v / texture.height;
            for (int f = 0; f < 18; f += 3)
            {
                Vector3 nf = Faces[f], a = Faces[f + 1], up = Faces[f + 2];
                int s = v.Count;
                // Corners from the texture's bottom left, counter to the clock seen from outside;
                // the triangles take them the other way round, clockwise, which Unity draws.
                for (int k = 0; k < 4; k++)
                {
                    float x = k == 1 || k == 2 ? 1f : -1f, y = k >= 2 ? 1f : -1f;
                    v.Add(c + Vector3.Scale(nf + a * x + up * y, half));
                    n.Add(nf);
                    uv.Add(new Vector2(x > 0 ? u1 : u0, y > 0 ? v1 : v0));
                }
                t.Add(s); t.Add(s + 2); t.Add(s + 1);
                t.Add(s); t.Add(s + 3); t.Add(s + 2);
            }
        }

        /// <summary>
        /// Where a mesh's far end lies from its origin: the mean of the vertices farthest out
        /// along the axis on which the mesh reaches farthest. A hand hanging from the wrist gives
        /// a point straight down.
        /// </summary>
        public static Vector3 FarEnd(Mesh mesh)
        {
            Vector3[] v = mesh.vertices;
            float best = 0f, sign = 1f;
            int axis = 0;
            foreach (var p in v)
                for (int a = 0; a < 3; a++)
                    if (Mathf.Abs(p[a]) > best) { best = Mathf.Abs(p[a]); axis = a; sign = Mathf.Sign(p[a]); }
            if (best <= 0f) return Vector3.zero;
            Vector3 sum = Vector3.zero;
            int count = 0;
            foreach (var p in v)
                if (p[axis] * sign >= best - 1e-4f) { sum += p; count++; }
            return sum / count;
        }
    }
}
