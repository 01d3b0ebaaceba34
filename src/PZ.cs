/*
 * Generates every pizzeria surface procedurally: each property or method hands Tex.Get a callback
 * that paints a row-major pixel array (index y * w + x), usually a base pattern followed by
 * Tex.Noise and Tex.Grime passes, then wraps the texture with Mats.Tex or Mats.Glow; plain-colour
 * surfaces go straight to Mats.Color. Most builders give Tex.Get and the material call the same
 * string key, and the parameterized builders Tile, Sign and Drawing append their key or seed to
 * it. Every random generator and noise pass receives an explicit seed.
 */
using UnityEngine;

namespace LethalFazbear
{
    internal static class PZ
    {
        /// <summary>
        /// Builds a Color32 from int channels; the byte casts wrap instead of clamping, so a value
        /// like 300 would become 44.
        /// </summary>
        static Color32 C(int r, int g, int b, int a = 255) { return new Color32((byte)r, (byte)g, (byte)b, (byte)a); }

        public static Material Floor { get { return Mats.Tex("floorChecker", Tex.Get("floorChecker", 256, 256, (px, w, h) =>
        {
            for (int y = 0; y < h; y++)
                for (int x = 0; x < w; x++)
                {
                    // XOR of the two half tests yields a 2×2 checker: at 256×256, pixel (200, 10)
                    // has x < 128 false and y < 128 true, so it is light, while (10, 10) is dark.
                    bool check = (x < w / 2) ^ (y < h / 2);
                    // Two-pixel grout lines fall on columns and rows 0–1 and 128–129, covering
                    // both the quadrant boundary and the wrap edge.
                    bool grout = (x % (w / 2) < 2) || (y % (h / 2) < 2);
                    px[y * w + x] = grout ? C(60, 60, 58) : (check ? C(205, 205, 198) : C(22, 22, 24));
                }
            // Noise and grime run after the pattern so they discolour grout and tiles alike.
            Tex.Noise(px, w, h, 1, 0.12f);
            Tex.Grime(px, w, h, 2, 14, 0.35f);
        }), Color.white, 0.55f); } }

        public static Material Wall { get { return Mats.Tex("wallStripe", Tex.Get("wallStripe", 512, 768, (px, w, h) =>
        {
            float mPerRow = 3.6f / h;          // wall is 3.6m tall
            for (int y = 0; y < h; y++)
            {
                // yy is the height in metres of row y; with h = 768 each row is about 0.0047 m, so
                // the 0.14 m baseboard covers rows 0–29.
                float yy = y * mPerRow;
                for (int x = 0; x < w; x++)
                {
                    Color32 col;
                    if (yy < 0.14f) col = C(40, 36, 34);                                  // baseboard
                    else if (yy >= 1.05f && yy < 1.35f)                                   // checkered border stripes
                    {
                        int cell = w / 16;
                        // Cells are w / 16 = 32 px wide and each 0.15 m band flips parity, giving
                        // two offset rows of checks; e.g. yy = 1.25 is band 1, so x = 0 gives (0 +
                        // 1) % 2 = 1 and a dark cell.
                        bool a = (x / cell + (int)((yy - 1.05f) / 0.15f)) % 2 == 0;
                        col = a ? C(225, 222, 210) : C(18, 18, 20);
                    }
                    else if (yy >= 1.35f && yy < 1.4f) col = C(150, 30, 30);
                    else if (yy >= 1.0f && yy < 1.05f) col = C(150, 30, 30);
                    else if (yy > 3.45f) col = C(55, 48, 42);                             // crown
                    else col = yy < 1.0f ? C(118, 108, 92) : C(196, 186, 160);            // lower / upper wall paint
                    px[y * w + x] = col;
                }
            }
            Tex.Noise(px, w, h, 3, 0.10f);
            Tex.Grime(px, w, h, 4, 30, 0.30f);
            var rr = new System.Random(5);                                                // rain streaks
            for (int k = 0; k < 14; k++)
            {
                int sx = rr.Next(w);
                int len = 80 + rr.Next(300);
                // Each streak darkens one column from row h - 40 toward row 0 for len = 80–379
                // rows; the y > 0 guard stops long streaks before the array's first row.
                for (int y = h - 40; y > h - 40 - len && y > 0; y--)
                {
                    Color32 o = px[y * w + sx];
                    // Blue is scaled most and red least, so streaks turn brownish; a column chosen
                    // twice darkens twice.
                    px[y * w + sx] = C((int)(o.r * 0.75f), (int)(o.g * 0.72f), (int)(o.b * 0.68f));
                }
            }
        }), Color.white, 0.2f, 0f); } }

