using UnityEngine;

namespace Bibliothecaire;

/// <summary>
/// Shrinks the cart smoothly toward a target scale while its owner is active, then
/// grows it back and removes itself once it is at full size again.
/// </summary>
public class CartShrink : MonoBehaviour
{
    float target = 1f;
    float current = 1f;
    Vector3 original;
    MonoBehaviour owner;

    internal static void Set(GameObject go, float factor, MonoBehaviour owner)
    {
        if (!go) return;
        var s = go.GetComponent<CartShrink>();
        if (!s)
        {
            // A full-size request for a cart that is not shrinking needs no component.
            if (factor >= 0.999f) return;
            s = go.AddComponent<CartShrink>();
            s.original = go.transform.localScale;
        }
        // The factor is limited to 0.3..1, so the cart never drops below 30% of its size.
        s.target = Mathf.Clamp(factor, 0.3f, 1f);
        s.owner = owner;
    }

    void Update()
    {
        // A missing or disabled owner grows the cart back, which then removes this component.
        if (!owner || !owner.isActiveAndEnabled) target = 1f;

        // a slow, readable deflation (scale is purely visual)
        current = Mathf.MoveTowards(current, target, Time.deltaTime * 1.2f);
        // At 1.2 per second, going from 1 to the 0.3 floor takes about 0.58 s.
        transform.localScale = original * current;

        if (target >= 0.999f && current >= 0.999f)
        {
            transform.localScale = original;
            Destroy(this);
        }
    }

    void OnDestroy()
    {
        // Restores full size if the component is destroyed mid-shrink.
        if (this && transform) transform.localScale = original;
    }
}
