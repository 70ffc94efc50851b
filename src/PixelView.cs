/*
 * Builds a fixed 480x270 pixel pipeline in Awake: point-filtered render textures, four cameras,
 * two materials, and an overlay canvas that shows the final and UI textures inside a rect kept at
 * the frame's aspect ratio. The world camera, with the hand camera stacked on it, fills rtWorld,
 * and the UI camera fills rtUI with a transparent clear. When screenCam starts rendering,
 * OnBeginCam runs two bloom passes and then the composite into rtFinal. Each LateUpdate applies
 * stutter, whole-pixel shake and FOV to the world camera and pushes effect values into the
 * composite material. Shot, Damage, Kill and AddShake only set timers that LateUpdate consumes.
 */
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;
using UnityEngine.UI;

/// <summary>
/// Low-res pixelated view. Four cameras:
///   worldCam  renders the scene (cam 0)                 -> rtWorld  (480x270)
///   handCam   renders the gun   (stacked OVER worldCam)
///   uiCam     renders the UI layer                      -> rtUI
///   screenCam triggers the bloom + composite pass into rtFinal
/// rtFinal and rtUI are shown on a screen canvas, fitted to the window.
/// </summary>
public class PixelView : MonoBehaviour
{
    /// <summary>
    /// Every render texture is this size, and MouseToFrame and the shake offset scale by these
    /// numbers.
    /// </summary>
    public const int W = 480, H = 270;
    public const int HandLayer = 8;
    public const int UILayer = 5;

    public Camera worldCam, handCam, uiCam, screenCam;
    public RenderTexture rtWorld, rtBloomA, rtBloomB, rtFinal, rtUI;
    Material bloomMat, compMat;
    public RawImage finalImage, uiImage;
    public RectTransform viewRect;

    public float bloomInt = 1.5f, bloomSat = 1.5f;
    public bool grain = true, rain;
    public Color rainColor = Color.white;
    public float mosaic = 1f;
    public float speedLines;
    public float white;
    public Color tint = Color.white;
    public float tintAmt;
    public float noise, glitchExtra;
    public float baseFov = 75f;

    float shotT, shotStrength, damageT, shake;
    Vector2 shakeOffset;
    float stutterT, stutterAcc;
    float frameCounter;
    public float fovAdd;

    /// <summary>
    /// Assigned in Awake, so it refers to the last instance that woke.
    /// </summary>
    public static PixelView I;

    void Awake()
    {
        I = this;
        rtWorld  = MakeRT(W, H, 24);
        rtBloomA = MakeRT(W, H, 0);
        rtBloomB = MakeRT(W, H, 0);
        rtFinal  = MakeRT(W, H, 0);
        rtUI     = MakeRT(W, H, 24);
        bloomMat = new Material(Shader.Find("Svet/Bloom"));
        compMat  = new Material(Shader.Find("Svet/Composite"));

        // Depth 0 and a mask of everything except the hand and UI layers.
        worldCam = MakeCam("WorldCam", 0f, ~((1 << HandLayer) | (1 << UILayer)));
        worldCam.targetTexture = rtWorld;
        worldCam.fieldOfView = baseFov;
        worldCam.nearClipPlane = 0.05f;
        worldCam.farClipPlane = 300f;
        worldCam.clearFlags = CameraClearFlags.SolidColor;

        // Gun cam: renders only the gun layer, stacked over the world.
        handCam = MakeCam("HandCam", 1f, 1 << HandLayer);
        handCam.orthographic = true;
        // Half of 270 makes one orthographic unit equal one pixel of the 270-pixel-high target.
        handCam.orthographicSize = H / 2f;
        handCam.transform.position = new Vector3(0, 0, -10f);
        // Stacked overlay: NEVER render its own skybox/background or it stomps the world.
        handCam.GetUniversalAdditionalCameraData().renderType = CameraRenderType.Overlay;
        // As a stack member it draws into worldCam's target, rtWorld, after the world.
        worldCam.GetUniversalAdditionalCameraData().cameraStack.Add(handCam);

        uiCam = MakeCam("UICam", -5f, 1 << UILayer);
        uiCam.targetTexture = rtUI;
        uiCam.orthographic = true;
        uiCam.orthographicSize = H / 2f;
        uiCam.clearFlags = CameraClearFlags.SolidColor;
        uiCam.backgroundColor = new Color(0, 0, 0, 0);
        uiCam.transform.position = new Vector3(5000f, 0, -10f);

        // Mask 0 draws no objects, and depth 10 is the highest of the four, so it renders after
        // the others; its start triggers OnBeginCam.
        screenCam = MakeCam("ScreenCam", 10f, 0);
        screenCam.clearFlags = CameraClearFlags.SolidColor;
        screenCam.backgroundColor = Color.black;

        var cgo = new GameObject("ScreenCanvas");
        cgo.transform.SetParent(transform);
        var cv = cgo.AddComponent<Canvas>();
        cv.renderMode = RenderMode.ScreenSpaceOverlay;
        cv.sortingOrder = 100;

        var vgo = new GameObject("View", typeof(RectTransform));
        vgo.transform.SetParent(cgo.transform, false);
        viewRect = (RectTransform)vgo.transform;
        viewRect.anchorMin = Vector2.zero; viewRect.anchorMax = Vector2.one;
        viewRect.offsetMin = viewRect.offsetMax = Vector2.zero;
        // FitInParent keeps the 480/270 ratio inside the window, so the unused space stays black.
        var arf = vgo.AddComponent<AspectRatioFitter>();
        arf.aspectMode = AspectRatioFitter.AspectMode.FitInParent;
        arf.aspectRatio = (float)W / H;

        finalImage = MakeRaw(viewRect, rtFinal);
        // Created second, so it is a later sibling and draws over finalImage.
        uiImage    = MakeRaw(viewRect, rtUI);

        // Removed again in OnDestroy.
        RenderPipelineManager.beginCameraRendering += OnBeginCam;
    }

