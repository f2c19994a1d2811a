// A stand-in for the game-data library that Program.cs was written against: it reads the item
// flags from tiledata.mul.
using System;

namespace Ultima
{
    public struct ItemData
    {
        public bool Impassable;
    }

    public static class TileData
    {
        public static ItemData[] ItemTable = new ItemData[0];

        /// <summary>
        /// The file holds 512 land groups, then item groups to its end; each group is a 4-byte
        /// header and 32 entries. Newer files have 64-bit flags, older ones 32-bit flags, and the
        /// length tells which. An item entry starts with its flags, where 0x40 is impassable.
        /// </summary>
        public static void Initialize()
        {
            byte[] data = Files.Read("tiledata.mul");
            int land = 512 * (4 + 32 * 30), group = 4 + 32 * 41;
            if (data.Length < land || (data.Length - land) % group != 0)
            {
                land = 512 * (4 + 32 * 26);
                group = 4 + 32 * 37;
            }

            ItemTable = new ItemData[Math.Max(0, data.Length - land) / group * 32];
            for (int i = 0; i < ItemTable.Length; i++)
            {
                int offset = land + i / 32 * group + 4 + i % 32 * ((group - 4) / 32);
                ItemTable[i].Impassable = (data[offset] & 0x40) != 0;
            }
        }
    }
}
