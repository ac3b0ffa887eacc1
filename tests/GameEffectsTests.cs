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
        int systems = Count<ParticleSystem>(), lights = Count<Light>(), rings = Count<Shockwave>();
        Fx.Explosion(new Vector3(0f, 2000f, 0f), 1.5f);
        game.Do("wait 0.1");
        Assert.True(Count<ParticleSystem>() >= systems + 4);
        Assert.True(Count<Light>() >= lights + 1);
        Assert.True(Count<Shockwave>() >= rings + 1);
        game.Do("wait 5");
        Assert.Equal(systems, Count<ParticleSystem>());
        Assert.Equal(lights, Count<Light>());
        Assert.Equal(rings, Count<Shockwave>());
    }
}
