/*
 * First-person movement on a CharacterController, driven by the Input System's keyboard and mouse.
 * Each Update reads WASD and mouse look, builds a horizontal target velocity by acceleration or by
 * a timed slide, adds jumps with coyote time and a jump buffer, applies gravity, and moves. It
 * then advances the camera effects (landing-dip spring, recoil decay, strafe roll), and PlaceCam
 * poses the camera from them. Teleport and Kick change state that the next Update and PlaceCam
 * read.
 */
using UnityEngine;
using UnityEngine.InputSystem;

public class Player : MonoBehaviour
{
    public CharacterController cc;
    public Camera cam;

    public float speed = 12f, accelTime = 0.15f, jumpHeight = 1.5f;
    public float gravity = 30f;
    public float slideTime = 0.6f, slideSpeed = 18f;
    public float eye = 1.6f;

    public float sens = 0.08f;
    public float yaw, pitch;
    public Vector3 vel;
    public bool inputEnabled = true;
    public bool lookEnabled = true;
    public bool sliding;

    /// <summary>
    /// The capsule's 0.9 center and 1.8 height put its bottom at the object's origin, so position
    /// is the feet and eye is measured from there.
    /// </summary>
    public static Player Create(Camera cam)
    {
        var go = new GameObject("Player");
        var p = go.AddComponent<Player>();
        p.cc = go.AddComponent<CharacterController>();
        p.cc.height = 1.8f;
        p.cc.radius = 0.35f;
        p.cc.center = new Vector3(0, 0.9f, 0);
        p.cc.stepOffset = 0.3f;
        p.cc.slopeLimit = 50f;
        p.cam = cam;
        return p;
    }

    public bool jumpedThisFrame;
    float slideT;
    Vector3 slideDir;
    /// <summary>
    /// Cleared at the top of every Update, so they hold only this frame's look.
    /// </summary>
    public float yawDelta, pitchDelta;   // raw degrees this frame

    public void Teleport(Vector3 pos, float yawDeg)
    {
        // CC must not be armed when we write transform.position directly.
        cc.enabled = false;
        transform.position = pos;
        cc.enabled = true;
        // Setting camY to 0 makes PlaceCam snap to eye height instead of easing from the old
        // height.
        yaw = yawDeg; pitch = 0; vel = Vector3.zero; sliding = false;
        recoil = roll = dip = dipVel = 0; camY = 0;
        wasGrounded = true;           // no landing dip on the teleport frame
        jumpBufT = 0;
    }

    /// <summary>Upward muzzle kick, capped at 6 degrees.</summary>
    public void Kick(float deg) { recoil = Mathf.Min(recoil + deg, 6f); }

    /// <summary>
    /// A jump is allowed for 0.1 s after leaving the ground, and a Space press is remembered for
    /// 0.12 s.
    /// </summary>
    float coyoteT, jumpBufT;
    bool wasGrounded = true;
    float recoil;          // degrees going up, decays
    float roll;            // strafe camera roll, degrees, eased
    float dip;             // landing dip, meters, negative
    float dipVel;
    float camY;            // smoothed, so crouch lerp never snaps

