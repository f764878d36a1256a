/*
 * Encodes short alphanumeric text into a 21×21 version-1 QR module grid, and decodes such a grid
 * back from a grayscale image. Encoding packs the text into 16 data codewords and appends 10
 * Reed–Solomon codewords from the nested Gf class. It then lays out the function patterns and data
 * under each of the eight masks and keeps the grid with the lowest penalty. Decoding thresholds
 * the image into a BlackImage, lets FinderSearch locate and order the three finder patterns, and
 * samples module centres through a Perspective transform. It then reads the format bits, unmasks
 * the zigzag data, corrects it with Gf and parses alphanumeric segments. Each decoding stage
 * signals failure by returning null (or false from Gf.Correct), which Decode passes on as a null
 * result.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Windows.Forms;

namespace RaldeVia
{
    internal static class QrCodec
    {
        /// <summary>
        /// Side length in modules of a version-1 symbol; both Encode's grid and Sample's output are
        /// Size×Size and indexed [x, y].
        /// </summary>
        public const int Size = 21;

        /// <summary>
        /// Accumulates bits most significant first; ToBytes keeps only whole bytes (Count / 8), so
        /// a trailing partial byte is dropped, which is why Encode pads the stream to a multiple of
        /// 8 before calling it.
        /// </summary>
        private sealed class BitWriter
        {
            private readonly List<bool> _bits = new List<bool>();
            public int Count { get { return _bits.Count; } }
            public void Append(int value, int count)
            {
                // Writes the low count bits of value from the top down; e.g. Append(2, 4) adds 0,
                // 0, 1, 0.
                for (int i = count - 1; i >= 0; i--) _bits.Add(((value >> i) & 1) != 0);
            }
            public byte[] ToBytes()
            {
                var bytes = new byte[_bits.Count / 8];
                for (int i = 0; i < bytes.Length * 8; i++)
                    if (_bits[i]) bytes[i >> 3] |= (byte)(0x80 >> (i & 7));
                return bytes;
            }
        }

        /// <summary>
        /// Reads big-endian bit fields from a byte array; Read does no bounds checking, so callers
        /// test Available first, as ParseText does before each field.
        /// </summary>
        private sealed class BitReader
        {
            private readonly byte[] _bytes;
            private int _position;
            public BitReader(byte[] bytes) { _bytes = bytes; }
            public int Available { get { return _bytes.Length * 8 - _position; } }
            public int Read(int count)
            {
                int value = 0;
                for (int i = 0; i < count; i++)
                {
                    int bit = (_bytes[_position >> 3] >> (7 - (_position & 7))) & 1;
                    value = (value << 1) | bit;
                    _position++;
                }
                return value;
            }
        }

        /// <summary>
        /// Version 1 holds 26 codewords in total; the error-correction count is this minus the
        /// level's entry in DataCodewords, e.g. 26 − 16 = 10 for M.
        /// </summary>
        private const int TotalCodewords = 26;
        private static readonly int[] DataCodewords = { 16, 19, 9, 13 }; // version 1, by level bits: M, L, H, Q
        /// <summary>
        /// Character set of the alphanumeric mode; a character's index is its value, so pairs
        /// encode as first * 45 + second in 11 bits and a lone character in 6 bits.
        /// </summary>
        private const string Alphabet = "0123456789ABCDEFGHIJKLMNOPQRSTUVWXYZ $%*+-./:";
        // Level bits 00 select error correction level M.
        private const int LevelM = 0;
        /// <summary>
        /// Side of the square pixel blocks Binarize computes thresholds for; an 8×8 block has 64
        /// pixels, matching the sum &gt;&gt; 6 average.
        /// </summary>
        private const int Block = 8;
        /// <summary>
        /// A block whose brightest and darkest pixels differ by at most this much is treated as
        /// flat and gets a fallback threshold.
        /// </summary>
        private const int MinDynamicRange = 24;
        /// <summary>
        /// Module coordinates (x from FormatX, y from FormatY) of format bits 0 to 14 around the
        /// top-left finder: bit 0 at (8,0) down column 8, skipping the timing module at (8,6), then
        /// along row 8 to bit 14 at (0,8), skipping (6,8).
        /// </summary>
        private static readonly int[] FormatX = { 8,8,8,8,8,8,8,8,7,5,4,3,2,1,0 };
        private static readonly int[] FormatY = { 0,1,2,3,4,5,7,8,8,8,8,8,8,8,8 };

        /// <summary>
        /// Row-major bit image produced by Binarize, where true marks a dark pixel; the indexer
        /// takes (x, y).
        /// </summary>
        private sealed class BlackImage
        {
            public readonly int Width, Height;
            private readonly bool[] _bits;
            public BlackImage(int width, int height) { Width = width; Height = height; _bits = new bool[width * height]; }
            public bool this[int x, int y] { get { return _bits[y * Width + x]; } set { _bits[y * Width + x] = value; } }
        }

        /// <summary>
        /// A candidate or confirmed finder-pattern centre in pixel coordinates, with its estimated
        /// module size and the number of scan hits merged into it.
        /// </summary>
        private sealed class Finder
        {
            public readonly float X, Y, ModuleSize;
            public readonly int Count;
            public Finder(float x, float y, float moduleSize, int count = 1) { X = x; Y = y; ModuleSize = moduleSize; Count = count; }
            /// <summary>
            /// Matches when the new hit lies within one module (the hit's own size) of this centre
            /// on both axes, and the sizes differ by at most 1 pixel or by at most this centre's
            /// size.
            /// </summary>
            public bool AboutEquals(float moduleSize, float i, float j)
            {
                if (Math.Abs(i - Y) > moduleSize || Math.Abs(j - X) > moduleSize) return false;
                float diff = Math.Abs(moduleSize - ModuleSize);
                return diff <= 1f || diff <= ModuleSize;
            }
            /// <summary>
            /// Returns a running mean weighted by Count; e.g. a centre at X 10 with Count 2,
            /// combined with a hit at X 13, gives (2 * 10 + 13) / 3 = 11 with Count 3.
            /// </summary>
            public Finder Combine(float i, float j, float moduleSize)
            {
                int next = Count + 1;
                return new Finder((Count * X + j) / next, (Count * Y + i) / next, (Count * ModuleSize + moduleSize) / next, next);
            }
        }

        /// <summary>
        /// Scans the binary image for the 1:1:3:1:1 dark-light-dark-light-dark ratio of finder
        /// patterns, confirms each hit vertically, horizontally and diagonally, and clusters
        /// confirmed hits in _centers; _centers and _hasSkipped keep their state for the whole
        /// scan.
        /// </summary>
        private sealed class FinderSearch
        {
            /// <summary>
            /// Number of hits a centre must collect before it counts for row skipping and before it
            /// survives SelectBestPatterns.
            /// </summary>
            private const int CenterQuorum = 2;
            private const int MinSkip = 3;
            private readonly BlackImage _image;
            private readonly List<Finder> _centers = new List<Finder>();
            private bool _hasSkipped;
            /// <summary>
            /// Shared run-count buffer for the three cross checks; Cross clears it, so each check
            /// overwrites the previous check's counts.
            /// </summary>
            private readonly int[] _cross = new int[5];
            public FinderSearch(BlackImage image) { _image = image; }

            public Finder[] Find()
            {
                // Rows are sampled every iSkip lines, starting at row 2; once a centre is
                // confirmed, the step drops to 2.
                int maxI = _image.Height, maxJ = _image.Width, iSkip = MinSkip;
                int[] stateCount = new int[5];
                for (int i = iSkip - 1; i < maxI; i += iSkip)
                {
                    Array.Clear(stateCount, 0, 5);
                    // Even states (0, 2, 4) count dark runs and odd states (1, 3) count light runs
                    // along the row.
                    int currentState = 0;
                    for (int j = 0; j < maxJ; j++)
                    {
                        if (_image[j, i])
                        {
                            // A dark pixel after a light run starts the next dark run.
                            if ((currentState & 1) == 1) currentState++;
                            stateCount[currentState]++;
                        }
                        else if ((currentState & 1) == 0)
                        {
                            // A light pixel that ends the fifth run completes a candidate; j is
                            // then the first pixel past the pattern and serves as its end.
                            if (currentState == 4)
                            {
                                if (FoundPatternCross(stateCount))
                                {
                                    if (HandlePossibleCenter(stateCount, i, j))
                                    {
                                        iSkip = 2;
                                        if (!_hasSkipped)
                                        {
                                            // Until a skip has been estimated, each confirmed hit
                                            // asks FindRowSkip; if the estimate exceeds the middle
                                            // run, i jumps ahead by the estimate less the middle
                                            // run and less the step the loop is about to add, and
                                            // setting j to the last column ends this row.
                                            int rowSkip = FindRowSkip();
                                            if (rowSkip > stateCount[2]) { i += rowSkip - stateCount[2] - iSkip; j = maxJ - 1; }
                                        }
                                    }
                                    else { ShiftCounts2(stateCount); currentState = 3; continue; }
                                    // After a handled candidate, run counting restarts from the
                                    // next pixel.
                                    currentState = 0;
                                    Array.Clear(stateCount, 0, 5);
                                }
                                else { ShiftCounts2(stateCount); currentState = 3; }
                            }
                            else stateCount[++currentState]++;
                        }
                        else stateCount[currentState]++;
                    }
                    // A pattern touching the right edge has no closing light pixel, so it is
                    // checked here with maxJ as its end; on success the next row step becomes the
                    // first run's width, which is at least 1 because FoundPatternCross rejects
                    // empty runs.
                    if (FoundPatternCross(stateCount) && HandlePossibleCenter(stateCount, i, maxJ))
                        iSkip = stateCount[0];
                }
                // Null unless at least three centres with two hits each were found.
                Finder[] best = SelectBestPatterns();
                return best == null ? null : Order(best);
            }

            /// <summary>
            /// Drops the first dark and light runs so the last dark run becomes the first; the
            /// current light pixel starts run 3 with count 1, so overlapping patterns can still be
            /// found.
            /// </summary>
            private static void ShiftCounts2(int[] s) { s[0] = s[2]; s[1] = s[3]; s[2] = s[4]; s[3] = 1; s[4] = 0; }
            /// <summary>
            /// Centre of the middle run, given the pixel just past the pattern; e.g. runs 1, 1, 3,
            /// 1, 1 ending at 20 give 20 − 1 − 1 − 1.5 = 16.5.
            /// </summary>
            private static float CenterFromEnd(int[] s, int end) { return (end - s[4] - s[3] - (s[2] / 2f)); }
            /// <summary>
            /// Checks the 1:1:3:1:1 ratio in fixed point (values shifted left by 8): each outer run
            /// must lie within half a module of one module, and the middle run within 1.5 modules
            /// of three; e.g. runs 2, 2, 6, 2, 2 give unit 512 and every difference 0, while 3, 1,
            /// 3, 1, 1 fails because 768 is 439 away from unit 329.
            /// </summary>
            private static bool FoundPatternCross(int[] s)
            {
                int total = 0;
                for (int i = 0; i < 5; i++) { if (s[i] == 0) return false; total += s[i]; }
                if (total < 7) return false;
                int unit = (total << 8) / 7, half = unit / 2;
                return Math.Abs(unit - (s[0] << 8)) < half && Math.Abs(unit - (s[1] << 8)) < half &&
                       Math.Abs(3 * unit - (s[2] << 8)) < 3 * half && Math.Abs(unit - (s[3] << 8)) < half && Math.Abs(unit - (s[4] << 8)) < half;
            }
            /// <summary>
            /// Looser diagonal version in floating point: each run may deviate by about three
            /// quarters of a module (unit / 1.333), and the middle run by three times that.
            /// </summary>
            private static bool FoundPatternDiagonal(int[] s)
            {
                int total = 0;
                for (int i = 0; i < 5; i++) { if (s[i] == 0) return false; total += s[i]; }
                if (total < 7) return false;
                float unit = total / 7f, tolerance = unit / 1.333f;
                return Math.Abs(unit - s[0]) < tolerance && Math.Abs(unit - s[1]) < tolerance && Math.Abs(3 * unit - s[2]) < 3 * tolerance && Math.Abs(unit - s[3]) < tolerance && Math.Abs(unit - s[4]) < tolerance;
            }
            private int[] Cross() { Array.Clear(_cross, 0, 5); return _cross; }
            /// <summary>
            /// Walks up-left from the centre, counting the middle dark run, the light ring and the
            /// outer dark ring into runs 2, 1 and 0, then down-right into runs 2, 3 and 4; any
            /// empty run rejects the centre before the ratio test.
            /// </summary>
            private bool CrossCheckDiagonal(int centerI, int centerJ)
            {
                var s = Cross();
                int dist = 0;
                while ((centerI >= dist) && (centerJ >= dist) && _image[centerJ - dist, centerI - dist]) { s[2]++; dist++; }
                if (s[2] == 0) return false;
                while ((centerI >= dist) && (centerJ >= dist) && !_image[centerJ - dist, centerI - dist]) { s[1]++; dist++; }
                if (s[1] == 0) return false;
                while ((centerI >= dist) && (centerJ >= dist) && _image[centerJ - dist, centerI - dist]) { s[0]++; dist++; }
                if (s[0] == 0) return false;
                int maxI = _image.Height, maxJ = _image.Width;
                dist = 1;
                while (centerI + dist < maxI && centerJ + dist < maxJ && _image[centerJ + dist, centerI + dist]) { s[2]++; dist++; }
                while (centerI + dist < maxI && centerJ + dist < maxJ && !_image[centerJ + dist, centerI + dist]) { s[3]++; dist++; }
                if (s[3] == 0) return false;
                while (centerI + dist < maxI && centerJ + dist < maxJ && _image[centerJ + dist, centerI + dist]) { s[4]++; dist++; }
                if (s[4] == 0) return false;
                return FoundPatternDiagonal(s);
            }
            /// <summary>
            /// Re-measures the pattern along column centerJ from the scan row. Runs above and below
            /// the centre may not exceed maxCount (the horizontal middle run), reaching the image
            /// edge fails, and the vertical total must stay within 40% of the horizontal total;
            /// returns the vertical centre.
            /// </summary>
            private float? CrossCheckVertical(int startI, int centerJ, int maxCount, int originalTotal)
            {
                int maxI = _image.Height;
                var s = Cross();
                int i = startI;
                while (i >= 0 && _image[centerJ, i]) { s[2]++; i--; }
                if (i < 0) return null;
                while (i >= 0 && !_image[centerJ, i] && s[1] <= maxCount) { s[1]++; i--; }
                if (i < 0 || s[1] > maxCount) return null;
                while (i >= 0 && _image[centerJ, i] && s[0] <= maxCount) { s[0]++; i--; }
                if (s[0] > maxCount) return null;
                i = startI + 1;
                while (i < maxI && _image[centerJ, i]) { s[2]++; i++; }
                if (i == maxI) return null;
                while (i < maxI && !_image[centerJ, i] && s[3] < maxCount) { s[3]++; i++; }
                if (i == maxI || s[3] >= maxCount) return null;
                while (i < maxI && _image[centerJ, i] && s[4] < maxCount) { s[4]++; i++; }
                if (s[4] >= maxCount) return null;
                int total = s[0] + s[1] + s[2] + s[3] + s[4];
                // Rejects when the difference is 40% of originalTotal or more; e.g. an original 35
                // allows totals from 22 to 48.
                if (5 * Math.Abs(total - originalTotal) >= 2 * originalTotal) return null;
                return FoundPatternCross(s) ? CenterFromEnd(s, i) : (float?)null;
            }
            /// <summary>
            /// Same check along row centerI from column startJ, but with a tighter 20% total
            /// tolerance; returns the refined horizontal centre.
            /// </summary>
            private float? CrossCheckHorizontal(int startJ, int centerI, int maxCount, int originalTotal)
            {
                int maxJ = _image.Width;
                var s = Cross();
                int j = startJ;
                while (j >= 0 && _image[j, centerI]) { s[2]++; j--; }
                if (j < 0) return null;
                while (j >= 0 && !_image[j, centerI] && s[1] <= maxCount) { s[1]++; j--; }
                if (j < 0 || s[1] > maxCount) return null;
                while (j >= 0 && _image[j, centerI] && s[0] <= maxCount) { s[0]++; j--; }
                if (s[0] > maxCount) return null;
                j = startJ + 1;
                while (j < maxJ && _image[j, centerI]) { s[2]++; j++; }
                if (j == maxJ) return null;
                while (j < maxJ && !_image[j, centerI] && s[3] < maxCount) { s[3]++; j++; }
                if (j == maxJ || s[3] >= maxCount) return null;
                while (j < maxJ && _image[j, centerI] && s[4] < maxCount) { s[4]++; j++; }
                if (s[4] >= maxCount) return null;
                int total = s[0] + s[1] + s[2] + s[3] + s[4];
                // E.g. an original 35 rejects a difference of 7 or more, which allows totals from
                // 29 to 41.
                if (5 * Math.Abs(total - originalTotal) >= originalTotal) return null;
                return FoundPatternCross(s) ? CenterFromEnd(s, j) : (float?)null;
            }

            /// <summary>
            /// Confirms a row hit in steps: the horizontal centre comes from the row runs, the
            /// vertical centre from CrossCheckVertical, the refined horizontal centre from
            /// CrossCheckHorizontal on that row, and then a diagonal check runs. A confirmed hit
            /// merges into the first matching centre or starts a new one with Count 1, and the
            /// return value tells Find whether it was accepted.
            /// </summary>
            private bool HandlePossibleCenter(int[] s, int i, int j)
            {
                int total = s[0] + s[1] + s[2] + s[3] + s[4];
                float centerJ = CenterFromEnd(s, j);
                float? centerI = CrossCheckVertical(i, (int)centerJ, s[2], total);
                if (centerI == null) return false;
                float? finalJ = CrossCheckHorizontal((int)centerJ, (int)centerI.Value, s[2], total);
                if (finalJ == null || !CrossCheckDiagonal((int)centerI.Value, (int)finalJ.Value)) return false;
                // Module size comes from the original row runs, which span seven modules across
                // the pattern.
                float moduleSize = total / 7f;
                for (int k = 0; k < _centers.Count; k++)
                {
                    var center = _centers[k];
                    if (center.AboutEquals(moduleSize, centerI.Value, finalJ.Value))
                    {
                        _centers[k] = center.Combine(centerI.Value, finalJ.Value, moduleSize);
                        return true;
                    }
                }
                _centers.Add(new Finder(finalJ.Value, centerI.Value, moduleSize));
                return true;
            }

            /// <summary>
            /// Once two centres have at least CenterQuorum hits, estimates a row jump from their
            /// separation as half of |dx| − |dy| and sets _hasSkipped so this happens only once;
            /// e.g. centres at (30,30) and (130,32) give (100 − 2) / 2 = 49. Returns 0 otherwise.
            /// </summary>
            private int FindRowSkip()
            {
                if (_centers.Count <= 1) return 0;
                Finder first = null;
                foreach (var center in _centers)
                {
                    if (center.Count >= CenterQuorum)
                    {
                        if (first == null) first = center;
                        else
                        {
                            _hasSkipped = true;
                            return (int)(Math.Abs(first.X - center.X) - Math.Abs(first.Y - center.Y)) / 2;
                        }
                    }
                }
                return 0;
            }

            /// <summary>
            /// Discards centres with fewer than two hits and sorts the rest by module size. It then
            /// scores every triple whose largest module size is at most 1.4 times its smallest and
            /// keeps the one closest to a right isosceles triangle.
            /// </summary>
            private Finder[] SelectBestPatterns()
            {
                _centers.RemoveAll(c => c.Count < CenterQuorum);
                if (_centers.Count < 3) return null;
                _centers.Sort((a, b) => a.ModuleSize.CompareTo(b.ModuleSize));
                double best = double.MaxValue;
                Finder[] result = null;
                for (int i = 0; i < _centers.Count - 2; i++)
                {
                    var a = _centers[i];
                    for (int j = i + 1; j < _centers.Count - 1; j++)
                    {
                        var b = _centers[j];
                        double ab = Squared(a, b);
                        for (int k = j + 1; k < _centers.Count; k++)
                        {
                            var c = _centers[k];
                            if (c.ModuleSize > a.ModuleSize * 1.4f) continue;
                            double[] d = { ab, Squared(b, c), Squared(a, c) };
                            Array.Sort(d);
                            // For a right isosceles triangle the squared hypotenuse is twice each
                            // squared leg, so the score is 0; e.g. (0,0), (100,0) and (0,100) give
                            // 10000, 10000 and 20000, and a score of 0.
                            double score = Math.Abs(d[2] - 2 * d[1]) + Math.Abs(d[2] - 2 * d[0]);
                            if (score < best) { best = score; result = new[] { a, b, c }; }
                        }
                    }
                }
                return result;
            }
            private static double Squared(Finder a, Finder b) { double dx = a.X - b.X, dy = a.Y - b.Y; return dx * dx + dy * dy; }
            /// <summary>
            /// The corner opposite the longest side becomes y (top-left). The cross-product sign
            /// then swaps x and z when needed, so the result is {bottom-left, top-left, top-right}
            /// in image coordinates with y growing downward, the order Decode relies on.
            /// </summary>
            private static Finder[] Order(Finder[] p)
            {
                float a = Distance(p[0], p[1]), b = Distance(p[1], p[2]), c = Distance(p[0], p[2]);
                Finder x, y, z;
                if (b >= a && b >= c) { y = p[0]; x = p[1]; z = p[2]; }
                else if (c >= b && c >= a) { y = p[1]; x = p[0]; z = p[2]; }
                else { y = p[2]; x = p[0]; z = p[1]; }
                // E.g. y (0,0), z (100,0), x (0,100): 100 * 100 − 0 * 0 > 0, so no swap happens
                // and z stays top-right.
                if ((z.X - y.X) * (x.Y - y.Y) - (z.Y - y.Y) * (x.X - y.X) < 0) { var t = x; x = z; z = t; }
                return new[] { x, y, z };
            }
        }

        /// <summary>
        /// A 3×3 projective transform: TransformPoints maps (x, y) to ((a11x + a21y + a31) / d,
        /// (a12x + a22y + a32) / d) with d = a13x + a23y + a33. The constructor takes its arguments
        /// in the order a11, a21, a31, a12, a22, a32, a13, a23, a33.
        /// </summary>
        private sealed class Perspective
        {
            private readonly float a11, a12, a13, a21, a22, a23, a31, a32, a33;
            private Perspective(float a11, float a21, float a31, float a12, float a22, float a32, float a13, float a23, float a33)
            {
                this.a11 = a11; this.a12 = a12; this.a13 = a13; this.a21 = a21;
                this.a22 = a22; this.a23 = a23; this.a31 = a31; this.a32 = a32; this.a33 = a33;
            }
            /// <summary>
            /// Maps the first quadrilateral onto the second by composing the inverted
            /// square-to-source mapping with square-to-destination; the adjoint stands in for the
            /// inverse because a projective matrix is only defined up to scale.
            /// </summary>
            public static Perspective QuadrilateralToQuadrilateral(float x0, float y0, float x1, float y1, float x2, float y2, float x3, float y3, float x0p, float y0p, float x1p, float y1p, float x2p, float y2p, float x3p, float y3p)
            {
                var source = SquareToQuadrilateral(x0, y0, x1, y1, x2, y2, x3, y3).Adjoint();
                return SquareToQuadrilateral(x0p, y0p, x1p, y1p, x2p, y2p, x3p, y3p).Times(source);
            }
            public void TransformPoints(float[] points)
            {
                // Transforms the array in place as consecutive (x, y) pairs; an odd trailing
                // element is left untouched.
                for (int i = 0; i < points.Length - 1; i += 2)
                {
                    float x = points[i], y = points[i + 1];
                    float denominator = a13 * x + a23 * y + a33;
                    points[i] = (a11 * x + a21 * y + a31) / denominator;
                    points[i + 1] = (a12 * x + a22 * y + a32) / denominator;
                }
            }
            /// <summary>
            /// Maps the unit-square corners (0,0), (1,0), (1,1) and (0,1) to the four points in
            /// order; when x0 − x1 + x2 − x3 and its y counterpart are both 0, the quadrilateral is
            /// a parallelogram and an affine matrix is enough.
            /// </summary>
            private static Perspective SquareToQuadrilateral(float x0, float y0, float x1, float y1, float x2, float y2, float x3, float y3)
            {
                float dx3 = x0 - x1 + x2 - x3, dy3 = y0 - y1 + y2 - y3;
                if (dx3 == 0 && dy3 == 0) return new Perspective(x1 - x0, x2 - x1, x0, y1 - y0, y2 - y1, y0, 0, 0, 1);
                float dx1 = x1 - x2, dx2 = x3 - x2, dy1 = y1 - y2, dy2 = y3 - y2;
                float denominator = dx1 * dy2 - dx2 * dy1;
                float a13 = (dx3 * dy2 - dx2 * dy3) / denominator;
                float a23 = (dx1 * dy3 - dx3 * dy1) / denominator;
                return new Perspective(x1 - x0 + a13 * x1, x3 - x0 + a23 * x3, x0, y1 - y0 + a13 * y1, y3 - y0 + a23 * y3, y0, a13, a23, 1);
            }
            /// <summary>
            /// Adjugate of the matrix, which is proportional to its inverse.
            /// </summary>
            private Perspective Adjoint()
            {
                return new Perspective(a22 * a33 - a23 * a32, a23 * a31 - a21 * a33, a21 * a32 - a22 * a31,
                    a13 * a32 - a12 * a33, a11 * a33 - a13 * a31, a12 * a31 - a11 * a32,
                    a12 * a23 - a13 * a22, a13 * a21 - a11 * a23, a11 * a22 - a12 * a21);
            }
            private Perspective Times(Perspective o)
            {
                return new Perspective(a11 * o.a11 + a21 * o.a12 + a31 * o.a13, a11 * o.a21 + a21 * o.a22 + a31 * o.a23, a11 * o.a31 + a21 * o.a32 + a31 * o.a33,
                    a12 * o.a11 + a22 * o.a12 + a32 * o.a13, a12 * o.a21 + a22 * o.a22 + a32 * o.a23, a12 * o.a31 + a22 * o.a32 + a32 * o.a33,
                    a13 * o.a11 + a23 * o.a12 + a33 * o.a13, a13 * o.a21 + a23 * o.a22 + a33 * o.a23, a13 * o.a31 + a23 * o.a32 + a33 * o.a33);
            }
        }

        private static float Distance(Finder a, Finder b) { float dx = a.X - b.X, dy = a.Y - b.Y; return (float)Math.Sqrt(dx * dx + dy * dy); }

        /// <summary>
        /// Builds the grid by mapping module centres into the image. Finder centres sit 3.5 modules
        /// in from their corners, so the module-space points (3.5,3.5), (17.5,3.5), (17.5,17.5) and
        /// (3.5,17.5) are tied to the top-left, top-right, inferred bottom-right and bottom-left
        /// centres.
        /// </summary>
        private static bool[,] Sample(BlackImage image, Finder topLeft, Finder topRight, Finder bottomLeft)
        {
            // Abandons sampling when the module size measured along both edges averages under one
            // pixel.
            if ((ModuleSizeOneWay(image, topLeft, topRight) + ModuleSizeOneWay(image, topLeft, bottomLeft)) / 2f < 1f) return null;
            float dimension = Size - 3.5f;
            // The fourth corner completes a parallelogram; e.g. top-left (10,10), top-right
            // (110,12) and bottom-left (8,110) give (108,112).
            float bx = topRight.X - topLeft.X + bottomLeft.X, by = topRight.Y - topLeft.Y + bottomLeft.Y;
            var perspective = Perspective.QuadrilateralToQuadrilateral(3.5f, 3.5f, dimension, 3.5f, dimension, dimension, 3.5f, dimension,
                topLeft.X, topLeft.Y, topRight.X, topRight.Y, bx, by, bottomLeft.X, bottomLeft.Y);
            var bits = new bool[Size, Size];
            var points = new float[Size * 2];
            for (int row = 0; row < Size; row++)
            {
                // Each row is transformed as one batch of 21 module centres at (column + 0.5, row
                // + 0.5).
                for (int column = 0; column < Size; column++) { points[column * 2] = column + 0.5f; points[column * 2 + 1] = row + 0.5f; }
                perspective.TransformPoints(points);
                for (int column = 0; column < Size; column++)
                {
                    int x = (int)points[column * 2], y = (int)points[column * 2 + 1];
                    // A point more than one pixel beyond the image fails the whole sample; points
                    // just at the edge are clamped onto it.
                    if (x < -1 || x > image.Width || y < -1 || y > image.Height) return null;
                    x = Math.Min(Math.Max(x, 0), image.Width - 1);
                    y = Math.Min(Math.Max(y, 0), image.Height - 1);
                    bits[column, row] = image[x, y];
                }
            }
            return bits;
        }

        // Adaptive threshold: 8x8 blocks, each compared against the average threshold of its 5x5 block neighbourhood.
        private static BlackImage Binarize(byte[] gray, int width, int height)
        {
            // Expects gray as width * height row-major bytes; images under 40 pixels in either
            // direction are refused, which also guarantees at least 5 blocks each way for the 5×5
            // averaging below.
            if (width < 40 || height < 40) return null;
            // Block counts round up; e.g. width 100 gives 13 block columns, and the last one
            // starts at 92 rather than 96.
            int subWidth = (width + Block - 1) / Block, subHeight = (height + Block - 1) / Block;
            // The last block column and row are shifted inward so they stay inside the image.
            int lastBlockX = width - Block, lastBlockY = height - Block;
            var blockThresholds = new int[subHeight, subWidth];
            for (int by = 0; by < subHeight; by++)
            {
                int top = Math.Min(by * Block, lastBlockY);
                for (int bx = 0; bx < subWidth; bx++)
                {
                    int left = Math.Min(bx * Block, lastBlockX), sum = 0, minimum = 255, maximum = 0;
                    int offset = top * width + left;
                    for (int row = 0; row < Block; row++, offset += width)
                        for (int column = 0; column < Block; column++)
                        {
                            int value = gray[offset + column];
                            sum += value;
                            if (value < minimum) minimum = value;
                            if (value > maximum) maximum = value;
                        }
                    int threshold = sum >> 6; // average over the 64 pixels
                    if (maximum - minimum <= MinDynamicRange)
                    {
                        // Low-contrast block: half its minimum, or the neighbours' threshold if that lies above its minimum.
                        threshold = minimum >> 1;
                        // Blocks in the first row or column have no such neighbours and keep half
                        // their minimum; e.g. a flat block with minimum 200 starts at 100, but a
                        // neighbour value of 220 lies above 200 and replaces it.
                        if (by > 0 && bx > 0)
                        {
                            // Upper and upper-left count once and left counts twice; e.g. upper
                            // 100, left 120 and upper-left 80 give (100 + 240 + 80) >> 2 = 105.
                            int neighbour = (blockThresholds[by - 1, bx] + 2 * blockThresholds[by, bx - 1] + blockThresholds[by - 1, bx - 1]) >> 2;
                            if (minimum < neighbour) threshold = neighbour;
                        }
                    }
                    // Blocks are filled in scan order, so the upper and left entries read above
                    // are already final.
                    blockThresholds[by, bx] = threshold;
                }
            }
            var image = new BlackImage(width, height);
            for (int by = 0; by < subHeight; by++)
            {
                // Cap clamps the block index to [2, count − 3] so the 5×5 neighbourhood stays
                // inside the table; e.g. with 5 block columns, every block averages around column
                // 2.
                int top = Math.Min(by * Block, lastBlockY), blockY = Cap(by, subHeight - 3);
                for (int bx = 0; bx < subWidth; bx++)
                {
                    int left = Math.Min(bx * Block, lastBlockX), blockX = Cap(bx, subWidth - 3), sum = 0;
                    for (int dy = -2; dy <= 2; dy++) for (int dx = -2; dx <= 2; dx++) sum += blockThresholds[blockY + dy, blockX + dx];
                    int threshold = sum / 25;
                    for (int row = 0; row < Block; row++)
                        for (int column = 0; column < Block; column++)
                            image[left + column, top + row] = gray[(top + row) * width + left + column] <= threshold;
                }
            }
            return image;
        }
        /// <summary>
        /// Clamps value to [2, max], testing the lower bound first.
        /// </summary>
        private static int Cap(int value, int max) { return value < 2 ? 2 : (value > max ? max : value); }

        /// <summary>
        /// Runs the pipeline on a grayscale image and returns the decoded text, or null when any
        /// stage fails; Find returns the finders as {bottom-left, top-left, top-right}, hence the
        /// argument order passed to Sample.
        /// </summary>
        public static string Decode(byte[] gray, int width, int height)
        {
            var image = Binarize(gray, width, height);
            if (image == null) return null;
            var finders = new FinderSearch(image).Find();
            if (finders == null) return null;
            bool[,] bits = Sample(image, finders[1], finders[2], finders[0]);
            return bits == null ? null : ReadBits(bits);
        }

        /// <summary>
        /// Estimates module size along the centre-to-centre line: each direction's run spans about
        /// 7 modules (a finder's width), so two runs are divided by 14, and one run by 7 when the
        /// other is NaN.
        /// </summary>
        private static float ModuleSizeOneWay(BlackImage image, Finder pattern, Finder other)
        {
            float a = RunBothWays(image, (int)pattern.X, (int)pattern.Y, (int)other.X, (int)other.Y);
            float b = RunBothWays(image, (int)other.X, (int)other.Y, (int)pattern.X, (int)pattern.Y);
            if (float.IsNaN(a)) return b / 7f;
            if (float.IsNaN(b)) return a / 7f;
            return (a + b) / 14f;
        }
        /// <summary>
        /// Measures from the centre towards the other finder and also in the mirrored direction,
        /// pulling the mirrored endpoint in to stay within the image; the shared start pixel is
        /// counted twice, hence the − 1.
        /// </summary>
        private static float RunBothWays(BlackImage image, int fromX, int fromY, int toX, int toY)
        {
            float result = Run(image, fromX, fromY, toX, toY);
            float scale = 1;
            int otherToX = fromX - (toX - fromX);
            // E.g. fromX 10 and toX 50 mirror to −30, so scale becomes 10 / 40 = 0.25 and the Y
            // offset is shortened by the same factor.
            if (otherToX < 0) { scale = fromX / (float)(fromX - otherToX); otherToX = 0; }
            else if (otherToX >= image.Width) { scale = (image.Width - 1 - fromX) / (float)(otherToX - fromX); otherToX = image.Width - 1; }
            int otherToY = (int)(fromY - (toY - fromY) * scale);
            scale = 1;
            if (otherToY < 0) { scale = fromY / (float)(fromY - otherToY); otherToY = 0; }
            else if (otherToY >= image.Height) { scale = (image.Height - 1 - fromY) / (float)(otherToY - fromY); otherToY = image.Height - 1; }
            otherToX = (int)(fromX + (otherToX - fromX) * scale);
            return result + Run(image, fromX, fromY, otherToX, otherToY) - 1;
        }
        /// <summary>
        /// Bresenham walk from (fromX, fromY): state 0 leaves the dark centre on the first light
        /// pixel, state 1 waits for the next dark pixel, and state 2 returns the distance to the
        /// first light pixel after that, just past the finder's outer dark ring. Steep lines swap
        /// axes so x advances one pixel per step.
        /// </summary>
        private static float Run(BlackImage image, int fromX, int fromY, int toX, int toY)
        {
            bool steep = Math.Abs(toY - fromY) > Math.Abs(toX - fromX);
            if (steep) { int t = fromX; fromX = fromY; fromY = t; t = toX; toX = toY; toY = t; }
            int dx = Math.Abs(toX - fromX), dy = Math.Abs(toY - fromY);
            int error = -dx >> 1, xStep = fromX < toX ? 1 : -1, yStep = fromY < toY ? 1 : -1;
            int state = 0, limit = toX + xStep;
            for (int x = fromX, y = fromY; x != limit; x += xStep)
            {
                int realX = steep ? y : x, realY = steep ? x : y;
                // (state == 1) == dark holds on a light pixel in states 0 and 2, and on a dark
                // pixel in state 1.
                if ((state == 1) == image[realX, realY])
                {
                    if (state == 2) return Length(x, y, fromX, fromY);
                    state++;
                }
                error += dy;
                if (error > 0)
                {
                    if (y == toY) break;
                    y += yStep; error -= dx;
                }
            }
            // Reaching the endpoint while still in the outer ring treats the ring as ending one
            // step beyond it; any earlier state gives NaN.
            return state == 2 ? Length(toX + xStep, toY, fromX, fromY) : float.NaN;
        }
        private static float Length(int aX, int aY, int bX, int bY) { double x = aX - bX, y = aY - bY; return (float)Math.Sqrt(x * x + y * y); }

        /// <summary>
        /// Reads both format copies and decodes level and mask. It then unmasks and collects
        /// codewords in the same zigzag order Build writes them, corrects them in place and parses
        /// the data part.
        /// </summary>
        private static string ReadBits(bool[,] bits)
        {
            int format = 0, format2 = 0;
            // The first copy is read from (0,8) along row 8, then (7,8), (8,8) and (8,7), then up
            // column 8 to (8,0), so the first bit read is format bit 14 as Build placed it, and
            // the result matches FormatBits' layout.
            for (int i = 0; i < 6; i++) format = Push(format, bits[i, 8]);
            format = Push(format, bits[7, 8]); format = Push(format, bits[8, 8]); format = Push(format, bits[8, 7]);
            for (int i = 5; i >= 0; i--) format = Push(format, bits[8, i]);
            // The second copy runs along column 8 from row 20 up to row 14 (bits 14 to 8), then
            // along row 8 from column 13 to 20 (bits 7 to 0).
            for (int i = 20; i >= 14; i--) format2 = Push(format2, bits[8, i]);
            for (int i = 13; i < Size; i++) format2 = Push(format2, bits[i, 8]);
            int formatData = DecodeFormat(format, format2);
            if (formatData < 0) return null;
            // formatData is level << 3 | mask, the index FormatTable was built with.
            int level = (formatData >> 3) & 3, mask = formatData & 7;
            var codewords = new int[TotalCodewords];
            int count = 0, value = 0, fill = 0; bool upward = true;
            // Column pairs run right to left, alternating upward and downward; column 6 holds the
            // timing pattern, so that pair shifts to columns 5 and 4. Outside the reserved regions
            // 208 modules remain, which fill exactly 26 codewords.
            for (int x = Size - 1; x > 0; x -= 2)
            {
                if (x == 6) x--;
                for (int row = 0; row < Size; row++)
                {
                    int y = upward ? Size - 1 - row : row;
                    for (int c = 0; c < 2; c++)
                    {
                        int rx = x - c;
                        // Reserved modules are skipped here, at the same places where Build skips
                        // cells it had already set.
                        if (IsFunction(rx, y)) continue;
                        // Bits are unmasked before packing; every eight collected bits form one
                        // codeword, high bit first.
                        value = Push(value, bits[rx, y] ^ Masked(mask, rx, y));
                        if (++fill == 8) { codewords[count++] = value; value = fill = 0; }
                    }
                }
                upward = !upward;
            }
            if (count != TotalCodewords) return null;
            // The first dataCount codewords are data and the rest are error correction, e.g. 16
            // and 10 at level M; Correct repairs the array in place before ParseText reads it.
            int dataCount = DataCodewords[level];
            // QR block interleaving is column-major by block; version 1 has one block per level, preserving serial order.
            return Gf.Correct(codewords, TotalCodewords - dataCount) ? ParseText(codewords, dataCount) : null;
        }
        /// <summary>
        /// Shifts a bit in at the low end, so the first bit pushed ends up most significant.
        /// </summary>
        private static int Push(int value, bool bit) { return (value << 1) | (bit ? 1 : 0); }
        // Reserved modules which should never contribute to the data stream.
        private static bool IsFunction(int x, int y)
        {
            if (x < 9 && y < 9) return true; // top-left finder, separator and format
            if (x >= 13 && y < 9) return true; // top-right finder, separator and format
            if (x < 9 && y >= 13) return true; // bottom-left finder, separator and format
            // Row 6 and column 6 carry the timing patterns; the corner regions above already cover
            // their other parts.
            return x == 6 || y == 6;
        }

        /// <summary>
        /// Format words for all 32 level/mask combinations, indexed by level &lt;&lt; 3 | mask.
        /// </summary>
        private static readonly int[] FormatTable = BuildFormatTable();
        private static int[] BuildFormatTable()
        {
            var table = new int[32];
            for (int i = 0; i < 32; i++) table[i] = FormatBits(i >> 3, i & 7);
            return table;
        }
        // Picks the nearest of the 32 format patterns, accepting at most 3 differing bits.
        private static int DecodeFormat(int masked1, int masked2)
        {
            // An exact match on either copy returns at once; otherwise the lowest distance over
            // both copies wins, and ties go to the lower index.
            int best = -1, bestDistance = int.MaxValue;
            for (int data = 0; data < 32; data++)
            {
                int target = FormatTable[data];
                if (target == masked1 || target == masked2) return data;
                int distance = Math.Min(BitCount(masked1 ^ target), BitCount(masked2 ^ target));
                if (distance < bestDistance) { best = data; bestDistance = distance; }
            }
            return bestDistance <= 3 ? best : -1;
        }
        /// <summary>
        /// Counts set bits by clearing the lowest one on each pass; e.g. 0b1011 takes three passes.
        /// </summary>
        private static int BitCount(int v) { int n = 0; while (v != 0) { v &= v - 1; n++; } return n; }
        /// <summary>
        /// Parses segments from the data codewords until a 0 mode appears or fewer than 4 bits
        /// remain. Any mode other than 2 (alphanumeric), a truncated field or an out-of-range value
        /// returns null. Each segment has a 9-bit count, then 11 bits per character pair and 6 bits
        /// for an odd last character.
        /// </summary>
        private static string ParseText(int[] codewords, int dataCount)
        {
            var data = new byte[dataCount];
            for (int i = 0; i < dataCount; i++) data[i] = (byte)codewords[i];
            var reader = new BitReader(data);
            var text = new System.Text.StringBuilder();
            while (reader.Available >= 4)
            {
                int mode = reader.Read(4);
                if (mode == 0) break;
                if (mode != 2 || reader.Available < 9) return null;
                int count = reader.Read(9);
                while (count > 1)
                {
                    if (reader.Available < 11) return null;
                    int two = reader.Read(11);
                    if (two >= 45 * 45) return null;
                    // E.g. 462 gives 462 / 45 = 10 and 462 % 45 = 12, that is 'A' then 'C'.
                    text.Append(Alphabet[two / 45]).Append(Alphabet[two % 45]);
                    count -= 2;
                }
                if (count == 1)
                {
                    if (reader.Available < 6) return null;
                    int one = reader.Read(6);
                    if (one >= 45) return null;
                    text.Append(Alphabet[one]);
                }
            }
            return text.ToString();
        }

        // QR data mask patterns; true means the module is inverted.
        private static bool Masked(int mask, int x, int y)
        {
            // x is the column and y the row, as in the module grids; Build and ReadBits both XOR
            // data bits with this, so the same call masks and unmasks.
            switch (mask)
            {
                case 0: return ((x + y) & 1) == 0;
                case 1: return (y & 1) == 0;
                case 2: return x % 3 == 0;
                case 3: return (x + y) % 3 == 0;
                case 4: return ((y / 2) + x / 3) % 2 == 0;
                case 5: return (x * y) % 6 == 0;
                // (x * y) % 6 < 3 holds exactly when xy mod 2 + xy mod 3 is even.
                case 6: return (x * y) % 6 < 3;
                default: return ((x + y + (x * y) % 3) & 1) == 0;
            }
        }
        /// <summary>
        /// Forms the 15-bit word: the 5 data bits (level, mask) followed by the 10-bit remainder of
        /// their division by the generator 0x537, all XORed with 0x5412; e.g. level 0 with mask 0
        /// has a zero remainder and gives 0x5412.
        /// </summary>
        private static int FormatBits(int level, int mask)
        {
            int data = (level << 3) | mask, bch = data << 10;
            for (int i = 14; i >= 10; i--) if (((bch >> i) & 1) != 0) bch ^= 0x537 << (i - 10);
            return ((data << 10) | bch) ^ 0x5412;
        }
        /// <summary>
        /// Scores a candidate grid (1 dark, 0 light) with four terms: runs of five or more equal
        /// modules in rows and columns, every 2×2 single-colour square, finder-like 1011101 runs
        /// with four light modules on one side, and the dark-module balance. Encode keeps the grid
        /// with the lowest score.
        /// </summary>
        private static int Penalty(int[,] m)
        {
            int score = 0;
            for (int line = 0; line < 2; line++)
                for (int i = 0; i < Size; i++)
                {
                    int run = 0, previous = -1;
                    for (int j = 0; j < Size; j++)
                    {
                        int bit = line == 0 ? m[j, i] : m[i, j];
                        if (bit == previous) run++;
                        else
                        {
                            // A run of n ≥ 5 scores 3 + (n − 5), so a run of 7 adds 5; the same
                            // check after the loop scores a run that reaches the end of the line.
                            if (run >= 5) score += 3 + run - 5;
                            run = 1; previous = bit;
                        }
                    }
                    if (run >= 5) score += 3 + run - 5;
                }
            for (int y = 0; y < Size - 1; y++)
                for (int x = 0; x < Size - 1; x++)
                {
                    int color = m[x, y];
                    // Overlapping squares each count, so a 3×3 single-colour area adds 4 × 3 = 12.
                    if (color == m[x + 1, y] && color == m[x, y + 1] && color == m[x + 1, y + 1]) score += 3;
                }
            for (int y = 0; y < Size; y++)
                for (int x = 0; x < Size; x++)
                {
                    // White treats any stretch that leaves the grid as not light, so patterns near
                    // the border score only through the side that fits.
                    if (x + 6 < Size && Finderish(m, x, y, 1, 0) && (White(m, x - 4, x, y, true) || White(m, x + 7, x + 11, y, true))) score += 40;
                    if (y + 6 < Size && Finderish(m, x, y, 0, 1) && (White(m, y - 4, y, x, false) || White(m, y + 7, y + 11, x, false))) score += 40;
                }
            int dark = 0;
            foreach (int bit in m) if (bit == 1) dark++;
            // Each full 5% away from half dark adds 10; e.g. 260 of 441 dark is about 9% off,
            // giving (int)1.79 = 1 and 10 points.
            score += (int)(Math.Abs(dark / (double)(Size * Size) - 0.5) * 20) * 10;
            return score;
        }
        private static bool Finderish(int[,] m, int x, int y, int dx, int dy)
        {
            int[] pattern = { 1, 0, 1, 1, 1, 0, 1 };
            for (int i = 0; i < 7; i++) if (m[x + i * dx, y + i * dy] != pattern[i]) return false;
            return true;
        }
        /// <summary>
        /// True when every module in [from, to) along the line is light; a range starting before 0
        /// or ending past Size gives false.
        /// </summary>
        private static bool White(int[,] m, int from, int to, int fixedCoord, bool horizontal)
        {
            if (from < 0 || Size < to) return false;
            for (int i = from; i < to; i++) if ((horizontal ? m[i, fixedCoord] : m[fixedCoord, i]) == 1) return false;
            return true;
        }

        /// <summary>
        /// Arithmetic in GF(256) with reducing polynomial 0x11d and generator 2, plus Reed–Solomon
        /// encoding (Remainder) and decoding (Correct) over codeword arrays held highest degree
        /// first.
        /// </summary>
        private static class Gf
        {
            /// <summary>
            /// Exp holds 256 entries so that Exp[255] = 1 is available to Inverse(1); Log is
            /// meaningful only for 1 to 255.
            /// </summary>
            private static readonly int[] Exp = new int[256], Log = new int[256];
            static Gf()
            {
                int value = 1;
                for (int i = 0; i < 256; i++)
                {
                    Exp[i] = value;
                    value <<= 1;
                    if (value >= 256) value ^= 0x11d;
                }
                for (int i = 0; i < 255; i++) Log[Exp[i]] = i;
            }
            /// <summary>
            /// Exponents add modulo 255; zero has no logarithm and is handled first.
            /// </summary>
            private static int Mul(int a, int b) { return a == 0 || b == 0 ? 0 : Exp[(Log[a] + Log[b]) % 255]; }
            private static int Inverse(int a) { if (a == 0) throw new ArithmeticException(); return Exp[255 - Log[a]]; }
            /// <summary>
            /// Polynomial with coefficients held highest degree first; the constructor strips
            /// leading zeros but keeps at least one entry, so zero is the single coefficient 0.
            /// </summary>
            private sealed class Poly
            {
                public static readonly Poly Zero = new Poly(new int[] { 0 });
                public static readonly Poly One = new Poly(new int[] { 1 });
                private readonly int[] _c;
                public Poly(int[] coefficients)
                {
                    int first = 0;
                    while (first < coefficients.Length - 1 && coefficients[first] == 0) first++;
                    _c = new int[coefficients.Length - first];
                    Array.Copy(coefficients, first, _c, 0, _c.Length);
                }
                public static Poly Monomial(int degree, int coefficient)
                {
                    if (coefficient == 0) return Zero;
                    var c = new int[degree + 1]; c[0] = coefficient; return new Poly(c);
                }
                public int Degree { get { return _c.Length - 1; } }
                public bool IsZero { get { return _c[0] == 0; } }
                public int Coefficient(int degree) { return _c[_c.Length - 1 - degree]; }
                /// <summary>
                /// Horner evaluation; at 0 it returns the constant term, and at 1 the XOR of all
                /// coefficients, since every power of 1 is 1.
                /// </summary>
                public int EvaluateAt(int a)
                {
                    if (a == 0) return Coefficient(0);
                    int sum = 0;
                    if (a == 1) { foreach (int c in _c) sum ^= c; return sum; }
                    sum = _c[0];
                    for (int i = 1; i < _c.Length; i++) sum = Mul(a, sum) ^ _c[i];
                    return sum;
                }
                /// <summary>
                /// Addition is XOR in this field; the shorter array is aligned to the low-degree
                /// end of the longer one.
                /// </summary>
                public Poly Add(Poly other)
                {
                    if (IsZero) return other;
                    if (other.IsZero) return this;
                    var small = _c; var large = other._c;
                    if (small.Length > large.Length) { var t = small; small = large; large = t; }
                    var result = new int[large.Length];
                    int diff = large.Length - small.Length;
                    Array.Copy(large, 0, result, 0, diff);
                    for (int i = diff; i < large.Length; i++) result[i] = small[i - diff] ^ large[i];
                    return new Poly(result);
                }
                public Poly Multiply(Poly other)
                {
                    if (IsZero || other.IsZero) return Zero;
                    var result = new int[_c.Length + other._c.Length - 1];
                    for (int i = 0; i < _c.Length; i++)
                        for (int j = 0; j < other._c.Length; j++) result[i + j] ^= Mul(_c[i], other._c[j]);
                    return new Poly(result);
                }
                public Poly Multiply(int scalar)
                {
                    if (scalar == 0) return Zero; if (scalar == 1) return this;
                    var result = new int[_c.Length];
                    for (int i = 0; i < _c.Length; i++) result[i] = Mul(_c[i], scalar);
                    return new Poly(result);
                }
                /// <summary>
                /// Multiplies by coefficient · x^degree, giving the scaled coefficients followed by
                /// degree zero entries.
                /// </summary>
                public Poly MultiplyByMonomial(int degree, int coefficient)
                {
                    if (coefficient == 0) return Zero;
                    var result = new int[_c.Length + degree];
                    for (int i = 0; i < _c.Length; i++) result[i] = Mul(_c[i], coefficient);
                    return new Poly(result);
                }
            }
            /// <summary>
            /// Builds the generator (x − α^0)(x − α^1)…(x − α^(ecCount−1)), where minus is XOR,
            /// then divides data · x^ecCount by it byte by byte in a shift register. It returns the
            /// ecCount remainder bytes, highest degree first, which Encode appends after the data
            /// codewords.
            /// </summary>
            public static byte[] Remainder(byte[] data, int ecCount)
            {
                int[] generator = { 1 };
                for (int i = 0; i < ecCount; i++)
                {
                    var next = new int[generator.Length + 1];
                    // Multiplying by (x + α^i) shifts the coefficients one place and adds the α^i
                    // multiple.
                    for (int j = 0; j < generator.Length; j++) { next[j] ^= generator[j]; next[j + 1] ^= Mul(generator[j], Exp[i]); }
                    generator = next;
                }
                var result = new int[ecCount];
                foreach (byte raw in data)
                {
                    // Each byte's feedback is the byte XOR the register's leading term, which is
                    // then shifted out.
                    int factor = raw ^ result[0];
                    Array.Copy(result, 1, result, 0, ecCount - 1);
                    result[ecCount - 1] = 0;
                    for (int i = 0; i < ecCount; i++) result[i] ^= Mul(generator[i + 1], factor);
                }
                var output = new byte[ecCount];
                for (int i = 0; i < ecCount; i++) output[i] = (byte)result[i];
                return output;
            }
            /// <summary>
            /// Corrects received in place. Syndromes are r(α^i) for i below twoS; if all are zero,
            /// the array is left unchanged. Otherwise the Euclidean step yields the locator sigma
            /// and evaluator omega, the roots of sigma give the error positions, and the magnitudes
            /// are XORed in. Any failing step returns false.
            /// </summary>
            public static bool Correct(int[] received, int twoS)
            {
                var rx = new Poly(received);
                var syndrome = new int[twoS]; bool allZero = true;
                // Syndrome i is stored at index twoS − 1 − i, which makes it the coefficient of
                // x^i in the syndrome polynomial.
                for (int i = 0; i < twoS; i++) { int s = rx.EvaluateAt(Exp[i]); syndrome[twoS - 1 - i] = s; if (s != 0) allZero = false; }
                if (allZero) return true;
                Poly sigma, omega;
                if (!Euclid(Poly.Monomial(twoS, 1), new Poly(syndrome), twoS, out sigma, out omega)) return false;
                int[] locations = ErrorLocations(sigma);
                if (locations == null) return false;
                int[] magnitudes = ErrorMagnitudes(omega, locations);
                for (int i = 0; i < locations.Length; i++)
                {
                    // A location α^k marks coefficient k counted from the low end, i.e. array
                    // index length − 1 − k; e.g. with 26 codewords, α^0 is index 25.
                    int position = received.Length - 1 - Log[locations[i]];
                    if (position < 0) return false;
                    received[position] ^= magnitudes[i];
                }
                return true;
            }
            /// <summary>
            /// Extended Euclid on x^r and the syndrome polynomial, stopping once the remainder
            /// degree drops below r / 2. t1 becomes the locator and r1 the evaluator, both scaled
            /// so the locator's constant term is 1. A zero remainder, a failed reduction or a zero
            /// constant term returns false.
            /// </summary>
            private static bool Euclid(Poly a, Poly b, int r, out Poly sigma, out Poly omega)
            {
                sigma = omega = null;
                if (a.Degree < b.Degree) { var t = a; a = b; b = t; }
                var rLast = a; var r1 = b; var tLast = Poly.Zero; var t1 = Poly.One;
                while (2 * r1.Degree >= r)
                {
                    var rPrev = rLast; var tPrev = tLast; rLast = r1; tLast = t1;
                    if (rLast.IsZero) return false;
                    r1 = rPrev; var q = Poly.Zero; int inv = Inverse(rLast.Coefficient(rLast.Degree));
                    // Long division of the previous remainder by the current one, collecting the
                    // quotient in q.
                    while (r1.Degree >= rLast.Degree && !r1.IsZero)
                    {
                        int degree = r1.Degree - rLast.Degree, scale = Mul(r1.Coefficient(r1.Degree), inv);
                        q = q.Add(Poly.Monomial(degree, scale));
                        r1 = r1.Add(rLast.MultiplyByMonomial(degree, scale));
                    }
                    t1 = q.Multiply(tLast).Add(tPrev);
                    if (r1.Degree >= rLast.Degree) return false;
                }
                int constant = t1.Coefficient(0); if (constant == 0) return false;
                int ci = Inverse(constant);
                sigma = t1.Multiply(ci); omega = r1.Multiply(ci);
                return true;
            }
            /// <summary>
            /// Finds the roots of sigma by trying every nonzero field element, and takes each
            /// root's inverse as an error location; a degree-1 locator 1 + cx gives c directly.
            /// Returns null when fewer roots than its degree are found.
            /// </summary>
            private static int[] ErrorLocations(Poly sigma)
            {
                int n = sigma.Degree;
                if (n == 1) return new int[] { sigma.Coefficient(1) };
                var result = new int[n]; int count = 0;
                for (int i = 1; i < 256 && count < n; i++)
                    if (sigma.EvaluateAt(i) == 0) result[count++] = Inverse(i);
                return count == n ? result : null;
            }
            /// <summary>
            /// For each location X, the magnitude is omega(1/X) divided by the product, over the
            /// other locations Y, of (1 + Y/X).
            /// </summary>
            private static int[] ErrorMagnitudes(Poly omega, int[] locations)
            {
                var result = new int[locations.Length];
                for (int i = 0; i < locations.Length; i++)
                {
                    int inverse = Inverse(locations[i]), denominator = 1;
                    for (int j = 0; j < locations.Length; j++) if (i != j) denominator = Mul(denominator, Mul(locations[j], inverse) ^ 1);
                    result[i] = Mul(omega.EvaluateAt(inverse), Inverse(denominator));
                }
                return result;
            }
        }

        /// <summary>
        /// Builds the grid at level M in alphanumeric mode: mode bits 0010, a 9-bit length, then
        /// character pairs. Characters outside Alphabet, lower-case letters included, throw
        /// ArgumentException, as does text over 128 data bits, i.e. more than 20 characters.
        /// </summary>
        public static bool[,] Encode(string text)
        {
            var data = new BitWriter();
            data.Append(0x2, 4); data.Append(text.Length, 9);
            for (int i = 0; i < text.Length; i += 2)
            {
                int first = Alphabet.IndexOf(text[i]);
                int second = i + 1 < text.Length ? Alphabet.IndexOf(text[i + 1]) : 0;
                if (first < 0 || second < 0) throw new ArgumentException("Недопустимый знак для QR: " + text);
                // E.g. "AB1": "AB" becomes 10 * 45 + 11 = 461 in 11 bits and "1" becomes 1 in 6
                // bits, for 4 + 9 + 11 + 6 = 30 bits.
                if (i + 1 < text.Length) data.Append(first * 45 + second, 11); else data.Append(first, 6);
            }
            if (data.Count > DataCodewords[LevelM] * 8) throw new ArgumentException("Текст не помещается в QR версии 1: " + text);
            // A terminator of up to four zero bits, shortened when capacity is nearly full, then
            // zero bits up to a byte boundary; "AB1" grows to 34 and then 40 bits, i.e. 5 bytes.
            data.Append(0, Math.Min(4, DataCodewords[LevelM] * 8 - data.Count));
            while (data.Count % 8 != 0) data.Append(0, 1);
            var codewords = new List<byte>(data.ToBytes());
            // Fills the rest of the 16 data codewords with alternating 0xEC and 0x11, starting
            // with 0xEC; "AB1" needs 11 of them.
            for (int pad = 0; codewords.Count < DataCodewords[LevelM]; pad++) codewords.Add(pad % 2 == 0 ? (byte)0xec : (byte)0x11);
            var allCodewords = new byte[TotalCodewords];
            codewords.CopyTo(allCodewords, 0);
            // 16 data codewords leave 10 error-correction codewords.
            var ec = Gf.Remainder(codewords.ToArray(), TotalCodewords - codewords.Count);
            Array.Copy(ec, 0, allCodewords, codewords.Count, ec.Length);
            int[,] best = null; int bestPenalty = int.MaxValue;
            // Every mask is tried; on a tie the earlier mask stays, because only a strictly lower
            // penalty replaces it.
            for (int mask = 0; mask < 8; mask++)
            {
                var candidate = Build(allCodewords, LevelM, mask);
                int penalty = Penalty(candidate);
                if (penalty < bestPenalty) { bestPenalty = penalty; best = candidate; }
            }
            var result = new bool[Size, Size];
            for (int y = 0; y < Size; y++) for (int x = 0; x < Size; x++) result[x, y] = best[x, y] == 1;
            return result;
        }

        /// <summary>
        /// Fills an int grid where −1 marks unset cells. Finder patterns, their light separators,
        /// the dark module at (8,13), the timing patterns and both format copies are placed first.
        /// Data bits then go into the remaining −1 cells in zigzag order, masked by the chosen
        /// pattern.
        /// </summary>
        private static int[,] Build(byte[] codewords, int level, int mask)
        {
            var m = new int[Size, Size];
            for (int y = 0; y < Size; y++) for (int x = 0; x < Size; x++) m[x, y] = -1;
            // Finder origins at the top-left, top-right (column 14) and bottom-left (row 14)
            // corners; each finder is a dark 7×7 ring around a light ring and a dark 3×3 core.
            int[][] origins = { new[] { 0, 0 }, new[] { 14, 0 }, new[] { 0, 14 } };
            foreach (var origin in origins)
            {
                for (int y = 0; y < 7; y++)
                    for (int x = 0; x < 7; x++)
                    {
                        bool border = x == 0 || y == 0 || x == 6 || y == 6;
                        bool inner = x >= 2 && x <= 4 && y >= 2 && y <= 4;
                        m[origin[0] + x, origin[1] + y] = border || inner ? 1 : 0;
                    }
            }
            for (int i = 0; i < 8; i++)
            {
                // Light separators one module wide on each finder's inner sides: row 7 and column
                // 7 at the top-left, row 7 and column 13 at the top-right, row 13 and column 7 at
                // the bottom-left.
                m[i, 13] = m[13 + i, 7] = m[i, 7] = 0;
                if (i < 7) m[7, 14 + i] = m[13, i] = m[7, i] = 0;
            }
            m[8, 13] = 1;
            // Version 1 has no alignment or version blocks; only the timing patterns remain to be placed.
            for (int i = 8; i < 13; i++) { if (m[i, 6] == -1) m[i, 6] = (i + 1) & 1; if (m[6, i] == -1) m[6, i] = (i + 1) & 1; }
            int format = FormatBits(level, mask);
            // Bit i of the format word goes to (FormatX[i], FormatY[i]), and again to (20 − i, 8)
            // for bits 0 to 7 or (8, 6 + i) for bits 8 to 14, where ReadBits looks for it.
            for (int i = 0; i < 15; i++)
            {
                int bit = (format >> i) & 1;
                m[FormatX[i], FormatY[i]] = bit;
                if (i < 8) m[Size - 1 - i, 8] = bit; else m[8, Size - 15 + i] = bit;
            }
            // Data modules beyond the codeword bits get 0; direction −1 walks upward from row 20
            // first, matching ReadBits' upward start.
            int bitCount = 0, total = codewords.Length * 8, direction = -1;
            int y2 = Size - 1;
            for (int x = Size - 1; x > 0; x -= 2)
            {
                if (x == 6) x--;
                for (; y2 >= 0 && y2 < Size; y2 += direction)
                    for (int column = 0; column < 2; column++)
                    {
                        int x2 = x - column;
                        if (m[x2, y2] != -1) continue;
                        // Bit number bitCount is taken from codeword bitCount / 8, high bit first.
                        int bit = bitCount < total ? ((codewords[bitCount >> 3] >> (7 - (bitCount & 7))) & 1) : 0;
                        bitCount++;
                        if (Masked(mask, x2, y2)) bit ^= 1;
                        m[x2, y2] = bit;
                    }
                // After a column pair, y2 has stepped just outside the grid, so flipping direction
                // and stepping once returns it to the edge row for the next pair.
                direction = -direction;
                y2 += direction;
            }
            return m;
        }
    }
}
