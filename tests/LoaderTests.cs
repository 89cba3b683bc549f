/*
 * Runs the built loader binary as a child process through a Python cartridge script, then checks
 * what it printed and the bytes left in a flash file inside a temporary directory. xUnit creates a
 * new instance for each test, so every test gets its own directory, which Dispose deletes
 * recursively.
 */
using System;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace sms_loader.Tests
{
    // Runs the built loader as a user does, behind stubs/cartridge.py, and reads what it printed and
    // what the stand-in kept in FLASH.
    public class LoaderTests : IDisposable
    {
        private static readonly string loader = Path.Combine(AppContext.BaseDirectory, "sms_loader");
        private static readonly string cartridge = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../../stubs/cartridge.py"));
        private static readonly string hungUpPort = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../hung_up_port.py"));
        private readonly string dir = Directory.CreateTempSubdirectory().FullName;

        private string flash => Path.Combine(dir, "flash.bin");

        public void Dispose() => Directory.Delete(dir, true);

        private static string run(string fileName, params string[] args)
        {
            ProcessStartInfo info = new ProcessStartInfo(fileName, args) { RedirectStandardOutput = true };
            using Process process = Process.Start(info);
            // Reading all output before WaitForExit keeps the child from blocking on a full pipe.
            string output = process.StandardOutput.ReadToEnd();
            process.WaitForExit();
            return output;
        }

        private string load(byte[] image, params string[] before)
        {
            string file = Path.Combine(dir, "image.bin");
            File.WriteAllBytes(file, image);
            // The argument order is the script, the flash path, any extra arguments, then the
            // loader and the image file.
            return run("python3", [cartridge, flash, .. before, loader, file]);
        }

        [Fact]
        public void GameIsLoadedWithoutHeaderAndPadded()
        {
            // The pattern i*7 + i/256 shifts every 256 bytes, so misplaced blocks differ; for
            // example, i=256 gives (1792+1) mod 256 = 1, where i=0 gave 0.
            byte[] rom = new byte[100 * 1024];
            for (int i = 0; i < rom.Length; i++)
                rom[i] = (byte)(i * 7 + i / 256);
            // A 512-byte header of 0xff precedes the data and must not appear in flash.
            byte[] file = new byte[512 + rom.Length];
            Array.Fill(file, (byte)0xff, 0, 512);
            rom.CopyTo(file, 512);

            string output = load(file);

            Assert.Contains("upload game", output);
            Assert.Contains("success!!!", output);
            // The expected result is 131072 bytes: the 102400 ROM bytes followed by zeros.
            byte[] expected = new byte[128 * 1024];
            rom.CopyTo(expected, 0);
            Assert.Equal(expected, File.ReadAllBytes(flash));
        }

        [Fact]
        public void OsImageIsLoaded()
        {
            byte[] image = new byte[32 * 1024];
            for (int i = 0; i < image.Length; i++)
                image[i] = (byte)(i * 13 + 5);
            "EDOS"u8.CopyTo(image.AsSpan(128));

            string output = load(image);

            Assert.Contains("upload os", output);
            Assert.Contains("success!!!", output);
            // The OS image must match byte for byte, with no header stripped and no padding added.
            Assert.Equal(image, File.ReadAllBytes(flash));

            // A port that opens but fails the probe is closed again, so the cartridge is still found.
            Assert.Contains("success!!!", load(image, "python3", hungUpPort));
        }

        [Fact]
        public void FailuresAreReported()
        {
            // 1 MiB plus one byte must be refused before any flash file is written.
            Assert.Contains("file too big", load(new byte[1024 * 1024 + 1]));
            Assert.False(File.Exists(flash));

            // A new mount namespace with tmpfs mounted over /sys/class/tty hides every tty device,
            // and "sh" fills $0 so "$@" holds the loader and the image path.
            string noCartridge = run("unshare", "-m", "sh", "-c", "mount -t tmpfs tty /sys/class/tty && exec \"$@\"", "sh", loader, Path.Combine(dir, "image.bin"));
            Assert.Contains("sms usb port not detected", noCartridge);
        }
    }
}
