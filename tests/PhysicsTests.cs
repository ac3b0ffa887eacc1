/*
 * Tests the physics layer directly. Box and Body build colliders and gravity-free rigid bodies,
 * attaching a Hits recorder that keeps every OnCollisionEnter. The tests then step
 * Physics.Simulate or call the casts and compare positions, contacts, distances and normals within
 * small tolerances.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using Xunit;

// The engine stand-in's physics (stubs/UnityEngine/Physics): sweep collisions and casts. Each test
// builds its own objects high above the game's world and removes them afterwards.
public class PhysicsTests
{
    /// <summary>
    /// Keeps every collision it receives, so the tests can count how many times a contact is
    /// reported and inspect it.
    /// </summary>
    sealed class Hits : MonoBehaviour
    {
        public readonly List<Collision> got = new List<Collision>();
        void OnCollisionEnter(Collision c) => got.Add(c);
    }

    /// <summary>
    /// The default tolerance is 1 mm.
    /// </summary>
    static void Near(float expected, float actual, float tol = 1e-3f) =>
        Assert.True(Math.Abs(expected - actual) <= tol, $"expected {expected}, got {actual}");

    static GameObject Box(string name, Vector3 pos, Vector3 size)
    {
        var go = new GameObject(name);
        go.transform.position = pos;
        go.AddComponent<BoxCollider>().size = size;
        return go;
    }

    static Hits Body(GameObject go, Vector3 v, bool kinematic = false)
    {
        var rb = go.AddComponent<Rigidbody>();
        // Gravity is off so that only the velocity set here moves the body.
        rb.useGravity = false;
        rb.isKinematic = kinematic;
        rb.velocity = v;
        return go.AddComponent<Hits>();
    }

    [Fact]
    public void BodiesClosingAt300MetresASecondMeetWithinTheStep()
    {
        // Boxes 0.5 m deep along the path; A moves 6 m a step, so at no step end do they overlap.
        var a = Box("A", new Vector3(0f, 5000f, 0f), new Vector3(0.5f, 1f, 1f));
        // B's near face is at x = 30.75. After five 0.02 s steps A's front face is at 30.25; after
        // six, A spans 35.75–36.25 and is already past B. Only a check along the swept path can
        // find the contact.
        var b = Box("B", new Vector3(31f, 5000f, 0f), new Vector3(0.5f, 1f, 1f));
        // K is kinematic and 50 m away in z: it must neither move nor collide.
        var k = Box("K", new Vector3(0f, 5000f, 50f), Vector3.one);
        Hits ha = Body(a, new Vector3(300f, 0f, 0f)), hb = Body(b, Vector3.zero), hk = Body(k, new Vector3(100f, 0f, 0f), true);
        for (int i = 0; i < 10; i++) Physics.Simulate(0.02f);

        // 300 m/s × 10 steps × 0.02 s = 60 m, so the contact does not slow A.
        Near(60f, a.transform.position.x);
        Near(0f, k.transform.position.x);    // kinematic: stays where the code put it
        Assert.Single(ha.got);
        Assert.Single(hb.got);
        Assert.Empty(hk.got);
        // Each side sees the other's collider, and their relative velocities have opposite signs.
        Assert.Same(b.GetComponent<BoxCollider>(), ha.got[0].collider);
        Assert.Same(a.GetComponent<BoxCollider>(), hb.got[0].collider);
        Near(300f, ha.got[0].relativeVelocity.x);
        Near(-300f, hb.got[0].relativeVelocity.x);
        Near(0f, ha.got[0].relativeVelocity.y + ha.got[0].relativeVelocity.z);
        Vector3 p = ha.got[0].contacts[0].point;
        Assert.InRange(p.x, 30f, 31.5f);
        Near(5000f, p.y, 0.6f);
        // The objects are removed so they cannot affect the other tests' queries.
        foreach (var go in new[] { a, b, k }) UnityEngine.Object.DestroyImmediate(go);
    }

    [Fact]
    public void SphereCastHitsTheNearestFaceAndIgnoresTheBoxItStartsIn()
    {
        // Near spans z from −1 to 1 and Far spans z from 9 to 11.
        var near = Box("Near", new Vector3(1000f, 5000f, 0f), new Vector3(2f, 2f, 2f));
        var far = Box("Far", new Vector3(1000f, 5000f, 10f), new Vector3(2f, 2f, 2f));
        var from = new Vector3(1000.3f, 5000.2f, -10f);

        Assert.True(Physics.SphereCast(from, 0.5f, Vector3.forward, out RaycastHit hit, 30f, ~0, QueryTriggerInteraction.Ignore));
        Assert.Same(near.GetComponent<BoxCollider>(), hit.collider);
        // The sphere of radius 0.5 touches Near's face at z = −1 when its centre reaches z = −1.5,
        // which is 8.5 m from the start.
        Near(8.5f, hit.distance);
        Near(1000.3f, hit.point.x); Near(5000.2f, hit.point.y, 2e-3f); Near(-1f, hit.point.z);
        Near(-1f, hit.normal.z); Near(0f, hit.normal.x); Near(0f, hit.normal.y);

        // Starting inside Near: it is not reported, and the cast goes on to Far.
        Assert.True(Physics.SphereCast(new Vector3(1000f, 5000f, 0f), 0.5f, Vector3.forward, out hit, 30f, ~0,
            QueryTriggerInteraction.Ignore));
        Assert.Same(far.GetComponent<BoxCollider>(), hit.collider);
        // Far's near face is at z = 9.
        Near(9f, hit.point.z);
        foreach (var go in new[] { near, far }) UnityEngine.Object.DestroyImmediate(go);
    }

    [Fact]
    public void RayDownHitsTheTerrainMeshTriangleOnlyWithTheTerrainLayerInTheMask()
    {
        // A slope rising 1 m for every 10 m of x, on the Terrain layer.
        var mesh = new Mesh
        {
            vertices = new[] { new Vector3(-50f, 0f, -50f), new Vector3(50f, 10f, -50f), new Vector3(50f, 10f, 50f), new Vector3(-50f, 0f, 50f) },
            triangles = new[] { 0, 2, 1, 0, 3, 2 },
        };
        var go = new GameObject("Slope");
        // With the mesh offset by this position, the probe at x = 2020 sits over local x = 20,
        // where the slope height is (20 + 50) / 10 = 7, so the hit is at y = 5007 and 5060 − 5007
        // = 53 m below the start.
        go.transform.position = new Vector3(2000f, 5000f, 0f);
        int terrain = LayerMask.NameToLayer("Terrain");
        go.layer = terrain;
        go.AddComponent<MeshCollider>().sharedMesh = mesh;
        var from = new Vector3(2020f, 5060f, 5f);

        Assert.True(Physics.Raycast(from, Vector3.down, out RaycastHit hit, 600f, 1 << terrain, QueryTriggerInteraction.Ignore));
        Assert.Same(go.GetComponent<MeshCollider>(), hit.collider);
        Near(5007f, hit.point.y, 2e-3f);
        Near(53f, hit.distance, 2e-3f);
        // The slope rises 1 in 10 along x, so its upward normal leans toward −x.
        Vector3 up = new Vector3(-1f, 10f, 0f).normalized;
        Near(up.x, hit.normal.x); Near(up.y, hit.normal.y);
        // A mask that leaves out the Terrain layer must miss the same mesh.
        Assert.False(Physics.Raycast(from, Vector3.down, out hit, 600f, ~(1 << terrain), QueryTriggerInteraction.Ignore));
        UnityEngine.Object.DestroyImmediate(go);
    }
}
