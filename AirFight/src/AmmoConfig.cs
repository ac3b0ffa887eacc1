using UnityEngine;

namespace AirFight
{
    /// <summary>
    /// Per-round behaviour. Penetration is an abstract figure in millimetres of
    /// equivalent armour. An authored asset in Resources overrides the
    /// built-in defaults below.
    /// </summary>
    [CreateAssetMenu(fileName = "AmmoConfig", menuName = "AirFight/Ammo Config")]
    public class AmmoConfig : ScriptableObject
    {
        public AmmoType ammoType;
        public string displayName = "AP";
        [Tooltip("Abstract penetration in mm at the muzzle; compared against equivalent armour.")]
        public float penetrationMm = 28f;
        public int fragmentCount = 2;
        public float fragmentSpeedM = 220f;
        public float tntEquivalent = 0.2f;
        public bool incendiary;

        /// <summary>Built-in defaults per round type.</summary>
        public static AmmoConfig Make(AmmoType t)
        {
            AmmoConfig a = CreateInstance<AmmoConfig>();
            a.ammoType = t;
            // There is no default branch. A type not listed keeps the field initialisers: "AP", 28
            // mm, 2 fragments at 220, 0.2 TNT, not incendiary.
            switch (t)
            {
                case AmmoType.AP:
                    a.displayName = "AP 穿甲";    a.penetrationMm = 30f; a.fragmentCount = 2;  a.fragmentSpeedM = 240f; a.tntEquivalent = 0.15f; a.incendiary = false; break;
                case AmmoType.HE:
                    // HE trades penetration (12 mm against AP's 30) for the most fragments (9) and
                    // the largest charge (1.0).
                    a.displayName = "HE 高爆";    a.penetrationMm = 12f; a.fragmentCount = 9;  a.fragmentSpeedM = 280f; a.tntEquivalent = 1.0f;  a.incendiary = false; break;
                case AmmoType.Incendiary:
                    a.displayName = "燃烧";      a.penetrationMm = 9f;  a.fragmentCount = 3;  a.fragmentSpeedM = 200f; a.tntEquivalent = 0.3f;  a.incendiary = true;  break;
                case AmmoType.API:
                    a.displayName = "API 穿燃";   a.penetrationMm = 22f; a.fragmentCount = 5;  a.fragmentSpeedM = 250f; a.tntEquivalent = 0.6f;  a.incendiary = true;  break;
            }
            return a;
        }

        /// <summary>Loads an authored config from Resources; falls back to the built-in defaults.</summary>
        public static AmmoConfig Load(AmmoType t)
        {
            // One asset per type, named from the enum. AmmoType.HE looks for "Damage/Ammo_HE".
            AmmoConfig res = Resources.Load<AmmoConfig>("Damage/Ammo_" + t.ToString());
            // A loaded asset is shared by every caller, whereas Make returns a new instance each
            // time.
            if (res != null) return res;
            return Make(t);
        }
    }
}
