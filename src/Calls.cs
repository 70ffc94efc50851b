/*
 * Holds the three scripted phone calls and builds the 3D operator room they are played in.
 * CallData.Get returns a fresh list of nodes per call: spoken lines, three-way choices with a
 * reply to each option, and data-less event markers. CallScene.Build assembles the room once, with
 * a merged wall mesh, billboard props, world-space text and a simulated wall fire, and leaves it
 * inactive. Enter shows it and resets camera, door and ending sprites. While it is shown,
 * TickCamera places the shared world camera and advances the fire, and Ring, SetMonitor, OpenDoor
 * and EndingSprite change single props.
 */
using System.Collections.Generic;
using UnityEngine;

public static class CallData {
    /// <summary>
    /// Only Line and Choice nodes carry text; Glitch, Cut and Hangup are made by F and carry
    /// nothing but their type.
    /// </summary>
    public enum T { Line, Choice, Glitch, Cut, Hangup }
    public class Node {
        public T type;
        public bool alice;       // speaker, for Line
        public string text;
        public string[] opt, resp; // Choice: Alice's options and John's replies
    }

    public const string Rage =
        "Значит, и вы такая же, как они... Ладно, Алиса. Я найду, где ты сидишь. Я приду за тобой.";
    public const int Call3PayphoneLines = 2;
    /// <summary>
    /// A builds a Line with alice set and B one with alice cleared, so the speaker is fixed by
    /// which helper a script entry uses.
    /// </summary>
    private static Node A(string s) { return new Node { type = T.Line, alice = true, text = s }; }
    private static Node B(string s) { return new Node { type = T.Line, alice = false, text = s }; }
    /// <summary>
    /// Arguments alternate option and reply, but they are stored as two parallel arrays in the
    /// order good, neutral, bad, so resp[k] is always the reply to opt[k].
    /// </summary>
    private static Node C(string g, string gr, string n, string nr, string b, string br) {
        return new Node { type = T.Choice, opt = new[] { g, n, b }, resp = new[] { gr, nr, br } };
    }
    private static Node F(T t) { return new Node { type = t }; }