    void OnDestroy()
    {
        RenderPipelineManager.beginCameraRendering -= OnBeginCam;
        // The view made its render textures and materials, so they go with it.
        foreach (var o in new Object[] { rtWorld, rtBloomA, rtBloomB, rtFinal, rtUI, bloomMat, compMat }) Destroy(o);
    }

    /// <summary>
    /// Point filtering, no MSAA and no mips keep the pixels hard-edged when upscaled; a depth of 24
    /// is given only to camera targets, and 0 to blit targets.
    /// </summary>
    static RenderTexture MakeRT(int w, int h, int depth)
    {
        var rt = new RenderTexture(w, h, depth, RenderTextureFormat.ARGB32);
        rt.filterMode = FilterMode.Point; rt.antiAliasing = 1; rt.useMipMap = false;
        rt.Create(); return rt;
    }

    /// <summary>
    /// Every camera is parented to this object and has MSAA, HDR, post-processing, antialiasing and
    /// shadows turned off.
    /// </summary>
    Camera MakeCam(string n, float depth, int mask)
    {
        var go = new GameObject(n);
        go.transform.SetParent(transform);
        var c = go.AddComponent<Camera>();
        c.depth = depth; c.cullingMask = mask; c.allowMSAA = false; c.allowHDR = false;
        var d = c.GetUniversalAdditionalCameraData();
        d.renderPostProcessing = false;
        d.antialiasing = AntialiasingMode.None;
        d.renderShadows = false;
        return c;
    }

    static RawImage MakeRaw(RectTransform parent, Texture t)
    {
        var go = new GameObject("Raw", typeof(RectTransform));
        go.transform.SetParent(parent, false);
        var rt = (RectTransform)go.transform;
        rt.anchorMin = Vector2.zero; rt.anchorMax = Vector2.one;
        rt.offsetMin = rt.offsetMax = Vector2.zero;
        var ri = go.AddComponent<RawImage>();
        ri.texture = t; ri.raycastTarget = false;
        return ri;
    }

    /// <summary>Mouse pos -> low-res frame pixel coords (y up from bottom).</summary>
    public Vector2 MouseToFrame(Vector2 mouse)
    {
        var corners = new Vector3[4];
        viewRect.GetWorldCorners(corners);
        Vector2 min = corners[0], max = corners[2];
        var n = new Vector2((mouse.x - min.x) / (max.x - min.x),
                            (mouse.y - min.y) / (max.y - min.y));
        return new Vector2(n.x * W, n.y * H);
    }