        /// <summary>
        /// Draws an 8×8 grid of tiles in the given colours; only key is folded into the names, not
        /// the colours.
        /// </summary>
        public static Material Tile(string key, Color32 tile, Color32 grout)
        {
            return Mats.Tex("tile" + key, Tex.Get("tile" + key, 256, 256, (px, w, h) =>
            {
                int div = 8;
                for (int y = 0; y < h; y++)
                    for (int x = 0; x < w; x++)
                        px[y * w + x] = (x % (w / div) < 3 || y % (h / div) < 3) ? grout : tile;
                Tex.Noise(px, w, h, 6, 0.08f);
                Tex.Grime(px, w, h, 7, 18, 0.35f);
            }), Color.white, 0.7f);
        }

        public static Material Ceiling { get { return Mats.Tex("ceiling", Tex.Get("ceiling", 256, 256, (px, w, h) =>
        {
            for (int y = 0; y < h; y++)
                for (int x = 0; x < w; x++)
                    px[y * w + x] = (x % 128 < 4 || y % 128 < 4) ? C(40, 40, 40) : C(105, 102, 96);
            Tex.Noise(px, w, h, 8, 0.25f);
            Tex.Grime(px, w, h, 9, 10, 0.5f);
        }), Color.white, 0.05f); } }

        public static Material Wood { get { return Mats.Tex("planks", Tex.Get("planks", 256, 256, (px, w, h) =>
        {
            int plankW = 32;
            for (int x = 0; x < w; x++)
            {
                int plank = x / plankW;
                // A Random seeded with the plank index gives all columns of one plank the same
                // shade in 0.75–1.05 without a lookup table; e.g. plank 2 always uses seed 15.
                float shade = 0.75f + (float)new System.Random(plank * 7 + 1).NextDouble() * 0.3f;
                for (int y = 0; y < h; y++)
                {
                    // grain stays within 0.8–1.0, rippling along y with a per-plank phase and a
                    // slight x wobble.
                    float grain = 0.9f + 0.1f * Mathf.Sin(y * 0.15f + plank * 3 + Mathf.Sin(x * 0.3f) * 2f);
                    // The first two columns of each 32-px plank form a dark seam, giving eight
                    // planks across.
                    bool seam = x % plankW < 2;
                    px[y * w + x] = seam ? C(25, 15, 8) : C((int)(120f * shade * grain), (int)(72f * shade * grain), (int)(38f * shade * grain));
                }
            }
            Tex.Noise(px, w, h, 11, 0.10f);
        }), Color.white, 0.35f); } }

        public static Material Concrete { get { return Mats.Tex("concrete", Tex.Get("concrete", 256, 256, (px, w, h) =>
        {
            Tex.Fill(px, C(110, 108, 104));
            Tex.Noise(px, w, h, 12, 0.30f);
            Tex.Grime(px, w, h, 13, 20, 0.35f);
        }), Color.white, 0.15f); } }

        public static Material Asphalt { get { return Mats.Tex("asphalt", Tex.Get("asphalt", 256, 256, (px, w, h) =>
        {
            Tex.Fill(px, C(42, 42, 44));
            Tex.Noise(px, w, h, 14, 0.5f);
            var r = new System.Random(15);
            // Six cracks, each a 30-step random walk moving up to 8 px per axis per step, drawn as
            // joined dark segments from each previous end point.
            for (int s = 0; s < 6; s++)
            {
                float x = r.Next(w), y = r.Next(h);
                for (int i = 0; i < 30; i++)
                {
                    float nx = x + r.Next(-8, 9), ny = y + r.Next(-8, 9);
                    Tex.Line(px, w, h, x, y, nx, ny, 0.6f, C(20, 20, 20));
                    x = nx; y = ny;
                }
            }
        }), Color.white, 0.2f); } }

