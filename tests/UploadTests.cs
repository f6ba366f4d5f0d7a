/*
 * Checks SendUpAsync with a route that saves into a new temporary folder and accepts only .txt and
 * .png files of at most 8 bytes. Upload builds a multipart/form-data body with the boundary XyZ
 * and returns the status code and text. Each outcome has its own code: 200 with "saved", 400 with
 * "not multipart" for a plain body, 500 when the folder path is a file, 415 for a disallowed
 * extension and 413 for an oversized file.
 */
using System;
using System.IO;
using System.Text;
using Xunit;

namespace EHTTP.Tests
{
    public class UploadTests : ServerTest
    {
        readonly string folder = Path.Combine(Path.GetTempPath(), "ehttp-" + Guid.NewGuid().ToString("N"));

        public UploadTests()
        {
            EClass.RouteAdd("POST", "/up", ctx => EClass.SendUpAsync(ctx, folder, ".txt,.png", 8, "saved", "not multipart"));
            Start();
        }

        /// multipart/form-data：每个文件 (文件名, 内容)
        string Upload(out int code, params string[] files)
        {
            var body = new StringBuilder();
            // files holds pairs: files[i] is a file name and files[i + 1] its content, so i steps
            // by 2 and the fields are named f0, f2 and so on.
            for (int i = 0; i < files.Length; i += 2)
            {
                body.Append("--XyZ\r\nContent-Disposition: form-data; name=\"f" + i + "\"; filename=\"" + files[i] + "\"\r\n");
                body.Append("Content-Type: application/octet-stream\r\n\r\n" + files[i + 1] + "\r\n");
            }
            body.Append("--XyZ--\r\n");
            var response = Http.Send(Port, "POST", "/up", body.ToString(), r => r.ContentType = "multipart/form-data; boundary=XyZ");
            code = (int)response.StatusCode;
            return Http.Text(response);
        }

        [Fact]
        public void EveryFileIsSavedUnderItsOwnName()
        {
            int code;
            // "PNG\r\n1" contains CR/LF, so the content must be cut only at the boundary line, not
            // at the first line break.
            Assert.Equal("saved", Upload(out code, "a.txt", "abc", "b.png", "PNG\r\n1"));
            Assert.Equal(200, code);
            Assert.Equal("abc", File.ReadAllText(Path.Combine(folder, "a.txt")));
            Assert.Equal("PNG\r\n1", File.ReadAllText(Path.Combine(folder, "b.png")));
            Directory.Delete(folder, true);
        }

        [Fact]
        public void RejectedUploadsAnswerTheirCodes()
        {
            var response = Http.Send(Port, "POST", "/up", "plain");
            Assert.Equal(400, (int)response.StatusCode);
            Assert.Equal("not multipart", Http.Text(response));

            int code;
            // A plain file at the folder path makes saving fail, which gives 500.
            File.WriteAllText(folder, "");
            Upload(out code, "e.txt", "abc");
            Assert.Equal(500, code);
            File.Delete(folder);

            Upload(out code, "c.exe", "MZ");
            Assert.Equal(415, code);
            // "123456789" is 9 bytes, one over the 8-byte limit.
            Upload(out code, "d.txt", "123456789");
            Assert.Equal(413, code);
            // Neither rejected upload leaves a file behind in the folder.
            Assert.False(File.Exists(Path.Combine(folder, "c.exe")) || File.Exists(Path.Combine(folder, "d.txt")));
            Directory.Delete(folder, true);
        }
    }
}
