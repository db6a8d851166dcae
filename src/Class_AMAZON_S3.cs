/*
 * Wraps one bucket on an S3-compatible endpoint behind a small set of file and folder operations,
 * using a single client built in the constructor and reused by every call until Dispose releases
 * it. Folders exist only as key prefixes ending in "/", and CreateFolder can also write an empty
 * marker object under such a key. Listing, deleting and renaming a folder walk the prefix listing
 * page by page with continuation tokens. Failures raised inside an operation's try block come back
 * as an InvokeResult with IsError set and the message in Value, rather than as exceptions.
 */
using Amazon.Runtime;
using Amazon.S3;
using Amazon.S3.Model;
using System;
using System.Data;
using System.Linq;
using System.Net;

namespace AMAZON_S3
{
    public class Class_AMAZON_S3 : IDisposable
    {
        /// <summary>
        /// Created once in the constructor and shared by every operation; Dispose sets it to null.
        /// </summary>
        private IAmazonS3 s3Client;
        private string _accessKey = "";
        private string _secretKey = "";
        /// <summary>
        /// Every request in this class targets this single bucket.
        /// </summary>
        private string _bucketName = "";
        private string _serviceURL = "";
        private string _authenticationRegion = "";
        public Class_AMAZON_S3(string accessKey, string secretKey, string serviceURL, string bucketName, string authenticationRegion)
        {
            _accessKey = accessKey;
            _secretKey = secretKey;
            _bucketName = bucketName;
            _serviceURL = serviceURL;
            _authenticationRegion = authenticationRegion;

            // ForcePathStyle addresses the bucket as a path segment after ServiceURL
            // (endpoint/bucket/key) instead of as a subdomain, and AuthenticationRegion is the
            // region used when signing requests with SigV4.
            AmazonS3Config config = new AmazonS3Config()
            {
                ServiceURL = serviceURL,
                ForcePathStyle = true,
                SignatureVersion = "4",         //署名バージョンをSigv4に指定
                AuthenticationRegion = authenticationRegion,    //認証リージョンを指定
            };

            // A fixed access/secret key pair signs every request made by this client.
            var creds = new BasicAWSCredentials(accessKey, secretKey);

            s3Client = new AmazonS3Client(creds, config);
        }



        /// <summary>
        /// On success Value holds an object key, a local path, a DataTable or null, depending on
        /// the operation; on failure IsError is true and Value is a message string, so callers must
        /// check IsError before casting Value.
        /// </summary>
        public class InvokeResult
        {
            public object Value;
            public bool IsError { get; set; }
            public InvokeResult(object obj)
            {
                this.Value = obj;
            }
        }

        /// <summary>
        /// Only the file name of the local path is kept and key acts as a folder prefix. For
        /// example, "C:\data\a.txt" with key "docs" gives "docs\a.txt" on Windows, and the Replace
        /// turns it into "docs/a.txt"; with an empty key the result is just "a.txt".
        /// </summary>
        private string CalculateUpLoadPath(string filePath, string key)
        {
            var fileName = System.IO.Path.GetFileName(filePath);
            return System.IO.Path.Combine(key, fileName).Replace("\\", "/");
        }
        /// <summary>
        /// Prefers the outer message and falls back to the inner exception's message only when the
        /// outer one is blank; it returns "" when there is neither.
        /// </summary>
        private string GetErrorMessage(Exception ex)
        {
            if (!string.IsNullOrWhiteSpace(ex.Message))
            {
                return ex.Message;
            }
            else if (ex.InnerException != null)
            {
                return ex.InnerException.Message;
            }
            else
            {
                return "";
            }
        }


        /// <summary>
        /// On success Value is the object key the file was stored under, as built by
        /// CalculateUpLoadPath.
        /// </summary>
        public InvokeResult UploadFile(string filePath, string key)
        {
            try
            {
                var uploadPath = CalculateUpLoadPath(filePath, key);
                // The stream stays open until PutObject has read it, and the using block closes it
                // on both success and failure.
                using (var fileStream = new System.IO.FileStream(filePath, System.IO.FileMode.Open, System.IO.FileAccess.Read))
                {
                    var request = new PutObjectRequest
                    {
                        BucketName = _bucketName,
                        Key = uploadPath,
                        InputStream = fileStream,
                    };
                    s3Client.PutObject(request);
                    return new InvokeResult(uploadPath);
                }
            }
            catch (Exception ex)
            {
                return new InvokeResult(GetErrorMessage(ex)) { IsError = true };
            }
        }

