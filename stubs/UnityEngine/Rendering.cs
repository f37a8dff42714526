// A stand-in for the Unity engine: renderers, meshes, materials, textures, cameras, lights,
// particles and the animator only keep their values; nothing is drawn or animated.
using System;
using System.Collections.Generic;
using System.Text;
using UnityEngine.Rendering;

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode
    {
        Off = 0,
        On = 1,
        TwoSided = 2,
        ShadowsOnly = 3
    }
}

namespace UnityEngine
{
    public class Renderer : Component
    {
        [SerializeField] bool m_Enabled = true;
        [SerializeField] Material[] m_Materials = new Material[0];
        [NonSerialized] bool m_Instanced;

        public ShadowCastingMode shadowCastingMode = ShadowCastingMode.On;

        public bool enabled
        {
            get => m_Enabled;
            set => m_Enabled = value;
        }

        public Material[] sharedMaterials
        {
            get => (Material[])m_Materials.Clone();
            set
            {
                m_Materials = (Material[])value.Clone();
                m_Instanced = false;
            }
        }

        // As in Unity, the first use gives this renderer its own copies of its materials.
        public Material[] materials
        {
            get
            {
                if (!m_Instanced)
                {
                    m_Instanced = true;
                    for (int i = 0; i < m_Materials.Length; i++)
                        if (m_Materials[i] != null)
                            m_Materials[i] = new Material(m_Materials[i]);
                }
                return (Material[])m_Materials.Clone();
            }
        }

        // The mesh's bounds (from a MeshFilter beside it) moved to the world, else a point.
        public Bounds bounds
        {
            get
            {
                Mesh mesh = GetComponent<MeshFilter>()?.m_Mesh;
                Transform t = transform;
                // Without a MeshFilter, as on a sprite, line or skinned renderer, this stub gives
                // a zero-size box at the position, whereas Unity's bounds cover what the renderer
                // draws.
                if (mesh == null)
                    return new Bounds(t.position, Vector3.zero);
                Bounds local = mesh.bounds;
                var b = new Bounds(t.TransformPoint(local.center), Vector3.zero);
                for (int i = 0; i < 8; i++)
                    b.Encapsulate(t.TransformPoint(local.center + Vector3.Scale(local.extents, new Vector3((i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1))));
                return b;
            }
        }
    }

    public class MeshRenderer : Renderer
    {
    }

    public class SkinnedMeshRenderer : Renderer
    {
        public Transform[] bones = new Transform[0];
        public Transform rootBone;
        public bool updateWhenOffscreen;
    }

    public class SpriteRenderer : Renderer
    {
        public Sprite sprite;
        public Color color = Color.white;
    }

    public class LineRenderer : Renderer
    {
        [SerializeField] Vector3[] m_Positions = new Vector3[2];

        public float startWidth = 1;
        public float endWidth = 1;
        public Color startColor = Color.white;
        public Color endColor = Color.white;

        public void SetPosition(int index, Vector3 position) => m_Positions[index] = position;
    }

    public class MeshFilter : Component
    {
        [SerializeField] internal Mesh m_Mesh;
        [NonSerialized] bool m_Owned;

        // As in Unity, the first read gives this filter its own copy of the mesh.
        public Mesh mesh
        {
            get
            {
                if (!m_Owned && m_Mesh != null)
                    m_Mesh = Instantiate(m_Mesh);
                m_Owned = true;
                return m_Mesh;
            }
            set
            {
                m_Mesh = value;
                m_Owned = false;
            }
        }
    }

    public sealed class Mesh : Object
    {
        Vector3[] m_Vertices = new Vector3[0];

        public Bounds bounds;

        // Like Unity, vertices are handed out and taken in as copies; setting them refits the bounds.
        public Vector3[] vertices
        {
            get => (Vector3[])m_Vertices.Clone();
            set
            {
                m_Vertices = (Vector3[])value.Clone();
                RecalculateBounds();
            }
        }

        public void RecalculateBounds()
        {
            if (m_Vertices.Length == 0)
            {
                bounds = default;
                return;
            }
            var b = new Bounds(m_Vertices[0], Vector3.zero);
            foreach (Vector3 v in m_Vertices)
                b.Encapsulate(v);
            bounds = b;
        }
    }

    public sealed class Shader : Object
    {
        static readonly Dictionary<string, Shader> shaders = new Dictionary<string, Shader>();

        public static Shader Find(string name)
        {
            // Every name gives a shader here, made on first request and then reused, whereas Unity
            // returns null for a shader it cannot find.
            if (!shaders.TryGetValue(name, out Shader shader))
                shaders[name] = shader = new Shader { m_Name = name };
            return shader;
        }
    }

    public class Material : Object
    {
        readonly Dictionary<string, Color> colors = new Dictionary<string, Color>();

        public Shader shader;
        public Texture mainTexture;

        public Material(Shader shader)
        {
            this.shader = shader;
            m_Name = string.Empty;
        }

        public Material(Material source)
        {
            m_Name = source.m_Name;
            shader = source.shader;
            mainTexture = source.mainTexture;
            colors = new Dictionary<string, Color>(source.colors);
        }

        internal override Object CloneAsset() => new Material(this);

        public void SetColor(string name, Color value) => colors[name] = value;
    }

    public class Texture : Object
    {
        [SerializeField] internal int m_Width;
        [SerializeField] internal int m_Height;

        public int width => m_Width;
        public int height => m_Height;
    }

    public sealed class Texture2D : Texture
    {
        [SerializeField] Color[] pixels;

