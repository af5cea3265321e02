/*
 * Exercises CDimage end to end on raw BIN images with 2352-byte sectors, built in a temporary
 * directory for each test and deleted again in Dispose. MakeBin turns real files into an ISO with
 * the external genisoimage tool, wraps it sector by sector through CDimage's own sector builders,
 * and can append MODE2 and audio sectors. Reading, overwriting and deleting are then checked
 * against byte-exact expected sectors. Overwrites ask questions through dialogs, so those calls
 * run inside Answering, which answers each dialog from another thread and counts them. Sector i is
 * addressed i+150 throughout, because LBA 0 is MSF 00:02:00 on a CD.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace CD_nanika
{
    public class CDimageTests : IDisposable
    {
        readonly string dir = Path.Combine(Path.GetTempPath(), "cdnanika_" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// Built over an empty file, and used only to reach createSector_mode1 and
        /// createSector_mode2 for building and checking sectors.
        /// </summary>
        readonly CDimage wrap;

        public CDimageTests()
        {
            Directory.CreateDirectory(dir);
            File.WriteAllBytes(Path.Combine(dir, "empty"), new byte[0]);
            wrap = new CDimage(Path.Combine(dir, "empty"));
        }

        public void Dispose()
        {
            Directory.Delete(dir, true);
        }

        static byte[] Data(int size, int seed)
        {
            // Byte i is i*seed+seed truncated to 8 bits, e.g. seed 3 gives 3, 6, 9. The pattern
            // depends only on i, so any prefix of Data(n, s) equals Data(m, s).
            return Enumerable.Range(0, size).Select(i => (byte)(i * seed + seed)).ToArray();
        }

        static string Msf(long lba)
        {
            // Uses 75 frames a second and 4500 a minute, e.g. 4576 becomes "01:01:01".
            return $"{lba / 4500:D2}:{lba / 75 % 60:D2}:{lba % 75:D2}";
        }

        static byte[] Sector(byte[] bin, long lba, int from, int length)
        {
            // Offset 16 skips the 12-byte sync and the 4-byte header, so from 16 with length 2048
            // reads MODE1 user data.
            return bin.Skip((int)lba * 2352 + from).Take(length).ToArray();
        }

        static long Lba(CDimage cd, int i)
        {
            // The first info line is "LBA:" followed by a number; Substring(4) drops the prefix,
            // and any group separators are removed before parsing.
            return long.Parse(cd.returnfileinfo(i)[0].Substring(4).Replace(",", ""));
        }

        // files: "NAME" or "SUB/NAME" with sizes; the ISO from genisoimage is wrapped sector by sector as MODE1/2352,
        // then mode2 MODE2/2352 sectors and audio raw sectors follow.
        string MakeBin(int mode2, int audio, params (string name, int size)[] files)
        {
            string root = Path.Combine(dir, "root");
            for (int k = 0; k < files.Length; k++)
            {
                string path = Path.Combine(root, files[k].name);
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                // Seed k*2+3 gives the files seeds 3, 5 and 7 in turn, which later tests rebuild
                // with Data.
                File.WriteAllBytes(path, Data(files[k].size, k * 2 + 3));
            }
            string iso = Path.Combine(dir, "t.iso");
            var p = Process.Start(new ProcessStartInfo("genisoimage", $"-quiet -V NANIKA -o \"{iso}\" \"{root}\"") { UseShellExecute = false });
            p.WaitForExit();
            // A missing or failing genisoimage fails the test here.
            Assert.Equal(0, p.ExitCode);
            byte[] data = File.ReadAllBytes(iso);
            // Each of the three katakana takes two bytes in code page 932, so padding to 29
            // characters gives 6+26 = 32 bytes. That exactly fills the volume identifier field at
            // byte 40 of the primary volume descriptor in sector 16.
            byte[] name = Encoding.GetEncoding(932).GetBytes("ナニカ".PadRight(29));
            name.CopyTo(data, 16 * 2048 + 40);
            // Every 2048-byte ISO block becomes one MODE1 sector.
            return WriteBin(data.Length / 2048, mode2, audio, data);
        }

        string WriteBin(int mode1, int mode2, int audio, byte[] data)
        {
            string bin = Path.Combine(dir, "t.bin");
            using (var fs = File.Create(bin))
            {
                for (int i = 0; i < mode1 + mode2 + audio; i++)
                {
                    byte[] sector;
                    // MODE2 payloads are 2332 bytes. Audio is a raw 2352-byte pattern whose first
                    // byte is never zero, so it cannot look like a sync field.
                    if (i < mode1)
                        sector = wrap.createSector_mode1(data.Skip(i * 2048).Take(2048).ToArray(), i + 150);
                    else if (i < mode1 + mode2)
                        sector = wrap.createSector_mode2(Data(2332, i), i + 150);
                    else
                        sector = Enumerable.Range(0, 2352).Select(j => (byte)(0xA0 + (j + i) % 16)).ToArray();
                    fs.Write(sector, 0, 2352);
                }
            }
            return bin;
        }

        string NewFile(int size, int seed)
        {
            string path = Path.Combine(dir, "new" + seed);
            File.WriteAllBytes(path, Data(size, seed));
            return path;
        }

        // Runs act while a background thread answers each MessageBox it shows, in order (OK past the given answers).
        static bool Answering(Func<bool> act, out int asked, params DialogResult[] answers)
        {
            // n counts the dialogs answered, and it is read only after the thread has been joined.
            int n = 0;
            bool done = false;
            var t = new Thread(() =>
            {
                while (!Volatile.Read(ref done))
                {
                    Thread.Sleep(20);
                    Form f;
                    // A form can close between Count and the indexer; the resulting out-of-range
                    // index is caught and simply becomes another poll.
                    try { f = Application.OpenForms.Count > 0 ? Application.OpenForms[0] : null; }
                    catch (ArgumentException) { continue; }
                    // Waits until the form has a window handle, because Invoke needs one.
                    if (f == null || !f.IsHandleCreated) continue;
                    var answer = n < answers.Length ? answers[n] : DialogResult.OK;
                    n++;
                    // Assigns the answer on the form's own thread through Invoke; once the given
                    // answers run out, it answers OK.
                    f.Invoke((Action)(() => f.DialogResult = answer));
                    while (Application.OpenForms.Count > 0 && !Volatile.Read(ref done)) Thread.Sleep(20);
                }
            });
            t.Start();
            // The finally stops the poller and joins it before asked is set, so the count includes
            // every dialog answered during act.
            try { return act(); }
            finally { Volatile.Write(ref done, true); t.Join(); asked = n; }
        }

        [Fact]
        public void OpenShowsTitleFilesAndDetails()
        {
            var cd = new CDimage(MakeBin(0, 0, ("A.TXT", 300), ("B.DAT", 5000), ("C.TXT", 100)));

            // The volume identifier patched in by MakeBin comes back as the title.
            Assert.Equal("ナニカ".PadRight(29), cd.returntitle());
            // The first two records are the root directory's entries for itself and its parent,
            // whose ISO 9660 names are the single bytes 0 and 1.
            Assert.Equal(new object[] { "\0", "\u0001", "A.TXT;1", "B.DAT;1", "C.TXT;1" }, cd.returnfiles());
            string[] b = cd.returnfileinfo(3);
            // B.DAT's 5000 bytes fill ceil(5000/2048) = 3 sectors.
            Assert.Equal(new[] { "5,000 byte(s)", "3 sector(s)" }, b.Skip(1));
            byte[] bin = File.ReadAllBytes(cd.cdfilepath);
            // B.DAT was written with seed 5, so its first sector's user data is Data(2048, 5).
            Assert.Equal(Data(2048, 5), Sector(bin, Lba(cd, 3), 16, 2048));
        }

        [Fact]
        public void Mode1SectorHasHeaderEdcAndEcc()
        {
            byte[] s = wrap.createSector_mode1(Enumerable.Range(0, 2048).Select(i => (byte)i).ToArray(), 166);

            // After the sync comes address 166 as BCD MSF: 166/75 gives 2 seconds and 166%75 gives
            // 16 frames, so 00 02 16, then mode 1.
            Assert.Equal(new byte[] { 0, 0xff, 0xff, 0xff, 0xff, 0xff, 0xff, 0xff, 0xff, 0xff, 0xff, 0, 0x00, 0x02, 0x16, 0x01 }, s.Take(16));
            // Byte 2064 starts the EDC after 16 header bytes and 2048 data bytes, byte 2076 starts
            // the parity after eight zero bytes, and the last four bytes end the ECC.
            Assert.Equal(new byte[] { 0x5E, 0x93, 0x51, 0x92 }, s.Skip(2064).Take(4));
            Assert.Equal(new byte[] { 0x42, 0x13, 0x28, 0x94 }, s.Skip(2076).Take(4));
            Assert.Equal(new byte[] { 0x89, 0x7C, 0x8E, 0x23 }, s.Skip(2348));
            // past 60 minutes the minute goes on in BCD and the sync stays
            Assert.Equal(new byte[] { 0, 0x61, 0x00, 0x00 }, wrap.createSector_mode1(new byte[2048], 61 * 4500).Skip(11).Take(4));
            // Both builders write minute 61 as BCD 0x61 right after the last sync byte, which
            // Skip(11) includes.
            Assert.Equal(new byte[] { 0, 0x61, 0x00, 0x00 }, wrap.createSector_mode2(new byte[2332], 61 * 4500).Skip(11).Take(4));
        }

        [Fact]
        public void FirstSectorTimesFromTheEndOfTheImage()
        {
            // With 180 MODE1, 10 MODE2 and 20 audio sectors, 180+150 = 330 frames is 00:04:30,
            // 180+10 = 190 is 00:02:40, and 190+150 = 340 is 00:04:40. With 4190 MODE2 sectors,
            // 4370 frames is 58 seconds 20 frames and 4520 is 01:00:20.
            Assert.Equal(new[] { "00:04:30", "00:02:40", "00:04:40" }, new CDimage(WriteBin(180, 10, 20, new byte[180 * 2048])).returnFirstSector());
            // the seconds borrow a minute
            Assert.Equal(new[] { "00:04:30", "00:58:20", "01:00:20" }, new CDimage(WriteBin(180, 4190, 0, new byte[180 * 2048])).returnFirstSector());
            // past 60 minutes: a sparse image whose last MODE2 sector stands at 61:01:74
            string big = Path.Combine(dir, "big.bin");
            using (var fs = File.Create(big))
            {
                // The file is sized to 61*4500 sectors without writing them; only index 100 (a
                // MODE1 sector at address 250) and the last index, 274499, carry data.
                fs.SetLength(61 * 4500 * 2352L);
                fs.Seek(100 * 2352, SeekOrigin.Begin);
                fs.Write(wrap.createSector_mode1(new byte[2048], 250), 0, 2352);
                fs.Seek((61 * 4500 - 1) * 2352L, SeekOrigin.Begin);
                fs.Write(wrap.createSector_mode2(new byte[2332], 61 * 4500 + 149), 0, 2352);
            }
            // 251 frames is 00:03:26, 274500 is exactly 61:00:00, and 274650 adds the 150-frame
            // offset.
            Assert.Equal(new[] { "00:03:26", "61:00:00", "61:02:00" }, new CDimage(big).returnFirstSector());
        }

        [Fact]
        public void OverwriteWithSameSectorCount()
        {
            string path = MakeBin(0, 0, ("A.TXT", 300), ("B.DAT", 5000), ("C.TXT", 100));
            var cd = new CDimage(path);
            byte[] before = File.ReadAllBytes(path);

            // 4500 bytes still need 3 sectors, so only one question is asked; the test expects
            // false from overwritefile after a write.
            Assert.False(Answering(() => cd.overwritefile(3, NewFile(4500, 11)), out int asked, DialogResult.Yes));

            Assert.Equal(1, asked);
            byte[] bin = File.ReadAllBytes(path);
            var again = new CDimage(path);
            Assert.Equal("4,500 byte(s)", again.returnfileinfo(3)[1]);
            long lba = Lba(again, 3);
            // The third sector holds bytes 4096 to 4499 padded with 1644 zeros to 2048 bytes,
            // encoded at lba+2+150.
            Assert.Equal(wrap.createSector_mode1(Data(4500, 11).Skip(4096).Concat(new byte[1644]).ToArray(), (int)lba + 152), Sector(bin, lba + 2, 0, 2352));
            // The neighbouring records and sectors stay byte-identical.
            foreach (int i in new[] { 2, 4 })
            {
                Assert.Equal(cd.returnfileinfo(i), again.returnfileinfo(i));
                Assert.Equal(Sector(before, Lba(cd, i), 0, 2352), Sector(bin, Lba(cd, i), 0, 2352));
            }
        }

        [Fact]
        public void OverwriteWithFewerSectorsKeepsTheSectorCountOnlyWhenAsked()
        {
            string path = MakeBin(0, 0, ("A.TXT", 300), ("B.DAT", 5000), ("C.TXT", 100));
            byte[] before = File.ReadAllBytes(path);

            // 100 bytes need only 1 of the 3 sectors, so a second question follows; answering No
            // to it records the new size.
            Assert.False(Answering(() => new CDimage(path).overwritefile(3, NewFile(100, 11)), out int asked, DialogResult.Yes, DialogResult.No));
            Assert.Equal(2, asked);
            Assert.Equal("100 byte(s)", new CDimage(path).returnfileinfo(3)[1]);

            File.WriteAllBytes(path, before);
            // Answering Yes to the second question keeps the old 5000-byte size and 3 sectors. The
            // first sector gets the 100 bytes plus 1948 zeros, and the third becomes an all-zero
            // MODE1 sector.
            Assert.False(Answering(() => new CDimage(path).overwritefile(3, NewFile(100, 11)), out asked, DialogResult.Yes, DialogResult.Yes));
            Assert.Equal(2, asked);
            var cd = new CDimage(path);
            Assert.Equal("5,000 byte(s)", cd.returnfileinfo(3)[1]);
            byte[] bin = File.ReadAllBytes(path);
            long lba = Lba(cd, 3);
            Assert.Equal(Data(100, 11).Concat(new byte[1948]), Sector(bin, lba, 16, 2048));
            Assert.Equal(wrap.createSector_mode1(new byte[2048], (int)lba + 152), Sector(bin, lba + 2, 0, 2352));
        }

        [Fact]
        public void OverwriteWithMoreSectorsGrowsTheImageAndShiftsTheCue()
        {
            string path = MakeBin(5, 3, ("A.TXT", 300), ("B.DAT", 5000), ("C.TXT", 100));
            byte[] before = File.ReadAllBytes(path);
            // MakeBin(5, 3, ...) appends 5 MODE2 and 3 audio sectors, so this is the index of the
            // first MODE2 sector.
            long data = before.Length / 2352 - 8;
            // the first MODE2 sector is form 1 (submode 0): its EDC and ECC do not hang on the address and move as they are
            before[data * 2352 + 18] = 0;
            // Flipping the last byte makes this sector differ from any regenerated one, so only a
            // verbatim copy matches.
            before[data * 2352 + 2351] ^= 0xFF;
            File.WriteAllBytes(path, before);
            string cue = Path.Combine(dir, "t.cue");
            // The cue places track 2 at the first MODE2 sector and track 3 at the first audio
            // sector.
            File.WriteAllLines(cue, new[] { "FILE \"t.bin\" BINARY", "  TRACK 01 MODE1/2352", "    INDEX 01 00:00:00",
                "  TRACK 02 MODE2/2352", "    INDEX 01 " + Msf(data), "  TRACK 03 AUDIO", "    INDEX 01 " + Msf(data + 5) });
            var cd = new CDimage(path);
            cd.opencue(cue);
            long a = Lba(cd, 2), b = Lba(cd, 3), c = Lba(cd, 4);
            Assert.True(a < b && b < c);

            // A.TXT grows from 300 bytes (1 sector) to 5000 (3 sectors), so every later sector
            // moves down 2 and the image gains 2*2352 bytes.
            Assert.False(Answering(() => cd.overwritefile(2, NewFile(5000, 11)), out int asked, DialogResult.Yes));

            Assert.Equal(1, asked);
            byte[] bin = File.ReadAllBytes(path);
            Assert.Equal(before.Length + 2 * 2352, bin.Length);
            var again = new CDimage(path);
            Assert.Equal(new[] { "LBA:" + a, "5,000 byte(s)", "3 sector(s)" }, again.returnfileinfo(2));
            Assert.Equal(new[] { "LBA:" + (b + 2), "5,000 byte(s)", "3 sector(s)" }, again.returnfileinfo(3));
            Assert.Equal("LBA:" + (c + 2), again.returnfileinfo(4)[0]);
            Assert.Equal(Data(5000, 11).Skip(4096).Concat(new byte[1144]), Sector(bin, a + 2, 16, 2048));
            // Each moved sector is checked by kind. MODE1 sectors and the later MODE2 sectors are
            // re-encoded at s+2+150. The form-1 sector renews only its sync and header. Audio is
            // copied raw.
            for (long s = a + 1; s < before.Length / 2352; s++)
            {
                byte[] moved = Sector(bin, s + 2, 0, 2352);
                if (s < data)
                    Assert.Equal(wrap.createSector_mode1(Sector(before, s, 16, 2048), (int)s + 152), moved);
                else if (s == data)
                {
                    Assert.Equal(wrap.createSector_mode2(new byte[2332], (int)s + 152).Take(16), moved.Take(16));
                    Assert.Equal(Sector(before, s, 16, 2336), moved.Skip(16));
                }
                else if (s < data + 5)
                    Assert.Equal(wrap.createSector_mode2(Sector(before, s, 16, 2332), (int)s + 152), moved);
                else
                    Assert.Equal(Sector(before, s, 0, 2352), moved);
            }
            // Sector 16 is the primary volume descriptor. Its volume space size sits at bytes 80
            // and 84, little-endian then big-endian, and both copies must equal the new sector
            // count.
            byte[] pvd = Sector(bin, 16, 16, 2048);
            Assert.Equal(bin.Length / 2352, BitConverter.ToInt32(pvd, 80));
            Assert.Equal(bin.Length / 2352, BitConverter.ToInt32(pvd.Skip(84).Take(4).Reverse().ToArray(), 0));
            // Substring(13) skips four spaces and "INDEX 01 "; both later indexes move by the 2
            // inserted sectors.
            Assert.Equal(new[] { "00:00:00", Msf(data + 2), Msf(data + 7) }, File.ReadAllLines(cue).Where(l => l.Contains("INDEX")).Select(l => l.Substring(13)));
        }

        [Fact]
        public void DeclinedOrRefusedOverwriteLeavesTheImage()
        {
            string path = MakeBin(0, 0, ("A.TXT", 300), ("B.DAT", 5000), ("SUB/D.TXT", 10));
            byte[] before = File.ReadAllBytes(path);

            // No to the question, in place and growing
            Assert.True(Answering(() => new CDimage(path).overwritefile(3, NewFile(100, 11)), out int asked, DialogResult.No));
            // A No to the only question returns true and writes nothing.
            Assert.Equal(1, asked);
            // 9000 bytes need 5 sectors against A.TXT's 1, which is the growing case.
            Assert.True(Answering(() => new CDimage(path).overwritefile(2, NewFile(9000, 11)), out asked, DialogResult.No));
            Assert.Equal(1, asked);
            Assert.Equal(before, File.ReadAllBytes(path));
            // a subdirectory: growing is refused with a message
            Assert.True(Answering(() => new CDimage(path).overwritefile(2, NewFile(9000, 11)), out asked, DialogResult.Yes));
            // Yes to growing still leaves the image untouched, after a second dialog that carries
            // the refusal.
            Assert.Equal(2, asked);
            Assert.Equal(before, File.ReadAllBytes(path));
        }

        [Fact]
        public void DeleteRemovesTheDirectoryRecord()
        {
            string path = MakeBin(0, 0, ("A.TXT", 300), ("B.DAT", 5000), ("C.TXT", 100));
            byte[] before = File.ReadAllBytes(path);
            var cd = new CDimage(path);
            // C.TXT's details before the delete, expected at index 3 afterwards.
            string[] c = cd.returnfileinfo(4);

            cd.deletefile(3);

            Assert.Equal(new object[] { "\0", "\u0001", "A.TXT;1", "C.TXT;1" }, cd.returnfiles());
            Assert.Equal(c, cd.returnfileinfo(3));
            byte[] bin = File.ReadAllBytes(path);
            // Record 0 is the root directory itself, so its LBA is the root directory sector.
            int root = (int)Lba(cd, 0);
            // Only the root directory sector changed, and it is a properly encoded MODE1 sector at
            // root+150.
            Assert.Equal(wrap.createSector_mode1(Sector(bin, root, 16, 2048), root + 150), Sector(bin, root, 0, 2352));
            Assert.Equal(before.Take(root * 2352).Concat(before.Skip(root * 2352 + 2352)), bin.Take(root * 2352).Concat(bin.Skip(root * 2352 + 2352)));
            // the records after it moved up: C's record is written where it now stands
            Assert.False(Answering(() => cd.overwritefile(3, NewFile(50, 11)), out int asked, DialogResult.Yes));
            Assert.Equal(1, asked);
            var again = new CDimage(path);
            Assert.Equal(cd.returnfiles(), again.returnfiles());
            // C keeps its LBA and sector count while its size becomes 50, so the shifted record in
            // memory matched the one on disk.
            Assert.Equal(new[] { c[0], "50 byte(s)", c[2] }, again.returnfileinfo(3));
        }
    }
}
