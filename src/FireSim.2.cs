using UnityEngine;
using UnityEngine.UI;
using System.Collections.Generic;

public class TextBg : MonoBehaviour
{
    public Text text;
    public Image bg;

    /// <summary>
    /// The backdrop starts hidden. LateUpdate shows it only while the label is active, enabled and
    /// has text.
    /// </summary>
    public static TextBg Add(Text t, bool fillRect = false, float pad = 4, Color? color = null)
    {
        GameObject obj = new GameObject("bg", typeof(RectTransform)) { layer = t.gameObject.layer };
        obj.transform.SetParent(t.transform.parent, false);
        // Taking the label's sibling index pushes the label one later, so the backdrop draws
        // behind it.
        obj.transform.SetSiblingIndex(t.transform.GetSiblingIndex());
        Image img = obj.AddComponent<Image>();
        img.color = color ?? DefaultColor;
        // Keeps the backdrop from catching clicks meant for the label or anything beneath it.
        img.raycastTarget = false;
        obj.SetActive(false);

        TextBg tb = t.gameObject.AddComponent<TextBg>();
        tb.text = t;
        tb.bg = img;
        tb.pad = pad;
        tb.fillRect = fillRect;
        return tb;
    }

    public float pad = 4;
    public bool fillRect;

    public static Color DefaultColor = new Color32(20, 24, 33, 255);

    private void OnDisable() { if (bg != null) bg.gameObject.SetActive(false); }

    private void LateUpdate()
    {
        bool on = text.gameObject.activeInHierarchy && text.enabled && !string.IsNullOrEmpty(text.text);
        if (bg.gameObject.activeSelf != on) bg.gameObject.SetActive(on);
        if (!on) return;

        RectTransform trt = text.rectTransform, rt = bg.rectTransform;
        Rect r = trt.rect;

        float w, h; Vector2 c;
        if (fillRect)
        {
            w = r.width; h = r.height; c = r.center;
        }
        else
        {
            // Wrapped text never gets wider than its rect, but overflowing text may.
            w = text.horizontalOverflow == HorizontalWrapMode.Overflow ? text.preferredWidth : Mathf.Min(text.preferredWidth, r.width);
            h = text.preferredHeight;
            TextAnchor a = text.alignment;
            float ax = .5f, ay = .5f;
            if (a == TextAnchor.UpperLeft || a == TextAnchor.MiddleLeft || a == TextAnchor.LowerLeft) ax = 0;
            if (a == TextAnchor.UpperRight || a == TextAnchor.MiddleRight || a == TextAnchor.LowerRight) ax = 1;
            if (a == TextAnchor.UpperLeft || a == TextAnchor.UpperCenter || a == TextAnchor.UpperRight) ay = 1;
            if (a == TextAnchor.LowerLeft || a == TextAnchor.LowerCenter || a == TextAnchor.LowerRight) ay = 0;
            // Places the box within the rect by alignment. For example, with left alignment, xMin
            // -100 and w 80, c.x is -100 + 0.5 * 80 = -60.
            c = new Vector2(r.xMin + ax * r.width + (1/2f-ax) * w, r.yMin + ay * r.height + (1/2f-ay) * h);
        }

        rt.pivot = rt.anchorMin = rt.anchorMax = new Vector2(1/2f, 1/2f);
        rt.localScale = trt.localScale;
        rt.rotation = trt.rotation;
        // Padding goes on both sides, so w 80 with pad 4 gives 88.
        rt.sizeDelta = new Vector2(Mathf.Round(w + pad * 2), Mathf.Round(h + pad * 2));
        rt.position = trt.TransformPoint(c);
    }
}
public static class Sfx
{
    public static float volume = .8f;
    static List<AudioSource> pool = new List<AudioSource>();
    static Dictionary<string, AudioClip> cache = new Dictionary<string, AudioClip>();
    static GameObject host;

    static AudioClip Clip(string n)
    {
        // Missing clips are cached as null, so a failed load is not retried.
        if (!cache.TryGetValue(n, out var c)) { c = Resources.Load<AudioClip>("Sfx/" + n); cache[n] = c; }
        return c;
    }

    static AudioSource Free()
    {
        if (host == null) host = new GameObject("Sfx");
        // Reuses any idle source. The pool only grows and never shrinks.
        foreach (var s in pool) if (s != null && !s.isPlaying) return s;
        var go = new GameObject("src");
        go.transform.SetParent(host.transform);
        var a = go.AddComponent<AudioSource>();
        a.playOnAwake = false; a.spatialBlend = 0;
        pool.Add(a);
        return a;
    }

    public static AudioSource Play(string prefix, int count, float vol = 1f)
    {
        // Variants are named prefix_1 to prefix_count. The int Range excludes its max, hence count
        // + 1.
        int i = Random.Range(1, count + 1);
        AudioClip c = Clip(prefix + "_" + i);
        if (c == null) return null;
        var s = Free();
        // Resets 2D, since a pooled source may last have played a positional voice.
        s.spatialBlend = 0;
        s.clip = c;
        s.pitch = Random.Range(.97f, 1.03f);
        // This factor spans about 0.89 to 1.12.
        s.volume = volume * vol * Mathf.Pow(10, Random.Range(-1f, 1f) / 20); // ±1 dB jitter
        s.Play();
        return s;
    }

    static Dictionary<EKind, int> voiceOf = new Dictionary<EKind, int>();
    static List<AudioClip[]> voiceGroups;

    public static void EnemyVoice(EKind kind, int slot, Vector3 pos)
    {
        if (voiceGroups == null)
        {
            var all = new List<AudioClip>(Resources.LoadAll<AudioClip>("EnemyVoices"));
            // Ordinal sort keeps each run of three clips together by name. One or two leftover
            // clips are dropped.
            all.Sort((a, b) => System.String.CompareOrdinal(a.name, b.name));
            voiceGroups = new List<AudioClip[]>();
            for (int i = 0; i + 2 < all.Count; i += 3) voiceGroups.Add(new[] { all[i], all[i + 1], all[i + 2] });
            var order = new List<int>();
            for (int i = 0; i < voiceGroups.Count; i++) order.Add(i);
            for (int i = 0; i < order.Count; i++) { int j = Random.Range(i, order.Count); (order[i], order[j]) = (order[j], order[i]); }
            int k = 0;                              // kinds round-robin around the shuffled pool
            if (order.Count > 0)
                foreach (EKind kd in System.Enum.GetValues(typeof(EKind))) voiceOf[kd] = order[k++ % order.Count];
        }
        if (voiceGroups.Count == 0) return;
        // With fewer groups than kinds, several kinds share a group.
        AudioClip c = voiceGroups[voiceOf[kind]][Mathf.Clamp(slot, 0, 2)];
        var s = Free();
        s.transform.position = pos;
        s.spatialBlend = 1;         // sounds come from where they are
        s.minDistance = 2;
        s.maxDistance = 30;
        s.rolloffMode = AudioRolloffMode.Linear;
        s.clip = c;
        s.pitch = Random.Range(.97f, 1.03f);
        s.volume = volume;
        s.Play();
    }
}
