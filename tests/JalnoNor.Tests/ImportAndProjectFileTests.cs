using System;
using System.Collections.Generic;
using System.IO;
using Xunit;

namespace JalnoNor.Tests
{
    public class ImportAndProjectFileTests
    {
        static void Short(List<byte> b, int v) { b.Add((byte)v); b.Add((byte)(v >> 8)); }
        static void Int(List<byte> b, int v) { Short(b, v & 0xFFFF); Short(b, (v >> 16) & 0xFFFF); }

        /// <summary>A baseline little-endian 8-bit grey TIFF, one strip.</summary>
        static byte[] GreyTiff(int w, int h, byte[] pixels)
        {
            var b = new List<byte> { (byte)'I', (byte)'I', 42, 0 };
            Int(b, 8);
            var tags = new (int tag, int type, int value)[]
            {
                (256, 3, w), (257, 3, h), (258, 3, 8), (259, 3, 1), (262, 3, 1),
                (273, 4, 8 + 2 + 9 * 12 + 4), (277, 3, 1), (278, 3, h), (279, 4, pixels.Length),
            };
            Short(b, tags.Length);
            foreach (var t in tags)
            {
                Short(b, t.tag); Short(b, t.type); Int(b, 1);
                if (t.type == 3) { Short(b, t.value); Short(b, 0); } else Int(b, t.value);
            }
            Int(b, 0);
            b.AddRange(pixels);
            return b.ToArray();
        }

        [Fact]
        public void TiffDecodesGreyPixelsTopDown()
        {
            var img = TiffDecoder.Decode(GreyTiff(2, 2, new byte[] { 0, 255, 128, 64 }));
            Assert.True(img.ok, img.error);
            Assert.Equal(2, img.width);
            Assert.Equal(2, img.height);
            Assert.Equal(new byte[] { 0, 255, 128, 64 },
                Array.ConvertAll(img.pixelsTopDown, p => p.r));
            Assert.All(img.pixelsTopDown, p => Assert.Equal(255, p.a));
        }

        [Fact]
        public void TiffRejectsBytesThatAreNotTiff()
        {
            var img = TiffDecoder.Decode(new byte[] { 1, 2, 3, 4, 5, 6, 7, 8 });
            Assert.False(img.ok);
            Assert.False(string.IsNullOrEmpty(img.error));
        }

        [Fact]
        public void ProjectArchivePacksAndUnpacksTheStagedProject()
        {
            string root = Path.Combine(Path.GetTempPath(), "jn-archive-" + Guid.NewGuid().ToString("N"));
            string stage = Path.Combine(root, "stage");
            Directory.CreateDirectory(stage);
            File.WriteAllText(Path.Combine(stage, "project.smp"), "name=Crate");
            File.WriteAllBytes(Path.Combine(stage, "submesh0_layer0.png"), new byte[] { 1, 2, 3 });
            string file = Path.Combine(root, "Crate.mpaintz");

            Assert.True(ProjectArchive.IsArchivePath(file));
            Assert.True(ProjectArchive.Pack(stage, file, out string error), error);
            string dest = Path.Combine(root, "open");
            Assert.True(ProjectArchive.Unpack(file, dest, out error), error);
            Assert.Equal("name=Crate", File.ReadAllText(Path.Combine(dest, "project.smp")));
            Assert.Equal(new byte[] { 1, 2, 3 }, File.ReadAllBytes(Path.Combine(dest, "submesh0_layer0.png")));
            Directory.Delete(root, true);
        }
    }
}
