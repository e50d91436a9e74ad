/*
 * Lazily turns slices of one shared UTF-8 byte buffer into strings and keeps each result in a
 * per-slot cache. Every numbered accessor hard-codes a slot index, a byte offset and a byte
 * length. On its first call that slot is null, so the accessor calls DecodeString, which decodes
 * the slice, stores it at the slot and returns it. Later calls return the stored string without
 * reading the bytes again. Both static arrays are shared by all accessors and must be assigned
 * before any accessor runs. Slots run from 0 to 354, and the last slice ends at byte 7289.
 */
namespace App.Text {
    #pragma warning disable
    
    using System.Runtime.InteropServices;
    using System.Text;


    [StructLayout(LayoutKind.Auto, CharSet=CharSet.Auto)]
    internal partial class StringTable {
        /// <summary>
        /// Holds the bytes for all slices, which the accessors address by absolute byte offset.
        /// Inserting or removing bytes would therefore move the start of every later slice. The
        /// array must hold at least 7289 bytes, because the last accessor reads 10 bytes from
        /// offset 7279. If it is shorter, Encoding.GetString throws ArgumentOutOfRangeException for
        /// any slice that runs past its end. A null array throws ArgumentNullException on the first
        /// decode.
        /// </summary>
        internal static byte[] Utf8Bytes;
        /// <summary>
        /// Has one slot per accessor, and a null slot means that entry has not been decoded yet.
        /// Indexes go up to 354, so the array needs at least 355 elements. It must also be non-null
        /// before the first accessor call; otherwise the ?? read throws NullReferenceException
        /// before any decoding happens. Putting a fresh all-null array here makes every accessor
        /// decode again on its next call.
        /// </summary>
        internal static string[] CachedStrings;
        
        /// <summary>
        /// Decodes length bytes starting at offset, stores the result in slot index and returns it,
        /// so the caller's ?? check finds it next time. index is only the cache key and has no
        /// arithmetic link to offset: slot 3, for example, reads bytes 252 through 313. length
        /// counts bytes, not characters, so a slice that contains multi-byte characters yields a
        /// string whose Length is smaller than length. It can't return null, because GetString
        /// always produces a string.
        /// </summary>
        private static string DecodeString(int index, int offset, int length) {
            // Encoding.UTF8 replaces malformed sequences with U+FFFD instead of throwing. A slice
            // that starts or ends inside a multi-byte character therefore comes back with
            // replacement characters rather than failing. Because of this, offsets and lengths
            // have to fall on character boundaries to reproduce the intended text.
            string value = System.Text.Encoding.UTF8.GetString(Utf8Bytes, offset, length);
            // This write is what makes the accessors memoized. Without it, every call would decode
            // the bytes again and allocate a new string. If two threads find the slot empty at the
            // same time, both decode and both store strings with equal contents; the later write
            // stays.
            CachedStrings[index] = value;
            // Returns the same object it just stored, so later cached reads of this slot hand out
            // that instance. Because the string is already decoded, changing Utf8Bytes afterwards
            // has no effect on it.
            return value;
        }
        