        public static Material Brick { get { return Mats.Tex("brick", Tex.Get("brick", 256, 256, (px, w, h) =>
        {
            int brickH = 16, brickW = 48;
            for (int y = 0; y < h; y++)
                for (int x = 0; x < w; x++)
                {
                    int row = y / brickH;
                    // Odd rows shift by half a brick (24 px) to stagger the joints.
                    int off = row % 2 == 0 ? 0 : brickW / 2;
                    bool mortar = (y % brickH < 2) || ((x + off) % brickW < 2);
                    // The seed uses the row and the shifted brick index, so each brick gets one
                    // shade in 0.85–1.10, and the same x + off lines mortar and shading up with
                    // the offset bricks.
                    float shade = 0.85f + (float)new System.Random(row * 31 + (x + off) / brickW).NextDouble() * 0.25f;
                    px[y * w + x] = mortar ? C(150, 145, 135) : C((int)(150f * shade), (int)(98f * shade), (int)(70f * shade));
                }
            Tex.Noise(px, w, h, 16, 0.12f);
            Tex.Grime(px, w, h, 17, 12, 0.3f);
        }), Color.white, 0.1f); } }

        public static Material CurtainRed { get { return Mats.Tex("curtainRed", Tex.Get("curtainRed", 128, 128, (px, w, h) =>
        {
            for (int y = 0; y < h; y++)
                for (int x = 0; x < w; x++)
                {
                    // fold runs 0.1–1.0 over four sine periods per texture width, darkening the
                    // fold valleys.
                    float fold = 0.55f + 0.45f * Mathf.Sin((x / (float)w) * Mathf.PI * 2f * 4f);
                    px[y * w + x] = C((int)(140f * fold), (int)(12f * fold), (int)(20f * fold));
                }
            Tex.Noise(px, w, h, 18, 0.08f);
        }), Color.white, 0.25f); } }

        public static Material CurtainStars { get { return Mats.Tex("curtainStars", Tex.Get("curtainStars", 256, 256, (px, w, h) =>
        {
            for (int y = 0; y < h; y++)
                for (int x = 0; x < w; x++)
                {
                    // Same fold shading as CurtainRed but with five periods and a 0.2–1.0 range.
                    float fold = 0.6f + 0.4f * Mathf.Sin(x / (float)w * Mathf.PI * 2f * 5f);
                    px[y * w + x] = C((int)(70f * fold), (int)(25f * fold), (int)(110f * fold));
                }
            var rr = new System.Random(19);
            // Fourteen gold stars with radius 8–13 at seeded random centres.
            for (int i = 0; i < 14; i++)
                Star(px, w, h, rr.Next(w), rr.Next(h), 8 + rr.Next(6), C(230, 190, 40));
        }), Color.white, 0.25f); } }

        /// <summary>
        /// Fills a five-pointed star: a pixel is painted when its distance from the centre is
        /// within a limit that swings between r / 2 and r as |cos(2.5a)| peaks five times per turn.
        /// Indices wrap with ((v % n) + n) % n, so stars crossing an edge continue on the opposite
        /// side and the texture tiles; e.g. x = -3 with w = 256 lands on column 253.
        /// </summary>
        static void Star(Color32[] px, int w, int h, float cx, float cy, float r, Color32 c)
        {
            for (int y = (int)(cy - r); y <= cy + r; y++)
                for (int x = (int)(cx - r); x <= cx + r; x++)
                {
                    float dx = x - cx, dy = y - cy;
                    float a = Mathf.Atan2(dy, dx);
                    float d = Mathf.Sqrt(dx * dx + dy * dy);
                    float lim = r * (0.5f + 0.5f * Mathf.Abs(Mathf.Cos(a * 2.5f)));
                    if (d <= lim) px[((y % h + h) % h) * w + ((x % w + w) % w)] = c;
                }
        }

        /// <summary>
        /// Untextured materials from a colour alone; the extra numbers pass to Mats.Color
        /// unchanged.
        /// </summary>
        public static Material Cloth { get { return Mats.Color("tablecloth", new Color(0.82f, 0.82f, 0.80f), 0.15f); } }
        public static Material Metal { get { return Mats.Color("steel", new Color(0.35f, 0.36f, 0.38f), 0.55f, 0.85f); } }
        public static Material DarkMetal { get { return Mats.Color("darksteel", new Color(0.12f, 0.12f, 0.13f), 0.4f, 0.7f); } }
        public static Material Black { get { return Mats.Color("black", new Color(0.03f, 0.03f, 0.03f), 0.3f, 0f); } }
        public static Material White { get { return Mats.Color("white", new Color(0.85f, 0.85f, 0.83f), 0.6f); } }
        public static Material Red { get { return Mats.Color("red", new Color(0.6f, 0.05f, 0.05f), 0.4f); } }

