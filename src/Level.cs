/*
 * Builds one playable stage from a seed. Build creates the component and calls Generate,
 * BuildGeometry, Populate and BuildNav in that order, and each step reads what the earlier ones
 * left. The rects list and the cells dictionary (grid cell → region index) are the shared model:
 * generation stamps rooms and corridors into it and cuts pillars out of it, and geometry,
 * placement, region borders and every distance field are read back from it. Each frame, LateUpdate
 * turns billboard sprites toward the camera, advances frame animations and steps the table fire.
 * The public grid queries give directions, walkability and enemy respawns. Textures, materials and
 * the quad mesh are cached in static fields, so all Level instances share them.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

// Процедурный уровень: сетка 1×1 м, комнаты, коридоры и тупиковые ветки; геометрия одним мешем,
// спрайты, враги, сюжетные объекты, выход и навигация врагов.
public partial class Level : MonoBehaviour {
    /// <summary>
    /// Converts texture pixels to world size in Sprite and SpawnEnemy: a 128×192 px texture becomes
    /// a quad 2 m wide and 3 m tall.
    /// </summary>
    public const float PxPerM = 64f;      // 64 px = 1 м

    // --- палитры (4 цвета: тень → полутон → свет → акцент) ---
    public static Color Hex(string h) { ColorUtility.TryParseHtmlString("#"+h, out var c); return c; }
    /// <summary>
    /// Indexed by lvl (0–2). ApplyGlobals sends all four colours of one row to the shaders and also
    /// uses entry 0 as the fog colour.
    /// </summary>
    static readonly Color[][] Palettes = {
        // 1: улицы
        new[]{ Hex("140F24"), Hex("3B2A5C"), Hex("7A5BA8"), Hex("F5D547") },
        // 2: метро
        new[]{ Hex("1E140C"), Hex("6B5A1E"), Hex("C9B24A"), Hex("E8432F") },
        // 3: парковка и офис
        new[]{ Hex("141821"), Hex("3D5A80"), Hex("A9C6E8"), Hex("FF5FA2") },
    };
    /// <summary>
    /// Returns the stored static array itself, not a copy, so writing into it changes what later
    /// ApplyGlobals calls send.
    /// </summary>
    public static Color[] Palette(int lvl) => Palettes[lvl];

    /// <summary>
    /// Indexed by lvl like Palettes and EnemyLists, so all three must keep the same count and
    /// order.
    /// </summary>
    public static readonly string[] LevelNames = { "Улицы", "Метро", "Парковка и офис" };
    /// <summary>
    /// Build compares stage with StageCounts[lvl]-1 to set lastStage. Level 0 ends at stage 1, and
    /// levels 1 and 2 end at stage 2.
    /// </summary>
    public static readonly int[] StageCounts = { 2, 3, 3 };

    /// <summary>
    /// Id prefixes per level. SpawnInRoom appends "_a", "_b" or "_c" to pick a variant folder under
    /// Enemies/. Ids starting with 07_window are placed on walls instead of on the floor.
    /// </summary>
    static readonly string[][] EnemyLists = {
        new[]{ "01_policeman", "02_suit", "03_dog", "04_warmer", "07_window" },
        new[]{ "02_suit", "01_policeman", "04_warmer", "05_fused", "08_noise" },
        new[]{ "09_headset", "02_suit", "05_fused", "08_noise" },
    };
    /// <summary>
    /// Prop sprite names under Props/. Populate picks one array per stage, and the office stage
    /// (level 2, stage 2) takes PropsOffice instead of PropsParking.
    /// </summary>
    static readonly string[] PropsStreets = { "01_street_lamp", "02_dumpster", "03_street_bench", "04_street_trash_bin", "05_puddle", "06_bus_stop_shelter" };
    static readonly string[] PropsMetro = { "07_closed_kiosk", "08_metro_turnstile", "09_metro_trash_bin", "10_metro_bench", "11_escalator_steps" };
    static readonly string[] PropsParking = { "12_parked_car", "13_concrete_column", "14_parking_barrier" };
    static readonly string[] PropsOffice = { "15_fire_extinguisher", "16_office_desk_crt", "17_water_cooler" };

    /// <summary>
    /// Static, so entries outlive a single Level and later stages reuse materials built by earlier
    /// ones.
    /// </summary>
    static readonly Dictionary<string, Material> mats = new Dictionary<string, Material>();
    static readonly Dictionary<string, Texture2D> texCache = new Dictionary<string, Texture2D>();
    /// <summary>
    /// Caches the load result even when it is null. A missing texture is warned about once, and
    /// later calls get the cached null without loading again.
    /// </summary>
    public static Texture2D Tex(string path) {
        if (!texCache.TryGetValue(path, out var t)) {
            t = Resources.Load<Texture2D>(path); texCache[path] = t;
            if (t==null) Debug.LogWarning("нет текстуры "+path);
        }
        return t;
    }
    /// <summary>
    /// Each distinct combination of path, palette flag and brightness gets its own material,
    /// created on first use and shared after that.
    /// </summary>
    public static Material Mat(string path, bool pal, float bright = 1f) {
        // For example, ("Tex/02_dirty_brick", true, 1) and the same path with bright 1.6 give
        // different keys and therefore two materials.
        string key = path + (pal ? "|p" : "|c") + bright;
        if (!mats.TryGetValue(key, out var m)) {
            // The world shader is looked up lazily on the first call and kept in the static field
            // worldShader.
            if (worldShader==null) worldShader = Shader.Find("Svet/World");
            m = new Material(worldShader);
            m.mainTexture = Tex(path);
            m.SetFloat("_UsePal", pal?1:0);
            m.SetFloat("_Bright", bright);
            mats[key] = m;
        }
        return m;
    }
    static Shader worldShader;

    // линии между регионами на полу: белая текстура, всегда различимы
    static Material lineMat;
    /// <summary>
    /// Built once and cached outside the Mat dictionary. Unlike Mat it also sets _FogMul, so it
    /// keeps its own field.
    /// </summary>
    static Material LineMat() {
        if (lineMat != null) return lineMat;
        // A 4×4 all-white texture with point filtering, so the line colour depends only on the
        // material settings.
        var t = new Texture2D(4,4, TextureFormat.RGBA32, false){ filterMode=FilterMode.Point };
        var px = new Color32[16]; for (int i=0;i<16;i++) px[i] = new Color32(255,255,255,255);
        t.SetPixels32(px); t.Apply();
        lineMat = new Material(Shader.Find("Svet/World"));
        lineMat.mainTexture = t;
        lineMat.SetFloat("_UsePal", 1f);
        lineMat.SetFloat("_Bright", 1.4f);   // строки всегда различимы в любом свете
        lineMat.SetFloat("_FogMul", 0.6f);
        return lineMat;
    }

    static Mesh quad;
    /// <summary>
    /// Unit quad spanning x −0.5..0.5 and y 0..1 with its pivot at the bottom centre, so a sprite
    /// stands on the point it is placed at. Every sprite, fire quad and x-ray copy shares this one
    /// mesh.
    /// </summary>
    static Mesh Quad() {
        if (quad != null) return quad;
        quad = new Mesh();
        quad.vertices = new[] { new Vector3(-.5f,0,0), new Vector3(.5f,0,0), new Vector3(.5f,1,0), new Vector3(-.5f,1,0) };
        quad.uv = new[] { new Vector2(0,0), new Vector2(1,0), new Vector2(1,1), new Vector2(0,1) };
        // The two triangles are (0,2,1) and (0,3,2). Renderers that show only one face will show
        // the side this winding produces.
        quad.triangles = new[] { 0,2,1, 0,3,2 };
        quad.RecalculateBounds();
        return quad;
    }

    // палитра уровня, туман и волнистость вдали — глобальные параметры шейдеров
    public static void ApplyGlobals(int lvl) {
        var p = Palettes[lvl];
        Shader.SetGlobalColor("_LvlPal0", p[0]); Shader.SetGlobalColor("_LvlPal1", p[1]);
        Shader.SetGlobalColor("_LvlPal2", p[2]); Shader.SetGlobalColor("_LvlPal3", p[3]);
        // Fog uses the darkest palette colour, so distant geometry fades into the level's shadow
        // tone.
        Shader.SetGlobalColor("_FogColor", p[0]);  // туман — цветом тени палитры
        // The fog range runs from 2 m to 16 m.
        Shader.SetGlobalFloat("_FogStart", 2f);
        Shader.SetGlobalFloat("_FogEnd", 16f);
        // волнистость только вдали
        Shader.SetGlobalFloat("_WaveStart", 8f);
        Shader.SetGlobalFloat("_WaveAmp", 0.25f);
        Shader.SetGlobalFloat("_WaveFreq", 0.6f);
        Shader.SetGlobalFloat("_WaveSpeed", 2.5f);
    }

    // --- фабрика уровней ---
    public static Level Build(int lvl, int stage, int seed, bool heartInHand = true, bool checkpoint = false) {
        var go = new GameObject($"Level{lvl+1}_Stage{stage+1}");
        var lv = go.AddComponent<Level>();
        // Everything random in this level, including layout, textures, props and enemies, draws
        // from this one generator. The same seed reproduces the stage only if the calls happen in
        // the same order.
        lv.lvl = lvl; lv.stage = stage; lv.rng = new System.Random(seed);
        // Stage 0 of levels 0 and 1 starts in the home room (Style.SecondsRoom). That room is
        // smaller, has no props or enemies, and in level 0 can hold the heart.
        lv.home = (stage == 0 && (lvl == 0 || lvl == 1));
        lv.hasHeart = heartInHand; lv.checkpoint = checkpoint;
        // lastStage selects the story exit (pharmacy, payphone or office door) instead of an
        // ordinary door.
        lv.lastStage = (stage == StageCounts[lvl] - 1);
        lv.office = (lvl == 2 && stage == 2);
        // The wall height is also the number of 1 m wall segments WallColumn returns: 4 on level 0
        // and 3 on the other levels.
        lv.wallH = (lvl == 0) ? 4 : 3;      // 1-й уровень: снаружи стены выше, чтобы видеть горизонт
        lv.Generate();
        lv.BuildGeometry();
        lv.Populate();
        lv.BuildNav();
        // Returns the Level component added above, the same object as lv.
        return go.GetComponent<Level>();
    }

    /// <summary>
    /// Both bounds are inclusive: R(4,9) returns one of 4, 5, 6, 7, 8 or 9.
    /// </summary>
    int R(int a, int bInclusive) => rng.Next(a, bInclusive + 1);
    float Rf(float a, float b) => a + (float)rng.NextDouble() * (b - a);
    T Pick<T>(IList<T> l) => l[rng.Next(l.Count)];

    float wallH;
    System.Random rng;
    /// <summary>
    /// The direction of the last successful main-path step. Populate puts the exit on the last
    /// room's wall facing this way.
    /// </summary>
    Vector2Int dirEnd;
    RectInt lastRoom;
    string[] spawnList;
    /// <summary>
    /// A region's index is its position in this list. Index 0 is always the start room, and the
    /// first main-path corridor is index 1 when it was placed.
    /// </summary>
    readonly List<(RectInt r, Style s)> rects = new List<(RectInt r, Style s)>();
    /// <summary>
    /// Maps each walkable 1×1 m cell to the region index that owns it. A cell that is missing is
    /// solid: wall, pillar or outside.
    /// </summary>
    readonly Dictionary<Vector2Int, int> cells = new Dictionary<Vector2Int, int>();
    /// <summary>
    /// The order is +z, +x, −z, −x. Line drawing relies on Dirs[0] and Dirs[1] being the +z and +x
    /// neighbours.
    /// </summary>
    static readonly Vector2Int[] Dirs = { new Vector2Int(0, 1), new Vector2Int(1, 0), new Vector2Int(0, -1), new Vector2Int(-1, 0) };

    // ========================================================= генерация
    void Generate() {
        // Home stages use a 6×6 start room covering x −3..2 and z 0..5. Other stages use an 8×8
        // room covering x −4..3 and z 0..7.
        bool h = home;
        var start = h ? new RectInt(-3, 0, 6, 6) : new RectInt(-4, 0, 8, 8);
        AddRect(start, h ? Style.SecondsRoom : office ? Style.Office : Style.Room);

        var end = start;
        Vector2Int nd = new Vector2Int(0, 1);
        // This is the target count. The loop stops early if a room cannot be placed in 40 tries,
        // so a stage can have a shorter main path.
        int len = 7;                           // число комнат на основном пути
        var roomList = new List<RectInt> { start };
        for (int r = 0; r < len; r++) {
            bool placed = false;
            // Failed tries still use random numbers, so one rejected attempt shifts every later
            // random choice.
            for (int tries = 0; tries < 40 && !placed; tries++) {
                Vector2Int d;                      // прямой коридор, повороты реже
                int roll = rng.Next(4);
                // Rolls 0 and 1 keep the current direction (50%). Roll 2 turns left and roll 3
                // turns right, so the path never reverses onto itself. For nd = (0,1), roll 2
                // gives (−1,0) and roll 3 gives (1,0).
                d = roll<2 ? nd : (roll==2 ? new Vector2Int(-nd.y, nd.x) : new Vector2Int(nd.y, -nd.x));
                // The first step always goes +z. Populate places the home blocker on the start
                // room's +z edge for this reason.
                if (r==0) d = nd; // из дома — прямой коридор, чтобы выбраться на улицу
                // Corridor length is 4–9 cells, and the room is 7–12 cells along the side it joins
                // and 7–12 cells deep.
                int cLen = R(4,9), rw = R(7,12), rd = R(7,12);
                Attach(end, d, cLen, rw, rd, out var corr, out var nr);
                // The corridor is tested against every region except the room it grows from, and
                // the new room against everything except its own corridor. This is because those
                // pairs touch on purpose.
                if (Overlaps(corr, end) || Overlaps(nr, corr)) continue;
                AddRect(corr, Style.Corridor);
                AddRect(nr, office ? Style.Office : Style.Room);
                end = nr; nd = d; placed = true; roomList.Add(nr);
            }
            // If one room fails, the main path stops, and later rooms are not attempted.
            if (!placed) break;
        }
        // lastRoom and lastRoomRect hold the same rectangle. The public copy is what the metro
        // checks in Populate and RespawnCheck compare against.
        lastRoom = end; dirEnd = nd;
        lastRoomRect = end;

        // лабиринт: 2–3 тупиковые ветки (комнаты 6–10) от промежуточных комнат
        {
            // Branches need at least four rooms on the main path list. Each branch gets up to 12
            // attempts, so fewer than the rolled number may appear.
            int branches = R(2,3);
            for (int b=0;b<branches && roomList.Count>3;b++){
                // Picks a room strictly between the start and the last room. With 8 rooms in
                // roomList, indices 1–6 are possible.
                var from = roomList[R(1, roomList.Count-2)];
                for (int t=0;t<12;t++){
                    // Any of the four directions is allowed, including back toward existing rooms.
                    // Overlaps rejects those directions.
                    Vector2Int d = Dirs[rng.Next(4)];
                    Attach(from, d, R(4,8), R(6,10), R(6,10), out var c2, out var n2);
                    if (Overlaps(c2, from) || Overlaps(n2, c2)) continue;
                    AddRect(c2, Style.Corridor);
                    AddRect(n2, office ? Style.Office : Style.Room);
                    // Branch rooms are not added to roomList, so nothing grows from them and each
                    // one stays a dead end.
                    break; // тупиковая ветка
                }
            }
        }

        // колонны в просторных комнатах
        AddPillars(h);

        // спавн игрока в стартовой комнате
        spawn = h ? new Vector3(0f, 0.05f, 1.5f) : new Vector3(0f, 0.05f, 2f);
        // Non-home spawns are 2 m into the start room and home spawns 1.5 m in, both facing +z
        // toward the forced first corridor.
        spawnYaw = 0f;
    }

    // колонны (вырезанные клетки) в просторных комнатах, с проходом по центру; 1–3 группы
    void AddPillars(bool seconds) {
        // Pillars are cut after all rooms exist, so removed cells become solid. BuildGeometry then
        // walls their faces, and navigation routes around them.
        for (int ri = 0; ri < rects.Count; ri++) {
            var (r, sty) = rects[ri];
            // The start room (region 0) never gets pillars.
            if (ri == 0) continue;
            if (sty != Style.Room && sty != Style.Office) continue; // коридоры и дом — без колонн
            // Only rooms at least 8 cells on both sides qualify.
            if (r.width < 8 || r.height < 8) continue;
            // The center cell of the room. Pillar cells within one cell of either center line are
            // rejected, which keeps a 3-cell-wide cross through the room open.
            int cx = r.x + r.width/2, cz = r.y + r.height/2;
            int groups = R(1,3);
            // g counts placed groups and att counts attempts, so at most 30 attempts are spent per
            // room even if fewer groups fit.
            for (int g=0, att=0; g<groups && att<30; att++) {
                // Start cells range from 2 cells inside the min edges to 3 cells inside the max
                // edges. Every pillar cell then keeps at least one walkable cell between it and
                // the room's own walls.
                int x = R(r.xMin+2, r.xMax-3), z = R(r.yMin+2, r.yMax-3);
                bool horiz = rng.Next(2)==0;
                int len = R(1,3);
                var span = new List<Vector2Int>();
                bool ok = true;
                for (int i=0;i<len && ok;i++){
                    var cell = horiz ? new Vector2Int(x+i, z) : new Vector2Int(x, z+i);
                    // Example: a room with x 0..9 has cx = 5, so the start x can only be 2, 3 or
                    // 7, because 4–6 touch the center band.
                    if (cell.x > r.xMax-3 || cell.y > r.yMax-3 || Mathf.Abs(cell.x-cx) <= 1 || Mathf.Abs(cell.y-cz) <= 1){ ok=false;break; }
                    // All eight neighbours must still be walkable or already part of this span. A
                    // new pillar therefore cannot touch an earlier pillar, and spans of 2–3 cells
                    // stay in one line.
                    for (int dz=-1;dz<=1 && ok;dz++) for (int dx=-1;dx<=1 && ok;dx++){
                        var nb = cell + new Vector2Int(dx,dz);
                        // The span check counts only cells added earlier in this span. A neighbour
                        // further along the run is checked through cells.
                        if (!cells.ContainsKey(nb) && !span.Contains(nb)) ok=false;
                    }
                    span.Add(cell);
                }
                // A rejected span leaves cells unchanged and does not count as a group.
                if (!ok || span.Count == 0) continue;
                // The grid is changed only after the whole span has passed.
                foreach (var c in span) cells.Remove(c);
                g++;
            }
        }
    }

    // точка на проходимой клетке
    bool Free(Vector3 p) => cells.ContainsKey(new Vector2Int(Mathf.FloorToInt(p.x), Mathf.FloorToInt(p.z)));

    /// <summary>
    /// Writes the region index into every covered cell. A later rectangle would overwrite the index
    /// of any cell it shares.
    /// </summary>
    void AddRect(RectInt r, Style s) {
        rects.Add((r, s)); int idx = rects.Count - 1;
        // On the office stage every region, corridors included, gets a random wallpaper, so
        // WallColumn can always look up officeWall for it. This roll also uses the level's random
        // generator.
        if (s == Style.Office || office) officeWall[idx] = (rng.Next(2)==0) ? "13_damask_wallpaper" : "15_cubicle_fabric";
        for (int x = r.xMin; x < r.xMax; x++)
            for (int y = r.yMin; y < r.yMax; y++)
                cells[new Vector2Int(x, y)] = idx;
    }

    // коридор от центра стороны и комната за ним
    static void Attach(RectInt r, Vector2Int nd, int len, int w, int d,
                       out RectInt corr, out RectInt room) {
        // The corridor is 3 cells wide, centred on the midpoint of the chosen side. The room is
        // centred on the corridor, with w across the direction of travel and d along it.
        int cx = r.x + r.width / 2, cy = r.y + r.height / 2;
        // Example: start (−4,0,8,8) going +z with len 5, w 9 and d 7 gives cx 0. The corridor is
        // (−1,8,3,5), covering z 8..12, and the room is (−4,13,9,7).
        if (nd.y == 1) {
            corr = new RectInt(cx - 1, r.yMax, 3, len);
            room = new RectInt(cx - w / 2, corr.yMax, w, d);
        } else if (nd.y == -1) {
            corr = new RectInt(cx - 1, r.y - len, 3, len);
            room = new RectInt(cx - w / 2, corr.y - d, w, d);
        } else if (nd.x == 1) {
            corr = new RectInt(r.xMax, cy - 1, len, 3);
            room = new RectInt(corr.xMax, cy - w / 2, d, w);
        } else {
            // Any direction not matched above is treated as −x.
            corr = new RectInt(r.x - len, cy - 1, len, 3);
            room = new RectInt(corr.x - d, cy - w / 2, d, w);
        }
    }

    /// <summary>
    /// True if n, grown by one cell on every side, intersects any region other than ignore.
    /// </summary>
    bool Overlaps(RectInt n, RectInt ignore) {
        // Because of the margin, even an edge-to-edge touch counts as overlap, which leaves at
        // least one solid cell between unrelated regions.
        var big = new RectInt(n.x - 1, n.y - 1, n.width + 2, n.height + 2);
        // Regions are skipped by value equality with ignore.
        foreach (var (r, _) in rects)
            if (r.Equals(ignore)) continue;
            else if (big.xMin < r.xMax && big.xMax > r.xMin && big.yMin < r.yMax && big.yMax > r.yMin) return true;
        return false;
    }

    // ========================================================= геометрия
    class Sub {
        /// <summary>
        /// Collects the vertices, UVs and indices for one texture. Each Sub becomes one submesh of
        /// the level mesh.
        /// </summary>
        public List<Vector3> v = new List<Vector3>();
        public List<Vector2> uv = new List<Vector2>();
        public List<int> t = new List<int>();
    }
    /// <summary>
    /// Keyed by texture name. The special key "__line" marks the region border strips.
    /// </summary>
    readonly Dictionary<string, Sub> subs = new Dictionary<string, Sub>();

    /// <summary>
    /// Each quad gets the full 0..1 UV range, so one whole texture covers every 1 m floor, ceiling
    /// or wall segment.
    /// </summary>
    void AddQuad(string tex, Vector3 a, Vector3 b, Vector3 c, Vector3 d) {
        if (!subs.TryGetValue(tex, out var s)) { s = new Sub(); subs[tex] = s; }
        // Indices are local to this texture's Sub. BuildGeometry shifts them once the Subs are
        // merged.
        int o = s.v.Count;
        s.v.Add(a); s.v.Add(b); s.v.Add(c); s.v.Add(d);
        s.uv.Add(new Vector2(0,0)); s.uv.Add(new Vector2(1,0)); s.uv.Add(new Vector2(1,1)); s.uv.Add(new Vector2(0,1));
        s.t.Add(o); s.t.Add(o+2); s.t.Add(o+1); s.t.Add(o); s.t.Add(o+3); s.t.Add(o+2); // winding — внутрь комнаты
    }

    /// <summary>
    /// Filled only by AddRect and only read by WallColumn.
    /// </summary>
    readonly Dictionary<int, string> officeWall = new Dictionary<int, string>(); // обои каждого офисного региона
    /// <summary>
    /// Picks a variant suffix _a, _b or _c and uses a random number on every call, so adjacent
    /// segments can differ.
    /// </summary>
    string V(string b) => b + "_" + "abc"[rng.Next(3)];

    /// <summary>
    /// The home room wins over the office rule, and the office rule wins over the per-level floor.
    /// </summary>
    string FloorTex(Style s) => s == Style.SecondsRoom ? "14_herringbone_parquet"
        : (s == Style.Office || office) ? "11_office_carpet"
        : (lvl==0? "01_wet_asphalt" : lvl==1? "06_terrazzo" : "10_parking_line");

    /// <summary>
    /// On level 0 the sky variant is rolled for each ceiling cell separately.
    /// </summary>
    string CeilTex(Style s) => (s == Style.SecondsRoom || s == Style.Office || office) ? "12_office_ceiling"
        : (lvl==0? V("04b_cloud_sky") : "07_fluorescent_ceiling");

    // содержимое столбца стен по сегментам (нижний→верхний)
    string[] WallColumn(int region, Style s) {
        // Returns one texture per 1 m segment from bottom to top. It is called once per wall face,
        // so random choices differ face by face.
        int n = (int)wallH;
        var res = new string[n];
        // Home room walls are wallpaper from floor to ceiling.
        if (s == Style.SecondsRoom) { for (int i=0;i<n;i++) res[i] = "13_damask_wallpaper"; return res; }
        // Uses the wallpaper chosen once for the region in AddRect, so a region's walls match.
        if (s == Style.Office || office) { for (int i=0;i<n;i++) res[i] = officeWall[region]; return res; }
        if (lvl == 0) {
            // On level 0, 25% of faces are posters on every segment, each with its own variant.
            // The rest are brick.
            bool torn = rng.NextDouble() < 0.25;
            for (int i=0;i<n;i++) res[i] = torn ? V("03_torn_posters") : "02_dirty_brick";
        } else if (lvl == 1) {
            // On level 1, tiles are the base. With a 20% chance the two lowest segments become
            // shutters, and with another 20% they become posters.
            double roll = rng.NextDouble();
            for (int i=0;i<n;i++) res[i] = "05_ceramic_tiles";
            if (roll < 0.2) { res[0] = V("08_kiosk_shutter"); res[1] = V("08_kiosk_shutter"); }
            else if (roll < 0.4) { res[0] = V("03_torn_posters"); res[1] = V("03_torn_posters"); }
        } else { // стены 3-го уровня — из трёх сегментов по 1м
            // Fills exactly three entries, which matches the 3 m wall height set for level 2.
            res[0] = "09a_concrete"; res[1] = "09b_concrete_band"; res[2] = "09a_concrete";
        }
        return res;
    }

    /// <summary>
    /// Merges floors, ceilings, walls and border lines into one mesh with a submesh per texture,
    /// and uses it for both rendering and collision.
    /// </summary>
    void BuildGeometry() {
        // Each cell gets a floor and a ceiling quad. Only edges facing a missing cell get walls,
        // so boundaries between two walkable regions stay open.
        foreach (var kv in cells) {
            var p = kv.Key; var s = rects[kv.Value].s;
            float x = p.x, z = p.y;
            // пол / потолок
            AddQuad(FloorTex(s), new Vector3(x,0,z), new Vector3(x+1,0,z), new Vector3(x+1,0,z+1), new Vector3(x,0,z+1));
            // The ceiling corners go in the reverse order from the floor, so it faces down where
            // the floor faces up.
            AddQuad(CeilTex(s),  new Vector3(x,wallH,z), new Vector3(x,wallH,z+1), new Vector3(x+1,wallH,z+1), new Vector3(x+1,wallH,z));
            // стены по краю региона
            foreach (var d in Dirs) {
                // A neighbour in another region still counts as present, so no wall is built
                // there.
                if (cells.ContainsKey(p + d)) continue;
                float nx = d.x, nz = d.y;
                // For the +z face, Cross(up, (0,0,1)) is (1,0,0).
                var perp = Vector3.Cross(Vector3.up, new Vector3(nx,0,nz));
                var center = new Vector3(p.x+0.5f, 0, p.y+0.5f) + new Vector3(nx,0,nz)*0.5f;
                // For cell (x,z) and the +z face, c0 is (x,0,z+1) and c1 is (x+1,0,z+1), which is
                // the shared edge with the missing neighbour.
                Vector3 c0 = center - perp*0.5f, c1 = center + perp*0.5f;
                var col = WallColumn(kv.Value, s);
                // Stacks segment le from height le to le+1, so a column of wallH entries reaches
                // the ceiling.
                for (int le=0; le<col.Length; le++)
                    AddQuad(col[le], c0 + Vector3.up*le, c1 + Vector3.up*le, c1 + Vector3.up*(le+1), c0 + Vector3.up*(le+1));
            }
        }
        // линии на полу по границам регионов
        foreach (var kv in cells) {
            // Marks edges where two walkable cells belong to different regions, such as where a
            // corridor meets a room.
            var p = kv.Key;
            // Only the +x and +z neighbours are tested, so each shared edge is drawn once instead
            // of from both sides.
            foreach (var d in new[]{Dirs[1], Dirs[0]})
                if (cells.TryGetValue(p + d, out var other) && other != kv.Value) {
                    // Each strip is 1 m long and 0.14 m wide, centred on the shared edge.
                    var perp = Vector3.Cross(Vector3.up, new Vector3(d.x,0,d.y));
                    // Raised 0.012 m above the floor so the strip does not share the floor's
                    // plane.
                    var center = new Vector3(p.x+0.5f,0.012f,p.y+0.5f) + new Vector3(d.x,0,d.y)*0.5f;
                    AddQuad("__line", center-perp*0.5f-new Vector3(d.x,0,d.y)*0.07f,
                            center+perp*0.5f-new Vector3(d.x,0,d.y)*0.07f,
                            center+perp*0.5f+new Vector3(d.x,0,d.y)*0.07f,
                            center-perp*0.5f+new Vector3(d.x,0,d.y)*0.07f);
                }
        }

        // 32-bit indices allow more than 65,535 vertices. Floor and ceiling alone add 8 vertices
        // per cell, so about 8,200 cells would overflow 16-bit indices.
        var mesh = new Mesh { indexFormat = IndexFormat.UInt32 };
        var vv = new List<Vector3>(); var uvv = new List<Vector2>();
        // This name order sets both the submesh order and the material order below, so submesh i
        // always gets material i.
        var texNames = new List<string>(subs.Keys);
        var tris = new List<List<int>>();
        foreach (var tex in texNames) {
            var s = subs[tex];
            // Vertices are appended texture by texture, and each Sub's local indices are offset by
            // the count already placed.
            int baseV = vv.Count; vv.AddRange(s.v); uvv.AddRange(s.uv);
            var tl = new List<int>();
            foreach (var t in s.t) tl.Add(t + baseV);
            tris.Add(tl);
        }
        // The submesh count is set after the vertices, and each triangle list is then assigned to
        // its submesh index.
        mesh.SetVertices(vv); mesh.SetUVs(0, uvv);
        mesh.subMeshCount = texNames.Count;
        for (int i=0;i<texNames.Count;i++) mesh.SetTriangles(tris[i], i);
        mesh.RecalculateBounds(); mesh.RecalculateNormals();

        var geo = new GameObject("Geometry"); geo.transform.SetParent(transform, false);
        geo.AddComponent<MeshFilter>().sharedMesh = mesh;
        var mr = geo.AddComponent<MeshRenderer>();
        var mats = new Material[texNames.Count];
        // "__line" uses the white line material. Every other name loads from Tex/ with palette
        // mapping on and brightness 1.
        for (int i=0;i<texNames.Count;i++) mats[i] = texNames[i]=="__line" ? LineMat() : Mat("Tex/"+texNames[i], true);
        mr.sharedMaterials = mats;
        // Shadows are off for the level mesh, as they are for sprites.
        mr.shadowCastingMode = ShadowCastingMode.Off;
        // The collider reuses the render mesh, so ceilings and floor strips are part of the
        // collision surface too.
        geo.AddComponent<MeshCollider>().sharedMesh = mesh;
    }

    // спрайт-квад в масштабе текстуры; billboard — поворачивается к камере, иначе — по нормали стены
    public GameObject Sprite(string path, Vector3 pos, bool pal, bool billboard,
                             Vector3 wallNormal = default, float bright = 1f, Transform parent = null, float zOff = 0f) {
        // Builds a root object at pos with one child "q" holding the quad. Code elsewhere finds
        // the quad as child 0 of the returned object.
        var tex = Tex(path);
        // With no parent, the sprite hangs under the Level, so destroying the level removes it.
        var go = new GameObject(path); go.transform.SetParent(parent != null ? parent : transform, false);
        // дочерний квад, низ у основания; zOff — локальный сдвиг по z
        var qGo = new GameObject("q"); qGo.transform.SetParent(go.transform, false);
        // The quad is scaled to the texture's size in metres. For example, a 64×128 px texture
        // gives 1×2 m.
        qGo.transform.localScale = new Vector3(tex.width / PxPerM, tex.height / PxPerM, 1);
        qGo.transform.localPosition = new Vector3(0f, 0f, zOff);
        qGo.AddComponent<MeshFilter>().sharedMesh = Quad();
        var mr = qGo.AddComponent<MeshRenderer>();
        // Materials come from the shared Mat cache. Changing this material changes every sprite
        // with the same path, palette flag and brightness.
        mr.sharedMaterial = Mat(path, pal, bright);
        mr.shadowCastingMode = ShadowCastingMode.Off;
        // With a parent, pos is treated as a local offset.
        if (parent == null) go.transform.position = pos; else go.transform.localPosition = pos;
        // Billboards are re-aimed every LateUpdate. Otherwise a non-zero wallNormal fixes the
        // facing once, and the default zero leaves the identity rotation.
        if (billboard) billboards.Add(go.transform);
        else if (wallNormal != Vector3.zero) go.transform.rotation = Quaternion.LookRotation(wallNormal);
        return go;
    }
    /// <summary>
    /// Includes sprites, enemies and animated effects. LateUpdate skips destroyed entries, and code
    /// that destroys a billboard removes it here first.
    /// </summary>
    public List<Transform> billboards = new List<Transform>();
    /// <summary>
    /// Dead enemies stay in this list with dead set, so readers must skip them as RespawnCheck
    /// does.
    /// </summary>
    public List<Enemy> enemies = new List<Enemy>();

    // позиция у стены комнаты (без перекрытия коридоров)
    bool WallSpot(RectInt r, out Vector3 p, out Vector3 n, int tries = 20) {
        // Picks a random side and a cell on the room's inner edge of that side, excluding the
        // corner cells of that edge.
        for (int t=0;t<tries;t++){
            // The chosen direction points outward, toward the wall.
            var d = Dirs[rng.Next(4)];
            Vector2Int c;
            // Example: for r = (0,0,8,8) and +z, c is (x,7) with x in 1..6.
            if (d.y == 1) c = new Vector2Int(R(r.xMin+1,r.xMax-2), r.yMax-1);
            else if (d.y == -1) c = new Vector2Int(R(r.xMin+1,r.xMax-2), r.yMin);
            else if (d.x == 1) c = new Vector2Int(r.xMax-1, R(r.yMin+1,r.yMax-2));
            else c = new Vector2Int(r.xMin, R(r.yMin+1,r.yMax-2));
            // Rejects the spot if the cell beyond the wall, or either diagonal beyond it, is
            // walkable. This keeps spots away from corridor mouths, including their flanking
            // cells.
            if (cells.ContainsKey(c+d) || cells.ContainsKey(c + new Vector2Int(-d.y,d.x)+d) || cells.ContainsKey(c + new Vector2Int(d.y,-d.x)+d)) continue;
            n = new Vector3(d.x,0,d.y);
            // p lies on the wall plane at the middle of the face. For c = (3,7) with +z, p is
            // (3.5, 0, 8).
            p = new Vector3(c.x+0.5f,0,c.y+0.5f) + n*0.5f;
            return true;
        }
        // Callers skip the placement when all tries fail.
        p = n = Vector3.zero; return false;
    }

    // ========================================================= наполнение
    void Populate() {
        // Gathers every non-corridor region. In home stages the start room is excluded, so it gets
        // no props, enemies or ceiling drip.
        bool h = home;
        var rooms = new List<int>();
        for (int i = 0; i < rects.Count; i++)
            if (rects[i].s != Style.Corridor && !(i == 0 && h)) rooms.Add(i);

        // The heart appears only on level 0 before it is taken and when not starting at the
        // checkpoint. Level 1's home room gets only the diploma.
        if (h) BuildSecondsRoom(rects[0].r, lvl == 0 && !hasHeart && !checkpoint);

        // объекты с текстурой у стен обычных комнат
        var props = office ? PropsOffice : (lvl==0? PropsStreets : lvl==1? PropsMetro : PropsParking);
        foreach (int ri in rooms) {
            var r = rects[ri].r;
            // Rolls 2–4 props. Each one that finds no wall spot is skipped, so a room can end up
            // with fewer.
            int n = R(2,4);
            for (int i=0;i<n;i++){
                if (!WallSpot(r, out var p, out var nrm, 20)) continue;
                // Props stand 0.7 m in from the wall and are billboards.
                Sprite("Props/"+Pick(props), p - nrm*0.7f, true, true);
            }
            // капли с потолка
            var cp = new Vector3(Rf(r.xMin+1.5f,r.xMax-1.5f), wallH-1f, Rf(r.yMin+1.5f,r.yMax-1.5f));
            // A 15% chance, never in the start room, and only if the point is over a walkable cell
            // rather than a pillar.
            if (ri>0 && rng.NextDouble() < 0.15 && Free(cp)) {
                var go = Sprite("Blood/blood_drip_ceiling_01", cp, false, true);
                // Frames _01 to _08 play in a loop at 10 fps.
                var frames=new Texture2D[8]; for (int i=0;i<8;i++) frames[i]=Tex($"Blood/blood_drip_ceiling_{i+1:00}");
                AddAnim(go, frames, 10f, true);
            }
        }

        // враги
        spawnList = office ? new[]{ "09_headset","02_suit","05_fused","08_noise" } : EnemyLists[lvl];
        // Enemies per room: 1–2 on level 0, 2–3 on level 1 and 2–4 on level 2.
        int minE = lvl==0 ? 1 : 2, maxE = lvl==0 ? 2 : lvl==1 ? 3 : 4;
        foreach (int ri in rooms) {
            // Needed for non-home stages, where the start room is in rooms.
            if (ri == 0) continue; // в стартовой комнате врагов нет
            var r = rects[ri].r;
            // на последнем этапе метро последняя комната без врагов
            if (lvl==1 && lastStage && r.Equals(lastRoomRect)) continue;
            // The rolled count is an upper bound, because SpawnInRoom skips enemies it cannot
            // place.
            SpawnInRoom(r, R(minE, maxE), null);
        }

        // --- дверь/объект уровня в последней комнате, у дальней стены ---
        var lr = lastRoom; var nd = dirEnd;
        // Takes the middle cell of that wall. Example: lr = (−4,13,9,7) facing +z gives doorCell
        // (0,19).
        Vector2Int doorCell = nd.y == 1 ? new Vector2Int(lr.x + lr.width / 2, lr.yMax - 1)
            : nd.y == -1 ? new Vector2Int(lr.x + lr.width / 2, lr.yMin)
            : nd.x == 1 ? new Vector2Int(lr.xMax - 1, lr.y + lr.height / 2)
            : new Vector2Int(lr.xMin, lr.y + lr.height / 2);
        Vector3 outward = new Vector3(nd.x, 0, nd.y);
        // Placed on the wall plane, then moved 0.02 m back into the room so the sprite sits in
        // front of the wall quad rather than in its plane.
        Vector3 doorPos = new Vector3(doorCell.x + 0.5f, 0, doorCell.y + 0.5f) + outward * 0.5f - outward*0.02f;
        // This works out to the door cell's center, pulled 0.02 m further into the room. BuildNav
        // seeds the exit distance field from this cell.
        exitPos = doorPos - outward * 0.5f;
        // Horizontal along the wall, used to set the payphone's two ads 0.9 m to either side.
        var perp2 = Vector3.Cross(Vector3.up, outward);
        exitNormal = outward;
        // Ordinary stages get a door. Last stages get the pharmacy on level 0, the payphone on
        // level 1 and the office door on level 2.
        exitKind = !lastStage ? ExitKind.Door
            : lvl==0 ? ExitKind.Pharmacy
            : lvl==1 ? ExitKind.Payphone : ExitKind.OfficeDoor;
        if (!lastStage) {
            // The door uses brightness 1.6 and faces outward.
            var dgo = Sprite("Tex/16_closed_door", doorPos, true, false, outward, 1.6f);
            exitObj = dgo;
            // Doubles the quad's texture-derived size.
            dgo.transform.GetChild(0).localScale = new Vector3(2,2,1);
            // дверь пульсирует и меньше тонет в тумане
            var m = new Material(dgo.GetComponentInChildren<MeshRenderer>().sharedMaterial);
            m.SetFloat("_Pulse", 0.9f); m.SetFloat("_FogMul", 0.3f);
            dgo.GetComponentInChildren<MeshRenderer>().sharedMaterial = m;
        }
        else if (lvl==0) {
            exitObj = Sprite("Story/pharmacy_facade", doorPos, false, false, outward);
            // The cross sits 2.1 m up and 0.01 m in front of the facade.
            pharmacyCross = Sprite("Story/pharmacy_cross_on", doorPos + Vector3.up*2.1f - outward*0.01f, false, false, outward);
        }
        else if (lvl==1) {
            // The payphone is both the exit object and the telephone interaction.
            payphoneObj = exitObj = Sprite("Story/payphone", doorPos, false, false, outward);
            MakeInteract(payphoneObj, Kind.Payphone, null);
            // The two ads sit 1.2 m up on either side of the payphone, and each opens its own
            // closeup.
            var a1 = Sprite("Story/ad_blank_a", doorPos + perp2*-0.9f + Vector3.up*1.2f, false, false, outward);
            var a2 = Sprite("Story/ad_blank_b", doorPos + perp2* 0.9f + Vector3.up*1.2f, false, false, outward);
            MakeInteract(a1, Kind.Inspect, "closeup_ad_a"); MakeInteract(a2, Kind.Inspect, "closeup_ad_b");
        } else { // офис последнего уровня
            exitObj = Sprite("Story/office_door", doorPos, false, false, outward);
        }
        // полицейский в первом коридоре; на чекпоинте игрок стартует на его месте
        if (lvl==0 && stage==0 && rects.Count>1) {
            var r1 = rects[1].r;
            // The middle of that corridor, used both for the policeman and for the checkpoint
            // start.
            copPos = new Vector3(r1.x + r1.width/2f, 0, r1.y + r1.height/2f);
            // At the checkpoint the player starts here and no policeman is created.
            if (checkpoint) { spawn = copPos + Vector3.up*0.05f; }
            else {
                cop = SpawnEnemy("01_policeman_" + "abc"[rng.Next(3)], copPos, Vector3.zero);
                // A scripted policeman in a set pose, with the variant rolled from a/b/c.
                cop.scripted = true; cop.SetPose("back_rage", 1);
            }
        }
        // пока сердце не взято — невидимая стена у выхода из дома от пола до потолка
        if (lvl==0 && stage==0 && !hasHeart) {
            // Placed on the +z edge of the start room, where the forced first corridor leaves it.
            var sr = rects[0].r;
            blocker = new GameObject("HeartBlocker");
            blocker.transform.SetParent(transform, false);
            // The collider is 4 m wide, enough to span the 3-cell corridor mouth, and as tall as
            // the walls. It stays until TakeHeart destroys it.
            blocker.transform.position = new Vector3(sr.x + sr.width/2f, wallH/2f, sr.yMax + 0.05f);
            blocker.AddComponent<BoxCollider>().size = new Vector3(4f, wallH, 0.1f);
        }
    }

    // враги комнаты; avoid — не ближе 5 м от игрока (для респавна). Возвращает число заспавненных
    int SpawnInRoom(RectInt r, int count, Vector3? avoid) {
        // Counts only the enemies actually placed. A failed placement is dropped, not retried, so
        // the result can be lower than count.
        int made = 0;
        for (int i = 0; i < count; i++) {
            // Ids look like "02_suit_b": a prefix from spawnList plus a random variant letter.
            string id = Pick(spawnList) + "_" + "abc"[rng.Next(3)];
            // Window enemies hang on a wall 0.4 m up, 0.01 m in front of it, and face the outward
            // normal. They ignore avoid.
            if (id.StartsWith("07_window")) {
                if (!WallSpot(r, out var p, out var nrm, 20)) continue;
                SpawnEnemy(id, p - nrm * 0.01f + Vector3.up * 0.4f, nrm);
                made++;
            } else {
                Vector3 pos = Vector3.zero; bool ok = false;
                // Floor enemies try up to 12 random points at least 1.5 m inside the room's edges.
                for (int t = 0; t < 12 && !ok; t++) {
                    pos = new Vector3(Rf(r.xMin + 1.5f, r.xMax - 1.5f), 0, Rf(r.yMin + 1.5f, r.yMax - 1.5f));
                    // A point must be over a walkable cell. When avoid is set, it must also be
                    // more than 5 m from that position.
                    ok = Free(pos) && (!avoid.HasValue || (pos - avoid.Value).magnitude > 5f);
                }
                if (!ok) continue;
                SpawnEnemy(id, pos, Vector3.zero);
                made++;
            }
        }
        return made;
    }

    // ========================================================= рентген-обводка
    // Материалы рентгена: видно только за геометрией (ZTest Greater) или всегда.
    static Material xrayHidden, xrayAlways;
    /// <summary>
    /// Returns one of two shared materials that use the same shader and differ only in depth test.
    /// Callers that need their own texture clone it, as BuildNav does.
    /// </summary>
    public static Material XrayMat(bool always) {
        if (xrayHidden == null) {
            var sh = Shader.Find("Svet/XRay");
            // Greater passes only where something nearer has already been drawn, so the outline
            // appears only behind geometry.
            xrayHidden = new Material(sh); xrayHidden.SetFloat("_ZT", (float)CompareFunction.Greater);
            // Always ignores depth, so the outline shows through everything.
            xrayAlways = new Material(sh); xrayAlways.SetFloat("_ZT", (float)CompareFunction.Always);
        }
        return always ? xrayAlways : xrayHidden;
    }

    // ========================================================= навигация врагов
    // смежность регионов и расстояния до выхода по сетке 1×1 м
    readonly Dictionary<int, HashSet<int>> adj = new Dictionary<int, HashSet<int>>();
    /// <summary>
    /// Steps from each cell to the exit cell through edge-adjacent walkable cells. Cells with no
    /// path are absent.
    /// </summary>
    readonly Dictionary<Vector2Int, int> exitDist = new Dictionary<Vector2Int, int>();
    /// <summary>
    /// The smallest exit distance over a region's cells, used in RespawnCheck to tell whether a
    /// region is nearer the exit.
    /// </summary>
    readonly Dictionary<int, int> rectExit = new Dictionary<int, int>();

    // смежность регионов и расстояния до выхода (вычисляются один раз)
    void BuildNav() {
        // Both cells of each region border are visited, so every adjacency is recorded in both
        // directions.
        foreach (var kv in cells)
            foreach (var d in Dirs)
                if (cells.TryGetValue(kv.Key + d, out var other) && other != kv.Value) {
                    if (!adj.TryGetValue(kv.Value, out var set)) { set = new HashSet<int>(); adj[kv.Value] = set; }
                    set.Add(other);
                }
        // дистанции до клетки перед выходом уровня
        var start = Cell(exitPos);
        if (cells.ContainsKey(start)) {
            // A breadth-first search with unit steps, so the first time a cell is reached its
            // distance is the shortest.
            var q = new Queue<Vector2Int>(); q.Enqueue(start); exitDist[start] = 0;
            while (q.Count > 0) {
                var c = q.Dequeue(); int d = exitDist[c];
                int idx = cells[c];
                // The search dequeues cells in order of increasing distance, so a region's first
                // visited cell already gives its minimum. The comparison only guards that.
                if (!rectExit.TryGetValue(idx, out int best) || d < best) rectExit[idx] = d;
                foreach (var n in Dirs) {
                    var nb = c + n;
                    if (cells.ContainsKey(nb) && !exitDist.ContainsKey(nb)) { exitDist[nb] = d + 1; q.Enqueue(nb); }
                }
            }
        }
        // рентген-копия выхода, видна всегда, по умолчанию скрыта; коллайдера нет
        if (exitObj != null) {
            // The copy is parented under the exit's quad child, so it takes on the quad's position
            // and texture-sized scale.
            var mr = exitObj.GetComponentInChildren<MeshRenderer>();
            var gx = new GameObject("xray"); gx.transform.SetParent(mr.transform, false);
            gx.AddComponent<MeshFilter>().sharedMesh = Quad();
            exitXray = gx.AddComponent<MeshRenderer>();
            // It gets its own material cloned from the always-visible x-ray material, carrying the
            // exit's texture so the outline matches its shape.
            var mat = new Material(XrayMat(true)); mat.mainTexture = mr.sharedMaterial.mainTexture;
            // It starts hidden. SetExitXray toggles it.
            exitXray.sharedMaterial = mat; exitXray.enabled = false;
        }
    }

    MeshRenderer exitXray;
    /// <summary>
    /// The renderer is touched only when the state actually changes, and calls before BuildNav are
    /// ignored.
    /// </summary>
    public void SetExitXray(bool on) { if (exitXray != null && exitXray.enabled != on) exitXray.enabled = on; }

    /// <summary>
    /// Returns −1 for points over solid cells, pillars or outside the grid.
    /// </summary>
    public int RectAt(Vector3 p) => cells.TryGetValue(Cell(p), out var r) ? r : -1;
    /// <summary>
    /// Breadth-first over region adjacency: hops 0 gives just the region, and each hop adds direct
    /// neighbours. For room → corridor → room, Near(room, 2) holds all three.
    /// </summary>
    public HashSet<int> Near(int rect, int hops) {
        var res = new HashSet<int>();
        // An off-grid index (−1) gives an empty set.
        if (rect < 0) return res;
        res.Add(rect);
        var frontier = new List<int> { rect };
        for (int i = 0; i < hops; i++) {
            var next = new List<int>();
            foreach (var rr in frontier)
                if (adj.TryGetValue(rr, out var set))
                    foreach (var other in set)
                        if (res.Add(other)) next.Add(other);
            // Only regions new in this hop are expanded next, so each region is visited once.
            frontier = next;
        }
        return res;
    }

    // напрямую к выходу, если он рядом; иначе — по полю расстояний
    public Vector3 ExitDir(Vector3 from) {
        // Falls back to a straight line when the start is off the distance field or within one
        // step of the exit cell.
        var c = Cell(from);
        var straight = exitPos - from; straight.y = 0;
        if (!exitDist.TryGetValue(c, out int d) || d <= 1) return straight.normalized;
        var cur = c;
        // Walks down the distance field for up to 4 cells, always to a strictly lower neighbour.
        // Among equal values the first in Dirs order wins. From a cell at distance 7 this usually
        // stops at distance 3.
        for (int k = 0; k < 4; k++) { // спуск по градиенту на несколько клеток
            var best = cur; int bd = exitDist[cur];
            foreach (var n in Dirs) {
                var nb = cur + n;
                if (exitDist.TryGetValue(nb, out int v) && v < bd) { bd = v; best = nb; }
            }
            // Stops early at a cell with no lower neighbour.
            if (best == cur) break; cur = best;
        }
        // Aims at the center of the cell reached, flattened to the ground plane.
        var g = new Vector3(cur.x + 0.5f, 0, cur.y + 0.5f) - from; g.y = 0;
        // If the start is within 0.1 m of that center, the straight line is used instead.
        return g.sqrMagnitude > 0.01f ? g.normalized : straight.normalized;
    }

    // респавн: если в комнате игрока и в регионах на 2 шага вокруг живых врагов нет —
    // двое врагов в комнате ближе к выходу, чем игрок
    public bool RespawnCheck(Vector3 playerPos) {
        // The player's region. Off-grid positions never trigger a respawn.
        int pr = RectAt(playerPos);
        if (pr < 0) return false;
        // Any living enemy within two region hops of the player cancels the respawn.
        var near = Near(pr, 2);
        int alive = 0;
        // The loop returns on the first nearby enemy, so alive is a complete count only when none
        // is near.
        foreach (var e in enemies) {
            if (e == null || e.dead) continue;
            alive++;
            if (near.Contains(RectAt(e.transform.position))) return false;
        }
        // No respawn with 40 or more living enemies, or when the player's cell has no exit
        // distance.
        if (alive >= 40 || !exitDist.TryGetValue(Cell(playerPos), out int dp)) return false;
        // соседняя комната важнее; среди равных — дальше от выхода
        int best = -1, bestExit = -1; bool bestNear = false;
        // Starting at 1 skips the start room.
        for (int i = 1; i < rects.Count; i++) {
            if (rects[i].s == Style.Corridor || i == pr) continue;
            // The metro's last room is excluded on its final stage, matching Populate.
            if (lvl == 1 && lastStage && rects[i].r.Equals(lastRoomRect)) continue;
            // Only regions strictly closer to the exit than the player qualify, meaning rooms
            // ahead of the player.
            if (!rectExit.TryGetValue(i, out int ex) || ex >= dp) continue;
            bool n = near.Contains(i);
            // A region inside the two-hop set beats one outside it. Among regions with the same
            // status, the larger exit distance wins, which is the qualifying room nearest the
            // player's own progress.
            if (best < 0 || (n && !bestNear) || (n == bestNear && ex > bestExit)) { best = i; bestExit = ex; bestNear = n; }
        }
        if (best < 0) return false;
        // Spawns up to two enemies at least 5 m from the player, and reports success if at least
        // one was placed.
        return SpawnInRoom(rects[best].r, 2, playerPos) > 0;
    }

    // ========================================================= история и типизированные объекты
    // пикап: сердце на столе
    public GameObject heartOnTable;
    /// <summary>
    /// Sets up the home room: a table near its −x wall, a diploma on the +x wall, and optionally a
    /// heart pickup with a fire effect above it.
    /// </summary>
    void BuildSecondsRoom(RectInt r, bool withHeart) {
        // стол у стены дома
        var tablePos = new Vector3(r.xMin+0.9f, 0, r.y + r.height/2f);
        Sprite("Story/table", tablePos, false, true);
        // Without the heart, only the diploma is added.
        if (!withHeart) {
            // без сердца — только рамка диплома
            var df = Sprite("Story/diploma_frame", new Vector3(r.xMax - 0.02f, 1.3f, r.y + r.height/2f), false, false,
                            new Vector3(1,0,0));
            MakeInteract(df, Kind.Inspect, "closeup_diploma");
            return;
        }
        // сердце на столе с небольшим пиксельным огнём над ним
        float along = 0.734375f;
        // An empty billboard root holds the heart sprite and both fire quads, so they turn toward
        // the camera together.
        var host = new GameObject("HeartOnTable");
        host.transform.SetParent(transform, false);
        // The heart root is 0.734375 − 0.21875 = 0.515625 m above the table's base.
        host.transform.position = tablePos + Vector3.up*(along - 0.21875f) - Vector3.right*0f;
        billboards.Add(host.transform);
        // The heart is child 0 of the root because it is created before the fire quads.
        Sprite("FX/heart_table", Vector3.zero, false, false, default, 1f, host.transform);
        var pal = FireSim.LoadPalette();
        tableFire = new FireSim(-16f, 0f, 96, 128, pal) { scale = 0.55f, amount = 0.6f,
                                                          frontShare = 0.35f };
        var heartTex = Tex("FX/heart_table");
        // Reads the heart texture's pixels to give the fire an outline and an aorta point in pixel
        // coordinates.
        var hp = heartTex.GetPixels32();
        tableFire.aorta = new Vector2(32f, 0f);
        // Samples every second pixel in both axes. GetPixels32 rows run bottom to top, so y grows
        // upward.
        for (int y = 0; y < heartTex.height; y += 2)
            for (int x = 0; x < heartTex.width; x += 2) {
                // Pixels with alpha below 128 count as transparent and are skipped.
                if (hp[y * heartTex.width + x].a < 128) continue;
                // An opaque sample is on the boundary if it is within 2 px of the texture edge or
                // if a sample 2 px away in any of the four directions is transparent. The edge
                // tests come first, so neighbour reads never leave the array.
                bool onBoundary = x < 2 || y < 2 || x >= heartTex.width - 2 || y >= heartTex.height - 2
                                 || hp[y * heartTex.width + x - 2].a < 128 || hp[y * heartTex.width + x + 2].a < 128
                                 || hp[(y - 2) * heartTex.width + x].a < 128 || hp[(y + 2) * heartTex.width + x].a < 128;
                // Boundary samples with y above 20 become outline points, shifted by +1 to the
                // middle of their 2×2 block.
                if (onBoundary && y > 20)
                    tableFire.outline.Add(new Vector2(x + 1, y + 1));
                // Replaced when y exceeds the stored y, which is the previous sample's row + 1.
                // Only the first opaque sample of each higher row qualifies, so the scan ends on
                // the leftmost opaque sample of the topmost opaque row.
                if (y > tableFire.aorta.y)
                    tableFire.aorta = new Vector2(x + 1, y + 1);
            }
        // The fire's back texture goes 0.003 m behind the heart and its front texture 0.003 m in
        // front, in the root's local z.
        AddFireQuad(host.transform, tableFire.back, 0.003f);
        AddFireQuad(host.transform, tableFire.front, -0.003f);
        // Kept so TakeHeart can remove the whole pickup, fire included.
        heartOnTable = host;
        // The collider sits on the heart sprite's root, not its quad. Its 1×1×0.5 m size is
        // therefore not scaled by the texture, unlike colliders from MakeInteract.
        var hgo = host.transform.GetChild(0).gameObject;
        // The trigger box is centred 0.5 m up, covering 0 to 1 m above the heart root.
        var bc = hgo.AddComponent<BoxCollider>(); bc.center = new Vector3(0,0.5f,0); bc.size = new Vector3(1,1,0.5f); bc.isTrigger = true;
        var ip = hgo.AddComponent<Interact>(); ip.kind = Kind.Pickup; ip.level = this;
        // рамка диплома на стене — осматривается
        var frd = new Vector3(1,0,0);
        // The diploma hangs 0.02 m off the +x wall at 1.3 m and faces +x, the same as in the
        // heartless branch.
        var fg = Sprite("Story/diploma_frame", new Vector3(r.xMax - 0.02f, 1.3f, r.y + r.height/2f), false, false, frd);
        MakeInteract(fg, Kind.Inspect, "closeup_diploma");
    }

    // квад огня: текстура симуляции без палитры
    void AddFireQuad(Transform parent, Texture2D tex, float z) {
        // A 1.5×2 m quad in the parent's local space, shifted only in z.
        var fg = new GameObject("fire"); fg.transform.SetParent(parent, false);
        fg.transform.localScale = new Vector3(1.5f, 2f, 1); fg.transform.localPosition = new Vector3(0, 0, z);
        fg.AddComponent<MeshFilter>().sharedMesh = Quad();
        var fmr = fg.AddComponent<MeshRenderer>();
        // Each call makes a new, uncached material with palette mapping off, so the simulation's
        // colours show as they are.
        var m = new Material(Shader.Find("Svet/World"));
        m.mainTexture = tex; m.SetFloat("_UsePal", 0f); m.SetFloat("_Bright", 1f);
        fmr.sharedMaterial = m;
    }

    /// <summary>
    /// Marks the heart as held, opens the home exit and removes the pickup. On a repeat call both
    /// references are already null, so only the flag is set again.
    /// </summary>
    public void TakeHeart() {
        hasHeart = true;
        // Destroying the blocker lets the player leave the home room.
        if (blocker != null) { Destroy(blocker); blocker = null; }
        if (heartOnTable != null) {
            // Removed from billboards before Destroy, so the list does not keep the root.
            billboards.Remove(heartOnTable.transform);
            Destroy(heartOnTable);
            heartOnTable = null;
            // Clearing tableFire stops LateUpdate from stepping and drawing the fire.
            tableFire = null;
        }
    }

    // враг из слоёв-спрайтов в порядке отрисовки (order); wallN — враг на стене
    public Enemy SpawnEnemy(string id, Vector3 pos, Vector3 wallN) {
        // The enemy root sits under the Level at pos and gets one sprite child per layer.
        var go = new GameObject("Enemy_" + id);
        go.transform.SetParent(transform, false);
        go.transform.position = pos;
        // Resources/Enemies/<id>/order holds the JSON layer list.
        var orderAsset = Resources.Load<TextAsset>("Enemies/" + id + "/order");
        // Layer names are listed back to front. Without the asset, a single walk_1 layer is used
        // and its name is passed to AddLayer as an empty string.
        string[] layers = orderAsset != null ? JsonUtility.FromJson<Order>(orderAsset.text).draw_order_back_to_front : new[] { "walk_1" };
        var en = go.AddComponent<Enemy>();
        en.id = id; en.level = this;
        float height = 0f;
        // Each layer is a full sprite under the enemy root, stacked in draw order.
        for (int i = 0; i < layers.Length; i++) {
            string path = "Enemies/" + id + "/" + layers[i];
            // Layer i sits 0.002·i m further along local −z, so later layers are nearer the camera
            // once billboarded. LateUpdate points +z away from the camera.
            var lgo = Sprite(path, Vector3.zero, false, false, default, 1f, go.transform, -0.002f * i);
            var tex = Tex(path);
            // The height comes from the last layer whose texture loaded and is measured in metres
            // via PxPerM.
            if (tex != null) height = tex.height / PxPerM;
            en.AddLayer(lgo.GetComponentInChildren<MeshRenderer>(), orderAsset != null ? layers[i] : "", tex);
        }
        // A wall enemy gets a fixed facing and is not billboarded.
        if (wallN != Vector3.zero) {
            go.transform.rotation = Quaternion.LookRotation(wallN);
            en.hasWall = true; en.wallN = wallN;
        } else billboards.Add(go.transform);
        // basePos is the spawn point. KillEnemy puts the blood pool there.
        en.height = height; en.basePos = pos;
        // A 0.8×0.4 m trigger box as tall as the sprite, with its base at the enemy's feet.
        var bc = go.AddComponent<BoxCollider>();
        bc.isTrigger = true;
        bc.center = new Vector3(0, height / 2f, 0);
        bc.size = new Vector3(0.8f, height, 0.4f);
        // Init runs after the layers, height and wall data are set.
        en.Init();
        // Registered so RespawnCheck can count it.
        enemies.Add(en);
        return en;
    }

    /// <summary>
    /// JsonUtility needs [Serializable] and a field named exactly like the JSON key
    /// draw_order_back_to_front.
    /// </summary>
    [Serializable]
    class Order { public string[] draw_order_back_to_front; }

    /// <summary>
    /// Exists only on level 0, stage 0 before the heart is taken. TakeHeart destroys it and sets it
    /// to null.
    /// </summary>
    public GameObject blocker;
    // огонь над сердцем на столе
    FireSim tableFire;
    /// <summary>
    /// The exit sprite placed by Populate. BuildNav attaches the x-ray copy to it.
    /// </summary>
    public GameObject exitObj;
    public GameObject pharmacyCross;   // крест аптеки (L1)
    public GameObject payphoneObj;     // телефон L2
    public enum ExitKind { Door, Pharmacy, Payphone, OfficeDoor }
    /// <summary>
    /// Set in Populate from lastStage and lvl.
    /// </summary>
    public ExitKind exitKind;
    /// <summary>
    /// Region style. It chooses floor, ceiling and wall textures and decides which regions count as
    /// rooms.
    /// </summary>
    public enum Style { Room, Corridor, SecondsRoom, Office }

    /// <summary>
    /// Billboards turn only around the vertical axis, with forward pointing from the camera toward
    /// the object. The rotation is skipped when the camera is within 1 cm horizontally, where the
    /// direction would be undefined.
    /// </summary>
    void LateUpdate() {
        // Nothing rotates when there is no camera, but animations and the fire still run.
        var cam = PixelView.I != null ? PixelView.I.worldCam.transform : null;
        if (cam != null) foreach (var bb in billboards)
            if (bb != null) { var dr = bb.position - cam.position; dr.y = 0; if (dr.sqrMagnitude>1e-4f) bb.rotation = Quaternion.LookRotation(dr); }
        // анимации
        float dt = Time.deltaTime;
        // Iterates backward so that RemoveAt does not skip the next entry.
        for (int i = anims.Count - 1; i >= 0; i--) {
            // Animations whose renderer was destroyed are dropped.
            var a = anims[i]; if (a.mr == null) { anims.RemoveAt(i); continue; }
            // The frame index is floor(elapsed × fps). At 10 fps with 8 frames, frame 7 shows
            // until 0.8 s.
            a.t += dt; int fi = (int)(a.t * a.fps);
            // At the end, a looping animation restarts at frame 0 and drops the leftover fraction.
            // A hold animation stays on its last frame and stays in the list. Any other animation
            // destroys its object and leaves billboards.
            if (fi >= a.f.Length) { if (a.loop) { a.t = 0; fi = 0; } else if (a.hold) fi = a.f.Length - 1; else { billboards.Remove(a.go.transform); Destroy(a.go); anims.RemoveAt(i); continue; } }
            // Frames are swapped through a per-animation property block, so the shared cached
            // material is never changed.
            a.mpb.SetTexture("_MainTex", a.f[fi]); a.mr.SetPropertyBlock(a.mpb);
        }
        // огонь над сердцем
        if (tableFire != null) { tableFire.Step(dt); tableFire.Draw(); }
    }

    /// <summary>
    /// Null when starting at the checkpoint or on any stage other than level 0, stage 0.
    /// </summary>
    public Enemy cop;
    public Vector3 copPos;
    /// <summary>
    /// Equal to lastRoom. The metro checks compare regions against it by value.
    /// </summary>
    public RectInt lastRoomRect;
    /// <summary>
    /// home and hasHeart are set by Build. TakeHeart later sets hasHeart.
    /// </summary>
    public bool home, hasHeart;
    public bool checkpoint, lastStage, office;
    /// <summary>
    /// Zero-based level and stage indices, which index Palettes, StageCounts and EnemyLists.
    /// </summary>
    public int lvl, stage;
    public Vector3 spawn; public float spawnYaw;
    public Vector3 exitPos;    // точка перед выходом
    public Vector3 exitNormal; // нормаль выхода наружу
    /// <summary>
    /// Time of the last rebuild of flow.
    /// </summary>
    float flowT;

    // поле расстояний до цели по клеткам
    readonly Dictionary<Vector2Int, int> flow = new Dictionary<Vector2Int, int>();
    /// <summary>
    /// int.MinValue matches no real cell, so the first RebuildFlow always runs.
    /// </summary>
    Vector2Int flowFrom = new Vector2Int(int.MinValue, 0);

    /// <summary>
    /// Floors both axes: (−0.2, y, 3.7) maps to cell (−1, 3).
    /// </summary>
    static Vector2Int Cell(Vector3 p) => new Vector2Int(Mathf.FloorToInt(p.x), Mathf.FloorToInt(p.z));

    /// <summary>
    /// Rebuilds the single shared distance field toward a target cell. Callers with different
    /// targets overwrite each other's field.
    /// </summary>
    void RebuildFlow(Vector3 target) {
        var start = Cell(target);
        // Skips the rebuild if the target stays in the same cell and less than 0.25 s has passed.
        if (start == flowFrom && Time.time - flowT < 0.25f) return;
        // flowFrom and flowT are set before the walkability check, so an off-grid target also
        // waits out the 0.25 s with an empty field.
        flowFrom = start; flowT = Time.time;
        flow.Clear();
        // An off-grid target leaves flow empty, and FlowDir then steers in a straight line.
        if (!cells.ContainsKey(start)) return;
        // The same breadth-first search as the exit field, seeded at the target cell.
        var q = new Queue<Vector2Int>(); q.Enqueue(start); flow[start] = 0;
        while (q.Count > 0) {
            var c = q.Dequeue(); int d = flow[c];
            foreach (var n in Dirs) {
                var nb = c + n;
                if (cells.ContainsKey(nb) && !flow.ContainsKey(nb)) { flow[nb] = d + 1; q.Enqueue(nb); }
            }
        }
    }

    // к цели по полю расстояний, а не прямой линией
    public Vector3 FlowDir(Vector3 from, Vector3 target) {
        // Rebuilds or reuses the shared field before reading it.
        RebuildFlow(target);
        var c = Cell(from);
        // A start off the field steers in a straight line to the target.
        if (!flow.TryGetValue(c, out int d)) { var s = target - from; s.y = 0; return s.normalized; }
        // Looks one step ahead, unlike ExitDir's four. Among equal neighbours the first in Dirs
        // order wins.
        var best = c; int bd = d;
        foreach (var n in Dirs) {
            var nb = c + n;
            if (flow.TryGetValue(nb, out int v) && v < bd) { bd = v; best = nb; }
        }
        // With no lower neighbour, which happens in the target's own cell, it heads straight for
        // the target.
        if (best == c) { var s = target - from; s.y = 0; return s.normalized; }
        // Aims at the center of the chosen neighbour cell, flattened to the ground.
        var g = new Vector3(best.x + 0.5f, 0, best.y + 0.5f) - from; g.y = 0;
        return g.normalized;
    }

    // стоит ли враг полностью внутри проходимой геометрии
    public bool Walkable(Vector3 p) {
        // Checks the four corners of a 0.6×0.6 m square. For p = (2.8,0,5.5), the corner (3.1,5.8)
        // must lie in walkable cell (3,5).
        return cells.ContainsKey(Cell(p + new Vector3(0.3f, 0, 0.3f)))
            && cells.ContainsKey(Cell(p + new Vector3(-0.3f, 0, 0.3f)))
            && cells.ContainsKey(Cell(p + new Vector3(0.3f, 0, -0.3f)))
            && cells.ContainsKey(Cell(p + new Vector3(-0.3f, 0, -0.3f)));
    }

    /// <summary>
    /// Returns a walkable cell center at least minDist from awayFrom, or awayFrom itself after 40
    /// failed samples.
    /// </summary>
    public Vector3 RandomFreeSpot(Vector3 awayFrom, float minDist) {
        // The key list is copied on every call, so the cost grows with the number of cells.
        var list = new List<Vector2Int>(cells.Keys);
        for (int t = 0; t < 40; t++) {
            var c = list[rng.Next(list.Count)];
            var p = new Vector3(c.x + 0.5f, 0, c.y + 0.5f);
            // Only the centers of walkable cells are tried, each passing the same 0.6 m footprint
            // test as Walkable.
            if ((p - awayFrom).magnitude >= minDist && Walkable(p)) return p;
        }
        return awayFrom;
    }

    /// <summary>
    /// Both edges count as inside, so a point exactly on xMax or yMax is inside the rectangle.
    /// </summary>
    public bool InRect(RectInt r, Vector3 p) => p.x >= r.xMin && p.x <= r.xMax && p.z >= r.yMin && p.z <= r.yMax;

    // ========================================================= покадровые анимации
    void AddAnim(GameObject go, Texture2D[] frames, float fps, bool loop, bool hold = false) {
        // Frames are applied to the first MeshRenderer under go, which for Sprite objects is the
        // quad child.
        var mr = go.GetComponentInChildren<MeshRenderer>(); // квад внутри корня
        // Each animation gets its own property block, and go is kept so it can be destroyed when a
        // one-shot animation ends.
        anims.Add(new Anim { mr = mr, f = frames, fps = fps, loop = loop, hold = hold, mpb = new MaterialPropertyBlock(), go = go });
    }
    /// <summary>
    /// Loads prefix_01, prefix_02 and so on, up to max, stopping at the first missing frame. It
    /// bypasses texCache and returns an empty array when _01 is missing.
    /// </summary>
    static Texture2D[] Seq(string prefix, int max = 40) {
        var l = new List<Texture2D>();
        for (int i = 1; i <= max; i++) {
            var t = Resources.Load<Texture2D>($"{prefix}_{i:00}");
            if (t == null) break;
            l.Add(t);
        }
        return l.ToArray();
    }

    // смерть врага: голос, кровь, дым, лужа
    public void KillEnemy(Enemy e, bool head = false) {
        // The dead flag makes repeat calls return at once.
        if (e == null || e.dead) return;
        e.dead = true;
        // The death voice plays at 60% of the enemy's height.
        Sfx.EnemyVoice(e.kind, 2, e.transform.position + Vector3.up * e.height * 0.6f);
        if (head) {
            // попадание в голову — дополнительный всплеск крови у головы
            var hp = e.transform.position + Vector3.up * (e.height * 0.87f);
            var hgo = Sprite("Blood/blood_burst_01", hp - Vector3.up * 0.4f, false, true);
            hgo.transform.GetChild(0).localScale *= 0.55f;
            AddAnim(hgo, Seq("Blood/blood_burst", 40), 24f, false);
        }
        // A fused enemy splits into 2–3 small runners before its body is hidden.
        if (e.kind == EKind.Fused) // распадается на 2–3 мелких
            for (int i = R(2, 3), n = 0; n < i; n++) {
                // Runners are scattered up to 0.6 m on each axis. Any offset that fails the
                // Walkable footprint test falls back to the corpse's position.
                var p = e.transform.position + new Vector3(Rf(-0.6f, 0.6f), 0, Rf(-0.6f, 0.6f));
                if (!Walkable(p)) p = e.transform.position;
                // A runner keeps the parent's variant letter: "05_fused_b" yields
                // "06_small_runner_b". Runners start with aggro set.
                SpawnEnemy($"06_small_runner_{e.id.Substring(e.id.Length-1)}", p, Vector3.zero).aggro = true;
            }
        // фигуру прячем; кровь, дым и лужа на её месте
        billboards.Remove(e.transform); e.gameObject.SetActive(false);
        // Effects are anchored at the enemy's mid-height.
        var center = e.transform.position + Vector3.up * (e.height / 2f);
        var burst = Seq("Blood/blood_burst", 40);
        // A one-shot burst at 20 fps, which destroys itself when done.
        var go1 = Sprite("Blood/blood_burst_01", center - Vector3.up * 0.75f, false, true);
        AddAnim(go1, burst, 20f, false);
        // A one-shot smoke animation at 12 fps, which also destroys itself.
        var smoke = Seq("Blood/death_smoke", 40);
        var go2 = Sprite("Blood/death_smoke_01", center - Vector3.up * 0.03125f, false, true);
        AddAnim(go2, smoke, 12f, false);
        // The pool is a static sprite at the spawn point, chosen between two variants and not
        // animated.
        var go3 = Sprite(rng.Next(2) == 0 ? "Blood/blood_pool_a" : "Blood/blood_pool_b",
            new Vector3(e.basePos.x, 0.01f, e.basePos.z), false, false);
        // Euler(90, yaw) lays the quad flat with a random spin.
        go3.transform.rotation = Quaternion.Euler(90, Rf(0, 360), 0); go3.transform.position += go3.transform.up * -0.25f; // низ квада ≈ на полу
    }
    /// <summary>
    /// A burst at 0.35 scale, 0.25 m below p, at 30 fps, removed after its last frame.
    /// </summary>
    public void SmallBlood(Vector3 p) {
        var hgo = Sprite("Blood/blood_burst_01", p - Vector3.up * 0.25f, false, true);
        // Shrinking the quad child leaves the root's position unchanged, so the burst still grows
        // upward from that point.
        hgo.transform.GetChild(0).localScale *= 0.35f;
        var bf = Seq("Blood/blood_burst", 40);
        AddAnim(hgo, bf, 30f, false);
    }
    /// <summary>
    /// Places an animated splat on a wall, based at p.
    /// </summary>
    public void WallSplat(Vector3 p, Vector3 normal) {
        // One of three variants is picked, and its frame sequence is loaded by prefix.
        var pref = "Blood/blood_splat_wall_" + "abc"[rng.Next(3)];
        var frames = Seq(pref, 40);
        // The sprite base is 0.5 m below p and 0.015 m out from the wall along normal, facing
        // −normal.
        var go = Sprite(pref + "_01", p - Vector3.up * 0.5f + normal * 0.015f, false, false, -normal);
        // The hold flag keeps the splat on its last frame instead of removing it.
        AddAnim(go, frames, 20f, false, true);
    }

    /// <summary>
    /// t is the elapsed time since the last start. loop and hold choose what LateUpdate does after
    /// the last frame.
    /// </summary>
    class Anim { public MeshRenderer mr; public Texture2D[] f; public float fps, t; public bool loop, hold; public MaterialPropertyBlock mpb; public GameObject go; }
    /// <summary>
    /// Updated and pruned only in LateUpdate.
    /// </summary>
    readonly List<Anim> anims = new List<Anim>();
}