    /// <summary>
    /// Builds a new list on each call, so callers may change it freely. Index 0 and 1 select the
    /// first two calls, and every other value, including negatives, falls through to the third
    /// call.
    /// </summary>
    public static List<Node> Get(int i) {
        if (i == 0) return new List<Node>
        { // 0: first call
            A("Телефон доверия, здравствуйте. Меня зовут Алиса, я вас слушаю."),
            B("Алло, да... Я, если честно, не очень понимаю, зачем звоню. Ваш номер в больнице висел на стенде возле поста, я его каждый день видел, вот и запомнил."),
            B("Меня сегодня выписали, справку дали, что я здоров. Там прямо так и написано: «излечился». А я сижу дома и уже третий час не могу уснуть."),
            C("Сегодня ваша первая ночь дома после больницы. Мне кажется, вам сейчас неспокойно.",
              "Неспокойно, да. Там всё время кто-то ходил, кашлял за стенкой, а тут такая тишина, что слышно, как холодильник гудит.",
              "Понимаю. Расскажите подробнее.",
              "Да особо нечего рассказывать. Выписали, приехал домой, сижу.",
              "Вам просто нужно выспаться, утром станет легче.",
              "Я ложился. Лежу, смотрю в потолок, потом опять встаю."),
            B("Я к окну подошёл, а там внизу люди ходят. Ночью, понимаете? И они не такие, какими должны быть. Не знаю, как объяснить... Я вижу, какие они на самом деле."),
            B("Мне в больнице говорили, что это прошло."),
            C("Я вас слышу. А что вы чувствуете, когда на них смотрите?",
              "Страшно мне. Стою за шторой и думаю только о том, чтобы они не подняли голову.",
              "Хорошо. Продолжайте.",
              "А что продолжать... Ходят и ходят.",
              "Это галлюцинации. Вам нужно срочно к врачу.",
              "Вот и в больнице так же говорили, слово в слово."),
            B("Я шторы задёрнул и сел на пол возле стола, так их хотя бы не видно."),
            C("Как вы себя чувствуете прямо сейчас?",
              "Одиноко, наверное. Дома никого, и никто даже не знает, что я вернулся. Кроме вас вот.",
              "Есть что-то ещё, что вы хотели бы обсудить?",
              "Не знаю. Наверное, нет.",
              "Бывает и хуже. Главное, что вы дома.",
              "Ну да, бывает, наверное. Только легче от этого не становится."),
            B("Мне ещё в справке написали про таблетки, регулярный приём и всё такое."),
            C("Вам назначили лекарство. Оно у вас есть дома?",
              "Рецепт есть, а таблеток нет, я не успел купить. Тут через два квартала дежурная аптека, она ночью работает. Схожу, пожалуй, сам.",
              "Следуйте рекомендациям врача.",
              "Так их ещё купить надо. Аптека тут недалеко, дежурная... Ладно, схожу.",
              "Сходите за ними прямо сейчас, и всё будет хорошо.",
              "Вы так уверенно говорите. Ладно, раз всё будет хорошо, схожу."),
            B("А можно я потом ещё позвоню?"),
            A("Линия работает круглосуточно, звоните, когда захотите."),
            B("Алиса, да? Я запомню.")};
        if (i == 1) return new List<Node>
        { // 1: second call, ends cut off
            A("Телефон доверия, здравствуйте. Меня зовут Алиса, я вас слушаю."),
            B("Алиса? Это я, помните, которого выписали. Я сразу узнал ваш голос. Честно говоря, я и звонил в надежде, что попаду именно на вас."),
            C("Здравствуйте. Расскажите, как вы сейчас.",
              "Таблетки я купил, как вы и сказали. Дошёл до аптеки и купил.",
              "Да, это телефон доверия. Слушаю вас.",
              "Ну это же я. Я таблетки купил.",
              "Конечно, я вас помню! Весь день о вас думала.",
              "Правда? Я тоже о вас весь день думал. Таблетки, кстати, купил."),
            B("Пью их теперь по часам, как написано. Только тише не стало, они как ходили под окном, так и ходят."),
            C("Вы принимаете лекарство, а легче не становится. Наверное, это обидно.",
              "Обидно. Я думал, начну пить, и всё станет как у нормальных людей.",
              "Понятно.",
              "Вот такие дела.",
              "Значит, дозировка не та. Позвоните врачу.",
              "Врач первым делом спросит, вижу ли я их. А я скажу, что нет, иначе обратно положат."),
            B("А вы сами где сидите? В комнате какой-нибудь? Там окно есть?"),
            C("Я здесь, на линии, а говорим мы сейчас о вас. Что у вас происходит?",
              "Да ничего. Шторы я больше не открываю, даже днём.",
              "Я не могу об этом говорить.",
              "Ладно, не можете так не можете.",
              "В офисе, окно во двор. Сейчас ночь, я тут одна.",
              "Одна, значит. Я вот тоже один."),
            B("Вы каждую ночь работаете?"),
            C("Линия работает каждую ночь, здесь всегда кто-нибудь ответит.",
              "Кто-нибудь мне не нужен. С вами мне нормально разговаривать, а с другими не знаю.",
              "Смены бывают разные.",
              "Тогда буду звонить, пока не попаду на вас.",
              "Каждую ночь. Звоните мне, я всегда отвечу.",
              "Хорошо. Я буду."),
            B("Вы единственная, кто со мной разговаривает как с человеком, а не как с больным."),
            F(T.Glitch),
            C("Мне важно то, что вы рассказываете. А кому ещё вы можете позвонить?",
              "Да некому. Только вам и звоню.",
              "Спасибо.",
              "Это вам спасибо.",
              "Не говорите так, у вас всё наладится.",
              "В больнице тоже все говорили, что наладится."),
            B("Алиса, подождите, тут кто-то есть... В трубке голоса, вы их слышите? Они говорят, что вы..."),
            F(T.Cut)};
        // Reached for any index other than 0 or 1.
        return new List<Node>
        { // 2: third call, from the payphone, ends with John hanging up
            A("Телефон доверия, здравствуйте. Меня зовут Алиса, я вас слушаю."),
            B("*тяжело дышит* Алиса, это я. Нас тогда разъединило... Я из автомата звоню, дома больше нельзя было сидеть."),
            C("Я вас слушаю. Вы запыхались. Что с вами сейчас?",
              "Я бежал. Долго, через весь переход, до самой будки.",
              "Слушаю.",
              "Это я. Я всю дорогу бежал.",
              "Успокойтесь, отдышитесь, потом поговорим.",
              "Потом может не получиться, давайте сейчас."),
            B("В переходе их было очень много, я столько никогда не видел. Но я справился. У меня до сих пор руки горячие."),
            C("Этой ночью вам пришлось через многое пройти. Вы сейчас в безопасности?",
              "Сейчас да. Тут тихо, никого не осталось.",
              "Понятно. Продолжайте.",
              "Тут тихо стало.",
              "Вам нужно вернуться домой и выпить таблетки.",
              "Я даже не помню, пил я их сегодня или нет."),

            B("Тут в будке объявления наклеены. Ваш номер, а рядом ещё одно, сейчас прочитаю."),
            B("«Требуются операторы на горячую линию помощи. Адрес ул. Светлая, 14, вход со двора, 3 этаж»."),
            C("Вы читаете объявление о работе. О чём вы сейчас думаете?",
              "О том, что вы где-то там сидите, на третьем этаже, а я тут, совсем недалеко.",
              "Да, это наш набор операторов.",
              "Наш... Значит, вы там и работаете.",
              "Если хотите работать у нас, приходите днём на собеседование.",
              "Днём я не могу, днём их на улицах ещё больше."),
            B("Вы сейчас там? На третьем этаже?"),
            C("Я не говорю, где нахожусь. Но я здесь, на линии, с вами.",
              "На линии... Мне кажется, это совсем близко.",
              "Это служебная информация.",
              "Если бы вас там не было, вы бы так и сказали.",
              "Да, я здесь до утра.",
              "До утра я успею."),
            B("Я хочу вас увидеть. Один раз, просто посмотреть, что вы настоящая и мне это всё не кажется."),
            C("Я слышу, как вам нужен живой человек рядом. Встреч с абонентами у нас не бывает, но наш разговор настоящий.",
              "Я знаю, что настоящий. Поэтому и хочу увидеть.",
              "Это невозможно.",
              "Мне много чего говорили про невозможное.",
              "Хорошо, приходите, я вас встречу.",
              "Я так и знал, что вы согласитесь."),
            B("Меня ведь никто, кроме вас, не слушал, ни в больнице, ни потом."),
            C("Мне важно, что с вами будет дальше. Что вы будете делать в ближайший час?",
              "Я уже решил, что буду делать.",
              "Спасибо, что позвонили.",
              "Это ещё не всё.",
              "Не нужно приходить. Пожалуйста, оставьте меня в покое.",
              "Вы ведь так не думаете."),
            B("Не надо ничего обещать, Алиса. Я сам."),
            F(T.Hangup),
        };
    }
}

