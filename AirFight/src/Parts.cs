using System.Collections.Generic;
using UnityEngine;

namespace AirFight
{
    /// <summary>
    /// One defined part on an aircraft: where it sits, how thick it is, how much
    /// punishment it can take, and which of the five hit-zones it belongs to.
    /// (机身 / 左右翼根 / 襟翼 / 翼端 / 尾翼 / 引擎 / 座舱 / 飞行员 / 液压 / 雷达 / 油箱).
    /// </summary>
    [System.Serializable]
    public class PartDef
    {
        public PartType type;
        public string displayName;
        public bool isExternal;
        public bool isStructuralSpar;
        public float armorMm;
        public float integrity;
        public Vector3 localCenter;
        public Vector3 localSize;

        public bool isFuel;
        public float fuelUnits;

        public bool isWingSection;
        /// <summary>
        /// Share of a side's lift. See the per-side sums in the catalogues.
        /// </summary>
        public float liftShare;

        public bool isFlap;
        /// <summary>
        /// Left at 1 unless a part sets it. Both catalogues set it on the wing tips only, and to
        /// the same 1.
        /// </summary>
        public float sparThreshold = 1f;

        public bool isHydraulic;
        public bool isPilot;
        public bool isRadar;

        public HitZone zone;
    }

    /// <summary>
    /// The catalogue of parts for a given airframe class. Start from the
    /// authored default; a catalogue asset at Resources/Damage/PartCatalog
    /// overrides the numbers without a code change (Load reads it in
    /// preference to the fallback below).
    /// </summary>
    [CreateAssetMenu(fileName = "PartCatalog", menuName = "AirFight/Part Catalog")]
    public class PartCatalog : ScriptableObject
    {
        public List<PartDef> parts = new List<PartDef>();

