/*
 * Decides whether a fifteen-tile rack can close after one discard, and returns the closing groups.
 * Tiles 0–105 map two apiece to kinds 0–52, and kind 52 is the false Okey. Arrange removes the
 * discard and tries Pairs before Sets, so a hand that fits both reports pairs. Sets runs a
 * memoised backtracking search over bitmasks of hand positions. It draws its candidate groups from
 * the Patterns table, which is built once from every legal set and run.
 */
using System.Collections.Generic;
using System.Linq;

namespace TorbeDor.Workshop
{
    // The table's rulebook. A hand closes as seven pairs, or as sets and
    // runs covering all fourteen tiles. The false Okey stands for the joker's face.
    internal static class CoffeeOkeyRules
    {
        /// <summary>
        /// The 106 tiles are two copies of 53 kinds. FalseOkey is the kind index of the last pair,
        /// tiles 104 and 105.
        /// </summary>
        internal const int TileCount = 106, FalseOkey = 52;

        internal static int Kind(int tile) => tile / 2;
        internal static int ColorOf(int kind) => kind / 13;
        /// <summary>
        /// Kinds 0–51 are colour*13 + (number−1); for example, kind 27 is colour 2, number 2.
        /// </summary>
        internal static int Number(int kind) => kind % 13 + 1;
        /// <summary>
        /// The joker is the next number in the indicator's colour, with 13 wrapping to 1. Indicator
        /// kind 4 (number 5) gives kind 5, and kind 25 (colour 1, number 13) gives kind 13 (colour
        /// 1, number 1).
        /// </summary>
        internal static int JokerFor(int indicator) =>
                ColorOf(Kind(indicator)) * 13 + Number(Kind(indicator)) % 13;
        internal static bool IsJoker(int tile, int joker) => Kind(tile) == joker;
        /// <summary>
        /// The false Okey plays as the joker's face, while jokers keep their own kind, so callers
        /// test IsJoker first.
        /// </summary>
        internal static int Face(int tile, int joker) => Kind(tile) == FalseOkey ? joker : Kind(tile);

        internal static OkeyFinish Arrange(IReadOnlyList<int> rack, int discard,
                int joker, out int[][] order)
        {
            order = null;
            // Any rack that is not exactly fifteen tiles, or any discard index out of range,
            // yields None with a null order.
            if (rack.Count != 15 || discard < 0 || discard >= rack.Count) return OkeyFinish.None;
            int[] hand = new int[14]; int n = 0;
            for (int i = 0; i < rack.Count; i++) if (i != discard) hand[n++] = rack[i];
            order = Pairs(hand, joker); if (order != null) return OkeyFinish.Pairs;
            order = Sets(hand, joker); return order == null ? OkeyFinish.None : OkeyFinish.Sets;
        }

        // A face with two tiles pairs with itself; a lone tile takes a
        // joker. Exactly seven pairs total can close.
        static int[][] Pairs(int[] hand, int joker)
        {
            List<int>[] faces = new List<int>[FalseOkey];
            // Jokers wait here to fill single faces, and two that are left over form the last pair
            // themselves.
            Stack<int> spare = new Stack<int>(2);
            foreach (int tile in hand)
            {
                if (IsJoker(tile, joker)) { spare.Push(tile); continue; }
                (faces[Face(tile, joker)] ??= new List<int>(2)).Add(tile);
            }
            List<int[]> result = new List<int[]>(7);
            foreach (List<int> face in faces)
            {
                if (face == null) continue;
                // A face with exactly two tiles is a pair. Any other count takes one joker with
                // its first tile, and the hand fails once jokers run out.
                if (face.Count == 2) result.Add(new[] { face[0], face[1] });
                else if (spare.Count > 0) result.Add(new[] { face[0], spare.Pop() });
                else return null;
            }
            if (spare.Count == 2) result.Add(new[] { spare.Pop(), spare.Pop() });
            // Example: six natural pairs plus two leftover jokers give seven groups. Any other
            // number of groups does not close.
            return result.Count == 7 ? result.ToArray() : null;
        }

