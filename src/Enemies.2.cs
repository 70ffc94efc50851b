using UnityEngine;

public enum Move { Punch, Finger, Fireball, Horns }
/// <summary>
/// Declaration order sets which shuffled voice group each kind takes, so reordering or adding kinds
/// changes the pairings.
/// </summary>
public enum EKind { Police, Suit, Dog, Warmer, Fused, Runner, Window, Noise, Headset }