        /// <summary>
        /// The default 机身 airframe: six wing sections (two roots, two flaps,
        /// two tips), two tail surfaces (vertical + horizontal), one engine and
        /// a cockpit, plus four internal systems (pilot, hydraulics, two fuel
        /// tanks). This is only the fallback set.
        /// </summary>
        public static PartCatalog DefaultCatalog()
        {
            // Every call builds a fresh instance, so changes to one aircraft's catalogue never
            // reach another built from the defaults.
            PartCatalog c = CreateInstance<PartCatalog>();
            // Parts are appended in the order written, so the list order is the authoring order
            // below.
            System.Action<PartDef> Add = d => c.parts.Add(d);

            // External structures — zone, armour and integrity.
            Add(new PartDef { type = PartType.Fuselage,    displayName = "机身",   isExternal = true, armorMm = 12f, integrity = 100f, zone = HitZone.Body });
            // Per side, liftShare adds to 1.0: root 0.52 + flap 0.10 + tip 0.38. Keep the three in
            // step when retuning one.
            Add(new PartDef { type = PartType.WingRootL,   displayName = "左翼根", isExternal = true, isWingSection = true, liftShare = 0.52f, isFuel = true, fuelUnits = 0.55f, armorMm = 9f, integrity = 62f, zone = HitZone.WingL });
            Add(new PartDef { type = PartType.WingRootR,   displayName = "右翼根", isExternal = true, isWingSection = true, liftShare = 0.52f, isFuel = true, fuelUnits = 0.55f, armorMm = 9f, integrity = 62f, zone = HitZone.WingR });
            Add(new PartDef { type = PartType.FlapL,       displayName = "左襟翼", isExternal = true, isWingSection = true, isFlap = true, liftShare = 0.10f, armorMm = 5f, integrity = 26f, zone = HitZone.WingL });
            Add(new PartDef { type = PartType.FlapR,       displayName = "右襟翼", isExternal = true, isWingSection = true, isFlap = true, liftShare = 0.10f, armorMm = 5f, integrity = 26f, zone = HitZone.WingR });
            // Only the two tips are flagged as structural spars; roots and flaps leave
            // isStructuralSpar false.
            Add(new PartDef { type = PartType.WingTipL,    displayName = "左翼端", isExternal = true, isWingSection = true, isStructuralSpar = true, sparThreshold = 1f, liftShare = 0.38f, armorMm = 7f, integrity = 50f, zone = HitZone.WingL });
            Add(new PartDef { type = PartType.WingTipR,    displayName = "右翼端", isExternal = true, isWingSection = true, isStructuralSpar = true, sparThreshold = 1f, liftShare = 0.38f, armorMm = 7f, integrity = 50f, zone = HitZone.WingR });
            // Tail and engine parts leave localCenter and localSize at zero. Only the cockpit and
            // the internal systems here set a box.
            Add(new PartDef { type = PartType.TailV,       displayName = "垂尾",   isExternal = true, armorMm = 6f, integrity = 40f, zone = HitZone.Tail });
            Add(new PartDef { type = PartType.TailH,       displayName = "平尾",   isExternal = true, armorMm = 6f, integrity = 40f, zone = HitZone.Tail });
            Add(new PartDef { type = PartType.Engine,      displayName = "引擎",   isExternal = true, armorMm = 10f, integrity = 90f, zone = HitZone.Engine });
            Add(new PartDef { type = PartType.Cockpit,     displayName = "座舱",   isExternal = true, armorMm = 6f, integrity = 45f, zone = HitZone.Body,
                localCenter = new Vector3(0f, 0.45f, 0.9f), localSize = new Vector3(1.4f, 1.0f, 1.6f) });

            // Internal systems.
            Add(new PartDef { type = PartType.Pilot,       displayName = "飞行员", isExternal = false, isPilot = true,     armorMm = 0f, integrity = 25f,
                localCenter = new Vector3(0f, 0.55f, 0.6f), localSize = new Vector3(0.7f, 1.1f, 0.9f) });
            Add(new PartDef { type = PartType.Hydraulics,  displayName = "液压",   isExternal = false, isHydraulic = true, armorMm = 4f, integrity = 35f,
                localCenter = new Vector3(0.4f, -0.1f, -0.4f), localSize = new Vector3(0.5f, 0.4f, 1.2f) });
            // Type is not unique: both tanks are PartType.Fuel and are told apart only by
            // displayName and position. Any lookup by type meets two entries.
            Add(new PartDef { type = PartType.Fuel,        displayName = "油箱前", isExternal = false, isFuel = true,       armorMm = 3f, integrity = 30f, fuelUnits = 1f,
                localCenter = new Vector3(-0.3f, -0.2f, 0.2f), localSize = new Vector3(0.9f, 0.6f, 1.2f) });
            Add(new PartDef { type = PartType.Fuel,        displayName = "油箱后", isExternal = false, isFuel = true,       armorMm = 3f, integrity = 30f, fuelUnits = 1f,
                localCenter = new Vector3(0.2f, -0.2f, -1.2f), localSize = new Vector3(0.9f, 0.6f, 1.2f) });

            return c;
        }

        /// <summary>
        /// Loads the authored default from Resources (assets/Resources/Damage/PartCatalog)
        /// or falls back to the built-in defaults. Safe to call every time an aircraft is built.
        /// </summary>
        public static PartCatalog Load()
        {
            PartCatalog res = Resources.Load<PartCatalog>("Damage/PartCatalog");
            // A missing asset, a null list or an empty list all fall back to the defaults, so an
            // empty authored catalogue never yields a partless aircraft.
            if (res != null && res.parts != null && res.parts.Count > 0)
                return res;
            return DefaultCatalog();
        }

