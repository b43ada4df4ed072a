using System.IO;
using SaveIt;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace GameSave.Tests
{
    public enum Mood { Calm, Angry }

    public class Node
    {
        public string Label;
        public Node Next;
    }

    public class Graph
    {
        public int Count;
        public double Ratio;
        public string Title;
        public Mood Mood;
        public Vector3 Position;
        public Color Tint;
        public Node First;
        public Node Second;
        [SerializeField] private long secret;
        public bool Flag { get; set; }

        public long Secret { get { return secret; } }
        public void SetSecret(long value) { secret = value; }
    }

    public class ValueTests
    {
        public static T RoundTrip<T>(T value, ResourceEntry[] entries = null)
        {
            var stream = new MemoryStream();
            var save = SaveContext.ToStream(stream, entries);
            save.Save(value, "value");
            save.Flush();
            stream.Position = 0;
            return LoadContext.FromStream(stream, entries).Load<T>("value");
        }

        [Fact]
        public void ClassGraphComesBackWithSharedReference()
        {
            var shared = new Node { Label = "shared" };
            var graph = new Graph { Count = 7, Ratio = 0.25, Title = "map", Mood = Mood.Angry, Position = new Vector3(1, 2, 3),
                Tint = new Color(0.1f, 0.2f, 0.3f, 1f), First = shared, Second = shared, Flag = true };
            graph.SetSecret(42);

            var loaded = RoundTrip(graph);

            Assert.Equal(7, loaded.Count);
            Assert.Equal(0.25, loaded.Ratio);
            Assert.Equal("map", loaded.Title);
            Assert.Equal(Mood.Angry, loaded.Mood);
            Assert.Equal(new Vector3(1, 2, 3), loaded.Position);
            Assert.Equal(new Color(0.1f, 0.2f, 0.3f, 1f), loaded.Tint);
            Assert.True(loaded.Flag);
            Assert.Equal(42, loaded.Secret);
            Assert.Equal("shared", loaded.First.Label);
            Assert.Same(loaded.First, loaded.Second);
        }
    }
}
