// Stand-in for Unity's UnityEngine: ParticleSystem, which emits nothing here and keeps its module values.
using System;

namespace UnityEngine
{
    public enum ParticleSystemGradientMode { Color, Gradient, TwoColors, TwoGradients, RandomColor }

    [Serializable]
    public class Gradient
    {
        public GradientColorKey[] colorKeys = new GradientColorKey[0];
        public GradientAlphaKey[] alphaKeys = new GradientAlphaKey[0];
    }

    public struct GradientColorKey
    {
        public Color color;
        public float time;

        public GradientColorKey(Color col, float time)
        {
            color = col;
            this.time = time;
        }
    }

    public struct GradientAlphaKey
    {
        public float alpha;
        public float time;

        public GradientAlphaKey(float alpha, float time)
        {
            this.alpha = alpha;
            this.time = time;
        }
    }

    /// <summary>
    /// Modules here are classes held in public fields, so ps.main.startSize = 2f changes the value
    /// directly; in Unity the modules are structs returned by properties, and that assignment needs
    /// a local copy first.
    /// </summary>
    public class ParticleSystem : Component
    {
        public MainModule main = new MainModule();
        public ColorOverLifetimeModule colorOverLifetime = new ColorOverLifetimeModule();
        public CollisionModule collision = new CollisionModule();

        public struct MinMaxCurve
        {
            public float constant;

            public static implicit operator MinMaxCurve(float constant) { return new MinMaxCurve { constant = constant }; }
        }

        public struct MinMaxGradient
        {
            public ParticleSystemGradientMode mode;
            public Color color, colorMin, colorMax;
            public Gradient gradient, gradientMin, gradientMax;

            public static implicit operator MinMaxGradient(Color color) { return new MinMaxGradient { color = color }; }
        }

        [Serializable]
        public class MainModule
        {
            public MinMaxGradient startColor = Color.white;
            public MinMaxCurve startSize = 1f, startLifetime = 5f, gravityModifier = 0f;
            public int maxParticles = 1000;
        }

        [Serializable]
        public class ColorOverLifetimeModule
        {
            public bool enabled;
            public MinMaxGradient color = Color.white;
        }

        [Serializable]
        public class CollisionModule
        {
            public bool enabled;
        }
    }
}