public class CallScene : MonoBehaviour {
    /// <summary>
    /// The room is built around this world point, and every prop is placed in coordinates local to
    /// it.
    /// </summary>
    public static readonly Vector3 O = new Vector3(1000, 0, 1000);
    /// <summary>
    /// World position of the camera; Make sets it to O plus (4.5, 1.2, 1.5), and FaceCam subtracts
    /// O again to work in local space.
    /// </summary>
    public Vector3 camPos;
    /// <summary>
    /// Degrees. TickCamera limits yaw to 45° either side of baseYaw, so changing baseYaw moves the
    /// whole swivel range.
    /// </summary>
    public float yaw, pitch, baseYaw;
    public FireSim wallFire;
    GameObject phone, door;
    Material phoneMat;
    UnityEngine.UI.Text monitorText;
    public bool turnedToDoor;

    /// <summary>
    /// Make runs while the object is still active, then the room is hidden until Enter is called.
    /// </summary>
    public static CallScene Build() {
        var go = new GameObject("OperatorRoom");
        var s = go.AddComponent<CallScene>();
        s.Make();
        go.SetActive(false);
        return s;
    }

    static Mesh quad;
    /// <summary>
    /// A 1×1 quad whose pivot is at its bottom centre, so sprites stand on the point they are
    /// placed at. It is created once and shared by every sprite and by the wall fire.
    /// </summary>
    static Mesh Quad() {
        if (quad != null) return quad;
        quad = new Mesh {
            vertices = new[] { new Vector3(-.5f, 0, 0), new Vector3(.5f, 0, 0), new Vector3(.5f, 1, 0), new Vector3(-.5f, 1, 0) },
            uv = new[] { new Vector2(0, 0), new Vector2(1, 0), new Vector2(1, 1), new Vector2(0, 1) },
            triangles = new[] { 0, 2, 1, 0, 3, 2 },
        };
        return quad;
    }