        /// <summary>
        /// If downloadPath is an existing directory, the file goes inside it under the key's last
        /// segment; otherwise downloadPath is taken as the full file path. For example, key
        /// "docs/a.txt" with the existing directory "C:\tmp" gives "C:\tmp\a.txt", while
        /// "C:\tmp\b.txt" is used unchanged.
        /// </summary>
        private string CalculateDownLoadPath(string objectKey, string downloadPath)
        {
            string downloadFilePath = "";
            var objFileName = System.IO.Path.GetFileName(objectKey);
            if (System.IO.Directory.Exists(downloadPath))
            {
                downloadFilePath = System.IO.Path.Combine(downloadPath, objFileName);
            }
            else
            {
                downloadFilePath = downloadPath;
            }
            return downloadFilePath;
        }

        public InvokeResult DownloadFile(string objectKey, string downloadPath)
        {
            try
            {
                var downloadFilePath = CalculateDownLoadPath(objectKey, downloadPath);
                var request = new GetObjectRequest
                {
                    BucketName = _bucketName,
                    Key = objectKey
                };

                // Disposing the response closes its stream once the file has been written.
                using (var response = s3Client.GetObject(request))
                {
                    response.WriteResponseStreamToFile(downloadFilePath);
                }
                return new InvokeResult(downloadFilePath);
            }
            catch (Exception ex)
            {
                return new InvokeResult(GetErrorMessage(ex)) { IsError = true };
            }
        }

        /// <summary>
        /// The flag selects the rows: true lists folders only, false lists files only, and null
        /// lists both. The result is a DataTable with Key, Size, LastModified and IsFolder columns
        /// holding only the direct children of the folder.
        /// </summary>
        public InvokeResult GetFilesAndFolders(string folderName, bool? trueFoldFalseFileNullBoth = null)
        {
            // Null, whitespace or "/" means the bucket root (""); "docs" becomes "docs/", and
            // "docs/" is kept as is.
            string prefix = string.IsNullOrWhiteSpace(folderName) || folderName == "/" ? "" : folderName.EndsWith("/") ? folderName : (folderName + "/");
            if (!string.IsNullOrEmpty(prefix))    //如果不是对根目录操作
            {
                // A non-root folder must have at least one object under its prefix. The root skips
                // this check, so an empty bucket yields an empty table instead of an error.
                if (!IsFolderExists(prefix))
                    return new InvokeResult("The folder does not exist") { IsError = true };
            }
            DataTable resultTable = new DataTable();
            resultTable.Columns.Add("Key", typeof(string));
            resultTable.Columns.Add("Size", typeof(long));
            resultTable.Columns.Add("LastModified", typeof(DateTime));
            resultTable.Columns.Add("IsFolder", typeof(bool));
            try
            {
                var request = new ListObjectsV2Request
                {
                    BucketName = _bucketName,
                    Prefix = prefix, // This is the folder path
                    Delimiter = "/"  // Ensures directory-like structure
                };

                ListObjectsV2Response response;
                do
                {
                    // Because of the "/" delimiter, deeper keys are folded into CommonPrefixes.
                    // With prefix "docs/", the key "docs/sub/x.txt" appears only as the folder
                    // "docs/sub/", and only "docs/a.txt" is returned as an object.
                    response = s3Client.ListObjectsV2(request);
                    if (trueFoldFalseFileNullBoth == null || trueFoldFalseFileNullBoth == true)
                    {
                        foreach (var folder in response.CommonPrefixes)
                        {
                            // A prefix carries no size or date, so folder rows get 0 and
                            // DateTime.MinValue.
                            resultTable.Rows.Add(folder, 0, DateTime.MinValue, true);
                        }
                    }
                    if (trueFoldFalseFileNullBoth == null || trueFoldFalseFileNullBoth == false)
                    {
                        foreach (var obj in response.S3Objects)
                        {
                            // Skips the folder's own marker (for example "docs/" when listing
                            // "docs/"), so a folder is not listed inside itself.
                            if (obj.Key == prefix) continue;
                            if (!obj.Key.EndsWith("/"))
                            {
                                resultTable.Rows.Add(obj.Key, obj.Size, obj.LastModified, false);
                            }
                            else if (trueFoldFalseFileNullBoth == null && !resultTable.AsEnumerable().Any(r => r.Field<string>("Key") == obj.Key))
                            {
                                resultTable.Rows.Add(obj.Key, obj.Size, obj.LastModified, true);
                            }
                        }
                    }
                    // The token from this page drives the next request, and the loop ends once a
                    // response is no longer truncated.
                    request.ContinuationToken = response.NextContinuationToken;
                } while (response.IsTruncated);
                return new InvokeResult(resultTable);
            }
            catch (Exception ex)
            {
                return new InvokeResult(GetErrorMessage(ex)) { IsError = true };
            }

        }