    void Update()
    {
        float dt = Time.deltaTime;
        jumpedThisFrame = false;
        yawDelta = pitchDelta = 0f;

        // A game without a loaded level means we're mid-swap: don't move.
        if (Game.I != null && Game.I.level == null) { vel = Vector3.zero; return; }
        // When paused, the camera is still placed on the body, and PlaceCam's 1e-4 floor keeps the
        // easing nearly still.
        if (dt <= 0f) { PlaceCam(0f); return; }     // timeScale 0: paused

        var kb = Keyboard.current;
        var mouse = Mouse.current;

        Vector2 m = Vector2.zero;
        if (inputEnabled && kb != null)
        {
            if (kb.wKey.isPressed) m.y += 1;
            if (kb.sKey.isPressed) m.y -= 1;
            if (kb.dKey.isPressed) m.x += 1;
            if (kb.aKey.isPressed) m.x -= 1;
        }

        if (inputEnabled && lookEnabled && mouse != null)
        {
            // Pixels times sens give degrees: 100 pixels is 8 degrees. Pitch is clamped to ±85,
            // and yaw is unbounded.
            Vector2 look = mouse.delta.ReadValue() * sens;
            yawDelta = look.x; pitchDelta = -look.y;
            yaw += look.x;
            pitch = Mathf.Clamp(pitch - look.y, -85f, 85f);
        }
        // The body turns only by yaw; pitch lives on the camera alone.
        transform.rotation = Quaternion.Euler(0, yaw, 0);

        Vector3 wish = transform.forward * m.y + transform.right * m.x;
        // Diagonal input has length 1.41, so it is cut to 1; smaller input stays as it is.
        if (wish.sqrMagnitude > 1f) wish.Normalize();

        bool grounded = cc.isGrounded;
        coyoteT = grounded ? 0.1f : coyoteT - dt;
        if (inputEnabled && kb != null && kb.spaceKey.wasPressedThisFrame) jumpBufT = 0.12f;
        else jumpBufT -= dt;

        Vector3 target = new Vector3(vel.x, 0, vel.z);
        if (sliding)
        {
            slideT -= dt;
            // The ratio runs from 1 to 0, so speed eases from slideSpeed down to speed; with
            // Run.SlideMul at 1, that is 18, then 15 halfway, then 12.
            target = slideDir * Mathf.Lerp(speed, slideSpeed, slideT / (slideTime * Run.SlideMul));
            if (slideT <= 0 || (kb != null && !kb.shiftKey.isPressed)) sliding = false;
        }
        else
        {
            // The rate speed/accelTime is 80 per second², so reaching 12 from rest takes 0.15 s.
            target = Vector3.MoveTowards(target, wish * speed, speed / accelTime * dt);
            if (inputEnabled && kb != null && kb.shiftKey.wasPressedThisFrame && grounded)
            {
                sliding = true; slideT = slideTime * Run.SlideMul;
                // Slides along the current motion if it exceeds about 0.32 m/s, else along facing.
                slideDir = target.sqrMagnitude > 0.1f ? target.normalized : transform.forward;
            }
        }

        // A small constant downward speed keeps the controller pressed to the ground, so
        // isGrounded stays true.
        if (grounded && vel.y < 0) vel.y = -2f;
        if (jumpBufT > 0 && coyoteT > 0)
        {
            // Launch speed sqrt(2·30·1.5) ≈ 9.49 m/s peaks at jumpHeight.
            vel.y = Mathf.Sqrt(2f * gravity * jumpHeight);
            jumpedThisFrame = true;
            sliding = false;        // no tap-shift-then-space hop
            // Clearing both stops one press from firing a second jump.
            jumpBufT = 0; coyoteT = 0;
        }
        vel.y -= gravity * dt;

        vel.x = target.x; vel.z = target.z;
        // Taken before the move, while it still holds the speed at impact, for the landing dip.
        float fallSpeed = -vel.y;

        cc.Move(vel * dt);
        if ((cc.collisionFlags & CollisionFlags.Above) != 0 && vel.y > 0) vel.y = 0;

        // Landing dip: fall speed (capped at 15) kicks the dip down, then a damped
        // spring eases it back.
        if (cc.isGrounded && !wasGrounded)
            dipVel -= Mathf.Clamp(fallSpeed, 0, 15) * 0.08f;
        wasGrounded = cc.isGrounded;
        // Spring stiffness 120 and damping 14; a 15 m/s landing adds -1.2 to dipVel.
        dipVel += (-dip * 120f - dipVel * 14f) * dt;
        dip += dipVel * dt;

        // Decay grows with recoil: at 6 degrees it falls at 64 degrees per second.
        recoil = Mathf.MoveTowards(recoil, 0, (4f + recoil * 10f) * dt);

        // Strafe roll, eased toward target. Local-right component of velocity.
        float sx = Vector3.Dot(target, transform.right) / speed;
        // Full-speed strafing leans 1.5 degrees; exponential easing keeps the rate the same at any
        // frame rate.
        roll = Mathf.Lerp(roll, -sx * 1.5f, 1f - Mathf.Exp(-10f * dt));

        PlaceCam(dt);
    }

    void PlaceCam(float dt)
    {
        float target = sliding ? eye - 0.6f : eye;
        // A camY of 0 means unset, so it snaps to the target instead of easing.
        camY = camY == 0f ? target
            : Mathf.Lerp(camY, target, 1f - Mathf.Exp(-20f * Mathf.Max(dt, 1e-4f)));
        cam.transform.position = transform.position + Vector3.up * (camY + dip);
        cam.transform.rotation = Quaternion.Euler(pitch - recoil, yaw, roll);
    }

    /// <summary>Velocity in the player's own frame: x = forward, y = strafe.</summary>
    public Vector2 LocalSpeed()
    {
        // Vertical velocity is dropped, and the result uses the vel from the last Update.
        Vector3 v = new Vector3(vel.x, 0, vel.z);
        return new Vector2(Vector3.Dot(v, transform.forward), Vector3.Dot(v, transform.right));
    }
}