    /// <summary>
    /// The outer object carries position and rotation, and the child "q" carries only the size,
    /// which lets EndingSprite mirror a sprite by scaling the child alone.
    /// </summary>
    GameObject Spr(Texture2D t, Vector3 localPos, float pxPerM, Quaternion rot, bool pal,
        float bright = 1, Material mat = null) {
        var g = new GameObject(t != null ? t.name : "spr");
        g.transform.SetParent(transform, false);
        g.transform.localPosition = localPos;
        g.transform.localRotation = rot;
        var q = new GameObject("q");
        q.transform.SetParent(g.transform, false);
        // Size follows the texture's pixels: a 200-pixel-wide texture at 200 px per metre becomes
        // 1 m wide.
        q.transform.localScale = new Vector3(t.width / pxPerM, t.height / pxPerM, 1);
        q.AddComponent<MeshFilter>().sharedMesh = Quad();
        var mr = q.AddComponent<MeshRenderer>();
        // With no material passed, each sprite gets its own material. That is what lets Ring pulse
        // the phone alone.
        if (mat == null) {
            mat = new Material(Shader.Find("Svet/World"));
            mat.mainTexture = t;
            mat.SetFloat("_UsePal", pal ? 1 : 0);
            mat.SetFloat("_Bright", bright);
        }
        mr.sharedMaterial = mat;
        return g;
    }

    // Props face the camera's station, not their own centre.
    Quaternion FaceCam(Vector3 local) {
        // Example: the monitor at local (4.5, 2.65) against the camera's local (4.5, 1.5) gives d
        // = (0, 0, 1.15), so the sprite faces +z. Height is dropped so sprites only turn about the
        // vertical axis.
        var d = local - (camPos - O);
        d.y = 0;
        return Quaternion.LookRotation(d);
    }

