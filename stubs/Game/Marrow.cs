// Stand-ins for the game's two types that the mod hooks with Harmony (the game itself is not rebuilt): the gun,
// whose Fire casts the bullet from its fire point, and the limb's broadcaster, whose ReceiveAttack takes the push.
using System.Runtime.CompilerServices;
using UnityEngine;

namespace Il2CppSLZ.Marrow
{
    public class Gun : Component
    {
        public Transform firePointTransform;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Fire()
        {
            var dir = firePointTransform.forward;
            if (Physics.Raycast(firePointTransform.position, dir, out var hit, 200f, -1, QueryTriggerInteraction.Ignore))
                hit.collider.GetComponent<PuppetMasta.MuscleCollisionBroadcaster>()?.ReceiveAttack(dir * 12f);
        }
    }
}

namespace Il2CppSLZ.Marrow.PuppetMasta
{
    public class MuscleCollisionBroadcaster : Component
    {
        // The push reaches the limb's body at the next physics step, as an impulse does.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void ReceiveAttack(Vector3 push)
        {
            var rb = GetComponent<Rigidbody>();
            rb.pending += push / rb.mass;
        }
    }
}
