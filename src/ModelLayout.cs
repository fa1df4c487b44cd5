using UnityEngine;

namespace Bibliothecaire;

/// <summary>
/// The model's layout: its parts, their parents and joint pivots, and the cart's
/// handles and book slots.
/// </summary>
internal static class ModelLayout
{
    // part names
    public static readonly string[] Parts = { "pelvis", "torso", "head", "trumpet_l", "trumpet_r", "glasses", "upperarm_l", "forearm_l", "upperarm_r", "forearm_r", "book", "thigh_l", "shin_l", "foot_l", "thigh_r", "shin_r", "foot_r", "cart", "wheel_fl", "wheel_fr", "wheel_bl", "wheel_br", "tape" };
    /// <summary>
    /// Parents and Pivots are index-aligned with Parts; an empty parent marks a root part (pelvis,
    /// cart, tape).
    /// </summary>
    public static readonly string[] Parents = { "", "pelvis", "torso", "head", "head", "head", "torso", "upperarm_l", "torso", "upperarm_r", "forearm_r", "pelvis", "thigh_l", "shin_l", "pelvis", "thigh_r", "shin_r", "", "cart", "cart", "cart", "cart", "" };
    // joint pivots in m, model local space
    public static readonly Vector3[] Pivots =
    {
        new Vector3(0, 0.92f, 0), new Vector3(0, 0.95f, 0), new Vector3(0, 1.47f, -0.01f),
        new Vector3(-0.09f, 1.665f, -0.01f), new Vector3(0.09f, 1.665f, -0.01f), new Vector3(0, 1.632f, 0.104f),
        new Vector3(-0.172f, 1.40f, 0), new Vector3(-0.178f, 1.11f, 0), new Vector3(0.172f, 1.40f, 0), new Vector3(0.178f, 1.11f, 0), new Vector3(0.178f, 0.84f, 0),
        new Vector3(-0.072f, 0.90f, 0), new Vector3(-0.072f, 0.48f, 0), new Vector3(-0.072f, 0.075f, 0), new Vector3(0.072f, 0.90f, 0), new Vector3(0.072f, 0.48f, 0), new Vector3(0.072f, 0.075f, 0),
        new Vector3(0, 0, 0.30f), new Vector3(-0.265f, 0.045f, 1.29f), new Vector3(0.265f, 0.045f, 1.29f), new Vector3(-0.265f, 0.045f, 0.38f), new Vector3(0.265f, 0.045f, 0.38f),
        new Vector3(0, 0, 0.00f)
    };

    /// <summary>
    /// Matches the pivots: upperarm_l at y 1.40 down to forearm_l at y 1.11 is 0.29 m.
    /// </summary>
    public const float ArmUpper = 0.29f;   // upperarm_l to forearm_l
    public const float ArmLower = 0.33f;   // forearm_l to the hand, where the book is held
    // the cart's handles, cart-local space
    public static readonly Vector3 HandleL = new Vector3(-0.17f, 0.905f, 0.288f);
    /// <summary>
    /// The handles mirror each other across the cart's centre line, 0.34 m apart.
    /// </summary>
    public static readonly Vector3 HandleR = new Vector3(0.17f, 0.905f, 0.288f);
    // the book slots along the deck
    public static readonly Vector3[] CartSlots =
    {
        new Vector3(0, 0.846f, 0.35f), new Vector3(0, 0.846f, 0.835f), new Vector3(0, 0.846f, 1.32f),
    };
}