    void Make() {
        transform.position = O;
        // Must be set before any FaceCam call below, since FaceCam reads camPos.
        camPos = O + new Vector3(4.5f, 1.2f, 1.5f);

        // --- architecture: one mesh, one submesh per texture ---
        var mesh = new Mesh();
        var verts = new List<Vector3>();
        var uvs = new List<Vector2>();
        var subs = new Dictionary<string, List<int>>();
        // quad facing its normal
        void Q(string tex, Vector3 a, Vector3 b, Vector3 c, Vector3 d) {
            List<int> l;
            if (!subs.TryGetValue(tex, out l)) subs[tex] = l = new List<int>();
            int i = verts.Count;
            verts.Add(a); verts.Add(b); verts.Add(c); verts.Add(d);
            uvs.Add(new Vector2(0, 0)); uvs.Add(new Vector2(1, 0));
            uvs.Add(new Vector2(1, 1)); uvs.Add(new Vector2(0, 1));
            // Same winding as Quad, so the face is seen from the side the corners run clockwise.
            l.Add(i); l.Add(i + 2); l.Add(i + 1); l.Add(i); l.Add(i + 3); l.Add(i + 2);
        }
        // 9×5 one-metre tiles for both floor (y 0) and ceiling (y 3), with the ceiling wound to
        // face down.
        for (int x = 0; x < 9; x++) for (int z = 0; z < 5; z++) {
            Q("11_office_carpet", new Vector3(x, 0, z), new Vector3(x + 1, 0, z), new Vector3(x + 1, 0, z + 1), new Vector3(x, 0, z + 1));
            Q("12_office_ceiling", new Vector3(x, 3, z), new Vector3(x, 3, z + 1), new Vector3(x + 1, 3, z + 1), new Vector3(x + 1, 3, z));
        }
        for (int y = 0; y < 3; y++) {
            for (int x = 0; x < 9; x++) {
                Q("13_damask_wallpaper", new Vector3(x, y, 5), new Vector3(x + 1, y, 5), new Vector3(x + 1, y + 1, 5), new Vector3(x, y + 1, 5));
                // Leaves a 1 m wide, 2 m high gap in the front wall (x 4–5, y 0–2), which the door
                // sprite covers until OpenDoor hides it.
                if (x == 4 && y < 2) continue; // the doorway
                Q("15_cubicle_fabric", new Vector3(x + 1, y, 0), new Vector3(x, y, 0), new Vector3(x, y + 1, 0), new Vector3(x + 1, y + 1, 0));
            }
            for (int z = 0; z < 5; z++) {
                Q("15_cubicle_fabric", new Vector3(0, y, z), new Vector3(0, y, z + 1), new Vector3(0, y + 1, z + 1), new Vector3(0, y + 1, z));
                Q("15_cubicle_fabric", new Vector3(9, y, z + 1), new Vector3(9, y, z), new Vector3(9, y + 1, z), new Vector3(9, y + 1, z + 1));
            }
        }
        // the desk top
        Q("15_cubicle_fabric", new Vector3(3, 0.75f, 1.9f), new Vector3(6, 0.75f, 1.9f), new Vector3(6, 0.75f, 2.9f), new Vector3(3, 0.75f, 2.9f));
        mesh.indexFormat = UnityEngine.Rendering.IndexFormat.UInt32;
        mesh.SetVertices(verts);
        mesh.SetUVs(0, uvs);
        // Submesh i and material i both come from this one key list, so each texture name stays
        // matched to its triangles whatever order the dictionary yields.
        var names = new List<string>(subs.Keys);
        mesh.subMeshCount = names.Count;
        for (int i = 0; i < names.Count; i++) mesh.SetTriangles(subs[names[i]], i);
        mesh.RecalculateBounds();
        var room = new GameObject("Room");
        room.transform.SetParent(transform, false);
        room.AddComponent<MeshFilter>().sharedMesh = mesh;
        var mats = new Material[names.Count];
        for (int i = 0; i < names.Count; i++) mats[i] = Level.Mat("Tex/" + names[i], true);
        room.AddComponent<MeshRenderer>().sharedMaterials = mats;

        // --- props ---
        const float desk = 0.75f; // desk height
        Spr(Tex("Office/10_crt_monitor"), new Vector3(4.5f, desk, 2.65f), 200, FaceCam(new Vector3(4.5f, 0, 2.65f)), true);
        Spr(Tex("Office/05_desk_lamp"), new Vector3(3.45f, desk, 2.5f), 200, FaceCam(new Vector3(3.45f, 0, 2.5f)), true);
        phone = Spr(Tex("Office/02_phone_empty_cradle"), new Vector3(5.35f, desk, 2.3f), 200, FaceCam(new Vector3(5.35f, 0, 2.3f)), true);
        // Kept so Ring can set the pulse on this sprite's own material.
        phoneMat = phone.GetComponentInChildren<MeshRenderer>().sharedMaterial;
        Spr(Tex("Office/03_call_log"), new Vector3(4.0f, desk, 2.15f), 200, FaceCam(new Vector3(4.0f, 0, 2.15f)), true);
        Spr(Tex("Office/04_tea_mug"), new Vector3(5.0f, desk, 2.1f), 200, FaceCam(new Vector3(5.0f, 0, 2.1f)), true);
        Spr(Tex("Office/01_headset"), new Vector3(3.85f, desk, 2.5f), 200, FaceCam(new Vector3(3.85f, 0, 2.5f)), true);
        // Arguments map to 160 px per metre and a 120×40 px canvas, so the text area is 0.75 m by
        // 0.25 m, with its top edge just above the monitor's base.
        monitorText = WorldText(new Vector3(4.5f, desk + .27f, 2.62f), FaceCam(new Vector3(4.5f, 0, 2.62f)), 160, 120, 40, 14, Level.Hex("A9C6E8"));

        // the fire on the back wall
        var pal = FireSim.LoadPalette();
        wallFire = new FireSim(0, 0, 192, 256, pal);
        wallFire.scale = 1.3f; wallFire.frontShare = 0;
        // 49 points along y 6, from x 48 to 144.
        for (int x = 48; x <= 144; x += 2)
            wallFire.outline.Add(new Vector2(x, 6));
        wallFire.aorta = new Vector2(96, 8);
        var wq = new GameObject("WallFire");
        wq.transform.SetParent(transform, false);
        // A 3×4 m quad set just in front of the back wall at z 5, showing the simulation's back
        // texture instead of a loaded one.
        wq.transform.localPosition = new Vector3(4.5f, .3f, 4.95f);
        var wqq = new GameObject("q");
        wqq.transform.SetParent(wq.transform, false);
        wqq.transform.localScale = new Vector3(3f, 4f, 1);
        wqq.AddComponent<MeshFilter>().sharedMesh = Quad();
        var wbm = new Material(Shader.Find("Svet/World"));
        wbm.mainTexture = wallFire.back;
        wbm.SetFloat("_UsePal", 0);
        wbm.SetFloat("_Bright", 1);
        wbm.SetFloat("_FogMul", .4f);
        wqq.AddComponent<MeshRenderer>().sharedMaterial = wbm;

        // the three posters with their rules
        var rot = Quaternion.LookRotation(Vector3.forward);
        foreach (var r in new[] {
            ("Story/poster_no_self_32x48", "Не рассказывай о себе.", .95f),
            ("Office/07_poster_question", "Спроси прямо, как он себя чувствует.", 4.5f - 1.9f),
            ("Office/08_poster_crossed_fingers", "Не обещай того, чего не можешь выполнить.", 4.5f + 3.0f), }) {
            Spr(Tex(r.Item1), new Vector3(r.Item3, .95f, 4.97f), 24, rot, true);
            // Set 1 cm nearer the camera than the poster, so the rule text draws over its picture.
            // Color.clear skips the background panel.
            var nt = WorldText(new Vector3(r.Item3, .92f, 4.96f), rot, 52, 84, 60, 13, Level.Hex("FFEC85"), Color.clear);
            nt.text = r.Item2;
            // Two outlines at opposite diagonal offsets give the text a dark edge on all sides.
            var shadow = nt.gameObject.AddComponent<UnityEngine.UI.Outline>();
            shadow.effectColor = Level.Hex("141821"); shadow.effectDistance = new Vector2(1, -1);
            var shadow2 = nt.gameObject.AddComponent<UnityEngine.UI.Outline>();
            shadow2.effectColor = Level.Hex("141821"); shadow2.effectDistance = new Vector2(-1, 1);
        }

        Spr(Tex("Office/09_clock_0240"), new Vector3(6.4f, 2.2f, 4.97f), 32, rot, true);

        // On the left wall, just inside x 0, turned so its face looks into the room.
        Spr(Tex("Story/ad_blank_b"), new Vector3(.03f, 1.2f, 3.2f), 40,
            Quaternion.LookRotation(Vector3.left), false);
        Spr(Tex("Props/17_water_cooler"), new Vector3(8.4f, 0, 4.4f), 64, FaceCam(new Vector3(8.4f, 0, 4.4f)), true);

        // two more desks, each with a headset
        foreach (float dx in new[] { 1.4f, 7.6f }) {
            Spr(Tex("Props/16_office_desk_crt"), new Vector3(dx, 0, 3.3f), 64, FaceCam(new Vector3(dx, 0, 3.3f)), true);
            Spr(Tex("Office/01_headset"), new Vector3(dx + .25f, .62f, 3.25f), 200, FaceCam(new Vector3(dx, 0, 3.25f)), true);
        }

        // Covers the doorway left open in the front wall and faces back into the room.
        door = Spr(Tex("Story/office_door"), new Vector3(4.5f, 0, .02f), 64, Quaternion.LookRotation(Vector3.back), false);
    }

