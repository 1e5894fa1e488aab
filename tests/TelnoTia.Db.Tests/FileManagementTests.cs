/*
 * Runs the generated SOAP client against a service started in this process over a private temp
 * folder. It then checks on disk that folder creation, upload with tags, tag update and deletion
 * took effect.
 */
using System;
using System.IO;
using System.Text;
using TelnoTia.Db.Web.FileManagementWS;
using Xunit;

namespace TelnoTia.Db.Tests
{
    /// <summary>FileManagementWSSoapClient (WCF, basicHttpBinding from App.config) against the stand-in service
    /// (stubs/FileManagementWS), started in this process on a free port over a temporary folder.</summary>
    public sealed class FileManagementTests : IDisposable
    {
        /// <summary>
        /// A unique folder per test instance, so runs never share files.
        /// </summary>
        readonly string _root = Path.Combine(Path.GetTempPath(), "fmws-" + Guid.NewGuid().ToString("N"));
        readonly FileManagementWSStandIn.Service _service;
        readonly FileManagementWSSoapClient _client;

        public FileManagementTests()
        {
            // Port 0 lets the service pick a free port, which is read back through Port to build
            // the endpoint address.
            _service = new FileManagementWSStandIn.Service(0, _root).Start();
            _client = new FileManagementWSSoapClient("FileManagementWSSoap", "http://127.0.0.1:" + _service.Port + "/FileManagementWS.asmx");
        }

        public void Dispose()
        {
            // Abort drops the channel without a closing exchange; an IOException while removing
            // the folder is ignored.
            _client.Abort();
            _service.Dispose();
            try { Directory.Delete(_root, true); } catch (IOException) { }
        }

        [Fact]
        public void W16_FileManagement_FolderFileTagsDelete()
        {
            Assert.Equal("OK", _client.CreateUpdateFolder("Projects/P-1", "DOMAIN\\ann;DOMAIN\\bob", out var log));
            Assert.Contains("DOMAIN\\bob", log);
            var folder = Path.Combine(_root, "Projects", "P-1");
            Assert.True(Directory.Exists(folder));

            // Non-ASCII text and XML special characters check that the bytes survive the SOAP
            // round trip unchanged.
            var data = Encoding.UTF8.GetBytes("Отчёт <1> & 2");
            Assert.Equal("OK", _client.UploadUpdateFile(data, "report.txt", "Projects/P-1", "plan;2024", out log));
            Assert.Contains("report.txt", log);
            var file = Path.Combine(folder, "report.txt");
            Assert.Equal(data, File.ReadAllBytes(file));
            // Tags are kept in a file named after the file plus ".tags", which deletion removes
            // too.
            Assert.Equal("plan;2024", File.ReadAllText(file + ".tags"));

            Assert.Equal("OK", _client.UpdateFileTags("report.txt", "Projects/P-1", "final"));
            Assert.Equal("final", File.ReadAllText(file + ".tags"));

            Assert.Equal("OK", _client.DeleteFile("report.txt", "Projects/P-1"));
            Assert.False(File.Exists(file));
            Assert.False(File.Exists(file + ".tags"));
        }
    }
}
