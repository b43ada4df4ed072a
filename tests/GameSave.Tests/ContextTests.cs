/*
 * Tests the save and load contexts of the SaveIt library on in-memory streams: each test writes
 * named values with a SaveContext, flushes, rewinds the stream and reads them back with a
 * LoadContext. The helper types set up the cases. Custom takes over its own saving and loading.
 * Late is marked for deferred loading and is reached through Holder. Stats is a component whose
 * saved state is filled into another GameObject. Saved builds such a rewound stream from name and
 * value pairs for the tests that need one.
 */
using System.IO;
using SaveIt;
using UnityEngine;
using Xunit;

namespace GameSave.Tests
{
    public class Custom
    {
        public int Kept;
        public int Skipped;
        /// <summary>
        /// Starts true, so a false value on a loaded instance can only have come from MemberExists
        /// in Load.
        /// </summary>
        public bool SawSkipped = true;
        public bool UnknownThrew;

        void Save(SaveContext context, ref bool allowAutoSerialization)
        {
            context.SaveMember("Kept");
            // With this false, only Kept is written, which is why the test expects Skipped back as
            // 0 rather than 5.
            allowAutoSerialization = false;
        }

        void Load(LoadContext context, ref bool allowAutoSerialization)
        {
            context.LoadMember("Kept");
            SawSkipped = context.MemberExists("Skipped");
            // Assert.Throws itself throws if nothing, or another exception type, is thrown, so a
            // wrong outcome breaks the load instead of leaving UnknownThrew false.
            UnknownThrew = Assert.Throws<SaveItInvalidOperationException>(() => context.LoadMember("Unknown")) != null;
            allowAutoSerialization = false;
        }
    }

    [DeferredLoad]
    public class Late
    {
        public int Value;
    }

    public class Holder
    {
        public Late Late;
    }

    public class Stats : MonoBehaviour
    {
        public int Health;
    }

    public class OverwritingSaveContext : SaveContext
    {
        public OverwritingSaveContext(MemoryStream stream)
            : base(new SaveIt.TableSerializer.Memory(stream))
        {
            // OverwrittenSlotDropsOnlyWhatNothingElseReferences runs with and without this flag
            // and expects the same values back either way.
            allowReferenceOverwrite = true;
        }
    }

    public class ContextTests
    {
        /// <summary>
        /// Flush must come before the rewind so that buffered writes reach the stream; position 0
        /// lets LoadContext read from the start.
        /// </summary>
        static MemoryStream Saved(params (string name, object value)[] values)
        {
            var stream = new MemoryStream();
            var save = SaveContext.ToStream(stream);
            foreach (var (name, value) in values)
            {
                save.Save(value, name);
            }
            save.Flush();
            stream.Position = 0;
            return stream;
        }

        [Fact]
        public void OwnSaveAndLoadMethodsReplaceTheAutomaticPass()
        {
            var loaded = ValueTests.RoundTrip(new Custom { Kept = 4, Skipped = 5, SawSkipped = false });

            Assert.Equal(4, loaded.Kept);
            Assert.Equal(0, loaded.Skipped);
            Assert.False(loaded.SawSkipped);
            Assert.True(loaded.UnknownThrew);
        }

        [Fact]
        public void OverwrittenSlotDropsOnlyWhatNothingElseReferences()
        {
            // Traced per pass: "a" and "b" both get the shared node, then "a" becomes null and "c"
            // goes from a node to the int 3. The shared node must still load through "b", because
            // "b" still refers to it.
            foreach (bool overwrite in new[] { false, true })
            {
                var stream = new MemoryStream();
                var save = overwrite ? new OverwritingSaveContext(stream) : SaveContext.ToStream(stream);
                var shared = new Node { Label = "shared" };
                save.Save(shared, "a");
                save.Save(shared, "b");
                save.Save<Node>(null, "a");
                save.Save(new Node { Label = "gone" }, "c");
                save.Save(3, "c");
                save.Flush();
                stream.Position = 0;

                var load = LoadContext.FromStream(stream);
                Assert.Null(load.Load<Node>("a"));
                Assert.Equal("shared", load.Load<Node>("b").Label);
                Assert.Equal(3, load.Load<int>("c"));
            }
        }

        [Fact]
        public void DeferredValueArrivesWhenTheInstanceIsHandedIn()
        {
            var holder = new Holder { Late = new Late { Value = 5 } };
            var stream = Saved(("holder", holder), ("late", holder.Late));
            var load = LoadContext.FromStream(stream);
            object delivered = null, completed = null;

            var loaded = load.Load<Holder>("holder");
            load.Load("late", value => delivered = value);
            // Late is deferred, so neither the field nor the callback gets a value until an
            // instance is handed in below.
            Assert.Null(loaded.Late);
            Assert.Null(delivered);

            var late = new Late();
            load.LoadCompleted += value => completed = value;
            // Handing in the instance is expected to fill it (Value 5) and to give that same
            // object to Holder.Late, the Load callback and LoadCompleted.
            load.LoadToInstance("late", late);
            Assert.Equal(5, late.Value);
            Assert.Same(late, loaded.Late);
            Assert.Same(late, delivered);
            Assert.Same(late, completed);

            stream.Position = 0;
            // A fresh context that only asks for "late", with no instance handed in, is expected
            // to throw.
            Assert.Throws<SaveItInvalidOperationException>(() => LoadContext.FromStream(stream).Load("late"));
        }

        [Fact]
        public void LoadComponentAddsTheMissingComponentAndFillsIt()
        {
            var stats = new GameObject("source").AddComponent<Stats>();
            stats.Health = 9;
            var load = LoadContext.FromStream(Saved(("stats", stats)));
            var target = new GameObject("target");

            // The target has no Stats yet, so LoadComponent is expected to add one and copy Health
            // 9 into it.
            var loaded = load.LoadComponent<Stats>("stats", target);

            Assert.Same(target.GetComponent<Stats>(), loaded);
            Assert.Equal(9, loaded.Health);
        }

        [Fact]
        public void FindSerializableMemberNames()
        {
            // Assert.Equal compares the sequences element by element, so the order is tested as
            // well. For Transform, only parent and the three local values are expected, not
            // read-only members such as childCount.
            Assert.Equal(new[] { "Flag", "Count", "Ratio", "Title", "Mood", "Position", "Tint", "First", "Second", "secret" },
                ContextBase.FindSerializableMemberNames(typeof(Graph)));
            Assert.Equal(new[] { "parent", "localPosition", "localRotation", "localScale" },
                ContextBase.FindSerializableMemberNames(typeof(Transform)));
        }
    }
}