    static Texture2D Tex(string p) { return Resources.Load<Texture2D>(p); }

    /// <summary>
    /// Builds a world-space canvas with one wrapping Text. The canvas size is in pixels, and the
    /// scale converts pixels to metres.
    /// </summary>
    UnityEngine.UI.Text WorldText(Vector3 local, Quaternion rot, float pxPerM, float w, float h, int size, Color c, Color? bgCol = null) {
        var go = new GameObject("WorldText");
        go.transform.SetParent(transform, false);
        go.transform.localPosition = local;
        go.transform.localRotation = rot;
        var canvas = go.AddComponent<Canvas>();
        canvas.renderMode = RenderMode.WorldSpace;
        var rt = (RectTransform)go.transform;
        rt.sizeDelta = new Vector2(w, h);
        // Pivot at the top centre, so the local position marks the top edge and wrapped lines run
        // downward.
        rt.pivot = new Vector2(0.5f, 1);
        go.transform.localScale = Vector3.one / pxPerM;
        var tgo = new GameObject("t", typeof(RectTransform));
        tgo.transform.SetParent(go.transform, false);
        var t = tgo.AddComponent<UnityEngine.UI.Text>();
        t.font = Game.I.Font;
        t.fontSize = size;
        t.color = c;
        t.alignment = TextAnchor.UpperCenter;
        t.horizontalOverflow = HorizontalWrapMode.Wrap;
        t.verticalOverflow = VerticalWrapMode.Overflow;
        var tr = t.rectTransform;
        tr.anchorMin = Vector2.zero; tr.anchorMax = Vector2.one;
        tr.offsetMin = tr.offsetMax = Vector2.zero;
        go.transform.localRotation = rot;
        t.alignment = TextAnchor.UpperCenter;
        // A null bgCol is not equal to Color.clear, so callers that omit it, like the monitor,
        // still get a background added with a null colour; only an explicit Color.clear skips it.
        if (bgCol != Color.clear) TextBg.Add(t, false, 2f, bgCol);
        return t;
    }

