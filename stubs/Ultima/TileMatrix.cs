// A stand-in for the game-data library that Program.cs was written against: it reads the land
// and statics of one map, and keeps the static blocks set in memory.
using System;

namespace Ultima
{
    public struct Tile
    {
        public int Z;
    }

    public struct HuedTile
    {
        public ushort ID;
        public int Z;
        public short Hue;
    }

    public class TileMatrix
    {
        private readonly byte[] _Land;
        private readonly byte[] _Index;
        private readonly byte[] _Statics;
        private readonly int _BlockHeight;
        private readonly HuedTile[][][][] _Set;

        public TileMatrix(int id, int width, int height)
        {
            _Land = Files.Read("map" + id + ".mul");
            _Index = Files.Read("staidx" + id + ".mul");
            _Statics = Files.Read("statics" + id + ".mul");
            _BlockHeight = height >> 3;
            _Set = new HuedTile[(width >> 3) * _BlockHeight][][][];
        }

        /// <summary>
        /// A land block is a 4-byte header and 64 cells in row order, each a tile id and a Z.
        /// Land outside the file is at Z 0.
        /// </summary>
        public Tile GetLandTile(int x, int y)
        {
            int offset = ((x >> 3) * _BlockHeight + (y >> 3)) * 196 + 4 + ((y & 7) * 8 + (x & 7)) * 3;
            return new Tile { Z = offset + 3 <= _Land.Length ? (sbyte)_Land[offset + 2] : 0 };
        }

        /// <summary>
        /// Returns the block's statics by cell, or null when it has none. A block set in memory
        /// is returned as it was set. The patch flag is ignored, as no patch files are read.
        /// </summary>
        public HuedTile[][][] GetStaticBlock(int x, int y, bool patch)
        {
            int block = x * _BlockHeight + y;
            if (_Set[block] != null)
                return _Set[block];
            if (block * 12 + 12 > _Index.Length)
                return null;

            int start = BitConverter.ToInt32(_Index, block * 12);
            int length = BitConverter.ToInt32(_Index, block * 12 + 4);
            if (start < 0 || length <= 0)
                return null;

            var cells = new HuedTile[8][][];
            for (int i = 0; i < 8; i++)
            {
                cells[i] = new HuedTile[8][];
                for (int j = 0; j < 8; j++)
                    cells[i][j] = new HuedTile[0];
            }

            for (int offset = start; offset + 7 <= start + length; offset += 7)
            {
                var tile = new HuedTile
                {
                    ID = BitConverter.ToUInt16(_Statics, offset),
                    Z = (sbyte)_Statics[offset + 4],
                    Hue = BitConverter.ToInt16(_Statics, offset + 5)
                };
                HuedTile[] cell = cells[_Statics[offset + 2]][_Statics[offset + 3]];
                Array.Resize(ref cell, cell.Length + 1);
                cell[cell.Length - 1] = tile;
                cells[_Statics[offset + 2]][_Statics[offset + 3]] = cell;
            }
            return cells;
        }

        /// <summary>
        /// Keeps the block in memory for later reads and rewrites. A null cell is an empty cell.
        /// </summary>
        public void SetStaticBlock(int x, int y, HuedTile[][][] block)
        {
            for (int i = 0; i < 8; i++)
                for (int j = 0; j < 8; j++)
                    block[i][j] = block[i][j] ?? new HuedTile[0];
            _Set[x * _BlockHeight + y] = block;
        }
    }
}