        // A set is one number in three or four colours, a run three or more
        // consecutive numbers of one colour. The first uncovered real tile
        // anchors each group, jokers fill up to two gaps, and remainders
        // that failed once are not searched again.
        static int[][] Sets(int[] hand, int joker)
        {
            // For each face, this is a bitmask of the hand positions holding it. False Okeys are
            // filed under the joker's face.
            int[] faces = new int[FalseOkey];
            int wild = 0;
            for (int i = 0; i < hand.Length; i++)
            {
                if (IsJoker(hand[i], joker)) wild |= 1 << i;
                else faces[Face(hand[i], joker)] |= 1 << i;
            }
            List<int[]> result = new List<int[]>(4);
            // These are the remainder masks already entered. A success unwinds at once, so
            // entering a mask a second time means it cannot be covered.
            HashSet<int> failed = new HashSet<int>();
            // 0x3FFF marks all fourteen positions as uncovered.
            return Cover(0x3FFF, 14) ? result.ToArray() : null;

            bool Cover(int left, int count)
            {
                if (left == 0) return true;
                if (count < 3 || !failed.Add(left)) return false;
                int anchor = 0;
                while ((left & ~wild & 1 << anchor) == 0) anchor++;
                int kind = Face(hand[anchor], joker);
                foreach (int[] pattern in Patterns[kind])
                {
                    // Patterns that would leave one or two tiles are skipped, since no group can
                    // absorb those. With 14 tiles left, a 12-tile run is skipped, but an 11-tile
                    // run leaves three and is tried.
                    if (pattern.Length > count || (count - pattern.Length is 1 or 2))
                        continue;
                    int missing = 0;
                    foreach (int face in pattern) if ((left & faces[face]) == 0) missing++;
                    // A pattern needing more than two jokers, or more than remain, cannot be
                    // filled.
                    if (missing > 2 || missing > BitCount(left & wild)) continue;
                    if (Arrange(pattern, 0, left, new int[pattern.Length])) return true;
                }
                return false;

                bool Arrange(int[] group, int index, int available, int[] arrangement)
                {
                    // When the group is complete, it is recorded and the rest is covered. On
                    // failure it is removed again, so result only holds the current path.
                    if (index == group.Length)
                    {
                        result.Add(arrangement);
                        if (Cover(available, count - group.Length)) return true;
                        result.RemoveAt(result.Count - 1);
                        return false;
                    }
                    int face = group[index];
                    // The anchor's own face is filled by the anchor itself and never by a joker.
                    if (face == kind)
                    {
                        if (Take(1 << anchor)) return true;
                    }
                    else
                    {
                        // Any other face takes its lowest-position real tile first, and falls back
                        // to the lowest joker only if that path fails.
                        int real = First(available & faces[face]);
                        if (real != 0 && Take(real)) return true;
                    }
                    return face != kind && (available & wild) != 0 && Take(First(available & wild));

                    bool Take(int take)
                    {
                        // take is a single bit, and this loop turns it into its hand position.
                        int found = 0;
                        while (1 << found != take) found++;
                        arrangement[index] = hand[found];
                        return Arrange(group, index + 1, available ^ take, arrangement);
                    }
                }
            }
        }

        /// <summary>
        /// Isolates the lowest set bit, so 0b0110 gives 0b0010.
        /// </summary>
        static int First(int bits) => bits & -bits;
        static int BitCount(int bits)
        {
            if (bits == 0) return 0;
            // Reports 0, 1 or 2, where 2 means two or more; that is all the joker limit needs.
            return (bits & bits - 1) == 0 ? 1 : 2;
        }
        static readonly int[][][] Patterns = BuildPatterns();

        static int[][][] BuildPatterns()
        {
            List<int[]>[] indexed = new List<int[]>[FalseOkey];
            for (int i = 0; i < indexed.Length; i++) indexed[i] = new List<int[]>();
            void Add(int[] pattern)
            {
                // Each pattern is indexed under every face it contains, so Patterns[kind] lists
                // every group the anchor could join.
                foreach (int face in pattern) indexed[face].Add(pattern);
            }
            for (int number = 0; number < 13; number++)
                for (int omitted = -1; omitted < 4; omitted++)
                {
                    List<int> quad = new List<int>(4);
                    for (int color = 0; color < 4; color++)
                        if (color != omitted) quad.Add(color * 13 + number);
                    Add(quad.ToArray());
                }
            for (int color = 0; color < 4; color++)
                for (int low = 1; low <= 12; low++)
                    for (int high = low + 2; high <= (low == 1 ? 13 : 14); high++)
                    {
                        int[] run = new int[high - low + 1];
                        for (int i = 0; i < run.Length; i++) run[i] = color * 13 + (low + i - 1) % 13;
                        Add(run);
                    }
            int[][][] finished = new int[FalseOkey][][];
            for (int i = 0; i < finished.Length; i++) finished[i] = indexed[i].ToArray();
            return finished;
        }
    }
}
