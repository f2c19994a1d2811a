/*
 * Patches the static-tile files of each map found beside the executable. Tiles whose IDs are on a
 * replace or remove list are turned into a randomly chosen stump tile or dropped, and the
 * rewritten statics are saved under a "patched" folder. Main prints a banner and lets optional XML
 * files replace the three built-in ID lists through LoadOverrides. It then points the Ultima
 * library at the executable's folder, reloads map, tile data and art, and calls Convert once for
 * each statics file present. Convert walks the map block by block, rebuilds each cell's tile list,
 * writes the block back and finally rewrites the statics file, so the shared lists must be loaded
 * before any conversion.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Xml;
using System.Xml.Serialization;
using Ultima;

namespace StumpPatcher
{
    class Program
    {
        /// <summary>
        /// Tiles with these IDs become the cell's stump if the cell has none yet, keeping their Z
        /// unless it is below the land height. Any later match in the same cell is dropped.
        /// Repeated entries change nothing, since the list is only searched with Contains.
        /// </summary>
        public static List<ushort> _ReplaceIDs =
    new List<ushort>{
			3230, 3274, 3275, 3277, 3280, 3283, 3286, 3274, 3288, 3290,
			3274, 3293, 3296, 3296, 3299, 3296, 3302, 3296, 3320, 3320,
			3323, 3326, 3329, 3329, 3394, 3395, 3416, 3417, 3440, 3461,
			3476, 3480, 3484, 3488, 3492, 3496, 4792, 4793, 4794, 4795,
			8778, 8779, 8780, 8781, 9334, 9335, 9341, 9342, 9965, 9966,
			3240, 3242, 3243, 3273, 3221, 3222, 3225, 3226, 3227, 3228,
			3229, 3238, 3272, 3384, 3383, 3381, 7038, 9324, 9325, 9326,
			9327, 9328, 3268,
        };

        /// <summary>
        /// Tiles with these IDs are dropped when their tile data says they are passable. Impassable
        /// ones become the cell's stump at one above the land height, or are dropped if the cell
        /// already has a stump.
        /// </summary>
        public static List<ushort> _RemoveIDs =
            new List<ushort>{
			3393, 3396, 3415, 3418, 3419, 3438, 3439, 3441, 3442, 3460,
			3462, 4789, 4790, 4791, 4796, 4797, 12444, 12445, 12446, 12447,
			12448, 12449, 12450, 12451, 12452, 12453, 12477, 12478, 12479, 12480,
			12481, 12482, 12483, 12484, 12485, 12486, 12487, 12500, 12501, 12502,
			12503, 12504, 12505, 12506, 12507, 12508, 12509, 12510, 3278, 3279,
			3281, 3282, 3284, 3285, 3287, 3291, 3292, 3294, 3295, 3297,
			3298, 3300, 3301, 3303, 3304, 3321, 3322, 3324, 3325, 3327,
			3328, 3330, 3331, 3397, 3398, 3399, 3400, 3401, 3402, 3403,
			3404, 3405, 3406, 3407, 3408, 3409, 3410, 3411, 3420, 3421,
			3422, 3423, 3424, 3425, 3426, 3427, 3428, 3429, 3430, 3431,
			3432, 3433, 3443, 3444, 3445, 3446, 3447, 3448, 3449, 3450,
			3451, 3452, 3453, 3455, 3463, 3464, 3465, 3466, 3467, 3468,
			3469, 3470, 3471, 3472, 3477, 3478, 3479, 3481, 3482, 3483,
			3485, 3486, 3487, 3489, 3490, 3491, 3493, 3494, 3495, 3497,
			3498, 3499, 4798, 4799, 4800, 4801, 4802, 4803, 4804, 4805,
			4806, 4807, 9329, 9331, 9332, 9333, 9336, 9337, 9338, 9339,
			9340, 9967, 9968, 9969, 9970, 9971, 3412, 3413, 3414, 3434,
			3435, 3436, 3437, 3456, 3457, 3458, 3459, 3473, 3474, 3475,
			196, 3454, 3235, 3236, 3223, 3224, 3231, 3232, 3149, 3233,
			3234, 3237, 3239, 3241, 3305, 3306, 3315, 3316, 3317, 3318,
			3319, 3270, 3269, 3271, 3267, 3265, 3264, 3263, 3262, 3147,
			3261, 3260, 3259, 3258, 3257, 3256, 3255, 3254, 3253, 3252,
			3251, 3250, 3249, 3248, 3247, 3246, 3245, 3244, 3239, 3237,
			3128, 3220, 3219, 3214, 3213, 3212, 3211, 3210, 3209, 3208,
			3207, 3206, 3205, 3204, 3203, 3391, 3392, 3382, 3380, 3379,
			3378, 3377, 3376, 3375, 3374, 3373, 3372, 3371, 3370, 3369,
			3368, 3367, 3353, 3352, 3351, 3350, 3349, 3348, 3347, 3346,
			3345, 3344, 3343, 3342, 3341, 3340, 3339, 3338, 3337, 3336,
			3335, 3334, 3333, 3332, 6001, 6003, 6004, 6005, 6006, 6007,
			6008, 6009, 6011, 6012, 3289, 3307, 3308, 3309, 3310, 3311,
			3312, 3313, 3314, 3514, 3515, 3516, 3517, 3518, 3521, 3522,
			3523, 3524, 3525, 12875, 12876, 12877, 12878, 12879, 12880, 12881,
			3387, 3388, 3389, 9330, 9329, 19340, 19339, 19338, 4389, 3146,
			3148, 18324, 18323,
        };

        /// <summary>
        /// Pool from which every stump is picked with equal chance. An empty array loaded from
        /// stumps.xml would make Next(0) return 0, and indexing the array would then throw.
        /// </summary>
        public static ushort[] _StumpIDs = new ushort[]
        { 
            0x0E57,
            0x0E59,
            0x0E56,
            0x0E58
        };

        /// <summary>
        /// One generator serves every pick, so the stump chosen differs from tile to tile and from
        /// run to run.
        /// </summary>
        private static Random _Rnd = new Random();

        static void Main(string[] args)
        {
            Console.WriteLine(@"  _________ __                      __________   ");
			Console.WriteLine(@" /   _____//  |_ __ __  _____ ______\______   \  ");
			Console.WriteLine(@" \_____  \\   __\  |  \/     \\____ \|     ___/  ");
			Console.WriteLine(@" /        \|  | |  |  /  Y Y  \  |_> >    |      ");
			Console.WriteLine(@"/_______  /|__| |____/|__|_|  /   __/|____|atcher");
			Console.WriteLine(@"        \/ Auth: Example   \/|__| uo.example     ");

			System.Threading.Thread.Sleep(1000);

			Console.WriteLine(@"          Nu poigrajte suka blyat!^^^^^^^^^^     ");
			System.Threading.Thread.Sleep(1000);

			Console.WriteLine();

            Console.WriteLine("================LOADING OVERRIDES================");
            LoadOverrides();
            Console.WriteLine("=================================================");

			Console.WriteLine("Make sure you placed this utility in root game folder and it has full access to files named statics.mul and staidx.mul. Press any key to proceed");
			Console.ReadKey();

            // BaseDirectory is the folder holding the executable, so the game files are expected
            // beside it, as the prompt above says.
            string path = AppDomain.CurrentDomain.BaseDirectory;


            // The mul path has to be set before the reloads, because they read their data from it.
            // TileData must also be loaded before Convert looks up ItemTable.
            Files.SetMulPath(path);
            Ultima.Map.Reload();
            TileData.Initialize();
            Art.Reload();


            Console.WriteLine("Starting to convert map files...");

            // Each statics index from 0 to 5 is tied to one map, and a map whose statics file is
            // absent is skipped. For example, a folder with only statics0.mul patches Felucca
            // alone.
            if (File.Exists(path + "\\statics0.mul"))
            {
                Console.WriteLine("Converting Felucca...");
                Convert(Ultima.Map.Felucca);
            }
            if (File.Exists(path + "\\statics1.mul"))
            {
                Console.WriteLine("Converting Trammel...");
                Convert(Ultima.Map.Trammel);
            }

            if (File.Exists(path + "\\statics2.mul"))
            {
                Console.WriteLine("Converting Ilshenar...");
                Convert(Ultima.Map.Ilshenar);
            }

            if (File.Exists(path + "\\statics3.mul"))
            {
                Console.WriteLine("Converting Malas...");
                Convert(Ultima.Map.Malas);
            }
            if (File.Exists(path + "\\statics4.mul"))
            {
                Console.WriteLine("Converting Tokuno...");
                Convert(Ultima.Map.Tokuno);
            }
            if (File.Exists(path + "\\statics5.mul"))
            {
                Console.WriteLine("Converting TerMur...");
                Convert(Ultima.Map.TerMur);
            }

            Console.WriteLine("Done! Check out 'patched' folder for patched files. Press any key...");
            Console.ReadKey();
        }

        /// <summary>
        /// Each optional file replaces its list outright rather than adding to it. XmlSerializer
        /// expects its default names here: an ArrayOfUnsignedShort root with unsignedShort items,
        /// for both the lists and the array.
        /// </summary>
        private static void LoadOverrides()
        {
            string path = AppDomain.CurrentDomain.BaseDirectory + "\\replace.xml";
            if (File.Exists(path))
            {
                var xml = new XmlSerializer(typeof(List<ushort>));
                using (var reader = new XmlTextReader(new FileStream(path, FileMode.Open)))
                {
                    // Clearing the resolver stops the reader from fetching external DTDs or
                    // entities named in the file.
                    reader.XmlResolver = null;
                    _ReplaceIDs = (List<ushort>)xml.Deserialize(reader);
                }
                Console.WriteLine("Loaded overriden replace IDs. Count: " + _ReplaceIDs.Count);
            }

            path = AppDomain.CurrentDomain.BaseDirectory + "\\remove.xml";
            if (File.Exists(path))
            {
                var xml = new XmlSerializer(typeof(List<ushort>));
                using (var reader = new XmlTextReader(new FileStream(path, FileMode.Open)))
                {
                    reader.XmlResolver = null;
                    _RemoveIDs = (List<ushort>)xml.Deserialize(reader);
                }
                Console.WriteLine("Loaded overriden remove IDs. Count: " + _RemoveIDs.Count);
            }

            path = AppDomain.CurrentDomain.BaseDirectory + "\\stumps.xml";
            if (File.Exists(path))
            {
                var xml = new XmlSerializer(typeof(ushort[]));
                using (var reader = new XmlTextReader(new FileStream(path, FileMode.Open)))
                {
                    reader.XmlResolver = null;
                    _StumpIDs = (ushort[])xml.Deserialize(reader);
                }
                Console.WriteLine("Loaded overriden stump IDs. Count: " + _StumpIDs.Length);
            }
        }

        /// <summary>
        /// count holds the tiles turned into stumps and removed holds the tiles dropped, and both
        /// are printed once per map.
        /// </summary>
        public static void Convert(Ultima.Map map)
        {
            int count = 0;
            int removed = 0;

            // Width>>3 is the width in 8×8 blocks, so a width of 6144 gives 768 block columns.
            for(int x=0;x<map.Width>>3;x++)
            {
                for(int y=0;y<map.Height>>3;y++)
                {
                    var blocks = map.Tiles.GetStaticBlock(x, y, false);

                    if (blocks != null)
                    {
                        // new_blocks collects only the tiles kept for each of the 64 cells. A cell
                        // whose tiles are all dropped keeps a null entry.
                        var new_blocks = new HuedTile[8][][];
                        for (int i = 0; i < 8; i++)
                            new_blocks[i] = new HuedTile[8][];
                        
                        // has_stump marks the cells that already got a stump in this block, so
                        // each cell ends with at most one stump from either list.
                        bool[,] has_stump = new bool[8, 8];
                        for (int i = 0; i < 8; i++) for (int j = 0; j < 8; j++) has_stump[i, j] = false;

                        for(int x1=0;x1<8;x1++)
                        {
                            for(int y1=0;y1<8;y1++)
                            {
                                for (int i = 0; i < blocks[x1][y1].Length; i++)
                                {

                                    // Absolute coordinates for the land lookup: block x 10 with
                                    // cell 3 gives 10*8+3 = 83.
                                    int abs_x = x1 + (x<<3);
                                    int abs_y = y1 + (y<<3);
                                    int ground_z = map.Tiles.GetLandTile(abs_x, abs_y).Z;
                                    var tile = blocks[x1][y1][i];

                                    // This test uses the copy taken before any change, so it
                                    // always sees the tile's original ID.
                                    if (_RemoveIDs.Contains(tile.ID))
                                    {
                                        var item = Ultima.TileData.ItemTable[tile.ID];
                                        // A passable remove-list tile is simply dropped and never
                                        // becomes a stump.
                                        if (!item.Impassable)
                                        {
                                            removed++;
                                            continue;
                                        }

                                        if (!has_stump[x1, y1])
                                        {
                                            blocks[x1][y1][i].ID = _StumpIDs[_Rnd.Next(_StumpIDs.Length)];
                                            blocks[x1][y1][i].Z = ground_z + 1;
                                            count++;
                                            has_stump[x1, y1] = true;
                                        }
                                        else
                                        {
                                            removed++;
                                            continue;
                                        }
                                    }

                                    // This reads the array element, not the copy, so a tile
                                    // changed above is tested under its new stump ID. With the
                                    // default lists that ID is not on the replace list, so the
                                    // tile is kept.
                                    if (_ReplaceIDs.Contains(blocks[x1][y1][i].ID))
                                    {
                                        if (!has_stump[x1, y1])
                                        {
                                            blocks[x1][y1][i].ID = _StumpIDs[_Rnd.Next(_StumpIDs.Length)];
                                            // Only a tile below the land height is lifted. A
                                            // replaced tile at or above ground keeps its height.
                                            if (blocks[x1][y1][i].Z < ground_z) blocks[x1][y1][i].Z = ground_z + 1;
                                            count++;
                                            has_stump[x1, y1] = true;
                                        }
                                        else
                                        {
                                            removed++;
                                            continue;
                                        }
                                    }
                                    
                                    // Each kept tile is appended by copying the cell's array into
                                    // one that is one longer, which keeps the original tile order.
                                    if (new_blocks[x1][y1] == null)
                                    {
                                        new_blocks[x1][y1] = new HuedTile[1];
                                        new_blocks[x1][y1][0] = blocks[x1][y1][i];
                                    }
                                    else
                                    {
                                        HuedTile[] new_tiles = new HuedTile[new_blocks[x1][y1].Length + 1];
                                        Array.Copy(new_blocks[x1][y1], new_tiles, new_blocks[x1][y1].Length);
                                        new_tiles[new_tiles.Length - 1] = blocks[x1][y1][i];

                                        new_blocks[x1][y1] = new_tiles;
                                    }
                                }


                            }

                        }
                        
                        // The whole rebuilt block is written back, even when nothing in it
                        // changed.
                        map.Tiles.SetStaticBlock(x, y, new_blocks);
                    }
                }
            }

            // Output goes to a "patched" subfolder beside the executable, which is created on
            // first use.
            string path_to_save = AppDomain.CurrentDomain.BaseDirectory + "\\patched";
            if( !Directory.Exists(path_to_save) ) Directory.CreateDirectory( path_to_save );
            Console.WriteLine(string.Format("MapID: {0}. Replaced: {1}. Removed:{2}", map.MapID, count, removed ));

            // RewriteStatics runs only after every block has been set, so the written file covers
            // the full pass over the map.
            Ultima.Map.RewriteStatics(path_to_save, map, map.Width, map.Height );
        }

        /// <summary>
        /// Returns true when the given cell of block (x, y) holds any replace-list tile.
        /// </summary>
        private static bool HasReplaceTile(int x, int y, int cell_x, int cell_y, Map map)
        {
            // It reads the block straight from the map with the third argument true, unlike the
            // call in Convert, and does not look at any block Convert has built.
            var blocks = map.Tiles.GetStaticBlock(x, y, true);

            // A missing block yields false.
            if (blocks != null)
            {
                for (int i = 0; i < blocks[cell_x][cell_y].Length; i++)
                {
                    if( _ReplaceIDs.Contains(blocks[cell_x][cell_y][i].ID)) return true;
                }
            }

            return false;
        }
    }
}