    void OnBeginCam(ScriptableRenderContext ctx, Camera cam)
    {
        // Bloom and composite run once per frame, only before screenCam renders, when rtWorld
        // already holds this frame's world and hand.
        if (cam != screenCam) return;
        var cmd = CommandBufferPool.Get("SvetPost");
        Shader.SetGlobalFloat("_BloomThreshold", 0.25f);
        // Pass 0 reads rtWorld into A, pass 1 reads A into B, and the composite then reads rtWorld
        // together with B through _BloomTex.
        cmd.Blit(rtWorld, rtBloomA, bloomMat, 0);
        cmd.Blit(rtBloomA, rtBloomB, bloomMat, 1);
        cmd.SetGlobalTexture("_BloomTex", rtBloomB);
        cmd.Blit(rtWorld, rtFinal, compMat, 0);
        ctx.ExecuteCommandBuffer(cmd);
        CommandBufferPool.Release(cmd);
    }

    /// <summary>
    /// The flash fades linearly from strength to 0 over 0.1 seconds.
    /// </summary>
    public void Shot(float strength = 1f) { shotT = 0.1f; shotStrength = strength; }
    public void Damage() { damageT = 1f / 3f; AddShake(15); }
    /// <summary>
    /// Stutter time takes the larger value instead of adding up, so repeated kills don't stretch
    /// it.
    /// </summary>
    public void Kill(float stutter = 0.12f) { stutterT = Mathf.Max(stutterT, stutter); AddShake(15); }
    /// <summary>
    /// Keeps the larger of the current and requested shake, capped at 15 pixels, so calls don't
    /// stack.
    /// </summary>
    public void AddShake(float px) { shake = Mathf.Min(15, Mathf.Max(shake, px)); }

    void LateUpdate()
    {
        float dtU = Time.unscaledDeltaTime;
        frameCounter++;

        // While stuttering, the world is only rendered at 16 fps.
        bool renderTick = true;
        // At 60 fps the accumulator starts at 1/16, so the first stutter frame renders, and after
        // that about every fourth frame renders.
        if (stutterT > 0)
        {
            stutterT -= dtU;
            stutterAcc += dtU;
            if (stutterAcc >= 1f / 16f) stutterAcc -= 1f / 16f;
            else renderTick = false;
        }
        else stutterAcc = 1f / 16f;
        // A disabled world camera leaves rtWorld with its last image, while the composite still
        // runs each frame, so effects keep moving over a frozen world.
        worldCam.enabled = renderTick;

        if (shake > 0 && Time.timeScale > 0)
        {
            // Shake drops by one pixel per frame rather than per second. With timeScale at 0 the
            // offset stays frozen.
            shakeOffset = Random.insideUnitCircle * shake;
            shake = Mathf.Max(0, shake - 1f);
        }
        else if (Time.timeScale > 0) shakeOffset = Vector2.zero;

        // Resetting throws away last frame's shifted matrix and lets the new fieldOfView take
        // effect.
        worldCam.ResetProjectionMatrix();
        worldCam.fieldOfView = baseFov + fovAdd;
        var p = worldCam.projectionMatrix;
        // Late shake: shift the *content* by whole pixels, never the quad you're looking through.
        p.m02 = Mathf.Round(shakeOffset.x) * 2f / W;
        p.m12 = Mathf.Round(shakeOffset.y) * 2f / H;
        worldCam.projectionMatrix = p;

        float flash = 0;
        // The value is read before the decrement, which uses unscaled time, so flashes still fade
        // while the game is paused.
        if (shotT > 0) { flash = shotStrength * (shotT / 0.1f); shotT -= dtU; }
        float dmg = 0;
        if (damageT > 0) { dmg = damageT / (1f / 3f); damageT -= dtU; }

        // dmg runs from 1 to 0 over a third of a second, raising saturation toward 4.5 and
        // intensity toward 3.5 at the hit.
        compMat.SetFloat("_BloomSat", Mathf.Lerp(bloomSat, 4.5f, dmg));
        compMat.SetFloat("_BloomInt", Mathf.Lerp(bloomInt, 3.5f, dmg));
        compMat.SetFloat("_Shot", flash);
        compMat.SetFloat("_Glitch", Mathf.Max(dmg, glitchExtra));
        compMat.SetColor("_Tint", tint);
        compMat.SetFloat("_TintAmt", tintAmt);
        compMat.SetFloat("_Noise", noise);
        compMat.SetFloat("_Grain", grain ? 1f : 0f);
        compMat.SetFloat("_Rain", rain ? 1f : 0f);
        compMat.SetColor("_RainColor", rainColor);
        compMat.SetFloat("_Speed", speedLines);
        compMat.SetFloat("_White", white);
        compMat.SetFloat("_Mosaic", mosaic);
        // Counts LateUpdate calls, for effects that change every frame.
        compMat.SetFloat("_Frame", frameCounter);
    }
}
