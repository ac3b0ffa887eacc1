/*
 * Checks effects by counting live objects of a type before and after they run, and by reading mesh
 * and transform data. The asserts require explosions and their parts to remove themselves within 5
 * s.
 */
using AirFight;
using UnityEngine;
using Xunit;

public class GameEffectsTests
{
    static int Count<T>() where T : Object => Object.FindObjectsOfType<T>().Length;

    [Fact]
    public void ExplosionLayersParticlesALightAndAShockRingThatCleanThemselvesUp()
    {
        using var game = new GameDriver();
        // Baselines are taken after boot because the scene already holds particle systems and
        // lights.
        int systems = Count<ParticleSystem>(), lights = Count<Light>(), rings = Count<Shockwave>();
        Fx.Explosion(new Vector3(0f, 2000f, 0f), 1.5f);
        game.Do("wait 0.1");
        Assert.True(Count<ParticleSystem>() >= systems + 4);
        Assert.True(Count<Light>() >= lights + 1);
        Assert.True(Count<Shockwave>() >= rings + 1);
        Material ring = Object.FindObjectOfType<Shockwave>().GetComponent<MeshRenderer>().sharedMaterial;
        game.Do("wait 5");
        Assert.Equal(systems, Count<ParticleSystem>());
        Assert.Equal(lights, Count<Light>());
        Assert.Equal(rings, Count<Shockwave>());
        // Unity's overloaded == makes a destroyed material compare equal to null, which
        // Assert.Null would not detect.
        Assert.True(ring == null);                  // the ring's own material went with it
    }

    [Fact]
    public void AFallingPieceComesToRestOnTheSea()
    {
        using var game = new GameDriver();
        var piece = new GameObject("piece").AddComponent<Debris>();
        piece.transform.position = new Vector3(-3000f, 20f, 0f);
        piece.Init(Vector3.zero, Vector3.zero, 10f, false);
        game.Do("wait 4");
        // Precision 2 means the heights must match to two decimal places.
        Assert.Equal(Debris.RestHeight(piece.transform.position), piece.transform.position.y, 2);
    }

    [Fact]
    public void AJetOnAfterburnerDrawsItsFlameAtFlameLength()
    {
        using var game = new GameDriver(true, null, "i\taf.spawn\t1");
        GameDriver.Gm.SelectEra(true);
        game.Do("key Return", "wait 0.5", "hold W", "wait 3");
        var jet = GameDriver.Gm.player.GetComponent<JetExhaust>();
        Assert.True(jet.AfterburnerOn && jet.HazeStrength > 0f);
        Transform flame = jet.transform.Find("Nozzle0/Flame");
        // The flame's length is the product of its parent's z scale and its own.
        Assert.Equal(jet.FlameLength, flame.parent.localScale.z * flame.localScale.z, 2);     // the haze beside it has its own length
        game.Do("release W");
    }

    [Fact]
    public void EveryIslandShowsASandyShoreAboveTheSea()
    {
        using var game = new GameDriver();
        // Equals compares the floats exactly, so at least one vertex per island must carry exactly
        // this colour and lie above y = 0.
        var sand = new Color(0.72f, 0.66f, 0.48f);
        foreach (Transform island in GameObject.Find("Islands").transform)
        {
            Mesh m = island.GetComponent<MeshFilter>().sharedMesh;
            Vector3[] v = m.vertices;
            Color[] c = m.colors;
            Assert.Contains(System.Linq.Enumerable.Range(0, v.Length), i => c[i].Equals(sand) && island.TransformPoint(v[i]).y > 0f);
        }
    }
}
