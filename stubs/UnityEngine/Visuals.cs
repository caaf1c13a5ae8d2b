// Stand-in for UnityEngine (the engine, which cannot be had here): particle systems (a started system
// writes one "[particles] " line), the animator and skinned mesh (no rig here), textures, PNG header
// reading and sprites. Nothing is drawn.
using System;
using System.Buffers.Binary;

namespace UnityEngine
{
    public enum ParticleSystemScalingMode { Hierarchy, Local, Shape }

    public enum HumanBodyBones { Hips }

    public enum TextureFormat { RGBA32 }

    public enum TextureWrapMode { Repeat, Clamp }

    public enum FilterMode { Point, Bilinear, Trilinear }

    public class ParticleSystem : Component
    {
        private MinMaxGradient startColor = new MinMaxGradient(Color.white);
        private ParticleSystemScalingMode scalingMode = ParticleSystemScalingMode.Local;
        private float simulationSpeed = 1f;

        public bool isPlaying { get; private set; }

        public MainModule main => new MainModule(this);

        // Writes one line; withChildren also marks the systems below as playing.
        public void Play(bool withChildren = true)
        {
            string tint = startColor.color != Color.white ? " tint " + startColor.color : string.Empty;
            Console.Out.WriteLine("[particles] " + name + " started at " + transform.position.ToString("F1") + tint);
            isPlaying = true;
            foreach (ParticleSystem child in withChildren ? GetComponentsInChildren<ParticleSystem>(true) : new ParticleSystem[0])
            {
                child.isPlaying = true;
            }
        }

        public struct MainModule
        {
            private readonly ParticleSystem system;

            internal MainModule(ParticleSystem system) => this.system = system;

            public MinMaxGradient startColor
            {
                get => system.startColor;
                set => system.startColor = value;
            }

            public ParticleSystemScalingMode scalingMode
            {
                get => system.scalingMode;
                set => system.scalingMode = value;
            }

            public float simulationSpeed
            {
                get => system.simulationSpeed;
                set => system.simulationSpeed = value;
            }
        }

        public struct MinMaxGradient
        {
            public MinMaxGradient(Color color) => this.color = color;

            public Color color { get; set; }
        }
    }

    // No animation system here: nothing plays.
    public class Animator : Behaviour
    {
        public float speed { get; set; } = 1f;

        public void SetBool(string name, bool value)
        {
        }

        // Always null: there is no humanoid rig here.
        public Transform GetBoneTransform(HumanBodyBones humanBoneId) => null;
    }

    public class SkinnedMeshRenderer : Component
    {
        public Transform rootBone { get; set; }

        public Transform[] bones { get; set; }
    }

    public class Texture : Object
    {
        public int width { get; internal set; }
        public int height { get; internal set; }
        public TextureWrapMode wrapMode { get; set; }
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
    }

    public class Texture2D : Texture
    {
        /// <summary>
        /// The format and mipChain arguments are ignored in this stub; Unity uses them to choose
        /// the pixel layout and whether mipmaps are made.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain) => (this.width, this.height) = (width, height);
    }

    public static class ImageConversion
    {
        private static readonly byte[] PngSignature = { 137, 80, 78, 71, 13, 10, 26, 10 };

        // A PNG (signature, then IHDR) gives the texture its size; anything else is refused. Pixels are not decoded.
        public static bool LoadImage(Texture2D tex, byte[] data)
        {
            // JPEG data, which Unity's LoadImage also decodes, is refused by this stub.
            if (tex == null || data == null || data.Length < 24 || !data.AsSpan(0, 8).SequenceEqual(PngSignature)
                || data[12] != 'I' || data[13] != 'H' || data[14] != 'D' || data[15] != 'R') return false;
            int width = BinaryPrimitives.ReadInt32BigEndian(data.AsSpan(16)), height = BinaryPrimitives.ReadInt32BigEndian(data.AsSpan(20));
            if (width <= 0 || height <= 0) return false;
            (tex.width, tex.height) = (width, height);
            return true;
        }
    }

    public class Sprite : Object
    {
        public Texture2D texture { get; private set; }

        public Rect rect { get; private set; }

        /// <summary>
        /// The pivot and pixelsPerUnit arguments are dropped in this stub; Unity keeps them to
        /// place the sprite and size it in world units.
        /// </summary>
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit)
            => new Sprite { texture = texture, rect = rect };
    }
}
