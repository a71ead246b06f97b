// Stand-in for Unity's rendering (UnityEngine): meshes, renderers and materials with real bounds and
// colours. Drawing is not rebuilt: cameras, lights, render textures and sprites keep their values and
// draw nothing, so a rendered icon stays blank.
using System.Linq;

namespace UnityEngine
{
    public class Mesh : Object
    {
        public Bounds bounds;
    }

    public class Material : Object
    {
        public Color color = Color.white;
        public Material(Material source) { name = source.name; color = source.color; }
        /// <summary>
        /// Unity's Material has no constructor that takes a colour; it is made from a shader or
        /// from another material.
        /// </summary>
        public Material(Color color) { this.color = color; }
    }

    public class MeshFilter : Component
    {
        public Mesh sharedMesh;
    }

    public class Renderer : Component
    {
        public bool enabled = true;
        public Material[] sharedMaterials = new Material[0];
        private bool m_instanced;

        /// <summary>Like Unity, the first read gives this renderer copies of its shared materials.</summary>
        public Material[] materials
        {
            get
            {
                if (!m_instanced)
                {
                    sharedMaterials = sharedMaterials.Select(m => new Material(m)).ToArray();
                    m_instanced = true;
                }
                return sharedMaterials;
            }
        }

        public Bounds bounds
        {
            get
            {
                MeshFilter mf = GetComponent<MeshFilter>();
                Bounds local = mf != null && mf.sharedMesh != null ? mf.sharedMesh.bounds : new Bounds(Vector3.zero, Vector3.zero);
                return Bounds.Transformed(transform, local);
            }
        }
    }

    public class MeshRenderer : Renderer { }

    public enum CameraClearFlags { Skybox = 1, SolidColor = 2 }

    public class Camera : Behaviour
    {
        public CameraClearFlags clearFlags;
        public Color backgroundColor;
        public float fieldOfView;
        public float nearClipPlane;
        public float farClipPlane;
        public RenderTexture targetTexture;
        public void Render() { }
    }

    public enum LightType { Spot, Directional, Point }

    public class Light : Behaviour
    {
        public LightType type;
        public float intensity;
    }

    public enum RenderTextureFormat { ARGB32 }
    public enum TextureFormat { RGBA32 = 4 }

    public class Texture : Object
    {
        public int width, height;
    }

    public class RenderTexture : Texture
    {
        public static RenderTexture active;
        public RenderTexture(int width, int height, int depth, RenderTextureFormat format) { this.width = width; this.height = height; }
        public void Release() { }
    }

    public class Texture2D : Texture
    {
        public Texture2D(int width, int height, TextureFormat format, bool mipChain) { this.width = width; this.height = height; }
        public void ReadPixels(Rect source, int destX, int destY) { }
        public void Apply() { }
    }

    public class Sprite : Object
    {
        public Texture2D texture;
        /// <summary>
        /// The rect, pivot and pixels-per-unit are ignored and only the texture is kept, whereas
        /// Unity's sprite takes its area and pivot from them.
        /// </summary>
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit) => new Sprite { texture = texture };
    }
}
