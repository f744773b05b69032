using System.IO;
using System.Linq;
using System.Reflection;
using Newtonsoft.Json.Linq;
using Xunit;
using ZalriTix_Library.Errors;
using ZalriTix_Library.Properties;
using ZalriTix_Queue_Service.Models;
using ZalriTix_Library.Services.v1;
using static AGNexus.Tests.Lib;
using static AGNexus.Tests.StandIn;

namespace AGNexus.Tests
{
    // The v1 calls that no program of the repository makes, against the stand-in server.
    [Collection("WorkingFolder")]
    public class HttpsServiceV1Tests
    {
        /// <summary>
        /// Settings.Default is shared static state: the service writes the token, workspace id,
        /// node and listings here, and the tests read their results from it.
        /// </summary>
        static readonly Settings S = Settings.Default;

        static httpsService SignIn()
        {
            var api = new httpsService();
            // Login fills S with the token and the account fields checked in the first test.
            api.login(Body("email", "dr@clinic.example", "password", "pw", "device_name", "PC-1"));
            return api;
        }

        // The sync workspace made through the IPC object "workspace"; gives its entry node.
        static string Workspace(string identifier = "")
        {
            string key = new IpcRemoteWorkspaceObject().crtWorkspace(Body("name", "sync", "identifier", identifier));
            // crtWorkspace gives only the workspace key, so the entry node is read from the
            // server's state.
            return (string)State()["workspaces"][key]["entry_node_key"];
        }

        static string Key(object answer) => (string)((JObject)answer)["data"]["key"];

        // Puts a file into S3 with the library's own upload helper and the keys the server gave.
        static void Upload(JToken s3, string key, string text)
        {
            File.WriteAllText("upload.bin", text);
            // uploadS3 is private and static on the v2 service, so it is found by reflection and
            // invoked with a null target; the text is written to upload.bin in the current folder
            // first.
            typeof(ZalriTix_Library.Services.v2.httpsService).GetMethod("uploadS3", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, new object[]
                { (string)s3["access_key_id"], (string)s3["secret_access_key"], (string)s3["session_token"], (string)s3["bucket"], Path.GetFullPath("upload.bin"), key });
        }

        // The upload that a store or update answer asks for.
        static void Upload(object answer, string text) =>
            Upload(((JObject)answer)["data"]["s3_config"], (string)((JObject)answer)["data"]["s3_object_key"], text);

        static string Stored(string s3Key) => File.ReadAllText(S3(s3Key));

        [Fact]
        public void LoginRenewAndLogoutKeepTheSession()
        {
            using (new Lib())
            {
                var api = SignIn();
                var account = State()["accounts"][S.organizationKey];
                Assert.Equal(((string)account["name"], (string)account["user"]["key"], "dr@clinic.example", "PC-1"), (S.organizationName, S.userKey, S.userEmail, S.terminalName));
                Assert.Contains(S.token, File.ReadAllText("ag.settings"));
                string first = S.token;
                Assert.True(api.tokenRenew(Body("device_name", "PC-1")));
                Assert.NotEqual(first, S.token);
                // After renewal, the old token must no longer exist on the server and the new one
                // must.
                Assert.Equal((false, true), (State()["tokens"][first] != null, State()["tokens"][S.token] != null));
                string renewed = S.token;
                Assert.True(api.logout());
                Assert.Equal("", S.token);
                // Putting back a token the server has dropped makes the next call fail; that
                // failure must map to ErrorAction "Logout" and set the permanent-failure flag.
                S.token = renewed;
                var e = Assert.Throws<HttpException>(() => api.workspace("ws-1")); // the expired token
                Assert.Equal(("Logout", true), (e.ErrorAction, httpsService.permanentFailureOccurred));
            }
        }

        [Fact]
        public void WorkspaceIsCreatedListedAttachedAndRead()
        {
            using (new Lib())
            {
                var api = SignIn();
                string id = System.Guid.NewGuid().ToString(), entry = Workspace(id);
                Assert.Equal((entry, "sync", S.organizationKey), (S.workspaceNode, S.workspaceName, (string)State()["workspaces"][S.workspaceId]["organization_key"]));
                api.workspaces(ZalriTix_Library.Enums.structures.httpMethod.get, Body("identifier", id));
                Assert.Equal(S.workspaceId, (string)JObject.Parse(S.workspaces)["data"].Single()["key"]);
                // Clearing the node shows that the put (attach) call sets S.workspaceNode again to
                // the entry node.
                S.workspaceNode = "";
                api.workspaces(ZalriTix_Library.Enums.structures.httpMethod.put, Body("device_name", "PC-1"));
                Assert.Equal(("PC-1", entry), ((string)State()["workspaces"][S.workspaceId]["devices"].Single()["device_name"], S.workspaceNode));
                api.workspace(S.workspaceId);
                Assert.Equal(entry, (string)JObject.Parse(S.gsharefs)["data"].Single()["key"]);
            }
        }

