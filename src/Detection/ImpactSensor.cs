/*
 * Sends each collision-enter event on its GameObject straight to ImpactRouter.OnCollision, keeping
 * no state of its own.
 */
using MelonLoader;
using UnityEngine;

namespace MapDestruction.Detection
{
    [RegisterTypeInIl2Cpp]
    public class ImpactSensor : MonoBehaviour
    {
        public ImpactSensor(nint ptr) : base(ptr) { }

        public void OnCollisionEnter(Collision collision)
        {
            ImpactRouter.OnCollision(collision);
        }
    }
}
