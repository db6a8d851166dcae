/*
 * Tests each public Class_AMAZON_S3 operation against one shared bucket. xUnit builds a new
 * instance for every test, giving it a fresh class client, a raw SDK client on the same endpoint,
 * and a unique temp folder, and it calls Dispose afterwards. Each test seeds objects through the
 * raw client, calls the class, then checks the bucket through the raw client again. The bucket is
 * never emptied, so each test uses its own key prefix.
 */
using Amazon.Runtime;
using Amazon.S3;
using Amazon.S3.Model;
using System;
using System.Data;
using System.IO;
using System.Linq;
using Xunit;

namespace AMAZON_S3.Tests
{
    // Runs against the S3 stand-in that stubs/s3.sh starts; it sets S3_SERVICE_URL and S3_BUCKET.
    public class Class_AMAZON_S3Tests : IDisposable
    {
        private static readonly string ServiceURL = Environment.GetEnvironmentVariable("S3_SERVICE_URL");
        private static readonly string Bucket = Environment.GetEnvironmentVariable("S3_BUCKET");
        private readonly Class_AMAZON_S3 client = new Class_AMAZON_S3("test", "test", ServiceURL, Bucket, "us-east-1");
        // A plain SDK client that puts and reads objects behind the class's back.
        private readonly IAmazonS3 s3 = new AmazonS3Client(new BasicAWSCredentials("test", "test"),
            new AmazonS3Config { ServiceURL = ServiceURL, ForcePathStyle = true, AuthenticationRegion = "us-east-1" });
        /// <summary>
        /// A GUID-named folder keeps one test's local files apart from another's.
        /// </summary>
        private readonly string dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString())).FullName;

        public void Dispose()
        {
            // Some tests have already disposed this client, so Dispose must tolerate a second
            // call.
            client.Dispose();
            s3.Dispose();
            // A recursive delete also removes any files the download tests wrote.
            Directory.Delete(dir, true);
        }

        private void Put(string key, string text = "")
        {
            // Empty text by default gives a zero-byte object. Keys ending in "/" are the folder
            // markers the class's folder methods look for.
            s3.PutObject(new PutObjectRequest { BucketName = Bucket, Key = key, ContentBody = text });
        }

        private string Read(string key)
        {
            using (var response = s3.GetObject(Bucket, key))
            using (var reader = new StreamReader(response.ResponseStream))
            {
                return reader.ReadToEnd();
            }
        }

        private string[] KeysUnder(string prefix)
        {
            // A prefix listing returns nested keys too, so "a/" also matches "a/b/c.txt".
            return s3.ListObjectsV2(new ListObjectsV2Request { BucketName = Bucket, Prefix = prefix }).S3Objects.Select(o => o.Key).ToArray();
        }

        private bool Exists(string key)
        {
            // The key itself is the prefix, and then an exact match is required. Only that one
            // object counts, not keys below it.
            return KeysUnder(key).Contains(key);
        }

        private static string[] Keys(Class_AMAZON_S3.InvokeResult result)
        {
            // On error, Value holds the message, which becomes the assertion text.
            Assert.False(result.IsError, result.Value as string);
            // Sorting makes the comparisons independent of listing order.
            return ((DataTable)result.Value).AsEnumerable().Select(r => r.Field<string>("Key")).OrderBy(k => k).ToArray();
        }

        [Fact]
        public void UploadFile_PutsTheFileUnderTheKeyOrAtTheRoot()
        {
            var path = Path.Combine(dir, "upload-root.txt");
            File.WriteAllText(path, "uploaded");

            var result = client.UploadFile(path, "upload");
            Assert.False(result.IsError, result.Value as string);
            // The key is the folder, a slash and the file name. With an empty folder it is the
            // bare name, as the next call shows.
            Assert.Equal("upload/upload-root.txt", result.Value);
            Assert.Equal("uploaded", Read("upload/upload-root.txt"));

            Assert.Equal("upload-root.txt", client.UploadFile(path, "").Value);
            Assert.Equal("uploaded", Read("upload-root.txt"));
        }

        [Fact]
        public void DownloadFile_IntoAFolderAddsTheFileNameElseUsesThePath()
        {
            Put("download/f.txt", "content");

            var result = client.DownloadFile("download/f.txt", dir);
            Assert.False(result.IsError, result.Value as string);
            // A directory target gets the key's file name appended. Any other path is used as the
            // file path itself.
            Assert.Equal(Path.Combine(dir, "f.txt"), result.Value);
            Assert.Equal("content", File.ReadAllText(Path.Combine(dir, "f.txt")));

            var target = Path.Combine(dir, "other.bin");
            Assert.Equal(target, client.DownloadFile("download/f.txt", target).Value);
            Assert.Equal("content", File.ReadAllText(target));
        }

        [Fact]
        public void GetFilesAndFolders_ListsSubfoldersAndFilesButNotTheMarker()
        {
            Put("list/");
            Put("list/sub/x.txt", "x");
            Put("list/f.txt", "abc");

            var result = client.GetFilesAndFolders("list");
            // Only direct children are expected. Nested x.txt and the "list/" marker are absent,
            // and "sub/" appears although no marker object exists for it.
            Assert.Equal(new[] { "list/f.txt", "list/sub/" }, Keys(result));
            var rows = ((DataTable)result.Value).AsEnumerable().ToDictionary(r => r.Field<string>("Key"));
            Assert.True(rows["list/sub/"].Field<bool>("IsFolder"));
            // A folder row reports size 0. A file reports its byte count: "abc" gives 3.
            Assert.Equal(0, rows["list/sub/"].Field<long>("Size"));
            Assert.False(rows["list/f.txt"].Field<bool>("IsFolder"));
            Assert.Equal(3, rows["list/f.txt"].Field<long>("Size"));

            // true keeps folders only and false keeps files only. "list" and "list/" name the same
            // folder, and "/" means the root.
            Assert.Equal(new[] { "list/sub/" }, Keys(client.GetFilesAndFolders("list/", true)));
            Assert.Equal(new[] { "list/f.txt" }, Keys(client.GetFilesAndFolders("list", false)));
            Assert.Contains("list/", Keys(client.GetFilesAndFolders("/", true)));
        }

        [Fact]
        public void CreateFolder_PutsAMarkerThatLists()
        {
            var result = client.CreateFolder("created");
            Assert.False(result.IsError, result.Value as string);
            Assert.Equal("created/", result.Value);
            Assert.Contains("created/", Keys(client.GetFilesAndFolders("/", true)));
            // A folder holding only its marker lists as empty.
            Assert.Empty(Keys(client.GetFilesAndFolders("created")));
        }

        [Fact]
        public void DeleteFile_RemovesTheObject()
        {
            Put("delfile/f.txt", "x");
            var result = client.DeleteFile("delfile/f.txt");
            Assert.False(result.IsError, result.Value as string);
            Assert.False(Exists("delfile/f.txt"));
        }

        [Fact]
        public void DeleteFolder_RemovesEveryObjectUnderIt()
        {
            Put("delfolder/");
            Put("delfolder/a.txt", "a");
            Put("delfolder/x/y.txt", "y");
            // "delfolder2" begins with the same text, which checks that deletion stops at the
            // slash boundary.
            Put("delfolder2/keep.txt", "k");

            var result = client.DeleteFolder("delfolder");
            Assert.False(result.IsError, result.Value as string);
            Assert.Empty(KeysUnder("delfolder/"));
            Assert.True(Exists("delfolder2/keep.txt"));
        }

        [Fact]
        public void RenameFile_MovesTheObjectToTheNewKey()
        {
            Put("renfile/old.txt", "data");
            var result = client.RenameFile("renfile/old.txt", "renfile/new.txt");
            Assert.False(result.IsError, result.Value as string);
            Assert.Equal("data", Read("renfile/new.txt"));
            Assert.False(Exists("renfile/old.txt"));
        }

        [Fact]
        public void RenameFolder_KeepsThePartAfterTheOldPrefix()
        {
            Put("renfolder-a/x/y.txt", "y");
            // The old name has no trailing slash and the new one has one. The rest of each key,
            // "x/y.txt", is carried over unchanged.
            var result = client.RenameFolder("renfolder-a", "renfolder-b/");
            Assert.False(result.IsError, result.Value as string);
            Assert.Equal("y", Read("renfolder-b/x/y.txt"));
            Assert.Empty(KeysUnder("renfolder-a/"));
        }

        [Fact]
        public void Dispose_LaterCallsComeBackAsErrors()
        {
            client.Dispose();
            // Once disposed, the class reports an error result instead of throwing, and it writes
            // nothing.
            Assert.True(client.CreateFolder("after-dispose").IsError);
            Assert.False(Exists("after-dispose/"));
        }

        [Fact]
        public void FolderErrors_AreReportedWithTheClassMessages()
        {
            Put("existing/");
            // A name made only of slashes counts as incorrect, and so does whitespace plus a slash
            // in the rename below.
            Assert.Equal("The folder name is incorrect", Error(client.CreateFolder("///")));
            Assert.Equal("The folder already exists", Error(client.CreateFolder("existing")));
            Assert.Equal("The folder does not exist", Error(client.GetFilesAndFolders("missing-folder")));
            Assert.Equal("The folder being deleted does not exist", Error(client.DeleteFolder("missing-folder")));
            Assert.Equal("The folder being renamed does not exist", Error(client.RenameFolder("missing-folder", "elsewhere")));
            Assert.Equal("The folder name is incorrect", Error(client.RenameFolder("existing", " /")));
        }

        [Fact]
        public void FileErrors_AreReportedWithTheClassMessages()
        {
            Assert.Equal("The file being deleted does not exist", Error(client.DeleteFile("missing-file.txt")));
            Assert.Equal("The file being renamed does not exist", Error(client.RenameFile("missing-file.txt", "new.txt")));
            Assert.Equal("The file name is incorrect", Error(client.DeleteFile("/")));
            Assert.Equal("The file name is incorrect", Error(client.RenameFile("a.txt", " ")));
            // The expected message includes the missing local file's name.
            Assert.Contains("missing-local.txt", Error(client.UploadFile(Path.Combine(dir, "missing-local.txt"), "upload")));
        }

        private static string Error(Class_AMAZON_S3.InvokeResult result)
        {
            // This asserts an error first, so the cast to string applies only to error results.
            Assert.True(result.IsError);
            return (string)result.Value;
        }
    }
}
