using UnityEngine;

namespace AirFight
{
    /// <summary>
    /// The F-4's detachable gun pod (B key, touch button). Unfitted, the gun is off and the HUD's
    /// GUN row reads POD OFF; a dead aircraft's gun stays off.
    /// </summary>
    public class GunPod : MonoBehaviour
    {
        public bool fitted = true;

        public void Toggle()
        {
            fitted = !fitted;
            var ac = GetComponent<Aircraft>();
            if (ac != null && ac.alive && ac.guns != null) ac.guns.enabled = fitted;
        }
    }
}
