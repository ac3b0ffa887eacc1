using UnityEngine;

namespace AirFight {
public class Debris : MonoBehaviour {
    Vector3 _v, _spin;
    float _age;
    bool _calm;
    bool _counted;      // also → Breakup's live count
    bool _landed;
    float _rest;

    public Vector3 Velocity => _v;

    // What height does a falling piece rest at? Over a field's strip → the
    // deck it's falling onto; else high sky → a sentinel far below (so a
    // piece dropped from height doesn't float back up); else the terrain
    // height.
    static int _terrain = -2;
    public static float RestHeight(Vector3 pos) {
        Airfield f = Airfield.OverLand(pos);
        if (f != null) return f.deckY;
        if (pos.y > 400f) return -1000f;
        // -2 means the layer has not been looked up yet. NameToLayer gives -1 for a missing layer,
        // so the lookup runs only once, and without that layer the piece rests at height 0.
        if (_terrain == -2) _terrain = LayerMask.NameToLayer("Terrain");
        if (_terrain < 0) return 0f;
        // The ray starts 60 above the piece and reaches 600, so it finds terrain down to 540 below
        // the piece. A miss also rests at 0.
        if (Physics.Raycast(pos + Vector3.up * 60f, Vector3.down, out RaycastHit hit, 600f, 1 << _terrain,
                            QueryTriggerInteraction.Ignore))
            return hit.point.y;
        return 0f;
    }

    public void Init(Vector3 v, Vector3 spin, float life, bool calm) {
        // Calm = shot-down aircraft wreckage drifts down slowly at a capped
        // speed. Otherwise the piece flies off at the parent's speed under
        // full gravity and light air drag.
        _calm = calm;
        _spin = spin;
        _v = calm ? Vector3.ClampMagnitude(v, 9f) : v;
        Breakup.ShardBorn();
        _counted = true;
    }

    void Update() {
        float dt = Time.deltaTime;
        _age += dt;
        // A landed piece rests on its height: no more gravity.
        if (!_landed) _v += Vector3.down * ((_calm ? 2f : 26f) * dt);
        _v *= 1f - (_calm ? 1.2f : 0.16f) * dt;
        // The calm piece's speed cap.
        if (_calm && _v.magnitude > 9f) _v = _v.normalized * 9f;
        transform.position += _v * dt;
        transform.Rotate(_spin * dt, Space.World);
        if (!_landed) {
            // Only a descending piece can land, so one thrown upward passes its rest height on the
            // way up.
            if (_v.y <= 0f) {
                float h = RestHeight(transform.position);
                if (transform.position.y <= h) {
                    Vector3 p = transform.position; p.y = h; transform.position = p;
                    // Snap to the rest height and stop falling.
                    _v.y = 0f;
                    _landed = true;
                }
            }
        }
        if (_landed) {
            _rest += dt;
            if (_rest > 6f) {
                Destroy(gameObject);
                return;
            }
        } else if (_age > 40f) {
            Destroy(gameObject);   // a lost piece too
        }
    }

    void OnDestroy() {
        // This pairs each ShardBorn with exactly one ShardDied. A piece destroyed before Init
        // never touches the count.
        if (!_counted) return;
        _counted = false;
        Breakup.ShardDied();
    }
}

}