        /// <summary>
        /// Every accessor follows this shape: the ?? operator returns the slot when it is non-null
        /// and calls DecodeString only otherwise. Slot 0 covers bytes 0 through 189, which is 190
        /// bytes. The next entry begins at 190 = 0 + 190.
        /// </summary>
        public static string StringResource0() { return CachedStrings[0] ?? DecodeString(0, 0, 190); }
        /// <summary>
        /// The entries traced here are packed back to back. Slot 1 starts at 190, where slot 0
        /// ended, and its 31 bytes run to 220. Slot 2 therefore begins at 221 = 190 + 31.
        /// </summary>
        public static string StringResource1() { return CachedStrings[1] ?? DecodeString(1, 190, 31); }
        /// <summary>
        /// The slot number read by ?? and the first argument passed to DecodeString must be the
        /// same. If they differed, the slot that is written would never be the one that is read,
        /// and a different slot's string could come back.
        /// </summary>
        public static string StringResource2() { return CachedStrings[2] ?? DecodeString(2, 221, 31); }
        /// <summary>
        /// Slot 3 starts at 252 = 221 + 31 and reads 62 bytes, ending at 313. Slot 4 then starts at
        /// 314 = 252 + 62.
        /// </summary>
        public static string StringResource3() { return CachedStrings[3] ?? DecodeString(3, 252, 62); }
        public static string StringResource4() { return CachedStrings[4] ?? DecodeString(4, 314, 42); }
        /// <summary>
        /// Slot 5 reads only byte 356. One byte yields one character only if it is below 0x80,
        /// because every longer UTF-8 sequence needs two to four bytes. A lone byte at 0x80 or
        /// above decodes to U+FFFD.
        /// </summary>
        public static string StringResource5() { return CachedStrings[5] ?? DecodeString(5, 356, 1); }
        /// <summary>
        /// Slot 6 covers bytes 357 and 358. Its string has one character if the two bytes form a
        /// single two-byte UTF-8 sequence, and two characters if both are ASCII bytes.
        /// </summary>
        public static string StringResource6() { return CachedStrings[6] ?? DecodeString(6, 357, 2); }
        public static string StringResource7() { return CachedStrings[7] ?? DecodeString(7, 359, 33); }
        public static string StringResource8() { return CachedStrings[8] ?? DecodeString(8, 392, 26); }
        /// <summary>
        /// Slot 9 starts at 418 = 392 + 26, taking over where slot 8's 26 bytes ended. It reads 12
        /// bytes, so slot 10 starts at 430.
        /// </summary>
        public static string StringResource9() { return CachedStrings[9] ?? DecodeString(9, 418, 12); }
        public static string StringResource10() { return CachedStrings[10] ?? DecodeString(10, 430, 10); }
        /// <summary>
        /// Slots 11 and 12 are adjacent single bytes at 440 and 441. Slot 13 then starts at 442,
        /// right after them.
        /// </summary>
        public static string StringResource11() { return CachedStrings[11] ?? DecodeString(11, 440, 1); }
        public static string StringResource12() { return CachedStrings[12] ?? DecodeString(12, 441, 1); }
        public static string StringResource13() { return CachedStrings[13] ?? DecodeString(13, 442, 7); }
        /// <summary>
        /// Slots 14 through 17 each read 10 bytes, so their starts step by 10: 449, 459, 469 and
        /// 479. Slot 18 then begins at 489 = 479 + 10.
        /// </summary>
        public static string StringResource14() { return CachedStrings[14] ?? DecodeString(14, 449, 10); }
        public static string StringResource15() { return CachedStrings[15] ?? DecodeString(15, 459, 10); }
        public static string StringResource16() { return CachedStrings[16] ?? DecodeString(16, 469, 10); }
        public static string StringResource17() { return CachedStrings[17] ?? DecodeString(17, 479, 10); }
        public static string StringResource18() { return CachedStrings[18] ?? DecodeString(18, 489, 4); }
        public static string StringResource19() { return CachedStrings[19] ?? DecodeString(19, 493, 4); }
        /// <summary>
        /// Slots 20 through 25 each read 5 bytes, starting at 497 and stepping to 502, 507, 512,
        /// 517 and 522. That run ends where slot 26 starts, at 527 = 497 + 6 × 5.
        /// </summary>
        public static string StringResource20() { return CachedStrings[20] ?? DecodeString(20, 497, 5); }
        public static string StringResource21() { return CachedStrings[21] ?? DecodeString(21, 502, 5); }
        public static string StringResource22() { return CachedStrings[22] ?? DecodeString(22, 507, 5); }
        public static string StringResource23() { return CachedStrings[23] ?? DecodeString(23, 512, 5); }
        public static string StringResource24() { return CachedStrings[24] ?? DecodeString(24, 517, 5); }
        public static string StringResource25() { return CachedStrings[25] ?? DecodeString(25, 522, 5); }
        /// <summary>
        /// Slots 26 through 29 each take 7 bytes: 527, 534, 541 and 548. Slot 30 therefore begins
        /// at 555.
        /// </summary>
        public static string StringResource26() { return CachedStrings[26] ?? DecodeString(26, 527, 7); }
        public static string StringResource27() { return CachedStrings[27] ?? DecodeString(27, 534, 7); }
        public static string StringResource28() { return CachedStrings[28] ?? DecodeString(28, 541, 7); }
        public static string StringResource29() { return CachedStrings[29] ?? DecodeString(29, 548, 7); }
        public static string StringResource30() { return CachedStrings[30] ?? DecodeString(30, 555, 9); }
        public static string StringResource31() { return CachedStrings[31] ?? DecodeString(31, 564, 9); }
        public static string StringResource32() { return CachedStrings[32] ?? DecodeString(32, 573, 9); }
        /// <summary>
        /// Slots 33 through 37 each read 8 bytes, covering 582 up to 621. Slot 38 starts at 622 =
        /// 582 + 5 × 8.
        /// </summary>
        public static string StringResource33() { return CachedStrings[33] ?? DecodeString(33, 582, 8); }
        public static string StringResource34() { return CachedStrings[34] ?? DecodeString(34, 590, 8); }
        public static string StringResource35() { return CachedStrings[35] ?? DecodeString(35, 598, 8); }
        public static string StringResource36() { return CachedStrings[36] ?? DecodeString(36, 606, 8); }
        public static string StringResource37() { return CachedStrings[37] ?? DecodeString(37, 614, 8); }
        public static string StringResource38() { return CachedStrings[38] ?? DecodeString(38, 622, 11); }
        public static string StringResource39() { return CachedStrings[39] ?? DecodeString(39, 633, 6); }
        /// <summary>
        /// Slot 40 reads 28 bytes from 639, ending at 666, and slot 41 picks up at 667.
        /// </summary>
        public static string StringResource40() { return CachedStrings[40] ?? DecodeString(40, 639, 28); }
        public static string StringResource41() { return CachedStrings[41] ?? DecodeString(41, 667, 4); }
        /// <summary>
        /// Slot 42 reads 70 bytes from 671 to 740, and slot 43 begins at 741 = 671 + 70. A slice
        /// this long is still decoded only once per cache lifetime, on the first call of this
        /// accessor.
        /// </summary>
        public static string StringResource42() { return CachedStrings[42] ?? DecodeString(42, 671, 70); }
        public static string StringResource43() { return CachedStrings[43] ?? DecodeString(43, 741, 38); }
        /// <summary>
        /// Slot 44 reads two bytes at 779 and 780. As with slot 6, the resulting string can be one
        /// or two characters long depending on those bytes.
        /// </summary>
        public static string StringResource44() { return CachedStrings[44] ?? DecodeString(44, 779, 2); }
        public static string StringResource45() { return CachedStrings[45] ?? DecodeString(45, 781, 24); }
        public static string StringResource46() { return CachedStrings[46] ?? DecodeString(46, 805, 2); }
        public static string StringResource47() { return CachedStrings[47] ?? DecodeString(47, 807, 56); }
        public static string StringResource48() { return CachedStrings[48] ?? DecodeString(48, 863, 21); }
        /// <summary>
        /// Slot 49 covers 72 bytes, 884 through 955. Slot 50 starts at 956 = 884 + 72.
        /// </summary>
        public static string StringResource49() { return CachedStrings[49] ?? DecodeString(49, 884, 72); }
        public static string StringResource50() { return CachedStrings[50] ?? DecodeString(50, 956, 62); }
        public static string StringResource51() { return CachedStrings[51] ?? DecodeString(51, 1018, 60); }
        public static string StringResource52() { return CachedStrings[52] ?? DecodeString(52, 1078, 65); }
        public static string StringResource53() { return CachedStrings[53] ?? DecodeString(53, 1143, 11); }
        public static string StringResource54() { return CachedStrings[54] ?? DecodeString(54, 1154, 17); }
        public static string StringResource55() { return CachedStrings[55] ?? DecodeString(55, 1171, 10); }
        /// <summary>
        /// Slots 56 and 57 sit next to each other: a single byte at 1181, then two bytes starting
        /// at 1182. Slot 58 continues at 1184.
        /// </summary>
        public static string StringResource56() { return CachedStrings[56] ?? DecodeString(56, 1181, 1); }
        public static string StringResource57() { return CachedStrings[57] ?? DecodeString(57, 1182, 2); }
        public static string StringResource58() { return CachedStrings[58] ?? DecodeString(58, 1184, 2); }
        public static string StringResource59() { return CachedStrings[59] ?? DecodeString(59, 1186, 2); }
        public static string StringResource60() { return CachedStrings[60] ?? DecodeString(60, 1188, 4); }
        public static string StringResource61() { return CachedStrings[61] ?? DecodeString(61, 1192, 4); }
        /// <summary>
        /// Slot 62 is a one-byte slice at 1196. Slot 63 starts at 1197 = 1196 + 1.
        /// </summary>
        public static string StringResource62() { return CachedStrings[62] ?? DecodeString(62, 1196, 1); }
        public static string StringResource63() { return CachedStrings[63] ?? DecodeString(63, 1197, 3); }
        public static string StringResource64() { return CachedStrings[64] ?? DecodeString(64, 1200, 4); }
        public static string StringResource65() { return CachedStrings[65] ?? DecodeString(65, 1204, 4); }
        public static string StringResource66() { return CachedStrings[66] ?? DecodeString(66, 1208, 7); }
        public static string StringResource67() { return CachedStrings[67] ?? DecodeString(67, 1215, 2); }
        public static string StringResource68() { return CachedStrings[68] ?? DecodeString(68, 1217, 4); }
        public static string StringResource69() { return CachedStrings[69] ?? DecodeString(69, 1221, 12); }
        public static string StringResource70() { return CachedStrings[70] ?? DecodeString(70, 1233, 8); }
        public static string StringResource71() { return CachedStrings[71] ?? DecodeString(71, 1241, 13); }
        public static string StringResource72() { return CachedStrings[72] ?? DecodeString(72, 1254, 11); }
        public static string StringResource73() { return CachedStrings[73] ?? DecodeString(73, 1265, 17); }
        public static string StringResource74() { return CachedStrings[74] ?? DecodeString(74, 1282, 12); }
        public static string StringResource75() { return CachedStrings[75] ?? DecodeString(75, 1294, 10); }
        public static string StringResource76() { return CachedStrings[76] ?? DecodeString(76, 1304, 13); }
        public static string StringResource77() { return CachedStrings[77] ?? DecodeString(77, 1317, 8); }
        public static string StringResource78() { return CachedStrings[78] ?? DecodeString(78, 1325, 6); }
        public static string StringResource79() { return CachedStrings[79] ?? DecodeString(79, 1331, 6); }
        /// <summary>
        /// Slots 80 and 81 each read 9 bytes, at 1337 and 1346. Slot 82 begins at 1355 = 1337 + 18.
        /// </summary>
        public static string StringResource80() { return CachedStrings[80] ?? DecodeString(80, 1337, 9); }
        public static string StringResource81() { return CachedStrings[81] ?? DecodeString(81, 1346, 9); }
        public static string StringResource82() { return CachedStrings[82] ?? DecodeString(82, 1355, 8); }
        public static string StringResource83() { return CachedStrings[83] ?? DecodeString(83, 1363, 11); }
        public static string StringResource84() { return CachedStrings[84] ?? DecodeString(84, 1374, 17); }
        public static string StringResource85() { return CachedStrings[85] ?? DecodeString(85, 1391, 18); }
        public static string StringResource86() { return CachedStrings[86] ?? DecodeString(86, 1409, 14); }
        public static string StringResource87() { return CachedStrings[87] ?? DecodeString(87, 1423, 13); }
        public static string StringResource88() { return CachedStrings[88] ?? DecodeString(88, 1436, 11); }
        public static string StringResource89() { return CachedStrings[89] ?? DecodeString(89, 1447, 14); }
        public static string StringResource90() { return CachedStrings[90] ?? DecodeString(90, 1461, 15); }
        public static string StringResource91() { return CachedStrings[91] ?? DecodeString(91, 1476, 15); }
        public static string StringResource92() { return CachedStrings[92] ?? DecodeString(92, 1491, 12); }
        /// <summary>
        /// Slot 93 reads 20 bytes from 1503, ending at 1522, so the next offset is 1523.
        /// </summary>
        public static string StringResource93() { return CachedStrings[93] ?? DecodeString(93, 1503, 20); }
        /// <summary>
        /// Slot 94 has length 0, so GetString reads no bytes and returns an empty, non-null string.
        /// The ?? check therefore still treats it as cached after the first call. Since no bytes
        /// are consumed, slot 95 starts at the same offset, 1523.
        /// </summary>
        public static string StringResource94() { return CachedStrings[94] ?? DecodeString(94, 1523, 0); }
        /// <summary>
        /// Slot 95 shares offset 1523 with the zero-length slot 94 and reads 7 bytes. Slot 96 then
        /// starts at 1530 = 1523 + 7.
        /// </summary>
        public static string StringResource95() { return CachedStrings[95] ?? DecodeString(95, 1523, 7); }
        public static string StringResource96() { return CachedStrings[96] ?? DecodeString(96, 1530, 5); }
        public static string StringResource97() { return CachedStrings[97] ?? DecodeString(97, 1535, 5); }
        public static string StringResource98() { return CachedStrings[98] ?? DecodeString(98, 1540, 11); }
        /// <summary>
        /// Slot 99 reads 44 bytes from 1551. Slot 100 begins at 1595 = 1551 + 44.
        /// </summary>
        public static string StringResource99() { return CachedStrings[99] ?? DecodeString(99, 1551, 44); }
        public static string StringResource100() { return CachedStrings[100] ?? DecodeString(100, 1595, 34); }
        public static string StringResource101() { return CachedStrings[101] ?? DecodeString(101, 1629, 2); }
        /// <summary>
        /// Slot 102 spans 60 bytes from 1631 to 1690, and slot 103 starts at 1691.
        /// </summary>
        public static string StringResource102() { return CachedStrings[102] ?? DecodeString(102, 1631, 60); }
        public static string StringResource103() { return CachedStrings[103] ?? DecodeString(103, 1691, 26); }
        public static string StringResource104() { return CachedStrings[104] ?? DecodeString(104, 1717, 8); }
        /// <summary>
        /// Slot 105 is a single byte at 1725, and slot 106 continues at 1726.
        /// </summary>
        public static string StringResource105() { return CachedStrings[105] ?? DecodeString(105, 1725, 1); }
        public static string StringResource106() { return CachedStrings[106] ?? DecodeString(106, 1726, 17); }
        public static string StringResource107() { return CachedStrings[107] ?? DecodeString(107, 1743, 2); }
        public static string StringResource108() { return CachedStrings[108] ?? DecodeString(108, 1745, 3); }
        public static string StringResource109() { return CachedStrings[109] ?? DecodeString(109, 1748, 37); }
        public static string StringResource110() { return CachedStrings[110] ?? DecodeString(110, 1785, 5); }
        public static string StringResource111() { return CachedStrings[111] ?? DecodeString(111, 1790, 2); }
        public static string StringResource112() { return CachedStrings[112] ?? DecodeString(112, 1792, 8); }
        public static string StringResource113() { return CachedStrings[113] ?? DecodeString(113, 1800, 6); }
        public static string StringResource114() { return CachedStrings[114] ?? DecodeString(114, 1806, 4); }
        public static string StringResource115() { return CachedStrings[115] ?? DecodeString(115, 1810, 7); }
        public static string StringResource116() { return CachedStrings[116] ?? DecodeString(116, 1817, 7); }
        /// <summary>
        /// The accessors are declared public inside an internal class. Their effective
        /// accessibility is therefore internal, so only code in the same assembly can call them.
        /// </summary>
        public static string StringResource117() { return CachedStrings[117] ?? DecodeString(117, 1824, 4); }
        public static string StringResource118() { return CachedStrings[118] ?? DecodeString(118, 1828, 7); }
        public static string StringResource119() { return CachedStrings[119] ?? DecodeString(119, 1835, 5); }
        public static string StringResource120() { return CachedStrings[120] ?? DecodeString(120, 1840, 7); }
        public static string StringResource121() { return CachedStrings[121] ?? DecodeString(121, 1847, 6); }
        public static string StringResource122() { return CachedStrings[122] ?? DecodeString(122, 1853, 8); }
        public static string StringResource123() { return CachedStrings[123] ?? DecodeString(123, 1861, 9); }
        /// <summary>
        /// Slots 124 and 125 are single bytes at 1870 and 1871. Slot 126 starts at 1872 = 1870 + 2.
        /// </summary>
        public static string StringResource124() { return CachedStrings[124] ?? DecodeString(124, 1870, 1); }
        public static string StringResource125() { return CachedStrings[125] ?? DecodeString(125, 1871, 1); }
        public static string StringResource126() { return CachedStrings[126] ?? DecodeString(126, 1872, 6); }
        public static string StringResource127() { return CachedStrings[127] ?? DecodeString(127, 1878, 8); }
        public static string StringResource128() { return CachedStrings[128] ?? DecodeString(128, 1886, 4); }
        public static string StringResource129() { return CachedStrings[129] ?? DecodeString(129, 1890, 2); }
        public static string StringResource130() { return CachedStrings[130] ?? DecodeString(130, 1892, 7); }
        public static string StringResource131() { return CachedStrings[131] ?? DecodeString(131, 1899, 7); }
        public static string StringResource132() { return CachedStrings[132] ?? DecodeString(132, 1906, 9); }
        public static string StringResource133() { return CachedStrings[133] ?? DecodeString(133, 1915, 2); }
        public static string StringResource134() { return CachedStrings[134] ?? DecodeString(134, 1917, 2); }
        public static string StringResource135() { return CachedStrings[135] ?? DecodeString(135, 1919, 6); }
        public static string StringResource136() { return CachedStrings[136] ?? DecodeString(136, 1925, 4); }
        public static string StringResource137() { return CachedStrings[137] ?? DecodeString(137, 1929, 8); }
        public static string StringResource138() { return CachedStrings[138] ?? DecodeString(138, 1937, 8); }
        public static string StringResource139() { return CachedStrings[139] ?? DecodeString(139, 1945, 10); }
        /// <summary>
        /// Slots 139 and 140 each read 10 bytes, at 1945 and 1955. Slot 141 begins at 1965.
        /// </summary>
        public static string StringResource140() { return CachedStrings[140] ?? DecodeString(140, 1955, 10); }
        public static string StringResource141() { return CachedStrings[141] ?? DecodeString(141, 1965, 8); }
        public static string StringResource142() { return CachedStrings[142] ?? DecodeString(142, 1973, 9); }
        public static string StringResource143() { return CachedStrings[143] ?? DecodeString(143, 1982, 9); }
        public static string StringResource144() { return CachedStrings[144] ?? DecodeString(144, 1991, 5); }
        public static string StringResource145() { return CachedStrings[145] ?? DecodeString(145, 1996, 6); }
        public static string StringResource146() { return CachedStrings[146] ?? DecodeString(146, 2002, 8); }
        public static string StringResource147() { return CachedStrings[147] ?? DecodeString(147, 2010, 7); }
        /// <summary>
        /// Slot 148 reads one byte at 2017, and slot 149 continues at 2018.
        /// </summary>
        public static string StringResource148() { return CachedStrings[148] ?? DecodeString(148, 2017, 1); }
        public static string StringResource149() { return CachedStrings[149] ?? DecodeString(149, 2018, 7); }
        public static string StringResource150() { return CachedStrings[150] ?? DecodeString(150, 2025, 7); }
        public static string StringResource151() { return CachedStrings[151] ?? DecodeString(151, 2032, 7); }
        public static string StringResource152() { return CachedStrings[152] ?? DecodeString(152, 2039, 8); }
        public static string StringResource153() { return CachedStrings[153] ?? DecodeString(153, 2047, 9); }
        public static string StringResource154() { return CachedStrings[154] ?? DecodeString(154, 2056, 10); }
        public static string StringResource155() { return CachedStrings[155] ?? DecodeString(155, 2066, 6); }
        public static string StringResource156() { return CachedStrings[156] ?? DecodeString(156, 2072, 9); }
        public static string StringResource157() { return CachedStrings[157] ?? DecodeString(157, 2081, 9); }
        public static string StringResource158() { return CachedStrings[158] ?? DecodeString(158, 2090, 7); }
        public static string StringResource159() { return CachedStrings[159] ?? DecodeString(159, 2097, 6); }
        /// <summary>
        /// Slot 160 is a one-byte slice at 2103, and slot 161 starts at 2104.
        /// </summary>
        public static string StringResource160() { return CachedStrings[160] ?? DecodeString(160, 2103, 1); }
        public static string StringResource161() { return CachedStrings[161] ?? DecodeString(161, 2104, 10); }
        public static string StringResource162() { return CachedStrings[162] ?? DecodeString(162, 2114, 11); }
        public static string StringResource163() { return CachedStrings[163] ?? DecodeString(163, 2125, 5); }
        public static string StringResource164() { return CachedStrings[164] ?? DecodeString(164, 2130, 4); }
        public static string StringResource165() { return CachedStrings[165] ?? DecodeString(165, 2134, 4); }
        public static string StringResource166() { return CachedStrings[166] ?? DecodeString(166, 2138, 8); }
        public static string StringResource167() { return CachedStrings[167] ?? DecodeString(167, 2146, 7); }
        public static string StringResource168() { return CachedStrings[168] ?? DecodeString(168, 2153, 5); }
        public static string StringResource169() { return CachedStrings[169] ?? DecodeString(169, 2158, 5); }
        public static string StringResource170() { return CachedStrings[170] ?? DecodeString(170, 2163, 10); }
        /// <summary>
        /// Slot 171 reads a single byte at 2173, and slot 172 starts at 2174.
        /// </summary>
        public static string StringResource171() { return CachedStrings[171] ?? DecodeString(171, 2173, 1); }
        public static string StringResource172() { return CachedStrings[172] ?? DecodeString(172, 2174, 5); }
        public static string StringResource173() { return CachedStrings[173] ?? DecodeString(173, 2179, 5); }
        public static string StringResource174() { return CachedStrings[174] ?? DecodeString(174, 2184, 24); }
        public static string StringResource175() { return CachedStrings[175] ?? DecodeString(175, 2208, 6); }
        public static string StringResource176() { return CachedStrings[176] ?? DecodeString(176, 2214, 5); }
        public static string StringResource177() { return CachedStrings[177] ?? DecodeString(177, 2219, 5); }
        public static string StringResource178() { return CachedStrings[178] ?? DecodeString(178, 2224, 9); }
        public static string StringResource179() { return CachedStrings[179] ?? DecodeString(179, 2233, 6); }
        public static string StringResource180() { return CachedStrings[180] ?? DecodeString(180, 2239, 7); }
        public static string StringResource181() { return CachedStrings[181] ?? DecodeString(181, 2246, 4); }
        public static string StringResource182() { return CachedStrings[182] ?? DecodeString(182, 2250, 9); }
        public static string StringResource183() { return CachedStrings[183] ?? DecodeString(183, 2259, 6); }
        public static string StringResource184() { return CachedStrings[184] ?? DecodeString(184, 2265, 9); }
        public static string StringResource185() { return CachedStrings[185] ?? DecodeString(185, 2274, 5); }
        public static string StringResource186() { return CachedStrings[186] ?? DecodeString(186, 2279, 15); }
        /// <summary>
        /// Slot 187 reads 78 bytes from 2294, ending at 2371, and slot 188 begins at 2372 = 2294 +
        /// 78. Its string length in characters may be less than 78 if the slice contains multi-byte
        /// sequences.
        /// </summary>
        public static string StringResource187() { return CachedStrings[187] ?? DecodeString(187, 2294, 78); }
        public static string StringResource188() { return CachedStrings[188] ?? DecodeString(188, 2372, 23); }
        public static string StringResource189() { return CachedStrings[189] ?? DecodeString(189, 2395, 22); }
        public static string StringResource190() { return CachedStrings[190] ?? DecodeString(190, 2417, 15); }
        public static string StringResource191() { return CachedStrings[191] ?? DecodeString(191, 2432, 15); }
        public static string StringResource192() { return CachedStrings[192] ?? DecodeString(192, 2447, 21); }
        public static string StringResource193() { return CachedStrings[193] ?? DecodeString(193, 2468, 2); }
        /// <summary>
        /// Slot 194 spans 33 bytes from 2470, and slot 195 starts at 2503 = 2470 + 33.
        /// </summary>
        public static string StringResource194() { return CachedStrings[194] ?? DecodeString(194, 2470, 33); }
        public static string StringResource195() { return CachedStrings[195] ?? DecodeString(195, 2503, 13); }
        public static string StringResource196() { return CachedStrings[196] ?? DecodeString(196, 2516, 24); }
        public static string StringResource197() { return CachedStrings[197] ?? DecodeString(197, 2540, 10); }
        public static string StringResource198() { return CachedStrings[198] ?? DecodeString(198, 2550, 22); }
        public static string StringResource199() { return CachedStrings[199] ?? DecodeString(199, 2572, 13); }
        public static string StringResource200() { return CachedStrings[200] ?? DecodeString(200, 2585, 23); }
        public static string StringResource201() { return CachedStrings[201] ?? DecodeString(201, 2608, 4); }
        public static string StringResource202() { return CachedStrings[202] ?? DecodeString(202, 2612, 4); }
        public static string StringResource203() { return CachedStrings[203] ?? DecodeString(203, 2616, 9); }
        public static string StringResource204() { return CachedStrings[204] ?? DecodeString(204, 2625, 14); }
        public static string StringResource205() { return CachedStrings[205] ?? DecodeString(205, 2639, 8); }
        public static string StringResource206() { return CachedStrings[206] ?? DecodeString(206, 2647, 19); }
        public static string StringResource207() { return CachedStrings[207] ?? DecodeString(207, 2666, 8); }
        public static string StringResource208() { return CachedStrings[208] ?? DecodeString(208, 2674, 5); }
        public static string StringResource209() { return CachedStrings[209] ?? DecodeString(209, 2679, 4); }
        public static string StringResource210() { return CachedStrings[210] ?? DecodeString(210, 2683, 32); }
        public static string StringResource211() { return CachedStrings[211] ?? DecodeString(211, 2715, 6); }
        public static string StringResource212() { return CachedStrings[212] ?? DecodeString(212, 2721, 4); }
        public static string StringResource213() { return CachedStrings[213] ?? DecodeString(213, 2725, 2); }
        /// <summary>
        /// Slots 214, 215 and 216 read 82, 83 and 82 bytes in turn. Their starts are 2727, 2809 and
        /// 2892, and slot 217 begins at 2974 = 2892 + 82.
        /// </summary>
        public static string StringResource214() { return CachedStrings[214] ?? DecodeString(214, 2727, 82); }
        public static string StringResource215() { return CachedStrings[215] ?? DecodeString(215, 2809, 83); }
        public static string StringResource216() { return CachedStrings[216] ?? DecodeString(216, 2892, 82); }
        public static string StringResource217() { return CachedStrings[217] ?? DecodeString(217, 2974, 9); }
        public static string StringResource218() { return CachedStrings[218] ?? DecodeString(218, 2983, 76); }
        public static string StringResource219() { return CachedStrings[219] ?? DecodeString(219, 3059, 94); }
        public static string StringResource220() { return CachedStrings[220] ?? DecodeString(220, 3153, 90); }
        public static string StringResource221() { return CachedStrings[221] ?? DecodeString(221, 3243, 13); }
        public static string StringResource222() { return CachedStrings[222] ?? DecodeString(222, 3256, 70); }
        public static string StringResource223() { return CachedStrings[223] ?? DecodeString(223, 3326, 93); }
        public static string StringResource224() { return CachedStrings[224] ?? DecodeString(224, 3419, 14); }
        public static string StringResource225() { return CachedStrings[225] ?? DecodeString(225, 3433, 75); }
        public static string StringResource226() { return CachedStrings[226] ?? DecodeString(226, 3508, 90); }
        public static string StringResource227() { return CachedStrings[227] ?? DecodeString(227, 3598, 15); }
        public static string StringResource228() { return CachedStrings[228] ?? DecodeString(228, 3613, 89); }
        public static string StringResource229() { return CachedStrings[229] ?? DecodeString(229, 3702, 85); }
        public static string StringResource230() { return CachedStrings[230] ?? DecodeString(230, 3787, 91); }
        public static string StringResource231() { return CachedStrings[231] ?? DecodeString(231, 3878, 90); }
        public static string StringResource232() { return CachedStrings[232] ?? DecodeString(232, 3968, 85); }
        public static string StringResource233() { return CachedStrings[233] ?? DecodeString(233, 4053, 92); }
        public static string StringResource234() { return CachedStrings[234] ?? DecodeString(234, 4145, 14); }
        public static string StringResource235() { return CachedStrings[235] ?? DecodeString(235, 4159, 71); }
        /// <summary>
        /// Slot 236 reads 101 bytes from 4230, the most of any slot after slot 0's 190. Slot 237
        /// starts at 4331 = 4230 + 101.
        /// </summary>
        public static string StringResource236() { return CachedStrings[236] ?? DecodeString(236, 4230, 101); }
        public static string StringResource237() { return CachedStrings[237] ?? DecodeString(237, 4331, 10); }
        public static string StringResource238() { return CachedStrings[238] ?? DecodeString(238, 4341, 69); }
        public static string StringResource239() { return CachedStrings[239] ?? DecodeString(239, 4410, 93); }
        public static string StringResource240() { return CachedStrings[240] ?? DecodeString(240, 4503, 91); }
        public static string StringResource241() { return CachedStrings[241] ?? DecodeString(241, 4594, 16); }
        public static string StringResource242() { return CachedStrings[242] ?? DecodeString(242, 4610, 68); }
        public static string StringResource243() { return CachedStrings[243] ?? DecodeString(243, 4678, 94); }
        public static string StringResource244() { return CachedStrings[244] ?? DecodeString(244, 4772, 9); }
        public static string StringResource245() { return CachedStrings[245] ?? DecodeString(245, 4781, 89); }
        public static string StringResource246() { return CachedStrings[246] ?? DecodeString(246, 4870, 12); }
        public static string StringResource247() { return CachedStrings[247] ?? DecodeString(247, 4882, 72); }
        public static string StringResource248() { return CachedStrings[248] ?? DecodeString(248, 4954, 12); }
        public static string StringResource249() { return CachedStrings[249] ?? DecodeString(249, 4966, 87); }
        public static string StringResource250() { return CachedStrings[250] ?? DecodeString(250, 5053, 79); }
        public static string StringResource251() { return CachedStrings[251] ?? DecodeString(251, 5132, 11); }
        public static string StringResource252() { return CachedStrings[252] ?? DecodeString(252, 5143, 87); }
        public static string StringResource253() { return CachedStrings[253] ?? DecodeString(253, 5230, 80); }
        public static string StringResource254() { return CachedStrings[254] ?? DecodeString(254, 5310, 84); }
        /// <summary>
        /// Slot 255 reads 15 bytes at 5394, and slot 256 follows at 5409.
        /// </summary>
        public static string StringResource255() { return CachedStrings[255] ?? DecodeString(255, 5394, 15); }
        public static string StringResource256() { return CachedStrings[256] ?? DecodeString(256, 5409, 81); }
        public static string StringResource257() { return CachedStrings[257] ?? DecodeString(257, 5490, 9); }
        public static string StringResource258() { return CachedStrings[258] ?? DecodeString(258, 5499, 78); }
        public static string StringResource259() { return CachedStrings[259] ?? DecodeString(259, 5577, 17); }
        public static string StringResource260() { return CachedStrings[260] ?? DecodeString(260, 5594, 74); }
        public static string StringResource261() { return CachedStrings[261] ?? DecodeString(261, 5668, 14); }
        public static string StringResource262() { return CachedStrings[262] ?? DecodeString(262, 5682, 60); }
        public static string StringResource263() { return CachedStrings[263] ?? DecodeString(263, 5742, 13); }
        public static string StringResource264() { return CachedStrings[264] ?? DecodeString(264, 5755, 66); }
        public static string StringResource265() { return CachedStrings[265] ?? DecodeString(265, 5821, 15); }
        public static string StringResource266() { return CachedStrings[266] ?? DecodeString(266, 5836, 76); }
        public static string StringResource267() { return CachedStrings[267] ?? DecodeString(267, 5912, 12); }
        public static string StringResource268() { return CachedStrings[268] ?? DecodeString(268, 5924, 80); }
        public static string StringResource269() { return CachedStrings[269] ?? DecodeString(269, 6004, 13); }
        public static string StringResource270() { return CachedStrings[270] ?? DecodeString(270, 6017, 78); }
        public static string StringResource271() { return CachedStrings[271] ?? DecodeString(271, 6095, 8); }
        public static string StringResource272() { return CachedStrings[272] ?? DecodeString(272, 6103, 79); }
        public static string StringResource273() { return CachedStrings[273] ?? DecodeString(273, 6182, 70); }
        public static string StringResource274() { return CachedStrings[274] ?? DecodeString(274, 6252, 32); }
        public static string StringResource275() { return CachedStrings[275] ?? DecodeString(275, 6284, 23); }
        public static string StringResource276() { return CachedStrings[276] ?? DecodeString(276, 6307, 20); }
        /// <summary>
        /// Slot 277 is a one-byte slice at 6327, and slot 278 starts at 6328.
        /// </summary>
        public static string StringResource277() { return CachedStrings[277] ?? DecodeString(277, 6327, 1); }
        public static string StringResource278() { return CachedStrings[278] ?? DecodeString(278, 6328, 17); }
        public static string StringResource279() { return CachedStrings[279] ?? DecodeString(279, 6345, 74); }
        public static string StringResource280() { return CachedStrings[280] ?? DecodeString(280, 6419, 18); }
        public static string StringResource281() { return CachedStrings[281] ?? DecodeString(281, 6437, 4); }
        public static string StringResource282() { return CachedStrings[282] ?? DecodeString(282, 6441, 40); }
        public static string StringResource283() { return CachedStrings[283] ?? DecodeString(283, 6481, 15); }
        public static string StringResource284() { return CachedStrings[284] ?? DecodeString(284, 6496, 14); }
        public static string StringResource285() { return CachedStrings[285] ?? DecodeString(285, 6510, 4); }
        public static string StringResource286() { return CachedStrings[286] ?? DecodeString(286, 6514, 37); }
        /// <summary>
        /// Slot 287 reads a single byte at 6551, and slot 288 continues at 6552.
        /// </summary>
        public static string StringResource287() { return CachedStrings[287] ?? DecodeString(287, 6551, 1); }
        public static string StringResource288() { return CachedStrings[288] ?? DecodeString(288, 6552, 12); }
        public static string StringResource289() { return CachedStrings[289] ?? DecodeString(289, 6564, 7); }
        public static string StringResource290() { return CachedStrings[290] ?? DecodeString(290, 6571, 7); }
        public static string StringResource291() { return CachedStrings[291] ?? DecodeString(291, 6578, 8); }
        public static string StringResource292() { return CachedStrings[292] ?? DecodeString(292, 6586, 10); }
        public static string StringResource293() { return CachedStrings[293] ?? DecodeString(293, 6596, 9); }
        public static string StringResource294() { return CachedStrings[294] ?? DecodeString(294, 6605, 6); }
        public static string StringResource295() { return CachedStrings[295] ?? DecodeString(295, 6611, 17); }
        /// <summary>
        /// Slot 296 spans 33 bytes from 6628, and slot 297 starts at 6661 = 6628 + 33.
        /// </summary>
        public static string StringResource296() { return CachedStrings[296] ?? DecodeString(296, 6628, 33); }
        public static string StringResource297() { return CachedStrings[297] ?? DecodeString(297, 6661, 8); }
        public static string StringResource298() { return CachedStrings[298] ?? DecodeString(298, 6669, 8); }
        public static string StringResource299() { return CachedStrings[299] ?? DecodeString(299, 6677, 4); }
        public static string StringResource300() { return CachedStrings[300] ?? DecodeString(300, 6681, 11); }
        public static string StringResource301() { return CachedStrings[301] ?? DecodeString(301, 6692, 8); }
        public static string StringResource302() { return CachedStrings[302] ?? DecodeString(302, 6700, 9); }
        public static string StringResource303() { return CachedStrings[303] ?? DecodeString(303, 6709, 4); }
        public static string StringResource304() { return CachedStrings[304] ?? DecodeString(304, 6713, 7); }
        public static string StringResource305() { return CachedStrings[305] ?? DecodeString(305, 6720, 3); }
        public static string StringResource306() { return CachedStrings[306] ?? DecodeString(306, 6723, 6); }
        public static string StringResource307() { return CachedStrings[307] ?? DecodeString(307, 6729, 8); }
        public static string StringResource308() { return CachedStrings[308] ?? DecodeString(308, 6737, 8); }
        public static string StringResource309() { return CachedStrings[309] ?? DecodeString(309, 6745, 8); }
        public static string StringResource310() { return CachedStrings[310] ?? DecodeString(310, 6753, 4); }
        public static string StringResource311() { return CachedStrings[311] ?? DecodeString(311, 6757, 19); }
        public static string StringResource312() { return CachedStrings[312] ?? DecodeString(312, 6776, 4); }
        public static string StringResource313() { return CachedStrings[313] ?? DecodeString(313, 6780, 25); }
        public static string StringResource314() { return CachedStrings[314] ?? DecodeString(314, 6805, 9); }
        public static string StringResource315() { return CachedStrings[315] ?? DecodeString(315, 6814, 58); }
        public static string StringResource316() { return CachedStrings[316] ?? DecodeString(316, 6872, 52); }
        /// <summary>
        /// Slot 317 reads 81 bytes from 6924 to 7004, and slot 318 begins at 7005.
        /// </summary>
        public static string StringResource317() { return CachedStrings[317] ?? DecodeString(317, 6924, 81); }
        public static string StringResource318() { return CachedStrings[318] ?? DecodeString(318, 7005, 10); }
        public static string StringResource319() { return CachedStrings[319] ?? DecodeString(319, 7015, 10); }
        public static string StringResource320() { return CachedStrings[320] ?? DecodeString(320, 7025, 12); }
        public static string StringResource321() { return CachedStrings[321] ?? DecodeString(321, 7037, 12); }
        public static string StringResource322() { return CachedStrings[322] ?? DecodeString(322, 7049, 8); }
        /// <summary>
        /// Slot 323 is a one-byte slice at 7057, and slot 324 continues at 7058.
        /// </summary>
        public static string StringResource323() { return CachedStrings[323] ?? DecodeString(323, 7057, 1); }
        public static string StringResource324() { return CachedStrings[324] ?? DecodeString(324, 7058, 9); }
        public static string StringResource325() { return CachedStrings[325] ?? DecodeString(325, 7067, 7); }
        public static string StringResource326() { return CachedStrings[326] ?? DecodeString(326, 7074, 8); }
        public static string StringResource327() { return CachedStrings[327] ?? DecodeString(327, 7082, 9); }
        public static string StringResource328() { return CachedStrings[328] ?? DecodeString(328, 7091, 11); }
        public static string StringResource329() { return CachedStrings[329] ?? DecodeString(329, 7102, 11); }
        public static string StringResource330() { return CachedStrings[330] ?? DecodeString(330, 7113, 4); }
        public static string StringResource331() { return CachedStrings[331] ?? DecodeString(331, 7117, 3); }
        /// <summary>
        /// Slots 331 and 332 each take 3 bytes, at 7117 and 7120. Slot 333 starts at 7123 = 7117 +
        /// 6.
        /// </summary>
        public static string StringResource332() { return CachedStrings[332] ?? DecodeString(332, 7120, 3); }
        public static string StringResource333() { return CachedStrings[333] ?? DecodeString(333, 7123, 10); }
        public static string StringResource334() { return CachedStrings[334] ?? DecodeString(334, 7133, 7); }
        public static string StringResource335() { return CachedStrings[335] ?? DecodeString(335, 7140, 8); }
        public static string StringResource336() { return CachedStrings[336] ?? DecodeString(336, 7148, 8); }
        public static string StringResource337() { return CachedStrings[337] ?? DecodeString(337, 7156, 12); }
        public static string StringResource338() { return CachedStrings[338] ?? DecodeString(338, 7168, 7); }
        public static string StringResource339() { return CachedStrings[339] ?? DecodeString(339, 7175, 8); }
        public static string StringResource340() { return CachedStrings[340] ?? DecodeString(340, 7183, 13); }
        public static string StringResource341() { return CachedStrings[341] ?? DecodeString(341, 7196, 7); }
        public static string StringResource342() { return CachedStrings[342] ?? DecodeString(342, 7203, 6); }
        public static string StringResource343() { return CachedStrings[343] ?? DecodeString(343, 7209, 7); }
        public static string StringResource344() { return CachedStrings[344] ?? DecodeString(344, 7216, 3); }
        public static string StringResource345() { return CachedStrings[345] ?? DecodeString(345, 7219, 7); }
        public static string StringResource346() { return CachedStrings[346] ?? DecodeString(346, 7226, 10); }
        public static string StringResource347() { return CachedStrings[347] ?? DecodeString(347, 7236, 10); }
        public static string StringResource348() { return CachedStrings[348] ?? DecodeString(348, 7246, 2); }
        public static string StringResource349() { return CachedStrings[349] ?? DecodeString(349, 7248, 11); }
        public static string StringResource350() { return CachedStrings[350] ?? DecodeString(350, 7259, 4); }
        public static string StringResource351() { return CachedStrings[351] ?? DecodeString(351, 7263, 10); }
        public static string StringResource352() { return CachedStrings[352] ?? DecodeString(352, 7273, 3); }
        public static string StringResource353() { return CachedStrings[353] ?? DecodeString(353, 7276, 3); }
        /// <summary>
        /// This is the highest slot, index 354. It reads bytes 7279 through 7288, which sets both
        /// minimum sizes: 355 cache slots and 7289 buffer bytes. An entry added after it would
        /// start at offset 7289 and need a cache of at least 356 slots.
        /// </summary>
        public static string StringResource354() { return CachedStrings[354] ?? DecodeString(354, 7279, 10); }
    }
    #pragma warning restore
}
