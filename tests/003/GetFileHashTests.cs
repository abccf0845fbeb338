/*
 * Runs the file-hash program on a temporary file and compares its output with hashes computed here
 * with the framework's own algorithms. A missing file or an unknown algorithm name must give empty
 * output.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using Xunit;

namespace Tests.GetFileHash
{
    public class GetFileHashTests
    {
        static readonly string Exe = Run.Exe("003_GetFileHash", "GetFileHash.exe");

        /// <summary>
        /// Produces uppercase hex with no dashes; for example, the bytes 0A FF give "0AFF". The
        /// program's output is expected in that form, followed by ":NAME".
        /// </summary>
        static string Hex(HashAlgorithm h, byte[] data) => BitConverter.ToString(h.ComputeHash(data)).Replace("-", "");

        [Fact]
        public void PrintsTheHashOfTheChosenAlgorithm()
        {
            string file = Path.Combine(Run.TempDir(), "data.bin");
            byte[] data = Encoding.UTF8.GetBytes("hash me, please");
            File.WriteAllBytes(file, data);

            // With no algorithm argument the result is MD5. The lowercase sha384 still prints
            // SHA384, so the name is matched regardless of case.
            Assert.Equal(Hex(MD5.Create(), data) + ":MD5", Run.Mono(Exe, "\"" + file + "\"", utf16: true).Output.Trim());
            Assert.Equal(Hex(SHA256.Create(), data) + ":SHA256", Run.Mono(Exe, "\"" + file + "\" SHA256", utf16: true).Output.Trim());
            Assert.Equal(Hex(SHA384.Create(), data) + ":SHA384", Run.Mono(Exe, "\"" + file + "\" sha384", utf16: true).Output.Trim());
        }

        [Fact]
        public void MissingFileOrUnknownAlgorithmPrintsNothing()
        {
            string dir = Run.TempDir();
            var missing = Run.Mono(Exe, "\"" + Path.Combine(dir, "none.bin") + "\"");
            // A missing file still exits with code 0 and writes nothing, not even a newline.
            Assert.Equal(0, missing.Code);
            Assert.Equal("", missing.Output);

            string file = Path.Combine(dir, "data.bin");
            File.WriteAllText(file, "x");
            Assert.Equal("", Run.Mono(Exe, "\"" + file + "\" CRC32").Output);
        }
    }
}
