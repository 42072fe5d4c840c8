/*
 * Tests the item framing format. A sample vector holding every value type, including a nested
 * vector, must survive a round trip byte for byte, with parents set. Damaged frames, wrong lengths
 * and a wrong requested type must all give null. A vector reader must skip a None child and a
 * truncated one. Copy and Clone must give separate equal trees. Lookups by index, by name and
 * recursively must each keep their own rules. Disposing a buffer item must zero its array. Two
 * helper items write payloads no real item produces.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Xunit;

namespace Obradex.Common.Items.Tests
{
    public class ItemTests
    {
        /// <summary>
        /// An item whose payload is given as is, so that a frame can hold bytes no real item writes.
        /// </summary>
        private class RawItem : Item
        {
            private readonly byte[] m_payload;

            public RawItem(byte[] payload) : base("raw")
            {
                m_payload = payload;
            }

            public override byte[] ToByteStream()
            {
                // A clone, so the framing code cannot change the stored payload between calls.
                return (byte[])m_payload.Clone();
            }
        }

        /// <summary>
        /// Writes an entry of type None: the base header and name only.
        /// </summary>
        private class NoneItem : Item
        {
            public NoneItem(string name) : base(name)
            {
            }
        }

        /// <summary>
        /// Covers each item type with edge values: a uint above int.MaxValue, non-ASCII UTF-16
        /// text, bytes 0 and 0xFF, false, an empty string and a nested vector.
        /// </summary>
        private static ItemVector Sample()
        {
            return new ItemVector("root", new List<Item>
            {
                new ItemStringA("a", "ascii"),
                new ItemStringW("w", "wide \u00fc\u00df"),
                new ItemUlong("u", 4000000000),
                new ItemUlongLong("l", 0x0123456789ABCDEF),
                new ItemBoolean("b", true),
                new ItemBuffer("x", new byte[] { 0, 1, 0xFE, 0xFF }),
                new ItemVector("inner", new List<Item> { new ItemBoolean("f", false), new ItemStringA("empty", "") }),
            });
        }

        [Fact]
        public void VectorComesBackFromItsFramedStream()
        {
            byte[] stream = Item.ToByteStream(Sample());

            ItemVector root = Item.FromByteStream<ItemVector>(stream, stream.Length);

            Assert.Equal("root", root.Name);
            // The root has no parent, while every child, one or two levels down, points at its own
            // vector.
            Assert.Null(root.Parent);
            Assert.Equal(7, root.Count);
            Assert.Equal("ascii", ((ItemStringA)root["a"]).Value);
            Assert.Equal("wide \u00fc\u00df", ((ItemStringW)root["w"]).Value);
            Assert.Equal(4000000000u, ((ItemUlong)root["u"]).Value);
            Assert.Equal(0x0123456789ABCDEFul, ((ItemUlongLong)root["l"]).Value);
            Assert.True(((ItemBoolean)root["b"]).Value);
            Assert.Equal(new byte[] { 0, 1, 0xFE, 0xFF }, ((ItemBuffer)root["x"]).Value);
            ItemVector inner = (ItemVector)root["inner"];
            Assert.False(((ItemBoolean)inner[0]).Value);
            Assert.Equal("", ((ItemStringA)inner[1]).Value);
            Assert.All(root, item => Assert.Same(root, item.Parent));
            Assert.All(inner, item => Assert.Same(inner, item.Parent));
            // Writing the read tree again must give the same bytes, so reading loses nothing.
            Assert.Equal(stream, Item.ToByteStream(root));
        }

        [Fact]
        public void ReaderRejectsABrokenFrame()
        {
            byte[] stream = Item.ToByteStream(Sample());
            byte[] copy;

            copy = (byte[])stream.Clone();
            // The first byte and the last byte of the frame are each overwritten in turn. Either
            // change alone makes the reader refuse.
            copy[0] = (byte)'X';
            Assert.Null(Item.FromByteStream<ItemVector>(copy, copy.Length));

            copy = (byte[])stream.Clone();
            copy[copy.Length - 1] = (byte)'X';
            Assert.Null(Item.FromByteStream<ItemVector>(copy, copy.Length));

            // One payload byte changed: the checksum no longer fits.
            copy = (byte[])stream.Clone();
            // Offset 20 lies inside the payload, past the frame header.
            copy[20] ^= 1;
            Assert.Null(Item.FromByteStream<ItemVector>(copy, copy.Length));

            // The declared payload length reaches past the data.
            copy = (byte[])stream.Clone();
            // Bytes 2 to 5 hold the declared length. Setting them to the whole stream size claims
            // more payload than exists.
            BitConverter.GetBytes((uint)stream.Length).CopyTo(copy, 2);
            Assert.Null(Item.FromByteStream<ItemVector>(copy, copy.Length));

            // The length argument must match the frame exactly. One short, one past the array,
            // negative, and 5 (too short for a header) all give null.
            Assert.Null(Item.FromByteStream<ItemVector>(stream, stream.Length - 1));
            Assert.Null(Item.FromByteStream<ItemVector>(stream, stream.Length + 1));
            Assert.Null(Item.FromByteStream<ItemVector>(stream, -1));
            Assert.Null(Item.FromByteStream<ItemVector>(stream, 5));

            byte[] single = Item.ToByteStream(new ItemUlong("u", 1));
            // A valid frame of an ItemUlong gives null when a vector is requested, but reads fine
            // as ItemUlong.
            Assert.Null(Item.FromByteStream<ItemVector>(single, single.Length));
            Assert.Equal(1u, Item.FromByteStream<ItemUlong>(single, single.Length).Value);
        }

        [Fact]
        public void VectorSkipsANoneChildAndATruncatedOne()
        {
            ItemVector withNone = new ItemVector("v", new List<Item>
            {
                new ItemUlong("first", 1), new NoneItem("nothing"), new ItemBoolean("last", true),
            });
            byte[] stream = Item.ToByteStream(withNone);

            ItemVector read = Item.FromByteStream<ItemVector>(stream, stream.Length);

            // The None entry is dropped, and the items on both sides of it still read.
            Assert.Equal(new[] { "first", "last" }, read.Select(item => item.Name));

            // The last child's 8-byte value is cut to 4 bytes.
            byte[] payload = new ItemVector("v", new List<Item>
            {
                new ItemUlong("first", 1), new ItemUlongLong("cut", 2),
            }).ToByteStream();
            // The instance ToByteStream gives the vector's unframed payload. Dropping its last 4
            // bytes cuts the ItemUlongLong's 8-byte value, and RawItem reframes the rest.
            byte[] truncated = Item.ToByteStream(new RawItem(payload.Take(payload.Length - 4).ToArray()));

            read = Item.FromByteStream<ItemVector>(truncated, truncated.Length);

            // The complete first child is kept, and the cut one is skipped without failing the
            // whole read.
            Assert.Equal(new[] { "first" }, read.Select(item => item.Name));
        }

        [Fact]
        public void CopyAndCloneGiveAnEqualSeparateItem()
        {
            ItemVector original = Sample();

            ItemVector copy = Item.Copy(original);
            Item clone = original.Clone();

            Assert.NotSame(original, copy);
            Assert.NotSame(original, clone);
            Assert.Equal(Item.ToByteStream(original), Item.ToByteStream(copy));
            Assert.Equal(Item.ToByteStream(original), Item.ToByteStream(clone));
            ((ItemUlong)copy["u"]).Value = 7;
            Assert.Equal(4000000000u, ((ItemUlong)original["u"]).Value);
        }

        [Fact]
        public void VectorLookupsFollowTheirRules()
        {
            ItemStringA nestedMatch = new ItemStringA("name", "nested");
            ItemStringA laterMatch = new ItemStringA("name", "later");
            ItemVector root = new ItemVector("root", new List<Item>
            {
                new ItemUlong("u", 1),
                new ItemVector("inner", new List<Item> { new ItemUlong("deep", 2), nestedMatch }),
                laterMatch,
            });

            // The index getter gives null just past the end, but a negative index throws.
            Assert.Null(root[3]);
            Assert.Throws<ArgumentOutOfRangeException>(() => root[-1]);
            // The name indexer looks only at direct children. The nested "name" and "deep" are not
            // found this way.
            Assert.Same(laterMatch, root["name"]);
            Assert.Null(root["deep"]);
            // The recursive search goes depth-first in child order, so the nested match inside
            // "inner" comes before the later direct child.
            Assert.Same(nestedMatch, root.FindRecursively("name"));
            Assert.Equal(2u, ((ItemUlong)root.FindRecursively("deep")).Value);
            Assert.Null(root.FindRecursively("missing"));
            Assert.Equal(new[] { "u", "deep" }, root.GetAllRecursively<ItemUlong>().Select(item => item.Name));
            // The recursive listing is pre-order: each vector comes before its own children.
            Assert.Equal(new[] { "u", "inner", "deep", "name", "name" }, root.GetAllRecursively().Select(item => item.Name));

            // Remove takes the given instance only, and only while a child bears its name.
            Assert.False(root.Remove(new ItemStringA("name", "later")));
            Assert.False(root.Remove(new ItemUlong("deep", 2)));
            Assert.Equal(3, root.Count);
            Assert.True(root.Remove(laterMatch));
            Assert.Equal(new[] { "u", "inner" }, root.Select(item => item.Name));
        }

        [Fact]
        public void DisposingABufferWipesItsArray()
        {
            byte[] data = { 1, 2, 3 };
            ItemBuffer buffer = new ItemBuffer("x", data);

            ((IDisposable)buffer).Dispose();

            // The caller's own array is zeroed, so ItemBuffer keeps that array rather than a copy
            // of it.
            Assert.Equal(new byte[3], data);
        }
    }
}