        /// <summary>
        /// Draws one or two centred text lines between two horizontal bars. A lone line sits at
        /// mid-height with a Tex.FitScale limit of 12; two lines sit near one and two thirds of the
        /// height with limits 9 and 7. Only key enters the names, not the text.
        /// </summary>
        public static Material Sign(string key, string line1, string line2, Color32 bg, Color32 fg, bool glow = false)
        {
            Texture2D tex = Tex.Get("sign" + key, 512, 192, (px, w, h) =>
            {
                Tex.Fill(px, bg);
                // The bars span x 6 to w - 6 and are six rows thick, inset six rows from each
                // edge.
                Tex.Rect(px, w, h, 6, 6, w - 6, 12, fg);
                Tex.Rect(px, w, h, 6, h - 12, w - 6, h - 6, fg);
                if (string.IsNullOrEmpty(line2))
                    Tex.TextCentered(px, w, h, line1, h / 2, Tex.FitScale(line1, w - 40, 12), fg);
                else
                {
                    Tex.TextCentered(px, w, h, line1, h / 3 + 4, Tex.FitScale(line1, w - 40, 9), fg);
                    Tex.TextCentered(px, w, h, line2, 2 * h / 3 + 4, Tex.FitScale(line2, w - 40, 7), fg);
                }
                // Noise is skipped on glowing signs and otherwise seeded from the key's hash.
                if (!glow) Tex.Noise(px, w, h, key.GetHashCode(), 0.1f);
            });
            // Glowing signs use Mats.Glow with this texture instead of Mats.Tex.
            if (glow) return Mats.Glow("sign" + key, Color.white, 260f, tex);
            return Mats.Tex("sign" + key, tex, Color.white, 0.3f);
        }

        public static Material Celebrate { get { return Mats.Tex("celebrate", Tex.Get("celebrate", 256, 384, (px, w, h) =>
        {
            Tex.Fill(px, C(20, 18, 30));
            Tex.TextCentered(px, w, h, "CELEBRATE!", 40, 4, C(240, 220, 60));
            // cyDown is measured from row h, since DrawFace uses cy = h - cyDown; at h = 384 the
            // side faces centre on row 154 and the middle one on row 174.
            DrawFace(px, w, h, 70, 230, C(140, 90, 50), C(190, 140, 90), hat: true, bunny: false);
            DrawFace(px, w, h, 128, 210, C(90, 90, 170), C(150, 150, 210), hat: false, bunny: true);
            DrawFace(px, w, h, 186, 230, C(235, 190, 40), C(250, 225, 150), hat: false, bunny: false);
            Tex.Noise(px, w, h, 22, 0.12f);
            Tex.Grime(px, w, h, 23, 6, 0.4f);
        }), Color.white, 0.3f); } }

        /// <summary>
        /// Paints in layer order: ears (circles, or tall rects for bunny) first so the head covers
        /// their base, then head, muzzle, white eyes, pupils and nose, and the hat last. Ears and
        /// hat lie at cy plus an offset and muzzle and nose at cy minus one, placing them on
        /// opposite sides of the centre.
        /// </summary>
        static void DrawFace(Color32[] px, int w, int h, int cx, int cyDown, Color32 body, Color32 muzzle, bool hat, bool bunny)
        {
            int cy = h - cyDown;
            if (bunny)
            {
                Tex.Rect(px, w, h, cx - 18, cy + 20, cx - 8, cy + 75, body);
                Tex.Rect(px, w, h, cx + 8, cy + 20, cx + 18, cy + 75, body);
            }
            else
            {
                Tex.Circle(px, w, h, cx - 24, cy + 26, 10, body);
                Tex.Circle(px, w, h, cx + 24, cy + 26, 10, body);
            }
            Tex.Circle(px, w, h, cx, cy, 32, body);
            Tex.Circle(px, w, h, cx, cy - 12, 16, muzzle);
            Tex.Circle(px, w, h, cx - 11, cy + 8, 7, C(240, 240, 240));
            Tex.Circle(px, w, h, cx + 11, cy + 8, 7, C(240, 240, 240));
            Tex.Circle(px, w, h, cx - 11, cy + 8, 3, C(10, 10, 10));
            Tex.Circle(px, w, h, cx + 11, cy + 8, 3, C(10, 10, 10));
            Tex.Circle(px, w, h, cx, cy - 6, 5, C(15, 15, 15));
            if (hat)
            {
                Tex.Rect(px, w, h, cx - 12, cy + 30, cx + 12, cy + 52, C(10, 10, 10));
                Tex.Rect(px, w, h, cx - 18, cy + 28, cx + 18, cy + 32, C(10, 10, 10));
            }
        }

