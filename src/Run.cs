/*
 * Static run state shared across scenes, with formulas that derive weapon stats from pickup counts
 * in stacks. NewGame resets all of it. Unlocked moves form a bitmask indexed by Move's integer
 * value.
 */
using UnityEngine;

/// <summary>Weapon rules and cross-scene run state.</summary>
public static class Run
{
    public static float cap = 2f;
    public static int unlocked = 1;
    public static Move active = Move.Punch;
    public static int[] stacks = new int[11];        // per-pickup collected count
    public static bool[] firstKillDone = new bool[3];
    public static bool callFailed;
    public static int good, neg;
    public static Move? pendingSwitch;

    // finger tutorial flags (reset on new game)
    public static bool fingerCheckpoint;
    public static int tutKills, tutAlt, tutShift;

    public static readonly string[] MoveNames = { "Кулак", "Огонь из пальца", "Фаерболы", "Коза" };

    public static bool AllMovesPref
    {
        get => PlayerPrefs.GetInt("allMoves", 0) == 1;
        set { PlayerPrefs.SetInt("allMoves", value ? 1 : 0); PlayerPrefs.Save(); }
    }

    public static void NewGame()
    {
        cap = 2f;
        callFailed = false;
        good = neg = 0;
        // 15 sets the low four bits; 1 sets only bit 0.
        unlocked = AllMovesPref ? 15 : 1;
        active = Move.Punch;
        pendingSwitch = null;
        stacks = new int[11];
        firstKillDone = new bool[3];
        fingerCheckpoint = false;
        tutKills = tutAlt = tutShift = 0;
    }

    public static bool Has(Move m) => (unlocked & (1 << (int)m)) != 0;

    /// <summary>
    /// pendingSwitch is set only for a move gained just now.
    /// </summary>
    public static void Unlock(Move m)
    {
        if (Has(m)) return;
        unlocked |= 1 << (int)m;
        pendingSwitch = m;
    }

    /// <summary>
    /// Each stacks[2] cuts decay by 0.05 and reaches the 0.05 floor at 3.
    /// </summary>
    public static float DecayPerSec => Mathf.Max(0.05f, 0.2f - 0.05f * stacks[2]);
    /// <summary>
    /// stacks[8] scales punch kills only while Punch is active.
    /// </summary>
    public static float KillGain(bool punch) => (0.5f + 0.1f * stacks[3]) * ((punch && active == Move.Punch) ? 1 + stacks[8] : 1);
    public static float DamageMul => Mathf.Pow(0.9f, stacks[9]);
    public static float SlideMul => 1 + 0.15f * stacks[10];

    public static float ShotCost(Move m)
    {
        float c = m switch { Move.Finger => 4f, Move.Horns => 1, Move.Fireball => 10, _ => 0 };
        // Cost in hundredths, never negative: Fireball 10 with stacks[4]=2 gives 0.08.
        return Mathf.Max(0, c - stacks[4]) / 100f;
    }

    public static float FireRate(Move m) => m switch { Move.Horns => 7f * (1 + 0.1f * stacks[6]), Move.Finger => 2f, Move.Fireball => 0.7f, _ => 1.5f };
    public static int FireballCount => 5 + 2 * stacks[5];
    public static int Pierce => 2 * stacks[7];
}
