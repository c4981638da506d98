using UnityEngine;

namespace SirenHead
{
    // Procedural PBR materials for Siren Head.
    // Dried skin and scratched metal, built from value noise: cheap to
    // compute once, deterministic, and a lot less of an asset pipeline to carry
    // around.
    internal static class Materials
    {
        /// <summary>
        /// The shader is cached after the first successful lookup. If HDRP/Lit is missing, Make
        /// looks it up again on every call.
        /// </summary>
        private static Shader litShader;
        private static Material skin;
        private static Material metal;
        private static Material dark;

        /// <summary>
        /// Each material is built once and shared by every caller, so its texture is generated only
        /// on the first call.
        /// </summary>
        internal static Material Skin()
        {
            if (skin == null) skin = Make("SirenHead_Skin", Color.white, SkinTexture(), 0.22f);
            return skin;
        }

        internal static Material Metal()
        {
            if (metal == null) metal = Make("SirenHead_Metal", Color.white, MetalTexture(), 0.38f);
            return metal;
        }

        internal static Material Dark()
        {
            if (dark == null)
            {
                // Almost but not quite black, so it still catches a little light.
                dark = Make("SirenHead_Dark", new Color(0.02f, 0.018f, 0.016f), null, 0.1f);
            }
            return dark;
        }

        // HDRP/Lit on a runtime Material. Colour and texture are set under both the
        // HDRP names (_BaseColor/_BaseColorMap) and the legacy ones (_Color/_MainTex),
        // so the fallback material picks them up too.
        private static Material Make(string name, Color color, Texture2D texture, float smoothness)
        {
            if (litShader == null) litShader = Shader.Find("HDRP/Lit");

            Material material;
            if (litShader != null)
            {
                material = new Material(litShader);
            }
            else
            {
                // No HDRP/Lit shader found, so borrow the default material of a primitive.
                GameObject cube = GameObject.CreatePrimitive(PrimitiveType.Cube);
                // The primitive's shared material is copied so the cube can be destroyed. Destroy
                // only takes effect at the end of the frame.
                material = new Material(cube.GetComponent<Renderer>().sharedMaterial);
                Object.Destroy(cube);
            }

            material.name = name;
            material.SetColor("_BaseColor", color);
            material.SetColor("_Color", color);
            if (texture != null)
            {
                material.SetTexture("_BaseColorMap", texture);
                material.SetTexture("_MainTex", texture);
            }
            material.SetFloat("_Smoothness", smoothness);
            return material;
        }

        private static Texture2D SkinTexture()
        {
            const int size = 256;
            Texture2D tex = NewTexture("SirenHeadSkin", size);
            Color32[] pixels = new Color32[size * size];

            // The seeds fix each pattern, so every run makes the same skin. The cell counts are
            // per texture width and height: mottle has 28 cells across and 3 down at its first
            // octave.
            Noise mottle = new Noise(17, 28, 3);   // blotchy patches of colour
            Noise pores = new Noise(29, 64, 6);    // tiny pockmarks
            Noise veins = new Noise(41, 5, 3);     // dark veining
            Noise seams = new Noise(53, 10, 2);    // faint pale seams

            for (int y = 0; y < size; y++)
            {
                for (int x = 0; x < size; x++)
                {
                    // u and v stop one texel short of 1. The last column then blends toward the
                    // wrapped first cell, so the texture repeats without a seam.
                    float u = x / (float)size;
                    float v = y / (float)size;

                    // Fbm returns 0-1. Lerp clamps its t, so the pale colour saturates once m
                    // passes about 0.91. Pores darken fully at p of 0.1 or less and not at all
                    // from 0.5. Veins start at 0.60 and peak at about 0.93.
                    float m = mottle.Fbm(u, v, 3);
                    float p = pores.Fbm(u, v, 2);
                    float vein = veins.Fbm(u, v, 3);
                    // This ridge is 1 only where the noise is exactly 0.5 and falls off steeply:
                    // 0.4 gives 0.8^10, about 0.11.
                    float seam = Mathf.Pow(1f - Mathf.Abs(seams.Fbm(u, v, 2) * 2f - 1f), 10f);

                    // Dried skin: dull brown base, paler in the mottled patches.
                    Color c = Color.Lerp(new Color(0.070f, 0.045f, 0.032f), new Color(0.270f, 0.180f, 0.120f), m * m * 1.2f);
                    // Pores darken the skin.
                    c = Color.Lerp(c, c * 0.55f, Mathf.Clamp01((0.5f - p) * 2.5f));
                    // Paler seams.
                    c = Color.Lerp(c, new Color(0.340f, 0.240f, 0.170f), seam * 0.55f);
                    // Vein network running through it.
                    c = Color.Lerp(c, new Color(0.26f, 0.090f, 0.060f), Mathf.Clamp01((vein - 0.60f) * 3f) * 0.6f);

                    // Multiplying a Color also scales its alpha, so the pore step lowers it. Alpha
                    // is forced back to opaque before the pixel is stored.
                    c.a = 1f;
                    pixels[y * size + x] = c;
                }
            }

            tex.SetPixels32(pixels);
            // Passing true rebuilds the mip chain that NewTexture asked for, so the lower mips
            // hold the generated pixels too.
            tex.Apply(true);
            return tex;
        }