        // Children's crayon drawing: colored stick figures on off-white paper.
        public static Material Drawing(int seed)
        {
            // The seed is part of both names and, times 97, seeds the Random, so each seed gives
            // one fixed picture of 1–3 figures.
            return Mats.Tex("drawing" + seed, Tex.Get("drawing" + seed, 128, 128, (px, w, h) =>
            {
                var r = new System.Random(seed * 97);
                Tex.Fill(px, C(235, 232, 220));
                Color32[] crayons = { C(200, 30, 30), C(30, 60, 200), C(40, 150, 40), C(230, 180, 20), C(120, 60, 160), C(150, 90, 40), C(15, 15, 15) };
                int count = 1 + r.Next(3);
                for (int k = 0; k < count; k++)
                {
                    Color32 col = crayons[r.Next(crayons.Length)];
                    // cx 20–107 and cy 40–79 keep each figure, which reaches from cy - 24 to cy +
                    // 31 and up to 10 px sideways, inside the 128-pixel canvas.
                    float cx = 20 + r.Next(88), cy = 40 + r.Next(40);
                    Tex.Circle(px, w, h, cx, cy + 22, 9, col);
                    Tex.Circle(px, w, h, cx - 3, cy + 24, 1.5f, C(250, 250, 250));
                    Tex.Circle(px, w, h, cx + 3, cy + 24, 1.5f, C(250, 250, 250));
                    Tex.Line(px, w, h, cx, cy + 13, cx, cy - 10, 1.2f, col);
                    Tex.Line(px, w, h, cx, cy + 6, cx - 10, cy - 2, 1.2f, col);
                    Tex.Line(px, w, h, cx, cy + 6, cx + 10, cy - 2, 1.2f, col);
                    Tex.Line(px, w, h, cx, cy - 10, cx - 7, cy - 24, 1.2f, col);
                    Tex.Line(px, w, h, cx, cy - 10, cx + 7, cy - 24, 1.2f, col);
                }
                // Half the seeds also add a yellow circle near one corner.
                if (r.Next(2) == 0) Tex.Circle(px, w, h, 108f, 110, 9, C(240, 200, 30));
                // The green line crosses the full width at row 12, below the lowest figure point
                // at row 16.
                Tex.Line(px, w, h, 5, 12, 122, 12, 1.2f, C(40, 150, 40));
                Tex.Noise(px, w, h, seed, 0.06f);
            }), Color.white, 0.1f);
        }

        /// <summary>
        /// The material key (neonSign) differs from the texture key (neon); the black background
        /// with gold and pink text and pink bars goes to Mats.Glow.
        /// </summary>
        public static Material Neon { get { return Mats.Glow("neonSign", Color.white, 120f, Tex.Get("neon", 1024, 256, (px, w, h) =>
        {
            Tex.Fill(px, C(0, 0, 0));
            Color32 pink = C(255, 60, 170), gold = C(255, 210, 60);
            Tex.TextCentered(px, w, h, "FREDDY FAZBEAR'S", 80, 9, gold);
            Tex.TextCentered(px, w, h, "PIZZA", 180, 14, pink);
            Tex.Rect(px, w, h, 10, 10, w - 10, 16, pink);
            Tex.Rect(px, w, h, 10, h - 16, w - 10, h - 10, pink);
        })); } }

        public static Material ScreenGlow { get { return Mats.Glow("crtScreen", new Color(0.3f, 0.9f, 0.5f), 120f); } }
        public static Material BulbOn { get { return Mats.Glow("bulbOn", new Color(1f, 0.85f, 0.55f), 900f); } }
        public static Material BulbOff { get { return Mats.Color("bulbOff", new Color(0.25f, 0.23f, 0.2f), 0.6f); } }
        public static Material Moon { get { return Mats.Glow("moon", new Color(0.85f, 0.88f, 1f), 120f); } }
        public static Material StarGlow { get { return Mats.Glow("starGlow", new Color(0.9f, 0.9f, 1f), 300f); } }
        public static Material Grass { get { return Mats.Tex("grass", Tex.Get("grass", 128, 128, (px, w, h) =>
        {
            Tex.Fill(px, C(30, 40, 22));
            // Strong noise over a dark green fill is the whole pattern.
            Tex.Noise(px, w, h, 30, 0.6f);
        }), Color.white, 0.05f); } }
    }
}
