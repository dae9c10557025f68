/*
 * Exercises the program's helpers directly, without its dialogs. It checks the string cipher with
 * fixed arguments and parses a pasted message block by invoking a private static method through
 * reflection. It also checks the password-strength rule, path splitting, file shredding and
 * building a window region from a bitmap. Each test makes its own data and shares no state with
 * the others.
 */
using System;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Security.Cryptography;
using Xunit;

namespace IXVETRA.Tests
{
    /// <summary>The rules the jobs rest on: the registry and message cipher, strong passwords, paths, shredding, the icon's shape.</summary>
    public class RuleTests
    {
        /// <summary>
        /// Both wrappers pass identical salt, hash, iteration, vector and key-size arguments, the
        /// same ones StartTests.ExpiresIn uses for a registry value the program reads back, so only
        /// the key differs between calls.
        /// </summary>
        static string Encrypt(string text, string key)
        {
            return StringEncDec.Encrypt(text, key, "JalveVo", "SHA1", 2, "fafafafafafafafa", 256);
        }

        static string Decrypt(string text, string key)
        {
            return StringEncDec.Decrypt(text, key, "JalveVo", "SHA1", 2, "fafafafafafafafa", 256);
        }

        [Fact]
        public void TheCipherRoundTripsRefusesAnotherKeyAndReadsAnAbsentValueAsNull()
        {
            string secret = Encrypt("Ünïcode | text", "F0BED22ADDBEA111");
            Assert.NotEqual("Ünïcode | text", secret);
            Assert.Equal("Ünïcode | text", Decrypt(secret, "F0BED22ADDBEA111"));
            // A wrong key makes decryption fail with CryptographicException rather than return
            // garbled text.
            Assert.Throws<CryptographicException>(() => Decrypt(secret, "0000111122223333"));
            // Null and empty cipher text both come back as null, not as an exception or an empty
            // string.
            Assert.Null(Decrypt(null, "F0BED22ADDBEA111"));
            Assert.Null(Decrypt("", "F0BED22ADDBEA111"));
        }

        [Fact]
        public void APastedMessageKeepsTheCipherTextAcrossAQuotedPrintableSoftBreak()
        {
            // The trailing '=' on the AB line is a quoted-printable soft break, so the cipher text
            // spans two lines inside the block.
            object[] args = { "-----BEGIN IXVETRA SECURE MESSAGE-----\nFrom: a@example.org\nAB=\n3DCD=3D\n-----END IXVETRA SECURE MESSAGE-----", null, null };
            // ParseBlock is private and static, so it is invoked by reflection; its out arguments
            // come back in the args array, and the third slot holds the cipher text.
            Assert.True((bool)typeof(DecryptMsg).GetMethod("ParseBlock", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, args));
            Assert.Equal("AB3DCD==", args[2]);
        }

        /// <summary>
        /// Secret123 has nine characters with all three classes; each false case lacks upper, lower
        /// or digit, or, for Sec1234, has only seven characters; null gives false rather than
        /// throwing.
        /// </summary>
        [Theory]
        [InlineData("Secret123", true)]
        [InlineData("secret123", false)]
        [InlineData("SECRET123", false)]
        [InlineData("SecretAbc", false)]
        [InlineData("Sec1234", false)]
        [InlineData(null, false)]
        public void AStrongPasswordHasEightCharactersWithUpperLowerAndDigit(string password, bool strong)
        {
            Assert.Equal(strong, StrongPwdChk.StrongCheck(password, false, false));
        }

        [Fact]
        public void AShortNameAndPathSplitsAtTheLastSeparator()
        {
            // The "a.b" folder has a dot, so splitting must use the last directory separator and
            // not the last dot.
            string path = Path.Combine(Path.GetTempPath(), "a.b", "c.txt");
            string result = new GSNAP().GetShortNameAndPath(path, false);
            Assert.Equal("c.txt", result.Split('|')[1]);
            // Swapping the one '|' back for the separator rebuilds the input, which only works if
            // '|' replaced exactly the last separator.
            Assert.Equal(path, result.Replace('|', Path.DirectorySeparatorChar));
        }

        [Fact]
        public void ShreddingRemovesAFileAndReportsAMissingOne()
        {
            string path = Path.GetTempFileName();
            File.WriteAllText(path, "secret");
            Assert.True(new Shredder().ShredFile(path, false));
            Assert.False(File.Exists(path));
            // After the first call removes the file, a second call on the now-missing path returns
            // false.
            Assert.False(new Shredder().ShredFile(path, false));
        }

        [Fact]
        public void TheIconsShapeCutsAwayTheBlackPixels()
        {
            using (Bitmap shape = new Bitmap(10, 10))
            {
                using (Graphics g = Graphics.FromImage(shape))
                {
                    g.Clear(Color.White);
                    // Columns 0 to 4 are black and 5 to 9 white, so the test points (2,5) and
                    // (7,5) fall in different halves.
                    g.FillRectangle(Brushes.Black, 0, 0, 5, 10);
                }
                // Black is the colour cut away: white (7,5) stays inside the region and black
                // (2,5) is left out.
                using (Region region = BitmapToRegion.getRegionFast(shape, Color.FromArgb(0, 0, 0), 100))
                using (Graphics g = Graphics.FromImage(shape))
                {
                    Assert.True(region.IsVisible(7, 5, g));
                    Assert.False(region.IsVisible(2, 5, g));
                }
            }
        }
    }
}
