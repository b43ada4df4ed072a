/*
 * Tests round trips of plain .NET and Unity values: class graphs with shared references and
 * cycles, Unity value structs, enums, nulls, arrays and generic collections. Values are stored
 * either by name or, without a name, in slots that are read back in the order they were written.
 * Test parallelization is turned off for the whole assembly because these tests share static
 * state, such as the scene, PlayerPrefs and Application.isWebPlayer. RoundTrip is also used by
 * ResourceTests.
 */
using System;
using System.Collections.Generic;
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
        /// <summary>
        /// Next lets a node point back to an earlier one, so cycles can be built.
        /// </summary>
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
        /// <summary>
        /// The field is private and exposed only through a read-only property and SetSecret, so
        /// getting 42 back shows that private fields marked SerializeField are stored.
        /// </summary>
        [SerializeField] private long secret;
        /// <summary>
        /// An auto-property, so loading it back shows that property values are stored as well as
        /// fields.
        /// </summary>
        public bool Flag { get; set; }

        public long Secret { get { return secret; } }
        public void SetSecret(long value) { secret = value; }
    }

    public class ValueTests
    {
        /// <summary>
        /// The same entries go to both contexts. The value is stored under "value" and read back as
        /// T.
        /// </summary>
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
            // First and Second share one node before saving, so they must share one loaded
            // instance.
            Assert.Same(loaded.First, loaded.Second);
        }
        [Fact]
        public void ValuesBySlotAndNameAndCycles()
        {
            var a = new Node { Label = "a" };
            a.Next = new Node { Label = "b", Next = a };
            var stream = new MemoryStream();
            var save = SaveContext.ToStream(stream);
            // These saves have no name, so each goes to the next slot. The reads below must follow
            // the same order and types.
            save.Save(3);
            save.Save("text");
            save.Save(new Vector2(1, 2));
            save.Save(new Vector4(1, 2, 3, 4));
            save.Save(new Quaternion(0, 0, 0, 1));
            save.Save(new Color32(1, 2, 3, 4));
            // A null string and an array with a null element must both survive as null.
            save.Save<string>(null);
            save.Save(new[] { "t", null });
            save.Save(Mood.Calm, "mood");
            save.Save(a, "cycle");
            save.Flush();
            stream.Position = 0;

            var load = LoadContext.FromStream(stream);
            Assert.Equal(3, load.Load<int>());
            Assert.Equal("text", load.Load<string>());
            Assert.Equal(new Vector2(1, 2), load.Load<Vector2>());
            Assert.Equal(new Vector4(1, 2, 3, 4), load.Load<Vector4>());
            Assert.Equal(new Quaternion(0, 0, 0, 1), load.Load<Quaternion>());
            Assert.Equal(new Color32(1, 2, 3, 4), load.Load<Color32>());
            Assert.Null(load.Load<string>());
            Assert.Equal(new[] { "t", null }, load.Load<string[]>());
            Assert.Equal(Mood.Calm, load.Load<Mood>("mood"));
            var cycle = load.Load<Node>("cycle");
            Assert.Equal("b", cycle.Next.Label);
            // The loop a → b → a must come back as a loop, not as copies.
            Assert.Same(cycle, cycle.Next.Next);
            // Exists is false for a name that was never saved.
            Assert.False(load.Exists("missing"));
        }

        [Fact]
        public void CollectionsComeBack()
        {
            var node = new Node { Label = "n" };
            // The elements are stored as object, so each must keep its runtime type for the casts
            // below to work.
            var loaded = RoundTrip(new object[]
            {
                new[,] { { 1, 2, 3 }, { 4, 5, 6 } },
                new[] { new[] { 1 }, new[] { 2, 3 } },
                new[] { node, null, node },
                new List<string> { "x", "y" },
                new Dictionary<string, int> { { "one", 1 }, { "two", 2 } },
                new List<Type> { typeof(Transform), typeof(Node) },
                "s",
            });

            Assert.Equal(new[,] { { 1, 2, 3 }, { 4, 5, 6 } }, (int[,])loaded[0]);
            Assert.Equal(new[] { 2, 3 }, ((int[][])loaded[1])[1]);
            var nodes = (Node[])loaded[2];
            Assert.Null(nodes[1]);
            // The two references to one node come back as one instance, with null kept between
            // them.
            Assert.Same(nodes[0], nodes[2]);
            Assert.Equal(new[] { "x", "y" }, (List<string>)loaded[3]);
            Assert.Equal(2, ((Dictionary<string, int>)loaded[4])["two"]);
            Assert.Equal(new[] { typeof(Transform), typeof(Node) }, (List<Type>)loaded[5]);
            Assert.Equal("s", loaded[6]);
        }
    }
}
