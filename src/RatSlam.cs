using UnityEngine;

namespace RoiDesRats;

// Sits on the king's rigidbody object, where the engine reports the body's collisions, and hands
// each one to the AI (RatKingAI.Body decides whether it is a slam).
internal class RatSlam : MonoBehaviour
{
    internal RatKingAI ai;

    void OnCollisionEnter(Collision c)
    {
        if (ai) ai.Body(c);
    }
}