        private static Texture2D MetalTexture()
        {
            const int size = 128;
            Texture2D tex = NewTexture("SirenHeadMetal", size);
            Color32[] pixels = new Color32[size * size];

            Noise scratch = new Noise(71, 6, 6);
            Noise rust = new Noise(89, 10, 10);

            for (int y = 0; y < size; y++)
            {
                for (int x = 0; x < size; x++)
                {
                    float u = x / (float)size;
                    float v = y / (float)size;

                    Color c = Color.Lerp(new Color(0.09f, 0.09f, 0.085f), new Color(0.20f, 0.20f, 0.19f), scratch.Fbm(u, v, 4));
                    // Rust only shows where its noise passes 0.52, and reaches its 0.8 cap at
                    // about 0.85.
                    c = Color.Lerp(c, new Color(0.24f, 0.12f, 0.06f), Mathf.Clamp01((rust.Fbm(u, v, 4) - 0.52f) * 3f) * 0.8f);

                    c.a = 1f;
                    pixels[y * size + x] = c;
                }
            }

            tex.SetPixels32(pixels);
            tex.Apply(true);
            return tex;
        }

        private static Texture2D NewTexture(string name, int size)
        {
            Texture2D tex = new Texture2D(size, size, TextureFormat.RGBA32, true);
            tex.name = name;
            // Repeat matches the wrapping lattice in Noise, so tiling leaves no seams.
            tex.wrapMode = TextureWrapMode.Repeat;
            tex.filterMode = FilterMode.Bilinear;
            return tex;
        }

        // Smooth value noise over a tiling grid, summed across octaves and normalised
        // back into 0-1. The lattice wraps on both axes so the texture tiles cleanly.
        private class Noise
        {
            private readonly float[] lattice;
            private readonly int cellsU;
            private readonly int cellsV;

            public Noise(int seed, int cellsU, int cellsV)
            {
                this.cellsU = cellsU;
                this.cellsV = cellsV;

                System.Random rng = new System.Random(seed);
                // These 4096 values are reused by grids of any size, because Cell hashes each
                // wrapped grid point into this table.
                lattice = new float[64 * 64];
                for (int i = 0; i < lattice.Length; i++) lattice[i] = (float)rng.NextDouble();
            }

            public float Fbm(float u, float v, int octaves)
            {
                // Each octave has half the weight and twice the cells of the one before. With 3
                // octaves max is 0.875, and dividing by it keeps the sum in 0-1.
                float total = 0f, amplitude = 0.5f, max = 0f;
                int freq = 1;
                for (int i = 0; i < octaves; i++)
                {
                    total += Value(u, v, cellsU * freq, cellsV * freq) * amplitude;
                    max += amplitude;
                    amplitude *= 0.5f;
                    freq *= 2;
                }
                return total / max;
            }

            private float Value(float u, float v, int cu, int cv)
            {
                float fu = u * cu, fv = v * cv;
                int x0 = Mathf.FloorToInt(fu), y0 = Mathf.FloorToInt(fv);
                float tx = fu - x0, ty = fv - y0;
                // The smoothstep fade keeps visible creases from forming at cell edges.
                tx = tx * tx * (3f - 2f * tx);
                ty = ty * ty * (3f - 2f * ty);

                float a = Cell(x0, y0, cu, cv);
                float b = Cell(x0 + 1, y0, cu, cv);
                float c = Cell(x0, y0 + 1, cu, cv);
                float d = Cell(x0 + 1, y0 + 1, cu, cv);

                return Mathf.Lerp(Mathf.Lerp(a, b, tx), Mathf.Lerp(c, d, tx), ty);
            }

            private float Cell(int x, int y, int cu, int cv)
            {
                // The double modulo keeps the index in 0..cu-1 even for negative input and wraps
                // cu back to 0, which is what makes the edges tile. With cu = 28, cell 28 reads
                // cell 0.
                x = ((x % cu) + cu) % cu;
                y = ((y % cv) + cv) % cv;
                // Including cu and cv makes each octave read different values from the shared
                // table. The products can overflow; C# wraps them by default, and the mask below
                // clears the sign bit so the modulo can't go negative.
                int h = (x * 73856093) ^ (y * 19349663) ^ (cu * 83492791) ^ (cv * 2654435);
                h &= 0x7fffffff;
                return lattice[h % lattice.Length];
            }
        }
    }
}
