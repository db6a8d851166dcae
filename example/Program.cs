/*
 * Runs three Class_AMAZON_S3 jobs in a fixed order on one client (upload, list, download) and
 * prints each InvokeResult. The download key is rebuilt from the folder "example" and the uploaded
 * file's name, so the download finds the object only if the upload stored it under
 * "example/<name>".
 */
using System;
using System.Data;
using System.IO;

namespace AMAZON_S3.Example
{
    // Uploads a file into the folder "example", lists that folder and downloads the file again, on the
    // endpoint and bucket that S3_SERVICE_URL and S3_BUCKET name (stubs/s3.sh sets both).
    internal static class Program
    {
        private static int Main(string[] args)
        {
            if (args.Length != 1)
            {
                Console.WriteLine("Usage: mono Example.exe FILE, with S3_SERVICE_URL and S3_BUCKET set");
                // Exit code 2 means a wrong argument count, and no client is created.
                return 2;
            }
            // An unset variable gives null, which is passed to the constructor as it is.
            var s3 = new Class_AMAZON_S3("test", "test", Environment.GetEnvironmentVariable("S3_SERVICE_URL"),
                Environment.GetEnvironmentVariable("S3_BUCKET"), "us-east-1");
            Print("UploadFile", s3.UploadFile(args[0], "example"));
            Print("GetFilesAndFolders", s3.GetFilesAndFolders("example"));
            var downloadFolder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "AMAZON_S3-example")).FullName;
            // Worked example: args[0] "/tmp/a.txt" gives the key "example/a.txt". The file lands
            // in a fixed temp folder, which is created first if missing.
            Print("DownloadFile", s3.DownloadFile("example/" + Path.GetFileName(args[0]), downloadFolder));
            s3.Dispose();
            return 0;
        }

        private static void Print(string job, Class_AMAZON_S3.InvokeResult result)
        {
            Console.WriteLine(job + ": IsError=" + result.IsError);
            // A listing comes back as a DataTable and is printed one row per line with
            // tab-separated columns. Anything else, such as a key, path or error message, is
            // printed as is.
            if (result.Value is DataTable table)
            {
                foreach (DataRow row in table.Rows)
                    Console.WriteLine("  " + string.Join("\t", row.ItemArray));
            }
            else
            {
                Console.WriteLine("  " + result.Value);
            }
        }
    }
}
