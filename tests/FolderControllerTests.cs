/*
 * Exercises the folder endpoints over real HTTP. The Server fixture finds the project root, runs
 * its start script and waits until List answers; it kills the script's process tree when the test
 * class finishes. Each test gets its own random folder under src/upload, builds folders directly
 * on disk, then calls List, Add or Delete.
 */
namespace ExtMVCOne.Tests {
    using System;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.IO;
    using System.Linq;
    using System.Net.Http;
    using System.Threading;

    using Newtonsoft.Json.Linq;

    using Xunit;

    /// <summary>
    /// Runs the project's own ./start for the tests and ends it with its whole process tree.
    /// </summary>
    public class Server : IDisposable {
        public readonly String Root;
        /// <summary>
        /// The base address ends in a slash, so relative requests such as List resolve to
        /// /Folder/List.
        /// </summary>
        public readonly HttpClient Client = new HttpClient { BaseAddress = new Uri("http://127.0.0.1:8080/Folder/") };
        private readonly Process process;

        public Server() {
            this.Root = AppContext.BaseDirectory;
            // Walks up one directory per pass until a start file is found.
            while (!File.Exists(Path.Combine(this.Root, "start"))) {
                // BaseDirectory ends with a separator; without the trim, the first pass would stay
                // in the same folder.
                this.Root = Path.GetDirectoryName(this.Root.TrimEnd('/'));
            }
            this.process = Process.Start(new ProcessStartInfo(Path.Combine(this.Root, "start")));
            // Polls List every 500 ms; the filter swallows failures for i from 0 to 119, so the
            // failure at i = 120 is thrown after about a minute.
            for (Int32 i = 0; ; i++) {
                try {
                    this.Client.GetStringAsync("List").Wait();
                    return;
                } catch (Exception) when (i < 120) {
                    Thread.Sleep(500);
                }
            }
        }

        public String Upload(String path) {
            // Appends the path as given, so callers start it with a slash: /tX/x gives
            // Root/src/upload/tX/x.
            return Path.Combine(this.Root, "src/upload" + path);
        }

        public JObject Post(String action, String parentId, String text) {
            // A null parentId posts an empty data field; otherwise data is a one-element array
            // such as [{"parentId":"/","text":"b"}].
            String data = parentId == null ? "" : new JArray(new JObject { ["parentId"] = parentId, ["text"] = text }).ToString();
            FormUrlEncodedContent form = new FormUrlEncodedContent(new Dictionary<String, String> { ["data"] = data });
            // Blocks on the response and parses its body whatever the status code.
            return JObject.Parse(this.Client.PostAsync(action, form).Result.Content.ReadAsStringAsync().Result);
        }

        public JObject List(String node) {
            return JObject.Parse(this.Client.GetStringAsync("List?node=" + Uri.EscapeDataString(node)).Result);
        }

        public void Dispose() {
            // Kills the whole tree, since the start script may launch the server as a child.
            this.process.Kill(true);
            this.process.WaitForExit();
        }
    }

    /// <summary>
    /// The three jobs and their error paths, over HTTP as the front end calls them.
    /// </summary>
    public class FolderControllerTests : IClassFixture<Server>, IDisposable {
        private readonly Server server;
        /// <summary>
        /// xUnit builds a new instance per test, so each test works under its own fresh folder
        /// name.
        /// </summary>
        private readonly String name = "t" + Guid.NewGuid().ToString("N");

        public FolderControllerTests(Server server) {
            this.server = server;
        }

        public void Dispose() {
            if (Directory.Exists(this.server.Upload("/" + this.name))) {
                Directory.Delete(this.server.Upload("/" + this.name), true);
            }
        }

        [Fact]
        public void ListGivesTheSubfoldersOfANode() {
            Directory.CreateDirectory(this.server.Upload($"/{this.name}/x"));
            Directory.CreateDirectory(this.server.Upload($"/{this.name}/y"));

            JObject top = this.server.List("/");
            Assert.True((Boolean)top["success"]);
            Assert.Equal(((JArray)top["data"]).Count, (Int32)top["totalProperty"]);
            Assert.Contains(top["data"], f => (String)f["id"] == $"/{this.name}/" && (String)f["text"] == this.name && (String)f["parentId"] == "/");

            JObject nested = this.server.List($"/{this.name}/");
            Assert.Equal(2, (Int32)nested["totalProperty"]);
            Assert.Equal(new[] { $"/{this.name}/x/", $"/{this.name}/y/" }, nested["data"].Select(f => (String)f["id"]).OrderBy(id => id));
            Assert.All(nested["data"], f => Assert.Equal($"/{this.name}/", (String)f["parentId"]));
        }

        [Fact]
        public void AddCreatesTheFolderAndEchoesItsId() {
            Directory.CreateDirectory(this.server.Upload($"/{this.name}"));

            JObject result = this.server.Post("Add", $"/{this.name}/", "b");
            Assert.True((Boolean)result["success"]);
            Assert.Equal($"/{this.name}/b/", (String)result["data"][0]["id"]);
            Assert.True(Directory.Exists(this.server.Upload($"/{this.name}/b")));
        }

        [Fact]
        public void DeleteRemovesTheFolderWithAllItHolds() {
            Directory.CreateDirectory(this.server.Upload($"/{this.name}/c"));
            File.WriteAllText(this.server.Upload($"/{this.name}/c/f.txt"), "f");

            // Deleting with an empty text at the root must fail and leave the nested file in
            // place.
            Assert.False((Boolean)this.server.Post("Delete", "/", "")["success"]);
            Assert.True(File.Exists(this.server.Upload($"/{this.name}/c/f.txt")));
            // parentId plus text names the folder, and Delete must remove it with its subfolder
            // and file.
            Assert.True((Boolean)this.server.Post("Delete", "/", this.name)["success"]);
            Assert.False(Directory.Exists(this.server.Upload($"/{this.name}")));
        }

        [Fact]
        public void AddRefusesAnExistingFolderAnEmptyPostAndAnEscape() {
            Directory.CreateDirectory(this.server.Upload($"/{this.name}"));

            Assert.Equal("目录已经存在", (String)this.server.Post("Add", "/", this.name)["msg"]);
            Assert.Equal("错误的提交数据。", (String)this.server.Post("Add", null, null)["msg"]);
            // Relative to src/upload, ../../name points at Root/name, so the last assertion checks
            // that no folder was made there.
            JObject escape = this.server.Post("Add", "/", $"../../{this.name}");
            Assert.False((Boolean)escape["success"]);
            Assert.Equal("错误的提交数据。", (String)escape["msg"]);
            Assert.False(Directory.Exists(Path.Combine(this.server.Root, this.name)));
        }

        [Fact]
        public void DeleteOfAMissingFolderAndListOutsideTheRootFail() {
            JObject missing = this.server.Post("Delete", "/", this.name);
            Assert.False((Boolean)missing["success"]);
            Assert.Equal("目录已被删除", (String)missing["msg"]);
            // /../../ leaves the upload root, so List must report failure.
            Assert.False((Boolean)this.server.List("/../../")["success"]);
        }
    }
}
