/*
 * Tests the stump patcher end to end. Each test builds a throwaway game folder with MakeGame, runs
 * the patcher there with Run, and checks its console text. Patched then reads block (10, 20) back
 * from the files the run wrote into the patched folder. MakeGame writes the same byte layouts the
 * Ultima reader parses, so every block other than (10, 20) has no statics. Patched only works
 * after Run, since it reads files that a finished run creates.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Xunit;

namespace StumpPatcher.Tests
{
    /// <summary>
    /// Each test makes a small game folder, runs StumpPatcher.exe there under Mono as a user
    /// would, and reads what it prints and writes. The statics sit in block (10, 20), where the
    /// land is at Z 5, and tile 3396 is the only impassable item.
    /// </summary>
    public class ProgramTests
    {
        private static string MakeGame(int map, int blockWidth, int blockHeight, params int[][] statics)
        {
            string dir = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            Directory.CreateDirectory(dir);
            foreach (string name in new[] { "StumpPatcher.exe", "Ultima.dll" })
                File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, name), Path.Combine(dir, name));

            // These are the sizes of the newer tiledata layout: 512 land groups of 30-byte
            // entries, then item groups of 32 entries of 41 bytes. TileData.Initialize picks this
            // layout because the item part is a whole number of groups.
            int land = 512 * (4 + 32 * 30), group = 4 + 32 * 41;
            using (var tiledata = File.Create(Path.Combine(dir, "tiledata.mul")))
            {
                // 128 groups give 4096 zeroed item entries, so every item except 3396 has no
                // impassable flag.
                tiledata.SetLength(land + 128 * group);
                // Item 3396 is entry 4 of group 106, so its first flag byte sits at land + 106 *
                // group + 4 + 4 * 41.
                tiledata.Position = land + 3396 / 32 * group + 4 + 3396 % 32 * 41;
                tiledata.WriteByte(0x40);
            }

            // Blocks are stored column by column, so block (10, 20) is at index 10 * blockHeight +
            // 20; Patched uses the same sum.
            int block = 10 * blockHeight + 20;
            using (var mapFile = File.Create(Path.Combine(dir, "map" + map + ".mul")))
            {
                // Land cells outside block (10, 20) stay zero, so their Z is 0.
                mapFile.SetLength(blockWidth * blockHeight * 196);
                for (int cell = 0; cell < 64; cell++)
                {
                    // Each cell is 3 bytes after the block's 4-byte header, and byte 2 is its Z.
                    mapFile.Position = block * 196 + 4 + cell * 3 + 2;
                    mapFile.WriteByte(5);
                }
            }

            using (var index = new BinaryWriter(File.Create(Path.Combine(dir, "staidx" + map + ".mul"))))
            using (var writer = new BinaryWriter(File.Create(Path.Combine(dir, "statics" + map + ".mul"))))
            {
                // A zeroed index gives every other block length 0, which GetStaticBlock reads as a
                // block with no statics.
                index.BaseStream.SetLength(blockWidth * blockHeight * 12);
                index.BaseStream.Position = block * 12;
                // With start 0 and 7 bytes per static, the block's records make up the whole
                // statics file.
                index.Write(0);
                index.Write(statics.Length * 7);
                foreach (int[] s in statics)
                {
                    writer.Write((ushort)s[0]);
                    writer.Write((byte)s[1]);
                    writer.Write((byte)s[2]);
                    writer.Write((sbyte)s[3]);
                    writer.Write((short)s[4]);
                }
            }
            return dir;
        }

        private static string Run(string dir)
        {
            var info = new ProcessStartInfo("mono", "StumpPatcher.exe")
            {
                WorkingDirectory = dir,
                UseShellExecute = false,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true
            };
            // MONO_IOMAP=all makes Mono match file paths without regard to case.
            info.EnvironmentVariables["MONO_IOMAP"] = "all";
            using (Process process = Process.Start(info))
            {
                // Two characters and then end of stream answer any console reads, so the run
                // cannot wait on the test.
                process.StandardInput.Write("  ");
                process.StandardInput.Close();
                // Standard error is appended after standard output, so assertions see both.
                string output = process.StandardOutput.ReadToEnd() + process.StandardError.ReadToEnd();
                process.WaitForExit();
                return output;
            }
        }

        /// <summary>
        /// Lists the statics of block (10, 20) in the patched files as "id x y z hue", with any
        /// default stump id shown as "stump".
        /// </summary>
        private static string Patched(string dir, int map, int blockHeight)
        {
            byte[] index = File.ReadAllBytes(Path.Combine(dir, "patched", "staidx" + map + ".mul"));
            byte[] statics = File.ReadAllBytes(Path.Combine(dir, "patched", "statics" + map + ".mul"));
            int start = BitConverter.ToInt32(index, (10 * blockHeight + 20) * 12);
            int length = BitConverter.ToInt32(index, (10 * blockHeight + 20) * 12 + 4);
            // A block written as empty has length -1, which Math.Max turns into no records and an
            // empty string.
            return string.Join("|", Enumerable.Range(0, Math.Max(0, length) / 7).Select(i =>
            {
                int at = start + i * 7, id = BitConverter.ToUInt16(statics, at);
                return (id >= 0x0E56 && id <= 0x0E59 ? "stump" : id.ToString()) + " " + statics[at + 2] + " " +
                    statics[at + 3] + " " + (sbyte)statics[at + 4] + " " + BitConverter.ToInt16(statics, at + 5);
            }));
        }

        [Fact]
        public void PatchesTheMapsPresentIntoPatchedFolder()
        {
            // 320 by 256 blocks is 2560 by 2048 tiles, the size of Malas, and only map 3's files
            // exist in the folder.
            string dir = MakeGame(3, 320, 256, new[] { 3230, 7, 7, -10, 5 }, new[] { 3393, 7, 7, 0, 0 }, new[] { 4000, 7, 7, 20, 7 });

            string output = Run(dir);

            Assert.Contains("Converting Malas...", output);
            Assert.Contains("MapID: 3. Replaced: 1. Removed:1", output);
            Assert.DoesNotContain("Converting Tokuno", output);
            Assert.Contains("Done!", output);
            // 3230 at Z -10 is expected to become a stump at Z 6, one above the land, keeping hue
            // 5. 3393 is gone and 4000 is untouched.
            Assert.Equal("stump 7 7 6 5|4000 7 7 20 7", Patched(dir, 3, 256));
        }

        [Fact]
        public void ConvertKeepsOneStumpPerCellAndDropsPassableFoliage()
        {
            // 181 by 181 blocks is 1448 tiles square, the size of Tokuno, and each cell from (0,0)
            // to (4,0) tries one case.
            string dir = MakeGame(4, 181, 181,
                new[] { 3230, 0, 0, 10, 0 }, new[] { 3274, 0, 0, 11, 0 },
                new[] { 3393, 1, 0, 3, 0 },
                new[] { 3230, 2, 0, 2, 0 },
                new[] { 1234, 3, 0, 7, 33 }, new[] { 999, 3, 0, -4, -2 },
                new[] { 3396, 4, 0, 9, 0 }, new[] { 3230, 4, 0, 1, 0 });

            Assert.Contains("MapID: 4. Replaced: 3. Removed:3", Run(dir));
            // Each cell keeps one stump: Z 10 stays where the source was above the land, and Z 2
            // or 1 becomes 6. 3274, 3393 and 3396 are gone, and the negative Z and hue at (3,0)
            // survive.
            Assert.Equal("stump 0 0 10 0|stump 2 0 6 0|1234 3 0 7 33|999 3 0 -4 -2|stump 4 0 6 0",
                Patched(dir, 4, 181));
        }

        [Fact]
        public void OverrideFilesReplaceTheListsAndAMalformedOneStopsTheRun()
        {
            string dir = MakeGame(4, 181, 181, new[] { 3230, 0, 0, 10, 0 }, new[] { 1234, 1, 0, 2, 3 }, new[] { 3393, 2, 0, 1, 0 });
            File.WriteAllText(Path.Combine(dir, "replace.xml"), "<ArrayOfUnsignedShort><unsignedShort>1234</unsignedShort></ArrayOfUnsignedShort>");
            File.WriteAllText(Path.Combine(dir, "remove.xml"), "<ArrayOfUnsignedShort><unsignedShort>3230</unsignedShort></ArrayOfUnsignedShort>");
            File.WriteAllText(Path.Combine(dir, "stumps.xml"), "<ArrayOfUnsignedShort><unsignedShort>100</unsignedShort></ArrayOfUnsignedShort>");

            string output = Run(dir);

            Assert.Contains("Loaded overriden replace IDs. Count: 1", output);
            Assert.Contains("Loaded overriden remove IDs. Count: 1", output);
            Assert.Contains("Loaded overriden stump IDs. Count: 1", output);
            // The overrides swap the lists, so 1234 becomes stump 100 at Z 6 with its hue, 3230 is
            // removed and 3393 is now kept.
            Assert.Equal("100 1 0 6 3|3393 2 0 1 0", Patched(dir, 4, 181));

            // Removing the first run's output makes the Exists check below depend only on the
            // second run.
            Directory.Delete(Path.Combine(dir, "patched"), true);
            // The unclosed element makes the replace override unreadable.
            File.WriteAllText(Path.Combine(dir, "replace.xml"), "<ArrayOfUnsignedShort><unsignedShort>");
            output = Run(dir);
            Assert.DoesNotContain("Converting", output);
            Assert.False(Directory.Exists(Path.Combine(dir, "patched")));
        }
    }
}
