// A stand-in for the game-data library that Program.cs was written against: the six maps, and
// the writer of patched statics files.
using System.IO;

namespace Ultima
{
    public class Map
    {
        public static readonly Map Felucca = new Map(0, 6144, 4096);
        public static readonly Map Trammel = new Map(1, 6144, 4096);
        public static readonly Map Ilshenar = new Map(2, 2304, 1600);
        public static readonly Map Malas = new Map(3, 2560, 2048);
        public static readonly Map Tokuno = new Map(4, 1448, 1448);
        public static readonly Map TerMur = new Map(5, 1280, 4096);

        private TileMatrix _Tiles;

        public int MapID { get; private set; }
        public int Width { get; private set; }
        public int Height { get; private set; }

        private Map(int id, int width, int height)
        {
            MapID = id;
            Width = width;
            Height = height;
        }

        /// <summary>
        /// The files are read on first use, from the folder set when they are read.
        /// </summary>
        public TileMatrix Tiles
        {
            get
            {
                return _Tiles ?? (_Tiles = new TileMatrix(MapID, Width, Height));
            }
        }

        /// <summary>
        /// Drops what every map has read, so the next use reads from the current folder.
        /// </summary>
        public static void Reload()
        {
            foreach (Map map in new[] { Felucca, Trammel, Ilshenar, Malas, Tokuno, TerMur })
                map._Tiles = null;
        }

        /// <summary>
        /// Writes staticsN.mul and staidxN.mul into the folder: every block in block order, and
        /// each static as id, x and y in the block, Z and hue. An empty block gets offset -1.
        /// </summary>
        public static void RewriteStatics(string folder, Map map, int width, int height)
        {
            using (var statics = new BinaryWriter(File.Create(Path.Combine(folder, "statics" + map.MapID + ".mul"))))
            using (var index = new BinaryWriter(File.Create(Path.Combine(folder, "staidx" + map.MapID + ".mul"))))
            {
                for (int x = 0; x < width >> 3; x++)
                {
                    for (int y = 0; y < height >> 3; y++)
                    {
                        int start = (int)statics.BaseStream.Position;
                        HuedTile[][][] block = map.Tiles.GetStaticBlock(x, y, false);
                        for (int x1 = 0; block != null && x1 < 8; x1++)
                        {
                            for (int y1 = 0; y1 < 8; y1++)
                            {
                                foreach (HuedTile tile in block[x1][y1])
                                {
                                    statics.Write(tile.ID);
                                    statics.Write((byte)x1);
                                    statics.Write((byte)y1);
                                    statics.Write((sbyte)tile.Z);
                                    statics.Write(tile.Hue);
                                }
                            }
                        }

                        int length = (int)statics.BaseStream.Position - start;
                        index.Write(length > 0 ? start : -1);
                        index.Write(length > 0 ? length : -1);
                        index.Write(0);
                    }
                }
            }
        }
    }
}