    /// <summary>
    /// Each visit starts facing +z toward the back wall, with the door shown and the sprites from a
    /// previous ending gone.
    /// </summary>
    public void Enter() {
        gameObject.SetActive(true);
        Level.ApplyGlobals(2);
        Shader.SetGlobalFloat("_WorldDark", 0);
        yaw = baseYaw = 0;
        pitch = 0;
        turnedToDoor = false;
        door.SetActive(true);
        // Destroy takes effect at the end of the frame, but the list is cleared at once so it
        // holds only sprites made after this Enter.
        foreach (var e in endingObjs) Destroy(e);
        endingObjs.Clear();
        PixelView.I.worldCam.backgroundColor = Level.Palette(2)[0];
        PixelView.I.rain = false;
    }
    public void Exit() { gameObject.SetActive(false); }

    /// <summary>
    /// The phone's material is its own, so the pulse shows on the phone alone.
    /// </summary>
    public void Ring(bool on) { phoneMat.SetFloat("_Pulse", on ? 1.2f : 0); }

    public void SetMonitor(string caller, float seconds) {
        // Seconds are floored and split: 125.7 becomes 125, shown as "02:05". The "00" format only
        // pads, so 6000 seconds shows as "100:00".
        int s = Mathf.FloorToInt(seconds);
        monitorText.text = caller + "\n" + (s / 60).ToString("00") + ":" + (s % 60).ToString("00");
    }