        public Texture2D(int width, int height)
        {
            m_Width = width;
            m_Height = height;
            pixels = new Color[width * height];
            m_Name = string.Empty;
        }

        internal override Object CloneAsset()
        {
            var copy = (Texture2D)base.CloneAsset();
            copy.pixels = (Color[])pixels.Clone();
            return copy;
        }

        // Coordinates are clamped to the texture, as with a clamped wrap mode.
        public Color GetPixel(int x, int y) => pixels[Mathf.Clamp(y, 0, m_Height - 1) * m_Width + Mathf.Clamp(x, 0, m_Width - 1)];

        /// <summary>
        /// GetPixel above always clamps in this stub, whereas Unity's GetPixel follows the
        /// texture's wrap mode, which repeats by default.
        /// </summary>
        public void SetPixel(int x, int y, Color color)
        {
            if (x >= 0 && x < m_Width && y >= 0 && y < m_Height)
                pixels[y * m_Width + x] = color;
        }
    }

    public sealed class Sprite : Object
    {
        public Texture2D texture { get; private set; }

        /// <summary>
        /// Rect and pivot are ignored here, so the sprite keeps no region or pivot, whereas Unity
        /// uses them to cut the sprite's area from the texture and to place its origin.
        /// </summary>
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot) => new Sprite { texture = texture, m_Name = string.Empty };
    }

    public enum RenderingPath
    {
        UsePlayerSettings = -1,
        VertexLit = 0,
        Forward = 1,
        DeferredLighting = 2,
        DeferredShading = 3
    }

    public class Camera : Behaviour
    {
        public float fieldOfView = 60;
        public bool allowMSAA = true;
        public RenderingPath renderingPath = RenderingPath.UsePlayerSettings;
        public Color backgroundColor = new Color(0.19f, 0.3f, 0.47f, 0);
    }

    public class Light : Behaviour
    {
        public Color color = Color.white;
        public float intensity = 1;
    }

    public class LensFlare : Behaviour
    {
        public Color color = Color.white;
    }

    public class Animator : Behaviour
    {
        // Parameter values by name hash; nothing reads them, as nothing is animated.
        readonly Dictionary<int, object> parameters = new Dictionary<int, object>();

        /// <summary>
        /// Any name is stored here, whereas Unity only sets parameters its controller defines and
        /// warns about others.
        /// </summary>
        public void SetFloat(string name, float value) => parameters[StringToHash(name)] = value;
        public void SetInteger(string name, int value) => parameters[StringToHash(name)] = value;
        public void SetTrigger(string name) => parameters[StringToHash(name)] = true;

        static readonly uint[] crcTable = CrcTable();

        static uint[] CrcTable()
        {
            var table = new uint[256];
            for (uint i = 0; i < 256; i++)
            {
                uint c = i;
                for (int k = 0; k < 8; k++)
                    c = (c & 1) != 0 ? 0xEDB88320u ^ (c >> 1) : c >> 1;
                table[i] = c;
            }
            return table;
        }

        /// <summary>A deterministic hash: the CRC-32 of the name's UTF-8 bytes.</summary>
        public static int StringToHash(string name)
        {
            uint crc = 0xFFFFFFFFu;
            foreach (byte b in Encoding.UTF8.GetBytes(name))
                crc = crcTable[(crc ^ b) & 0xFF] ^ (crc >> 8);
            return unchecked((int)(crc ^ 0xFFFFFFFFu));
        }
    }

    public struct ParticleCollisionEvent
    {
        public Vector3 intersection;
        public Vector3 normal;
    }

    public static class ParticlePhysicsExtensions
    {
        // No particles are simulated, so nothing collides.
        public static int GetCollisionEvents(this ParticleSystem ps, GameObject go, List<ParticleCollisionEvent> collisionEvents)
        {
            collisionEvents.Clear();
            return 0;
        }
    }

    public class ParticleSystem : Component
    {
        [SerializeField] float m_Duration = 5;
        [SerializeField] float m_RateOverTime = 10;
        [NonSerialized] float m_PlayStart = -1;
        [NonSerialized] float m_StoppedTime;

        public struct MinMaxCurve
        {
            public float constant;

            public MinMaxCurve(float constant)
            {
                this.constant = constant;
            }

            public static implicit operator MinMaxCurve(float constant) => new MinMaxCurve(constant);
        }

        public struct MainModule
        {
            readonly ParticleSystem ps;

            internal MainModule(ParticleSystem ps)
            {
                this.ps = ps;
            }

            public float duration => ps.m_Duration;
        }

        public struct EmissionModule
        {
            readonly ParticleSystem ps;

            internal EmissionModule(ParticleSystem ps)
            {
                this.ps = ps;
            }

            public MinMaxCurve rateOverTime
            {
                get => ps.m_RateOverTime;
                set => ps.m_RateOverTime = value.constant;
            }
        }

        public MainModule main => new MainModule(this);

        public EmissionModule emission => new EmissionModule(this);

        // Playback time since Play, kept when stopped.
        public float time => m_PlayStart >= 0 ? Mathf.Min(Time.time - m_PlayStart, m_Duration) : m_StoppedTime;

        public void Play()
        {
            m_PlayStart = Time.time;
        }

        public void Stop()
        {
            m_StoppedTime = time;
            m_PlayStart = -1;
        }

        public void Simulate(float t)
        {
            // Playback restarts as if begun t seconds ago and keeps running, whereas Unity's
            // Simulate advances the system by t and leaves it paused.
            m_PlayStart = Time.time - t;
        }
    }
}