        /// <summary>
        /// On success Value is the normalized key with its trailing "/".
        /// </summary>
        public InvokeResult CreateFolder(string folderName)
        {
            try
            {
                string objName = folderName.EndsWith("/") ? folderName : (folderName + "/");
                // Rejects names that are only slashes or whitespace, such as "/" or " /", because
                // trimming the trailing slashes leaves nothing.
                if (string.IsNullOrWhiteSpace(objName.TrimEnd('/')))
                {
                    return new InvokeResult("The folder name is incorrect") { IsError = true };
                }
                // Any object under the prefix counts as existing, so a folder that holds files but
                // has no marker is also reported as already present.
                if (IsFolderExists(objName))
                    return new InvokeResult("The folder already exists") { IsError = true };
                // The empty object whose key ends in "/" is the folder marker; IsFolderExists and
                // listings find it even when the folder holds no files.
                var request = new PutObjectRequest
                {
                    BucketName = _bucketName,
                    Key = objName, // 必须以 "/" 结尾
                    ContentBody = string.Empty // 空内容，相当于目录
                };
                s3Client.PutObject(request);
                return new InvokeResult(objName);
            }
            catch (Exception ex)
            {
                return new InvokeResult(GetErrorMessage(ex)) { IsError = true };
            }
        }
        /// <summary>
        /// Deletes one object by its exact key and returns a null Value on success.
        /// </summary>
        public InvokeResult DeleteFile(string key)
        {
            if (string.IsNullOrWhiteSpace(key.TrimEnd('/')))
            {
                return new InvokeResult("The file name is incorrect") { IsError = true };
            }
            // The existence check runs before the try block.
            if (!IsExistObject(key))
                return new InvokeResult("The file being deleted does not exist") { IsError = true };
            var request = new DeleteObjectRequest
            {
                BucketName = _bucketName,
                Key = key
            };
            try
            {
                s3Client.DeleteObject(request);
                return new InvokeResult(null);
            }
            catch (Exception ex)
            {
                return new InvokeResult(GetErrorMessage(ex)) { IsError = true };
            }
        }
        /// <summary>
        /// Without a delimiter, the listing covers every object under the prefix, including the
        /// marker and all nested subfolders, so the whole tree is removed.
        /// </summary>
        public InvokeResult DeleteFolder(string folderName)
        {
            string objectName = folderName.EndsWith("/") ? folderName : (folderName + "/");
            if (string.IsNullOrWhiteSpace(objectName.TrimEnd('/')))
            {
                return new InvokeResult("The folder name is incorrect") { IsError = true };
            }
            if (!IsFolderExists(objectName))
                return new InvokeResult("The folder being deleted does not exist") { IsError = true };
            var request = new ListObjectsV2Request
            {
                BucketName = _bucketName,
                Prefix = objectName  // フォルダ名を指定（"src/" とスラッシュを明示する）
            };
            try
            {
                ListObjectsV2Response response;
                do
                {
                    response = s3Client.ListObjectsV2(request);

                    // Each page is removed in one DeleteObjects batch. A ListObjectsV2 page holds
                    // at most 1000 keys by default, which matches the S3 limit per batch delete.
                    if (response.S3Objects.Count > 0)
                    {
                        var deleteRequest = new DeleteObjectsRequest
                        {
                            BucketName = _bucketName,
                            Objects = response.S3Objects.Select(obj => new KeyVersion { Key = obj.Key }).ToList()
                        };
                        s3Client.DeleteObjects(deleteRequest);
                    }
                    request.ContinuationToken = response.NextContinuationToken;
                } while (response.IsTruncated);
                return new InvokeResult(null);
            }
            catch (Exception ex)
            {
                return new InvokeResult(GetErrorMessage(ex)) { IsError = true };
            }

        }
        /// <summary>
        /// Sends a metadata (HEAD) request and maps only a 404 to false; any other S3 error, such
        /// as a 403, is thrown to the caller.
        /// </summary>
        private bool IsExistObject(string key)
        {
            var request = new GetObjectMetadataRequest
            {
                BucketName = _bucketName,
                Key = key
            };
            try
            {
                s3Client.GetObjectMetadata(request);
                return true;
            }
            catch (AmazonS3Exception ex) when (ex.StatusCode == HttpStatusCode.NotFound)
            {
                return false;
            }
        }
        /// <summary>
        /// S3 has no rename, so the object is copied to newKey and the old key is then deleted. If
        /// the copy fails, the old object stays; if the delete fails after the copy, both keys
        /// exist.
        /// </summary>
        public InvokeResult RenameFile(string oldKey, string newKey)
        {
            if (string.IsNullOrWhiteSpace(oldKey.TrimEnd('/')) || string.IsNullOrWhiteSpace(newKey.TrimEnd('/')))
            {
                return new InvokeResult("The file name is incorrect") { IsError = true };
            }
            if (!IsExistObject(oldKey))
                return new InvokeResult("The file being renamed does not exist") { IsError = true };
            try
            {
                var copyRequest = new CopyObjectRequest
                {
                    SourceBucket = _bucketName,
                    SourceKey = oldKey,
                    DestinationBucket = _bucketName,
                    DestinationKey = newKey
                };

                s3Client.CopyObject(copyRequest);

                var deleteRequest = new DeleteObjectRequest
                {
                    BucketName = _bucketName,
                    Key = oldKey
                };
                s3Client.DeleteObject(deleteRequest);
                return new InvokeResult(null);
            }
            catch (Exception ex)
            {
                return new InvokeResult(GetErrorMessage(ex)) { IsError = true };
            }
        }
        /// <summary>
        /// With MaxKeys set to 1, a single listed key decides the answer: it is true when any
        /// object key starts with the prefix, whether a marker or a file. Callers pass the prefix
        /// already ending in "/", so "docs/" does not match "docs2/x".
        /// </summary>
        private bool IsFolderExists(string folderPrefix)
        {
            var request = new ListObjectsV2Request
            {
                BucketName = _bucketName,
                Prefix = folderPrefix,
                MaxKeys = 1
            };

            var response = s3Client.ListObjectsV2(request);
            return response.S3Objects.Count > 0;
        }
        /// <summary>
        /// The names are validated before they are normalized to a trailing "/", and each object
        /// under the old prefix (recursively) is copied and then deleted one at a time. The
        /// operation is not atomic, so an error partway leaves objects split between the two
        /// prefixes.
        /// </summary>
        public InvokeResult RenameFolder(string oldFolderName, string newFolderName)
        {
            if (string.IsNullOrWhiteSpace(oldFolderName.TrimEnd('/')) || string.IsNullOrWhiteSpace(newFolderName.TrimEnd('/')))
            {
                return new InvokeResult("The folder name is incorrect") { IsError = true };
            }
            string oldFolderKey = oldFolderName.EndsWith("/") ? oldFolderName : (oldFolderName + "/");
            string newFolderKey = newFolderName.EndsWith("/") ? newFolderName : (newFolderName + "/");
            if (!IsFolderExists(oldFolderKey))
                return new InvokeResult("The folder being renamed does not exist") { IsError = true };
            try
            {
                ListObjectsV2Request listRequest = new ListObjectsV2Request
                {
                    BucketName = _bucketName,
                    Prefix = oldFolderKey
                };

                ListObjectsV2Response listResponse;
                do
                {
                    listResponse = s3Client.ListObjectsV2(listRequest);
                    foreach (var obj in listResponse.S3Objects)
                    {
                        // Keeps the path relative to the folder. Renaming "a/" to "b/" maps
                        // "a/x/y.txt" to "b/x/y.txt" via Substring(2), and the marker "a/" becomes
                        // "b/".
                        string newKey = newFolderKey + obj.Key.Substring(oldFolderKey.Length);
                        CopyObjectRequest copyRequest = new CopyObjectRequest
                        {
                            SourceBucket = _bucketName,
                            SourceKey = obj.Key,
                            DestinationBucket = _bucketName,
                            DestinationKey = newKey
                        };
                        s3Client.CopyObject(copyRequest);
                        s3Client.DeleteObject(_bucketName, obj.Key);
                    }
                    listRequest.ContinuationToken = listResponse.NextContinuationToken;
                } while (listResponse.IsTruncated);
                return new InvokeResult(null);
            }
            catch (Exception ex)
            {
                return new InvokeResult(GetErrorMessage(ex)) { IsError = true };
            }
        }

        /// <summary>
        /// Releases the shared client and clears the field, so a second Dispose does nothing.
        /// </summary>
        public void Dispose()
        {
            s3Client?.Dispose();
            s3Client = null;
        }
    }
}
