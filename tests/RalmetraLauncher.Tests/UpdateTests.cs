/*
 * Exercises the publish-then-update round trip: each test publishes the temporary client folder
 * into the output folder as a signed manifest plus content blobs. An UpdateEngine built over that
 * output then plans and applies changes into the game folder. The helpers fix the order every
 * update needs: fetch and verify the manifest, plan against the game folder (optionally as a
 * repair), then apply. Other tests cover refusing bad signatures and paths, failing on a bad blob
 * without touching installed files, the write-time cache, glob matching, the client options file
 * and settings normalization.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Ralmetra.Launcher.Core;
using Xunit;

namespace Ralmetra.Launcher.Tests
{
    public class UpdateTests : IDisposable
    {
        /// <summary>
        /// Fresh folders per test: client is the publish source, output receives manifest and
        /// blobs, game is the install target, keys holds the key files; all are removed in Dispose.
        /// </summary>
        private readonly Folder client = new Folder(), output = new Folder(), game = new Folder(), keys = new Folder();
        private readonly SigningKey key;

        public UpdateTests()
        {
            // The same key signs in Publish and verifies in Engine, so manifests published here
            // pass the signature check unless they are altered afterwards.
            key = SigningKey.LoadOrCreate(Path.Combine(keys.Path, "key.xml"));
            client.Write("Client.exe", "client v1");
            // A 200000-character file puts one large blob beside the small ones.
            client.Write("data/big.pak", new string('x', 200000));
            client.Write("user/SystemEnv.txt", "[GRAPHIC]\nFPS = 60;\n");
            // Matches the *.tmp exclude rule, so it must never reach the game folder.
            client.Write("notes.tmp", "left out");
        }

        public void Dispose()
        {
            foreach (var folder in new[] { client, output, game, keys }) folder.Dispose();
        }

        private PublishResult Publish(string version) =>
            Publisher.Publish(client.Path, new PublishRules { Include = { "**" }, IfMissing = { "user/**" }, Exclude = { "*.tmp" } },
                null, output.Path, key, version, null);

        private UpdateEngine Engine() => new UpdateEngine(game.Path, UpdateSource.Create(output.Path), key.PublicKey);

        private async Task<UpdatePlan> UpdateAsync(bool repair = false)
        {
            var engine = Engine();
            // Plan compares the verified manifest with the game folder; with repair true it
            // rereads files instead of trusting earlier results.
            var plan = engine.Plan(await engine.FetchManifestAsync(), repair, null);
            await engine.ApplyAsync(plan, null);
            return plan;
        }

        [Fact]
        public async Task PublishedFolderInstallsByteForByte_AndRepublishingWritesOnlyNewBlobs()
        {
            // Three new blobs because notes.tmp is excluded, leaving Client.exe, big.pak and
            // SystemEnv.txt.
            Assert.Equal(3, Publish("1").NewBlobs);
            var plan = await UpdateAsync();
            Assert.Equal(3, plan.Files.Count);
            foreach (var file in new[] { "Client.exe", "data/big.pak", "user/SystemEnv.txt" })
                Assert.Equal(client.Read(file), game.Read(file));
            Assert.False(game.Has("notes.tmp"));

            client.Write("Client.exe", "client v2");
            var second = Publish("2");
            // Only Client.exe changed, so only its blob is new, and 9 bytes is the length of
            // "client v2".
            Assert.Equal(1, second.NewBlobs);
            Assert.Equal(9, second.NewBytes);
            Assert.Equal(new[] { "Client.exe" }, (await UpdateAsync()).Files.Select(file => file.Path));
            Assert.Equal("client v2", game.Read("Client.exe"));
        }

        [Fact]
        public async Task ChangedManifestWrongKeyAndEscapingPathAreRefused()
        {
            Publish("1");
            var manifest = File.ReadAllBytes(Path.Combine(output.Path, "manifest.json"));
            var other = SigningKey.LoadOrCreate(Path.Combine(keys.Path, "other.xml"));
            await Assert.ThrowsAsync<UpdateException>(() => new UpdateEngine(game.Path, UpdateSource.Create(output.Path), other.PublicKey).FetchManifestAsync());
            Assert.False(ManifestSignature.Verify(manifest, new byte[] { 1, 2, 3 }, key.PublicKey));
            Assert.False(ManifestSignature.Verify(manifest, ManifestSignature.Sign(manifest, key), "not a key"));

            // Flipping one bit in the middle keeps the length but no longer matches the signature
            // file.
            manifest[manifest.Length / 2] ^= 1;
            File.WriteAllBytes(Path.Combine(output.Path, "manifest.json"), manifest);
            await Assert.ThrowsAsync<UpdateException>(() => Engine().FetchManifestAsync());

            // A correctly signed manifest whose path leaves the game folder.
            var evil = new Manifest { Version = "1" };
            evil.Files.Add(new ManifestFile { Path = "../evil.txt", Size = 1, Sha256 = new string('a', 64) });
            var bytes = Json.ToBytes(evil, true);
            File.WriteAllBytes(Path.Combine(output.Path, "manifest.json"), bytes);
            File.WriteAllText(Path.Combine(output.Path, "manifest.json.sig"), Convert.ToBase64String(ManifestSignature.Sign(bytes, key)));
            await Assert.ThrowsAsync<UpdateException>(() => Engine().FetchManifestAsync());
            // Empty, rooted, climbing out with .. and the folder itself are all refused; a plain
            // relative path with / separators resolves under the game folder.
            foreach (var path in new[] { "", "/etc/passwd", "a/../../b", "." })
                Assert.Throws<UpdateException>(() => GamePaths.Resolve(game.Path, path));
            Assert.Equal(Path.Combine(game.Path, "x32", "Client.exe"), GamePaths.Resolve(game.Path, "x32/Client.exe"));
        }

        [Fact]
        public async Task BlobWithOtherContentFailsAndLeavesTheOldFiles()
        {
            Publish("1");
            await UpdateAsync();
            client.Write("Client.exe", "client v2");
            client.Write("data/big.pak", new string('y', 200000));
            Publish("2");
            // Finds the blob for the new Client.exe by its SHA-256 and overwrites it with other
            // content, so that blob no longer matches its hash.
            var blob = Path.Combine(output.Path, Manifest.BlobPath(FileHashCache.Sha256File(Path.Combine(client.Path, "Client.exe"), null, default)));
            File.WriteAllText(blob, "client v3");

            // The asserts below require that neither file changed, even big.pak whose new blob was
            // valid.
            await Assert.ThrowsAsync<UpdateException>(() => UpdateAsync());
            Assert.Equal("client v1", game.Read("Client.exe"));
            Assert.Equal(new string('x', 200000), game.Read("data/big.pak"));
        }

        [Fact]
        public async Task IfMissingFileIsKeptWhenPresent()
        {
            Publish("1");
            // The player's copy differs from the published one, yet because of IfMissing it stays
            // out of the plan and is not overwritten.
            game.Write("user/SystemEnv.txt", "[GRAPHIC]\nFPS = 144;\n");
            var plan = await UpdateAsync();
            Assert.DoesNotContain(plan.Files, file => file.Path == "user/SystemEnv.txt");
            Assert.Equal("[GRAPHIC]\nFPS = 144;\n", game.Read("user/SystemEnv.txt"));
        }

        [Fact]
        public async Task SecondPlanTrustsTheCacheUntilRepair()
        {
            Publish("1");
            await UpdateAsync();
            var engine = Engine();
            var manifest = await engine.FetchManifestAsync();
            var path = Path.Combine(game.Path, "data", "big.pak");
            var written = new DateTime(2026, 1, 1, 0, 0, 0, DateTimeKind.Utc);
            // Pinning the write time lets the rewrite below match both size and time exactly.
            File.SetLastWriteTimeUtc(path, written);
            Assert.True(engine.Plan(manifest, false, null).UpToDate);
            // Same size and write time, other bytes: only a repair reads the file again.
            File.WriteAllText(path, new string('z', 200000));
            File.SetLastWriteTimeUtc(path, written);
            // Without repair the plan still reports up to date, since size and write time are
            // unchanged; only the repair plan notices the new bytes.
            Assert.True(engine.Plan(manifest, false, null).UpToDate);
            Assert.Equal(new[] { "data/big.pak" }, engine.Plan(manifest, true, null).Files.Select(file => file.Path));
        }

        [Fact]
        public void GlobKeepsStarInsideASegment()
        {
            Assert.Matches(PublishRules.Glob("data/*.pak"), "DATA/a.PAK");
            Assert.DoesNotMatch(PublishRules.Glob("data/*.pak"), "data/x/a.pak");
            Assert.Matches(PublishRules.Glob("**/*.dll"), "a.dll");
            Assert.Matches(PublishRules.Glob("**/*.dll"), "x/y/a.dll");
            Assert.DoesNotMatch(PublishRules.Glob("*.dll"), "x/a.dll");
        }

        [Fact]
        public void ClientOptionsFileRewritesKnownKeysAndKeepsTheRest()
        {
            using (var folder = new Folder())
            {
                // Input mixes a comment line, an unknown key, text after the ; of a value, and
                // CRLF line ends, all of which must survive the rewrite.
                folder.Write("user/SystemEnv.txt", "; comentário\r\n[GRAPHIC]\r\nFPS = 60; limite\r\nUNKNOWN = 7;\r\n[SOUND]\r\nMAIN_VOLUME = 1;\r\n");
                var options = ClientOptionsFile.Read(folder.Path);
                Assert.Equal(60, options.Fps);
                options.Fps = 144;
                options.MainVolume = 50;
                Assert.True(ClientOptionsFile.Write(folder.Path, options));
                var text = folder.Read("user/SystemEnv.txt");
                Assert.StartsWith("; comentário\r\n[GRAPHIC]\r\nFPS = 144; limite\r\nUNKNOWN = 7;\r\n", text);
                // MainVolume 50 is written as 0.5.
                Assert.Contains("MAIN_VOLUME = 0.5;\r\n", text);
                // Keys missing from the file are added, here VIDEO_WIDTH with 1280.
                Assert.Contains("VIDEO_WIDTH = 1280;", text);
                // Writing the same options again returns false because the text would not change.
                Assert.False(ClientOptionsFile.Write(folder.Path, options));
            }
        }

        [Fact]
        public void GameSettingsNormalizedKeepsOnlyKnownValues()
        {
            // An unknown graphics value falls back to auto, a known architecture is kept, and the
            // language is trimmed; a blank language becomes auto.
            var settings = new GameSettings { Graphics = "Vulkan", Architecture = "x32", Language = "  pt-BR " }.Normalized();
            Assert.Equal(("auto", "x32", "pt-BR"), (settings.Graphics, settings.Architecture, settings.Language));
            Assert.Equal("auto", new GameSettings { Language = " " }.Normalized().Language);
        }
    }
}