        [Fact]
        public void FilesAreStoredFailedAndUpdated()
        {
            using (new Lib())
            {
                var api = SignIn();
                string dir = Key(api.storeAsDirectory(Workspace(), Body("name", "123")));
                Assert.Equal(("123", "directory"), ((string)Node(dir)["name"], (string)Node(dir)["type"]));

                var a = api.storeAsFile(dir, Body("name", "a.jpg", "size", "3"));
                Upload(a, "aaa");
                api.storeAsFileComplete(Key(a), Body("file_size", "3"));
                // stored_with.file_size comes from the complete call's body, and the S3 object
                // must hold the uploaded bytes.
                Assert.Equal(("stored", 3, "aaa"), ((string)Node(Key(a))["status"], (int)Node(Key(a))["stored_with"]["file_size"], Stored((string)Node(Key(a))["s3_object_key"])));

                string b = Key(api.storeAsFile(dir, Body("name", "b.jpg")));
                api.storeAsFileFailed(b);
                Assert.Equal("failed", (string)Node(b)["status"]);

                var c = api.storeAsFile(dir, Body("name", "c.jpg"));
                Upload(c, "ccc");
                // File c is finished through its end_process_url instead of storeAsFileComplete,
                // and must reach "stored" all the same.
                api.storeAsFileEndProcess((string)((JObject)c)["data"]["end_process_url"]);
                Assert.Equal("stored", (string)Node(Key(c))["status"]);

                var update = api.updateFile(Key(a), Body("name", "a.jpg", "size", "4"));
                Upload(update, "aaaa");
                api.updateFileComplete(Key(a), Body("size", "4"));
                // The update keeps node key a, and its s3_object_key is read again, so it must
                // point at the new content.
                Assert.Equal("aaaa", Stored((string)Node(Key(a))["s3_object_key"]));
            }
        }

        [Fact]
        public void NodeIsRenamedMovedAndDeleted()
        {
            using (new Lib())
            {
                var api = SignIn();
                string root = Workspace(), to = Key(api.storeAsDirectory(root, Body("name", "to")));
                string file = Key(api.storeAsFile(root, Body("name", "a.jpg")));
                Assert.True(api.rename(file, Body("name", "b.jpg")));
                Assert.True(api.move(file, Body("parent_node_key", to)));
                Assert.True(api.delete(file));
                // The node stays readable after delete: it is only marked trashed, and it keeps
                // its new name and parent.
                Assert.Equal(("b.jpg", to, true), ((string)Node(file)["name"], (string)Node(file)["parent_key"], (bool)Node(file)["trashed"]));
            }
        }

        [Fact]
        public void StorageConfigErrorLogAndHealthCheck()
        {
            using (new Lib())
            {
                var api = SignIn();
                // Both the plain and the "node" storage config must give working upload keys;
                // putting the access key id in the object key keeps the two uploads from
                // overwriting each other.
                foreach (var config in new[] { api.s3config(), api.s3config("node") })
                {
                    var keys = ((JObject)config)["data"];
                    Upload(keys, "config/" + keys["access_key_id"], "sent with " + keys["access_key_id"]);
                    Assert.Equal("sent with " + keys["access_key_id"], Stored("config/" + keys["access_key_id"]));
                }
                Assert.True((bool)api.errorLog(Body("message", "upload failed", "file", "a.jpg")));
                Assert.Equal("upload failed", (string)State()["error_logs"].Last()["message"]);
                Assert.True((bool)api.healthCheck());
                // Inside this scope the server answers 503: errorLog then gives false instead of
                // throwing, while healthCheck throws with ErrorAction "Pause" and sets the
                // temporary-failure flag.
                using (Fail503())
                {
                    Assert.False((bool)api.errorLog(Body("message", "lost")));
                    Assert.Equal("Pause", Assert.Throws<HttpException>(() => api.healthCheck()).ErrorAction);
                    Assert.True(httpsService.temporaryFailureOccurred);
                }
            }
        }
    }
}