    // the bounded swivel: mouse, yaw ±45°, pitch ±20°
    public void TickCamera(float dt, bool input) {
        // With input off, yaw and pitch keep their values and are not clamped again, but the
        // camera is still placed and the fire still advances.
        if (input) {
            var m = UnityEngine.InputSystem.Mouse.current;
            if (m != null) {
                var d = m.delta.ReadValue() * Game.I.player.sens;
                yaw += d.x;
                pitch -= d.y;
            }
            // Example: with baseYaw 0, dragging the yaw to 60 leaves it at 45. Pitch is clamped to
            // ±20 whatever baseYaw is.
            yaw = Mathf.Clamp(yaw, baseYaw - 45, baseYaw + 45);
            pitch = Mathf.Clamp(pitch, -20, 20);
        }
        // The world camera is shared, so this sets its position and rotation outright on every
        // tick the scene runs.
        var t = PixelView.I.worldCam.transform;
        t.position = camPos;
        t.rotation = Quaternion.Euler(pitch, yaw, 0);
        wallFire.Step(dt); wallFire.Draw();
    }

    /// <summary>
    /// With the door hidden, the doorway shows the camera's background, which is switched to black.
    /// </summary>
    public void OpenDoor() {
        door.SetActive(false);
        PixelView.I.worldCam.backgroundColor = Color.black;
    }

    // A sprite for the ending, removed again on the next Enter.
    public GameObject EndingSprite(Texture2D t, Vector3 local, float height, bool flip, bool faceCam) {
        var rot = faceCam ? FaceCam(local) : Quaternion.LookRotation(Vector3.back);
        // The pixels-per-metre value is derived so the sprite is height metres tall: a
        // 64-pixel-tall texture with height 2 uses 32 px per metre, and its width scales by the
        // same rate.
        var g = Spr(t, local, t.height / height, rot, false);
        // Negates only the child quad's x scale, mirroring the image without moving the parent's
        // position.
        if (flip) {
            var q = g.transform.GetChild(0);
            var s = q.localScale;
            s.x = -s.x;
            q.localScale = s;
        }
        endingObjs.Add(g);
        return g;
    }

    // The hand with the heart and then the fingers laid over it.
    public static Texture2D HeartHandTexture() {
        // The three layers are read pixel by pixel at the same index, so they must be readable and
        // the same size as the back layer.
        var back = Tex("Hand/L1_hand_back");
        var heartT = Tex("Hand/L3_heart");
        var handT = Tex("Hand/L5_fingers");
        var t = new Texture2D(back.width, back.height, TextureFormat.RGBA32, false) {
            filterMode = FilterMode.Point, wrapMode = TextureWrapMode.Clamp,
        };
        var px = back.GetPixels32();
        var h = heartT.GetPixels32();
        var f = handT.GetPixels32();
        // No blending: a layer pixel with alpha above 127 replaces what is there, and fingers are
        // applied last so they cover the heart.
        for (int i = 0; i < px.Length; i++) {
            if (h[i].a > 127) px[i] = h[i];
            if (f[i].a > 127) px[i] = f[i];
        }
        t.SetPixels32(px);
        t.Apply();
        return t;
    }

    /// <summary>
    /// Sprites made by EndingSprite, which Enter destroys.
    /// </summary>
    readonly List<GameObject> endingObjs = new List<GameObject>();
}