        /// <summary>
        /// The jet airframe with one or two engines (clamped). A twin names its
        /// engines left and right; a single has one turbine. Adds a radar to the
        /// internal systems.
        /// </summary>
        public static PartCatalog JetCatalog(int engines)
        {
            // 0 or negative gives one engine, and 3 or more gives two.
            engines = Mathf.Clamp(engines, 1, 2);
            PartCatalog c = CreateInstance<PartCatalog>();
            System.Action<PartDef> Add = d => c.parts.Add(d);

            // External structures.
            Add(new PartDef { type = PartType.Fuselage,  displayName = "机身",   isExternal = true, armorMm = 14f, integrity = 110f, zone = HitZone.Body });
            // Same per-side lift split as the default (0.52 + 0.10 + 0.38 = 1.0). Fuel totals 0.55
            // + 0.55 + 1.4 + 1.6 = 4.1 units.
            Add(new PartDef { type = PartType.WingRootL, displayName = "左翼根", isExternal = true, isWingSection = true, liftShare = 0.52f, isFuel = true, fuelUnits = 0.55f, armorMm = 10f, integrity = 70f, zone = HitZone.WingL });
            Add(new PartDef { type = PartType.WingRootR, displayName = "右翼根", isExternal = true, isWingSection = true, liftShare = 0.52f, isFuel = true, fuelUnits = 0.55f, armorMm = 10f, integrity = 70f, zone = HitZone.WingR });
            Add(new PartDef { type = PartType.FlapL,     displayName = "左襟翼", isExternal = true, isWingSection = true, isFlap = true, liftShare = 0.10f, armorMm = 6f, integrity = 30f, zone = HitZone.WingL });
            Add(new PartDef { type = PartType.FlapR,     displayName = "右襟翼", isExternal = true, isWingSection = true, isFlap = true, liftShare = 0.10f, armorMm = 6f, integrity = 30f, zone = HitZone.WingR });
            Add(new PartDef { type = PartType.WingTipL,  displayName = "左翼端", isExternal = true, isWingSection = true, isStructuralSpar = true, sparThreshold = 1f, liftShare = 0.38f, armorMm = 8f, integrity = 60f, zone = HitZone.WingL });
            Add(new PartDef { type = PartType.WingTipR,  displayName = "右翼端", isExternal = true, isWingSection = true, isStructuralSpar = true, sparThreshold = 1f, liftShare = 0.38f, armorMm = 8f, integrity = 60f, zone = HitZone.WingR });
            Add(new PartDef { type = PartType.TailV,     displayName = "垂尾",   isExternal = true, armorMm = 7f, integrity = 45f, zone = HitZone.Tail });
            Add(new PartDef { type = PartType.TailH,     displayName = "平尾",   isExternal = true, armorMm = 7f, integrity = 45f, zone = HitZone.Tail });
            // A twin adds two PartType.Engine entries in the Engine zone, so engine lookups by
            // type must expect one or two.
            for (int i = 0; i < engines; i++)
                Add(new PartDef { type = PartType.Engine, displayName = engines > 1 ? (i == 0 ? "左发" : "右发") : "涡轮", isExternal = true, armorMm = 12f, integrity = 110f, zone = HitZone.Engine });
            Add(new PartDef { type = PartType.Cockpit,  displayName = "座舱",   isExternal = true, armorMm = 8f, integrity = 55f, zone = HitZone.Body });

            // Internal — 飞行员 · 液压 · 雷达 · 两油箱.
            Add(new PartDef { type = PartType.Pilot,     displayName = "飞行员", isExternal = false, isPilot = true, armorMm = 0f, integrity = 25f });
            Add(new PartDef { type = PartType.Hydraulics, displayName = "液压", isExternal = false, isHydraulic = true, armorMm = 5f, integrity = 45f });
            Add(new PartDef { type = PartType.Radar,     displayName = "雷达",   isExternal = false, isRadar = true, armorMm = 8f, integrity = 40f });
            Add(new PartDef { type = PartType.Fuel,      displayName = "油箱前", isExternal = false, isFuel = true, armorMm = 4f, integrity = 35f, fuelUnits = 1.4f });
            Add(new PartDef { type = PartType.Fuel,      displayName = "油箱后", isExternal = false, isFuel = true, armorMm = 4f, integrity = 35f, fuelUnits = 1.6f });
            return c;
        }

        /// <summary>The catalogue an aircraft of this class is built with.</summary>
        public static PartCatalog ForAirframe(bool jet, int engines)
        {
            // Jets are always built in code and never read the Resources asset. For a propeller
            // airframe, engines is ignored.
            return jet ? JetCatalog(engines) : Load();
        }
    }
}
